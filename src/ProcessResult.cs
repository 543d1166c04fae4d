namespace AI_BUDDY;

/// <summary>
///  Outcome of an external program run: exit code and captured output.
/// </summary>
internal sealed class ProcessResult
{
	public int ExitCode { get; init; }

	/// <summary>
	/// Timeouts and launch failures use -1, so they never count as success.
	/// </summary>
	public bool Succeeded => ExitCode == 0;

	public string StdOut { get; init; } = "";

	public string StdErr { get; init; } = "";
}
