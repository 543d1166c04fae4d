namespace AI_BUDDY;

/// <summary>
/// The helper tools AI sessions can call; ConsoleLaunch puts their folder first on PATH.
/// </summary>
internal static class MessageTools
{
    public static string BinFolder => Path.Combine(AppSettings.AppDataFolder, "bin");
}
