/*
 * Builds a provider's command line and starts it in a new console window, returning a record of
 * what was launched. Start resolves the executable, assigns a random window title, and writes font
 * settings keyed to that title. It then assembles the arguments and an environment and hands a
 * cmd.exe command to conhost.exe through shell execution. A shell-executed start takes no
 * environment of its own, so the variables are set on this process only around the start call and
 * put back afterwards. The returned object carries the host process, the title used to find the
 * window, and any prompt still to be typed.
 */
using System.Diagnostics;

namespace AI_BUDDY;

// Starts a provider in a fresh console window.
internal sealed class ConsoleLaunch
{
    public required IAiProvider Provider { get; init; }
    public required Process HostProcess { get; init; }
    public required string FolderPath { get; init; }
    /// <summary>
    /// Random title given to the console window; the same value keys the font properties written
    /// before launch.
    /// </summary>
    public required string TitleToken { get; init; }
    public required int FontPoints { get; init; }
    public required int SessionId { get; init; }
    public required string TabLabel { get; init; }
    /// <summary>
    /// Holds the initial prompt only when the provider does not accept it as an argument, so it
    /// still has to be delivered after start.
    /// </summary>
    public string? PendingPrompt { get; init; }

    // Starts the tool under conhost.exe so there is always an OS process that
    // owns the console window, whether the provider is a .cmd, .exe, or .bat.
    public static ConsoleLaunch Start(
        IAiProvider provider,
        string folderPath,
        string? initialPrompt,
        int fontPoints,
        int sessionId,
        string tabLabel,
        bool trustedFolder,
        IReadOnlyList<string> extraFolders)
    {
        string? executable = provider.FindExecutable();
        if (executable == null)
        {
            // A missing executable is reported before any font setting is written or process
            // started.
            throw new FileNotFoundException(
                provider.DisplayName + " was not found. Install it from the Setup tab, then try again.");
        }

        string normalizedFolder = Path.GetFullPath(folderPath);
        // "AB" followed by the first 8 hex digits of a new GUID gives a ten-character title.
        string title = "AB" + Guid.NewGuid().ToString("N")[..8];
        fontPoints = AppSettings.NormalizeFontPoints(fontPoints);

        // Font settings for Windows Terminal and for the console window that
        // will carry the new title.
        WindowsTerminalFont.TryEnsureProfile(fontPoints);
        GuestWindow.WriteConsoleFontProperties(title, executable, fontPoints);

        // A prompt goes either into the arguments or into PendingPrompt, never both.
        string? initialForArgument = provider.PromptAsArgument ? initialPrompt : null;
        string arguments = provider.BuildArguments(normalizedFolder, initialForArgument);
        if (trustedFolder && provider.AutoApproveArguments.Length > 0)
        {
            // Auto-approve arguments are placed in front, and only for a trusted folder; Trim
            // covers an empty argument list.
            arguments = (provider.AutoApproveArguments + " " + arguments).Trim();
        }

        if (provider.AddDirectoryFlag is not null)
        {
            foreach (string extra in extraFolders)
            {
                // Extra folders that do not exist are skipped without notice; each one that does
                // exist adds the flag and a quoted path.
                if (Directory.Exists(extra))
                {
                    arguments = (arguments + " " + provider.AddDirectoryFlag + " "
                        + ProviderText.QuoteArgument(extra)).Trim();
                }
            }
        }

        // Retitle first, then launch, so the new window is already labeled.
        string shellCommand = "title " + title + " && " + ProviderText.QuoteArgument(executable);
        if (arguments.Length > 0)
        {
            shellCommand += " " + arguments;
        }

        // Keys are case-insensitive, so a provider's "Path" and the fixed "PATH" below are one
        // entry; the four fixed keys are set after the provider's values and override them.
        Dictionary<string, string?> environment = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string?> pair in provider.BuildEnvironment())
        {
            environment[pair.Key] = pair.Value;
        }
        environment["AI_BUDDY_SESSION"] = sessionId.ToString();
        environment["AI_BUDDY_TAB"] = tabLabel;
        environment["AI_BUDDY_FOLDER"] = normalizedFolder;
        // BinFolder goes first on PATH, so its tools are found before others with the same name.
        environment["PATH"] = MessageTools.BinFolder + Path.PathSeparator + ProcessRunner.CurrentPath();

        Process host = StartWithEnvironment(normalizedFolder, shellCommand, environment)
            ?? throw new InvalidOperationException("Could not start " + provider.DisplayName + ".");

        return new ConsoleLaunch
        {
            Provider = provider,
            HostProcess = host,
            FolderPath = normalizedFolder,
            TitleToken = title,
            FontPoints = fontPoints,
            SessionId = sessionId,
            TabLabel = tabLabel,
            PendingPrompt = provider.PromptAsArgument ? null : initialPrompt
        };
    }

    // A shell-executed start carries no environment of its own, so the
    // variables are set on this process for the launch and restored after.
    private static Process? StartWithEnvironment(
        string folderPath,
        string command,
        Dictionary<string, string?> environment)
    {
        // Saved values are null for variables that did not exist; restoring null removes them
        // again.
        Dictionary<string, string?> previous = new();
        foreach (string key in environment.Keys)
        {
            previous[key] = Environment.GetEnvironmentVariable(key);
        }

        try
        {
            foreach (KeyValuePair<string, string?> pair in environment)
            {
                // An empty value removes the variable for the child instead of setting it empty.
                // The change is process-wide, so anything reading this process's environment
                // during the start sees it too.
                Environment.SetEnvironmentVariable(pair.Key, pair.Value!.Length == 0 ? null : pair.Value);
            }

            return StartConhost(folderPath, command);
        }
        finally
        {
            // Runs whether or not the start throws, so this process gets its own environment back.
            foreach (KeyValuePair<string, string?> pair in previous)
            {
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }
    }

    // Falls back to a plain cmd.exe when conhost.exe is not present.
    private static Process? StartConhost(string folderPath, string command)
    {
        string conhost = Path.Combine(Environment.SystemDirectory, "conhost.exe");
        ProcessStartInfo psi;
        if (File.Exists(conhost))
        {
            // /K keeps cmd.exe running after the command finishes, so the console window stays
            // open once the tool exits.
            psi = new ProcessStartInfo
            {
                FileName = conhost,
                Arguments = "cmd.exe /K " + command,
                WorkingDirectory = folderPath,
                UseShellExecute = true
            };
        }
        else
        {
            psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/K " + command,
                WorkingDirectory = folderPath,
                UseShellExecute = true
            };
        }

        // A null return here becomes the InvalidOperationException thrown in Start.
        return Process.Start(psi);
    }
}
