namespace AI_BUDDY;

/// <summary>
/// The session notes of a project: what the user wants the AIs to work on next.
/// </summary>
internal static class SessionNotes
{
    public const string FileName = "SESSION_NOTES.md";

    public static string CurrentPath(string projectFolder) => Path.Combine(projectFolder, FileName);
}
