/*
 * Appends timestamped lines to named log files in the app data folder, swallowing every exception,
 * and halves a file by line count once it grows past 256 KiB.
 */
namespace AI_BUDDY;

/// <summary>
///  Tiny diagnostics log: %AppData%\AI_BUDDY\<n>-log.txt.
///  All writes swallow errors — logging must never throw.
/// </summary>
internal static class AppLog
{
	public static string PathFor(string logName) => Path.Combine(AppSettings.AppDataFolder, logName);

	public static void Write(string logName, string message)
	{
		try
		{
			Directory.CreateDirectory(AppSettings.AppDataFolder);
			File.AppendAllText(PathFor(logName), $"{DateTime.Now:o} {message}{Environment.NewLine}");
			TrimIfLarge(PathFor(logName));
		}
		catch (Exception)
		{
		}
	}

	private static void TrimIfLarge(string logPath)
	{
		// Over 262,144 bytes the older half of the lines is dropped, so a file of 5,001 lines
		// keeps its last 2,501.
		const int Limit = 256 * 1024;
		FileInfo info = new(logPath);
		if (!info.Exists || info.Length <= Limit)
			return;
		string[] lines = File.ReadAllLines(logPath);
		File.WriteAllLines(logPath, lines.Skip(lines.Length / 2));
	}
}
