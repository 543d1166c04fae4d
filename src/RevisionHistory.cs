namespace AI_BUDDY;

internal static class RevisionHistory
{
    public const string Version = "1.0";

    /// <summary>The window caption: the program and its version.</summary>
    public static string TitleBar => "AI_BUDDY " + Version;
}
