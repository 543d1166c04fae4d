/*
 * Each static instance describes one npm-installed tool, and the shared methods turn those
 * settings into what launching and installing need. FindExecutable checks the listed Windows
 * install paths first, then looks on a freshly built PATH. BuildArguments and BuildEnvironment
 * give a console launch its command line and its API key variable. BuildInstallScript gives a
 * PowerShell script that makes sure npm exists before installing the package globally.
 */
namespace AI_BUDDY;

/// <summary>
/// The npm-installed AI command-line tools: Claude Code, Codex CLI and Grok CLI.
/// </summary>
internal sealed class AiProvider : IAiProvider
{
    /// <summary>
    /// Claude sets no DirectoryFlag, so BuildArguments gives it only the prompt argument, and it
    /// works in the folder it is started in.
    /// </summary>
    public static readonly AiProvider Claude = new()
    {
        Id = "claude",
        DisplayName = "Claude Code",
        ShortName = "Claude",
        ApiKeyName = "Anthropic API key",
        ApiKeyHelpUrl = "https://console.anthropic.com/settings/keys",
        ApiKeyVariable = "ANTHROPIC_API_KEY",
        HomeRulesPath = HomeFile(".claude", "CLAUDE.md"),
        PromptAsArgument = true,
        AutoApproveArguments = "--dangerously-skip-permissions",
        AddDirectoryFlag = "--add-dir",
        NpmPackage = "@anthropic-ai/claude-code",
        Command = "claude",
        InstallPlaces = [@"%APPDATA%\npm\claude.cmd", @"%USERPROFILE%\.local\bin\claude.exe"],
    };

    public static readonly AiProvider Codex = new()
    {
        Id = "codex",
        DisplayName = "Codex CLI",
        ShortName = "Codex",
        ApiKeyName = "OpenAI API key",
        ApiKeyHelpUrl = "https://platform.openai.com/api-keys",
        ApiKeyVariable = "OPENAI_API_KEY",
        HomeRulesPath = HomeFile(".codex", "AGENTS.md"),
        PromptAsArgument = true,
        AutoApproveArguments = "--full-auto",
        AddDirectoryFlag = "--add-dir",
        DirectoryFlag = "--cd",
        NpmPackage = "@openai/codex",
        Command = "codex",
        InstallPlaces = [@"%APPDATA%\npm\codex.cmd"],
    };

    /// <summary>
    /// Grok leaves PromptAsArgument false and AutoApproveArguments empty, so its prompt must be
    /// typed after it starts, and it has no flag for working without asking.
    /// </summary>
    public static readonly AiProvider Grok = new()
    {
        Id = "grok",
        DisplayName = "Grok CLI",
        ShortName = "Grok",
        ApiKeyName = "xAI (Grok) API key",
        ApiKeyHelpUrl = "https://console.x.ai",
        ApiKeyRequired = true,
        ApiKeyVariable = "GROK_API_KEY",
        HomeRulesPath = HomeFile(".grok", "sop.md"),
        DirectoryFlag = "--directory",
        NpmPackage = "@vibe-kit/grok-cli",
        Command = "grok",
        InstallPlaces = [@"%APPDATA%\npm\grok.cmd"],
    };

    /// <summary>Every provider, in the order the Launcher and Setup tabs list them.</summary>
    public static IReadOnlyList<IAiProvider> All { get; } = [Claude, Codex, Grok];

    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string ShortName { get; init; }
    public string? ApiKeyName { get; init; }
    public string ApiKeyHelpUrl { get; init; } = "";
    public bool ApiKeyRequired { get; init; }
    public string? HomeRulesPath { get; init; }
    public bool PromptAsArgument { get; init; }
    public string AutoApproveArguments { get; init; } = "";
    public string? AddDirectoryFlag { get; init; }

    /// <summary>Environment variable that hands a saved key to the tool.</summary>
    public required string ApiKeyVariable { get; init; }

    /// <summary>Flag that names the working folder, or null when the tool works in the current one.</summary>
    public string? DirectoryFlag { get; init; }

    public required string NpmPackage { get; init; }

    /// <summary>The command npm installs, without an extension.</summary>
    public required string Command { get; init; }

    /// <summary>Where the Windows installs put the tool, with environment variables unexpanded.</summary>
    public required string[] InstallPlaces { get; init; }

    /// <summary>
    /// This runs while the static fields initialize, so each HomeRulesPath is fixed to the user
    /// profile seen at that moment.
    /// </summary>
    private static string HomeFile(string folder, string file) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder, file);

    /// <summary>
    /// For Codex, this first expands %APPDATA%\npm\codex.cmd. If that file is missing, it tries
    /// codex.cmd in every PATH folder and only then codex.exe, so a .cmd anywhere on PATH wins over
    /// an .exe.
    /// </summary>
    public string? FindExecutable() =>
        ProcessRunner.FindExecutable(InstallPlaces, [Command + ".cmd", Command + ".exe"]);

    public string BuildArguments(string folderPath, string? initialPrompt)
    {
        List<string> arguments = [];
        // Worked example for Codex with folder C:\My Work and prompt "fix\r\nbuild": the result is
        // --cd "C:\My Work" "fix | build". A null or blank prompt adds nothing, so Claude with no
        // prompt gets an empty string.
        if (DirectoryFlag is not null)
        {
            arguments.Add(DirectoryFlag);
            arguments.Add(ProviderText.QuoteArgument(folderPath));
        }
        if (!string.IsNullOrWhiteSpace(initialPrompt))
        {
            // cmd.exe ends the command at a line break, so lines are joined as ConsoleIO types them.
            string oneLine = initialPrompt!.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | ");
            arguments.Add(ProviderText.QuoteArgument(oneLine));
        }
        return string.Join(" ", arguments);
    }

    public IReadOnlyDictionary<string, string?> BuildEnvironment()
    {
        // Windows treats environment variable names without regard to case, so the dictionary does
        // too. With no saved key, the dictionary stays empty rather than holding the variable as
        // null.
        Dictionary<string, string?> environment = new(StringComparer.OrdinalIgnoreCase);
        string? key = ProviderKeys.Get(Id);
        if (key is not null)
        {
            environment[ApiKeyVariable] = key;
        }
        return environment;
    }

    public string BuildInstallScript(bool installed)
    {
        // Node.js comes first when npm is missing; the PATH is read again afterwards so npm is
        // found in the same window.
        return "if (-not (Get-Command npm -ErrorAction SilentlyContinue)) { "
             + "if (Get-Command winget -ErrorAction SilentlyContinue) { "
             + "Write-Host 'Installing Node.js ...'; "
             + "winget install --id OpenJS.NodeJS.LTS -e --accept-source-agreements --accept-package-agreements; "
             + "$env:PATH = [Environment]::GetEnvironmentVariable('PATH','Machine') + ';' + [Environment]::GetEnvironmentVariable('PATH','User') "
             + "} else { "
             + "Write-Host 'winget is not installed. Opening App Installer in the Microsoft Store; "
             + "install it, then try again.' -ForegroundColor Yellow; "
             + "Start-Process 'ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1'; exit 1 } }; "
             + "Write-Host " + ProcessRunner.PsQuote((installed ? "Updating " : "Installing ") + DisplayName + " ...") + "; "
             + "npm install -g " + NpmPackage + "@latest; "
             + "if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; "
             + "Write-Host 'Done. Press Refresh on the Setup tab. You can close this window.'";
    }
}
