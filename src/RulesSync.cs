namespace AI_BUDDY;

/// <summary>
/// Gives Claude its own copy of Grok's global SOP (sop.md) and a note on the AI_BUDDY tools, both
/// imported from Claude's memory file.
/// </summary>
internal static class RulesSync
{
    public const string SopCopyName = "AI_BUDDY_SOP.md";
    public const string ToolsNoteName = "AI_BUDDY_TOOLS.md";

    /// <summary>Claude Code imports a file named on a line of its own after "@".</summary>
    private static readonly string[] Imports = ["@" + SopCopyName, "@" + ToolsNoteName];

    private static string ClaudeFolder => Path.GetDirectoryName(ClaudeMemoryPath)!;

    /// <summary>Claude's global memory file, the same file as its global SOP row.</summary>
    public static string ClaudeMemoryPath => AiProvider.Claude.HomeRulesPath!;

    private static string ToolsNote =>
        "# AI_BUDDY tools" + Environment.NewLine + Environment.NewLine
        + "You run in a tab of AI_BUDDY. Its helper tools are in " + MessageTools.BinFolder
        + ", which is first on PATH." + Environment.NewLine
        + "AI_BUDDY_SESSION holds this session's number, AI_BUDDY_TAB its tab label and "
        + "AI_BUDDY_FOLDER the project folder." + Environment.NewLine;

    /// <summary>True when the memory file imports both files and both are there.</summary>
    public static bool ClaudeImportsSop()
    {
        if (!File.Exists(ClaudeMemoryPath)
            || !File.Exists(Path.Combine(ClaudeFolder, SopCopyName))
            || !File.Exists(Path.Combine(ClaudeFolder, ToolsNoteName)))
        {
            return false;
        }
        HashSet<string> lines = new(File.ReadAllLines(ClaudeMemoryPath).Select(line => line.Trim()));
        return Imports.All(lines.Contains);
    }

    /// <summary>
    /// Copies Grok's sop.md, writes the tools note and adds the imports the memory file lacks,
    /// keeping everything else in it.
    /// </summary>
    public static void AddClaudeImport()
    {
        string grokSop = AiProvider.Grok.HomeRulesPath!;
        if (!File.Exists(grokSop))
        {
            throw new FileNotFoundException(
                "Grok's sop.md is missing: " + grokSop + "\nCreate it with the Global SOP: Grok row first, then try again.");
        }

        Directory.CreateDirectory(ClaudeFolder);
        File.Copy(grokSop, Path.Combine(ClaudeFolder, SopCopyName), overwrite: true);
        File.WriteAllText(Path.Combine(ClaudeFolder, ToolsNoteName), ToolsNote);

        string memory = File.Exists(ClaudeMemoryPath) ? File.ReadAllText(ClaudeMemoryPath) : "";
        HashSet<string> lines = new(memory.Replace("\r\n", "\n").Split('\n').Select(line => line.Trim()));
        string[] missing = Imports.Where(import => !lines.Contains(import)).ToArray();
        if (missing.Length == 0)
        {
            return;
        }
        string separator = memory.Length > 0 && !memory.EndsWith("\n", StringComparison.Ordinal) ? Environment.NewLine : "";
        File.AppendAllText(ClaudeMemoryPath, separator + string.Join(Environment.NewLine, missing) + Environment.NewLine);
    }
}
