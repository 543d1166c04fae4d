namespace AI_BUDDY.Tests;

public class SetupTests
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [Fact]
    public void SetupListsEveryCheckForAGitProjectAndOffersToMakeARepoOfAPlainFolder()
    {
        using TestFolders folders = new();
        string repo = folders.Repo("robot");
        TestFolders.Git(repo, "remote add origin https://example.com/robot.git");

        List<SetupCheck> checks = ToolChecks.RunAll(AiProvider.All, repo);
        Assert.Equal(
        [
            "Git", "Git name and email", "GitHub CLI", "GitHub sign-in", "Project git repo", "Project on GitHub",
            "Claude Code", "Claude Anthropic API key", "Codex CLI", "Codex OpenAI API key", "Grok CLI", "Grok xAI (Grok) API key",
            "Claude global SOP", "Claude always-allow", "CadQuery", "Blender",
            "Global SOP: Claude", "Global SOP: Codex", "Global SOP: Grok",
        ], checks.Select(check => check.Label));
        SetupCheck Row(string label) => checks.Single(check => check.Label == label);
        Assert.Equal(SetupState.Ok, Row("Git").State);
        string callGit = "& " + ProcessRunner.PsQuote(Row("Git").Detail);
        Assert.Contains(callGit + " config --global user.name $gitName", Row("Git name and email").ActionScript);
        Assert.Equal(SetupState.Ok, Row("Project git repo").State);
        Assert.Equal("https://example.com/robot.git", Row("Project on GitHub").Detail);
        Assert.Equal(SetupState.Ok, Row("Grok CLI").State);
        Assert.Equal("Update", Row("Grok CLI").ActionText);
        Assert.Contains("npm install -g @vibe-kit/grok-cli@latest", Row("Grok CLI").ActionScript);
        Assert.NotNull(Row("Claude always-allow").DirectAction);

        string plain = folders.Folder("sketches");
        SetupCheck makeRepo = ToolChecks.RunAll([], plain).Single(check => check.Label == "Project git repo");
        Assert.Equal(SetupState.Missing, makeRepo.State);
        Assert.Equal("Make git repo", makeRepo.ActionText);
        Assert.Equal(plain, makeRepo.ActionFolder);
        Assert.StartsWith(callGit + " init; " + callGit + " add -A; ", makeRepo.ActionScript);
    }

    [Fact]
    public void ClaudeSopNeedsGrokSopThenImportsItOnceKeepingTheMemoryFile()
    {
        string grokSop = AiProvider.Grok.HomeRulesPath!;
        File.Delete(grokSop);
        Directory.CreateDirectory(Path.GetDirectoryName(RulesSync.ClaudeMemoryPath)!);
        File.WriteAllText(RulesSync.ClaudeMemoryPath, "Be brief.");

        Assert.False(RulesSync.ClaudeImportsSop());
        Assert.Throws<FileNotFoundException>(RulesSync.AddClaudeImport);

        Directory.CreateDirectory(Path.GetDirectoryName(grokSop)!);
        File.WriteAllText(grokSop, "Build before you push.");
        RulesSync.AddClaudeImport();
        RulesSync.AddClaudeImport();

        Assert.True(RulesSync.ClaudeImportsSop());
        Assert.Equal(["Be brief.", "@AI_BUDDY_SOP.md", "@AI_BUDDY_TOOLS.md"], File.ReadAllLines(RulesSync.ClaudeMemoryPath));
        Assert.Equal("Build before you push.", File.ReadAllText(Path.Combine(Home, ".claude", "AI_BUDDY_SOP.md")));
        Assert.Contains("AI_BUDDY_FOLDER", File.ReadAllText(Path.Combine(Home, ".claude", "AI_BUDDY_TOOLS.md")));
    }

    [Fact]
    public void AlwaysAllowAddsOnlyWhatIsMissingAndKeepsOtherSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClaudePermissions.SettingsPath)!);
        File.WriteAllText(ClaudePermissions.SettingsPath, "{\"model\":\"opus\",\"permissions\":{\"allow\":[\"Bash(git:*)\"],\"deny\":[\"Read(./.env)\"]}}");
        string[] folders = ["/work/robot"];
        Assert.False(ClaudePermissions.IsApplied(folders));

        ClaudePermissions.Apply(folders);
        string applied = File.ReadAllText(ClaudePermissions.SettingsPath);
        ClaudePermissions.Apply(folders);

        Assert.True(ClaudePermissions.IsApplied(folders));
        Assert.Equal(applied, File.ReadAllText(ClaudePermissions.SettingsPath));
        var settings = System.Text.Json.Nodes.JsonNode.Parse(applied)!;
        Assert.Equal("opus", (string)settings["model"]!);
        Assert.Equal("Read(./.env)", (string)settings["permissions"]!["deny"]![0]!);
        var allow = settings["permissions"]!["allow"]!.AsArray().Select(rule => (string)rule!).ToList();
        Assert.Single(allow, rule => rule == "Bash(git:*)");
        Assert.Contains("Edit(//work/robot/**)", allow);
        Assert.False(ClaudePermissions.IsApplied(["/work/robot", "/work/rover"]));

        File.WriteAllText(ClaudePermissions.SettingsPath, "not json");
        Assert.False(ClaudePermissions.IsApplied(folders));
        Assert.ThrowsAny<Exception>(() => ClaudePermissions.Apply(folders));
        Assert.Equal("not json", File.ReadAllText(ClaudePermissions.SettingsPath));
    }

    [Fact]
    public void SavedKeysComeBackAndAForeignValueReadsAsNoKey()
    {
        ProviderKeys.Set("claude", "  sk-ant-123  ");
        Assert.Equal("sk-ant-123", ProviderKeys.Get("CLAUDE"));
        Assert.DoesNotContain("sk-ant-123", File.ReadAllText(Path.Combine(AppSettings.AppDataFolder, "keys.json")));

        File.WriteAllText(Path.Combine(AppSettings.AppDataFolder, "keys.json"),
                          "{\"claude\":\"" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("sk-ant-123")) + "\"}");
        Assert.False(ProviderKeys.Has("claude"));
    }
}
