namespace AI_BUDDY;

/// <summary>One row of the Setup tab.</summary>
internal sealed class SetupCheck
{
    public required string Label { get; init; }
    public SetupState State { get; init; }
    public string Detail { get; init; } = "";

    /// <summary>Button text, or null for a row without a button.</summary>
    public string? ActionText { get; init; }

    /// <summary>PowerShell the button runs in a window of its own.</summary>
    public string? ActionScript { get; init; }

    /// <summary>Folder the script runs in.</summary>
    public string? ActionFolder { get; init; }

    public bool CountsAsMissingTool { get; init; }

    /// <summary>Work the button does in this process, before the list is checked again.</summary>
    public Action? DirectAction { get; init; }
}
