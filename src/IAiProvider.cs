namespace AI_BUDDY;

/// <summary>
/// One AI coding tool the app can install, check and start in a console tab.
/// </summary>
internal interface IAiProvider
{
    /// <summary>Lower-case id, as in Project_AI_Settings.md and keys.json, for example "claude".</summary>
    string Id { get; }
    string DisplayName { get; }
    string ShortName { get; }

    /// <summary>Name of the API key the tool uses, or null when it takes none.</summary>
    string? ApiKeyName { get; }
    string ApiKeyHelpUrl { get; }

    /// <summary>True when the tool cannot start without a saved key.</summary>
    bool ApiKeyRequired { get; }

    /// <summary>The maker's global rules file, or null when the tool has none.</summary>
    string? HomeRulesPath { get; }

    /// <summary>False when the initial prompt has to be typed after the tool has started.</summary>
    bool PromptAsArgument { get; }

    /// <summary>Flags that let the tool work without asking; empty when it has none.</summary>
    string AutoApproveArguments { get; }

    /// <summary>Flag that gives the tool one more folder to work in, or null.</summary>
    string? AddDirectoryFlag { get; }

    string? FindExecutable();
    string BuildArguments(string folderPath, string? initialPrompt);
    IReadOnlyDictionary<string, string?> BuildEnvironment();

    /// <summary>PowerShell that installs the tool, or updates it when it is installed.</summary>
    string BuildInstallScript(bool installed);
}
