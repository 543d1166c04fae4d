namespace AI_BUDDY.Tests;

public class TeamChatTests
{
    [Fact]
    public void APostFromTheTabIsInTheChatFileAndAnEmptyPostIsNot()
    {
        using TestFolders folders = new();
        string chat = Path.Combine(folders.Root, "AI_CHAT.md");
        using ChatTab tab = new(chat, () => ["claude", "Codex 1"]);
        TextBox post = (TextBox)tab.Controls.Find("txtChatPost", true).Single();
        ComboBox to = (ComboBox)tab.Controls.Find("cmbChatTo", true).Single();
        Button send = (Button)tab.Controls.Find("btnChatPost", true).Single();

        Assert.Equal(["all", "claude", "Codex 1"], to.Items.Cast<string>());
        to.Text = "claude";
        post.Text = "Please review the parser";
        send.PerformClick();
        post.Text = "   ";
        send.PerformClick();

        ChatMessage message = Assert.Single(TeamChat.Read(chat));
        Assert.Equal("Velvovan", message.Sender);
        Assert.Equal("claude", message.Receiver);
        Assert.Equal("Please review the parser", message.Text);
        Assert.Equal("", post.Text.Trim());
        Assert.Contains("Velvovan  ->  claude" + "\n" + "Please review the parser", tab.Controls.Find("rtfChatView", true).Single().Text);
    }

    [Fact]
    public void ReadKeepsFileOrderAndGivesLinesToTheMessageAbove()
    {
        using TestFolders folders = new();
        string chat = folders.File("AI_CHAT.md", string.Join("\n",
            "# Team chat",
            "Read the SOP first.",
            "## [2026-12-14 09:00] claude -> all",
            "Plan:",
            "## Parser",
            "",
            "## [2026-12-14 09:05] Velvovan -> claude",
            "Go ahead."));
        TeamChat.Append(chat, "codex", "Velvovan", "Done.\n");

        List<ChatMessage> messages = TeamChat.Read(chat);
        Assert.Equal(["claude", "Velvovan", "codex"], messages.Select(message => message.Sender));
        Assert.Equal("2026-12-14 09:00", messages[0].Time);
        Assert.Equal("Plan:" + Environment.NewLine + "## Parser", messages[0].Text);
        Assert.Equal("Go ahead.", messages[1].Text);
        Assert.Equal("Done.", messages[2].Text);
        Assert.Empty(TeamChat.Read(Path.Combine(folders.Root, "none.md")));
    }
}
