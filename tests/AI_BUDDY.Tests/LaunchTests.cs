/*
 * Starts real sessions through ConsoleLaunch and reads each host process's command line and
 * environment from /proc to check prompt handling, extra folders, session variables, API keys and
 * PATH. Every host that is started is closed and killed in a finally block. The same class also
 * covers a tool that is not installed, argument quoting, project settings parsing and the terminal
 * profile written by WindowsTerminalFont.
 */
using System.Diagnostics;

namespace AI_BUDDY.Tests;

public class LaunchTests
{
    /// <summary>The command line and environment the host process was really started with.</summary>
    private static (string CommandLine, Dictionary<string, string> Environment) Started(Process host)
    {
        // Reads a /proc entry of the host by its process id, fresh on every call.
        string Read(string part) => File.ReadAllText("/proc/" + host.Id + "/" + part);
        // Until the started program has replaced the forked copy of this process, /proc shows ours.
        for (int wait = 0; wait < 100 && !Read("cmdline").Contains("/K"); wait++)
            System.Threading.Thread.Sleep(50);
        // environ holds NUL-separated NAME=value pairs. Splitting at the first '=' keeps values
        // that contain '=', and if a name repeats the last value wins, so ToDictionary does not
        // throw.
        Dictionary<string, string> environment = Read("environ").Split('\0')
            .Where(pair => pair.Contains('='))
            .Select(pair => pair.Split(['='], 2))
            .GroupBy(pair => pair[0])
            .ToDictionary(group => group.Key, group => group.Last()[1]);
        // cmdline arguments are NUL-separated, so swapping NULs for blanks leaves a trailing
        // blank, which is why the EndsWith checks end in a space.
        return (Read("cmdline").Replace('\0', ' '), environment);
    }

    private static void End(ConsoleLaunch launch)
    {
        // nint.Zero passes no window handle; waiting up to 5000 ms gives the host time to exit
        // before the test folders go away.
        GuestWindow.CloseAndKill(nint.Zero, launch.HostProcess);
        launch.HostProcess.WaitForExit(5000);
    }

    [Fact]
    public void TrustedLaunchAutoApprovesAddsExtraFoldersAndSetsSessionVariables()
    {
        using TestFolders folders = new();
        string project = folders.Folder("robot");
        string child = folders.Folder("robot firmware");
        // The asserts show the prompt's CR LF becoming " | " on the command line and the extra
        // folder that does not exist being left out.
        ConsoleLaunch launch = ConsoleLaunch.Start(AiProvider.Claude, project, "Fix the build\r\nthen test", 20, 7, "Claude 7",
                                                   trustedFolder: true, [child, folders.Root + "/gone"]);
        try
        {
            // A trusted launch of this tool passes the prompt on the command line, so nothing is
            // left to type later.
            Assert.Null(launch.PendingPrompt);
            Assert.StartsWith("AB", launch.TitleToken);
            var (commandLine, environment) = Started(launch.HostProcess);
            // The /K command sets the window title to the launch's token before the tool starts.
            Assert.Contains("/K title " + launch.TitleToken + " && ", commandLine);
            Assert.EndsWith("claude.cmd --dangerously-skip-permissions Fix the build | then test --add-dir " + child + " ", commandLine);
            Assert.DoesNotContain("gone", commandLine);
            Assert.Equal("7", environment["AI_BUDDY_SESSION"]);
            Assert.Equal("Claude 7", environment["AI_BUDDY_TAB"]);
            Assert.Equal(project, environment["AI_BUDDY_FOLDER"]);
            // The helper tool folder has to come first on PATH.
            Assert.StartsWith(MessageTools.BinFolder + Path.PathSeparator, environment["PATH"]);
        }
        finally
        {
            End(launch);
        }
        // The session variables go only to the child's environment, never into this test process.
        Assert.Null(Environment.GetEnvironmentVariable("AI_BUDDY_SESSION"));
    }

    [Fact]
    public void UntrustedLaunchAsksBeforeActingAndTypesThePromptLaterWhereTheToolTakesNone()
    {
        using TestFolders folders = new();
        string project = folders.Folder("robot");
        // A key saved for grok has to reach that session as GROK_API_KEY.
        ProviderKeys.Set("grok", "xai-123");
        ConsoleLaunch launch = ConsoleLaunch.Start(AiProvider.Codex, project, null, 20, 1, "Codex 1", trustedFolder: false, []);
        ConsoleLaunch grok = ConsoleLaunch.Start(AiProvider.Grok, project, "Fix the build", 20, 2, "Grok 2", trustedFolder: true, []);
        try
        {
            // An untrusted launch without a prompt passes only the project folder.
            Assert.EndsWith("codex.cmd --cd " + project + " ", Started(launch.HostProcess).CommandLine);
            var (commandLine, environment) = Started(grok.HostProcess);
            Assert.EndsWith("grok.cmd --directory " + project + " ", commandLine);
            // This tool takes no prompt argument, so the prompt is held in PendingPrompt instead
            // of going on the command line.
            Assert.Equal("Fix the build", grok.PendingPrompt);
            Assert.Equal("xai-123", environment["GROK_API_KEY"]);
        }
        finally
        {
            End(launch);
            End(grok);
        }
    }

