namespace AI_BUDDY.Tests;

public class MainWindowTests
{
    private static T Find<T>(Control parent, string name) where T : Control =>
        (T)parent.Controls.Find(name, true).Single();

    [Fact]
    public void FolderAndNotesOutliveARestart()
    {
        using TestFolders folders = new();
        string project = folders.Folder("robot");
        new AppSettings().Save();

        using (MainForm form = new(AppSettings.Load()))
        {
            form.AddFolder(project);
            Find<TextBox>(form, "txtNotes").Text = "Wire the motor driver";
        }
        Assert.Equal("Wire the motor driver", File.ReadAllText(SessionNotes.CurrentPath(project)));

        using MainForm restarted = new(AppSettings.Load());
        Assert.Equal([project], Find<ListBox>(restarted, "lstFolders").Items.Cast<string>());
        Assert.Equal("Wire the motor driver", Find<TextBox>(restarted, "txtNotes").Text);
        Assert.Single(restarted.Controls.Find("tabChat", true));
    }

    [Fact]
    public void FontPointsStayWithinBounds()
    {
        Assert.Equal(AppSettings.DefaultFontPoints, AppSettings.NormalizeFontPoints(0));
        Assert.Equal(AppSettings.MinFontPoints, AppSettings.NormalizeFontPoints(3));
        Assert.Equal(AppSettings.MaxFontPoints, AppSettings.NormalizeFontPoints(200));
        Assert.Equal(20, AppSettings.NormalizeFontPoints(20));
    }

    [Fact]
    public void RecipientsAreRememberedNewestFirstOnceAndAtMostTen()
    {
        AppSettings settings = new();
        for (int index = 0; index < 12; index++)
            settings.RememberRecipient("person" + index + "@example.com");
        settings.RememberRecipient("PERSON5@example.com");
        settings.Save();

        AppSettings loaded = AppSettings.Load();
        Assert.Equal(10, loaded.RecipientEmails.Count);
        Assert.Equal(["PERSON5@example.com", "person11@example.com"], loaded.RecipientEmails.Take(2));
        Assert.Single(loaded.RecipientEmails, address => address.Equals("person5@example.com", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("PERSON5@example.com", loaded.LastRecipient);
    }

    [Fact]
    public void EditorSavesWithThisSystemsLineEndsAndTracksUnsavedEdits()
    {
        using TestFolders folders = new();
        string path = folders.File("notes/sop.md", "one\r\ntwo");
        using FileEditorTab editor = new(path, "SOP", templateWhenMissing: "# new");
        RichTextBox text = Find<RichTextBox>(editor, "rtfEditor");
        Assert.False(editor.IsDirty);
        Assert.Equal("one\ntwo", text.Text);

        text.AppendText("\nthree");
        Assert.True(editor.IsDirty);
        Assert.Equal("SOP *", editor.Text);
        Assert.True(editor.Save());
        Assert.False(editor.IsDirty);
        Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine + "three", File.ReadAllText(path));

        File.WriteAllText(path, "changed\r\nelsewhere");
        Find<Button>(editor, "btnEditorReload").PerformClick();
        Assert.Equal("changed\nelsewhere", text.Text);
        Assert.False(editor.IsDirty);

        using FileEditorTab created = new(folders.Root + "/missing.md", "New", templateWhenMissing: "# new");
        Assert.True(created.IsDirty);
        Assert.Equal("# new", Find<RichTextBox>(created, "rtfEditor").Text);
    }
}
