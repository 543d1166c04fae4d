namespace AI_BUDDY;

/// <summary>
///  One child project of a master project.
/// </summary>
/// <remarks>
///  Child line format:  <c>ChildFolder : Role</c>, or <c>ChildFolder : Role : provider</c> to give that child its
///  own provider fallback (its DUTY becomes that model's charge while up for questions).
/// </remarks>
internal sealed class ProjectChild
{
	/// <summary>
	///  Full path of the child project.
	/// </summary>
	public required string Folder { get; init; }

	/// <summary>
	///  What this child does, for example “writes the parser”. Shown in project DUTY blocks.
	/// </summary>
	public string Role { get; init; } = "";

	/// <summary>
	///  Optional provider id the child uses only when it declines to continue; null = the global
	///  fallback order. Stored as the last ` : ` segment, so Role itself may contain ` : `.
	/// </summary>
	public string? FallbackProvider { get; init; }
}