    [Fact]
    public void ALaunchOfAToolThatIsNotInstalledSaysSo()
    {
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Drops every PATH folder that holds claude.cmd so the lookup fails; PATH is process-wide,
        // so the finally block restores it.
        Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(folder => !File.Exists(Path.Combine(folder, "claude.cmd")))));
        try
        {
            FileNotFoundException error = Assert.Throws<FileNotFoundException>(
                () => ConsoleLaunch.Start(AiProvider.Claude, Path.GetTempPath(), null, 20, 1, "Claude 1", true, []));
            Assert.StartsWith("Claude Code was not found.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// An empty argument becomes two quotes, and a trailing backslash before the closing quote is
    /// doubled, so C:\My Work\ becomes "C:\My Work\\". Backslashes that come before neither a quote
    /// nor the end stay as they are.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData("two words", "\"two words\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData(@"C:\My Work\", "\"C:\\My Work\\\\\"")]
    [InlineData(@"a\\b c", "\"a\\\\b c\"")]
    public void ArgumentsAreQuotedAsAWindowsCommandLineReadsThem(string argument, string quoted)
    {
        Assert.Equal(quoted, ProviderText.QuoteArgument(argument));
    }

    [Fact]
    public void ProjectSettingsReadChildrenKeysAndTheMasterFolder()
    {
        using TestFolders folders = new();
        string master = folders.Folder("rover");
        // Per the asserts: the commented-out text spread over two lines does not change the type,
        // team names split on commas and blanks come back lowercased, and "parser : lexer : parser
        // : Codex" gives role "lexer : parser" with fallback codex.
        folders.File("rover/" + ProjectSettings.FileName, string.Join("\n",
            "# Project_AI_Settings.md",
            "- Project type: Master <!-- was single",
            "  until 2025 -->",
            "- Team: Claude, codex grok",
            "- Type mistakes: never guess: ask",
            "- Master project: ../fleet",
            "## Projects",
            "- firmware : writes the motor code",
            "- parser : lexer : parser : Codex",
            "## Notes",
            "- Chat file: TEAM.md"));

        ProjectSettings settings = ProjectSettings.Load(master)!;
        Assert.True(settings.IsMaster);
        Assert.Equal(["claude", "codex", "grok"], settings.Team);
        // The master folder is resolved relative to the project folder, so ../fleet lands beside
        // it under the test root.
        Assert.Equal(Path.Combine(folders.Root, "fleet"), settings.MasterFolder);
        Assert.Equal(Path.Combine(master, "TEAM.md"), settings.ChatPath);
        Assert.Collection(settings.Children,
            first =>
            {
                Assert.Equal(Path.Combine(master, "firmware"), first.Folder);
                Assert.Equal("writes the motor code", first.Role);
                Assert.Null(first.FallbackProvider);
            },
            second =>
            {
                Assert.Equal("lexer : parser", second.Role);
                Assert.Equal("codex", second.FallbackProvider);
            });
        // A folder without the settings file loads as null.
        Assert.Null(ProjectSettings.Load(folders.Folder("plain")));
    }

    [Fact]
    public void TerminalProfileIsAddedOnceFoundByNameOrGuidAndKeepsTheUsersFace()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows Terminal");
        string settings = Path.Combine(folder, "settings.json");
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(settings, "{\"profiles\":{\"list\":[{\"name\":\"PowerShell\"}]}}");
            // The first call adds a profile next to the existing one; the second updates that
            // profile instead of adding another, leaving two entries with size 22.
            Assert.True(WindowsTerminalFont.TryEnsureProfile(20));
            Assert.True(WindowsTerminalFont.TryEnsureProfile(22));
            var profiles = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settings))!["profiles"]!["list"]!.AsArray();
            Assert.Equal(2, profiles.Count);
            Assert.Equal(22, (int)profiles[1]!["font"]!["size"]!);

            // Here profiles is a plain array holding a profile named ai_buddy; it is found by name
            // and keeps the user's font face.
            File.WriteAllText(settings, "{\"profiles\":[{\"name\":\"ai_buddy\",\"font\":{\"face\":\"Fira Code\"}}]}");
            Assert.True(WindowsTerminalFont.TryEnsureProfile(18));
            var renamed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settings))!["profiles"]!.AsArray();
            Assert.Single(renamed);
            Assert.Equal("Fira Code", (string)renamed[0]!["font"]!["face"]!);

            File.WriteAllText(settings, "[1, 2]");
            // Settings that are not a JSON object make TryEnsureProfile return false and leave the
            // file byte for byte as it was.
            Assert.False(WindowsTerminalFont.TryEnsureProfile(18));
            Assert.Equal("[1, 2]", File.ReadAllText(settings));
        }
        finally
        {
            // The whole settings folder under local application data is deleted afterwards.
            Directory.Delete(folder, true);
        }
    }
}
