/*
 * Runs the app's window: it builds the Launcher, Setup and Key Words tabs, then adds and removes
 * tabs as the user works. Selecting a folder drives ShowProject, which loads that folder's notes
 * file and rebuilds the Team chat tab; edits to the notes are written back on each change. Launch
 * starts a console through ConsoleLaunch and wraps it in a ConsoleSessionHost on a new tab. The
 * _sessions list it joins is what tab switching, the send dialog, the chat team names and the hook
 * messages in WndProc look up.
 */
namespace AI_BUDDY;

/// <summary>
/// The main window: the Launcher with the project folders and their session notes, the Setup,
/// Key Words and Team chat tabs, and a tab for each open file and each AI session.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// The chat tab goes in after Launcher, Setup and Key Words, which the constructor adds in that
    /// order.
    /// </summary>
    private const int ChatTabIndex = 3;

    private readonly AppSettings _settings;
    private readonly IReadOnlyList<IAiProvider> _providers = AiProvider.All;
    /// <summary>
    /// The embedded sessions that are open; RemoveSession takes out a released or closed one.
    /// </summary>
    private readonly List<ConsoleSessionHost> _sessions = [];
    private readonly TabControl _tabs;
    private readonly ListBox _lstFolders;
    private readonly ComboBox _cmbProvider;
    private readonly TextBox _txtNotes;
    private readonly SetupTab _setupTab;
    private ChatTab? _chatTab;
    /// <summary>
    /// The counter only grows, so each launch gets its own id, tab name and label, such as
    /// tabSession1 and then tabSession2, even after earlier tabs close.
    /// </summary>
    private int _nextSessionId = 1;
    /// <summary>While true, filling the notes box does not write the notes file.</summary>
    private bool _loadingNotes;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        Font = UiStyle.Text;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1400, 900);
        MinimumSize = new Size(1000, 700);

        _lstFolders = new ListBox
        {
            Name = "lstFolders",
            Dock = DockStyle.Fill,
            IntegralHeight = false,
        };
        // The list box holds the same strings as ProjectFolders, in the same order, and AddFolder
        // and RemoveSelectedFolder change both together.
        foreach (string folder in settings.ProjectFolders)
            _lstFolders.Items.Add(folder);
        _lstFolders.SelectedIndexChanged += (_, _) => ShowProject();

        Button btnAdd = MakeButton("btnAddFolder", "Add folder");
        btnAdd.Click += (_, _) => PickFolder();
        Button btnRemove = MakeButton("btnRemoveFolder", "Remove");
        btnRemove.Click += (_, _) => RemoveSelectedFolder();
        FlowLayoutPanel folderButtons = new() { Name = "panelFolderButtons", Dock = DockStyle.Bottom, AutoSize = true };
        folderButtons.Controls.Add(btnAdd);
        folderButtons.Controls.Add(btnRemove);

        // Docked controls are laid out from the last added to the first. The list, added first
        // with Fill, therefore takes the space left by the label on top and the buttons below.
        Panel folders = new() { Name = "panelFolders", Dock = DockStyle.Left, Width = 520, Padding = new Padding(0, 0, 16, 0) };
        folders.Controls.Add(_lstFolders);
        folders.Controls.Add(folderButtons);
        folders.Controls.Add(new Label { Name = "lblFolders", Text = "Project folders", Dock = DockStyle.Top, AutoSize = true });

        _cmbProvider = new ComboBox { Name = "cmbProvider", Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (IAiProvider provider in _providers)
            _cmbProvider.Items.Add(provider.DisplayName);
        // The combo box lists _providers in order, so Launch uses its index directly in that list.
        _cmbProvider.SelectedIndex = 0;

        _txtNotes = new TextBox
        {
            Name = "txtNotes",
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            Enabled = false,
            PlaceholderText = "What the AI should work on. Launch passes it as the first prompt.",
        };
        // This fires on every change, loads included; _loadingNotes stops ShowProject's fill from
        // being written straight back.
        _txtNotes.TextChanged += (_, _) => SaveNotes();

        Button btnLaunch = MakeButton("btnLaunch", "Launch");
        btnLaunch.Click += (_, _) => Launch();
        Button btnSend = MakeButton("btnSendToAi", "Send to AI");
        btnSend.Click += (_, _) => ShowSendDialog(null);
        Button btnEmail = MakeButton("btnEmailNotes", "Email notes");
        btnEmail.Click += (_, _) => ShowEmailDialog();
        FlowLayoutPanel actions = new() { Name = "panelLaunchButtons", Dock = DockStyle.Bottom, AutoSize = true };
        actions.Controls.Add(btnLaunch);
        actions.Controls.Add(btnSend);
        actions.Controls.Add(btnEmail);

        FlowLayoutPanel providerRow = new() { Name = "panelProvider", Dock = DockStyle.Top, AutoSize = true };
        providerRow.Controls.Add(new Label { Name = "lblProvider", Text = "AI", AutoSize = true, Margin = new Padding(0, 8, 8, 0) });
        providerRow.Controls.Add(_cmbProvider);

        Panel project = new() { Name = "panelProject", Dock = DockStyle.Fill };
        project.Controls.Add(_txtNotes);
        project.Controls.Add(new Label { Name = "lblNotes", Text = "Session notes", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 12, 0, 4) });
        project.Controls.Add(providerRow);
        project.Controls.Add(actions);

        TabPage launcher = new() { Name = "tabLauncher", Text = "Launcher", Padding = new Padding(16), UseVisualStyleBackColor = true };
        launcher.Controls.Add(project);
        launcher.Controls.Add(folders);

        // SetupTab reads the selection through the callback when it needs it, not once here.
        _setupTab = new SetupTab(_providers, () => SelectedFolder);
        _tabs = new TabControl { Name = "tabsMain", Dock = DockStyle.Fill };
        _tabs.TabPages.Add(launcher);
        _tabs.TabPages.Add(_setupTab);
        _tabs.TabPages.Add(new KeyWordsTab());
        _tabs.SelectedIndexChanged += (_, _) => ShowSelectedTab();
        Controls.Add(_tabs);

        // ToolChecks gets a new copy of the folder list on each call and opens files through
        // OpenEditor.
        ToolChecks.TrustedFolders = () => _settings.ProjectFolders.ToList();
        ToolChecks.EditFile = OpenEditor;
        FormClosing += mainForm_FormClosing;

        UiStyle.ApplyTo(this);
        Text = RevisionHistory.TitleBar;
        // Setting the index raises SelectedIndexChanged, so the first folder's notes and chat tab
        // load now. This has to come after _tabs and _txtNotes exist.
        if (_lstFolders.Items.Count > 0)
            _lstFolders.SelectedIndex = 0;
    }

    private string? SelectedFolder => _lstFolders.SelectedItem as string;

    private static Button MakeButton(string name, string text) => new()
    {
        Name = name,
        Text = text,
        AutoSize = true,
        Padding = new Padding(16, 4, 16, 4),
        Margin = new Padding(0, 6, 8, 6),
    };

    private void PickFolder()
    {
        using FolderBrowserDialog dialog = new() { Description = "Pick a project folder" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            AddFolder(dialog.SelectedPath);
    }

    /// <summary>Adds the folder to the remembered list, once, and selects it.</summary>
    public void AddFolder(string folder)
    {
        // Paths are normalized and compared ignoring case, so c:\Work\app and C:\work\App name the
        // same entry. First cannot fail, because the entry was either already listed or has just
        // been added.
        string full = Path.GetFullPath(folder);
        if (!_settings.ProjectFolders.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            _settings.ProjectFolders.Add(full);
            _settings.Save();
            _lstFolders.Items.Add(full);
        }
        _lstFolders.SelectedItem = _lstFolders.Items.Cast<string>()
            .First(item => item.Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    private void RemoveSelectedFolder()
    {
        if (SelectedFolder is not string folder)
            return;
        // The string comes from the list box, which holds the exact strings in ProjectFolders, so
        // the case-sensitive Remove finds it.
        _settings.ProjectFolders.Remove(folder);
        _settings.Save();
        _lstFolders.Items.Remove(folder);
        // Selecting the first remaining folder reloads through the event. With none left,
        // ShowProject is called directly to clear the notes and drop the chat tab.
        if (_lstFolders.Items.Count > 0)
            _lstFolders.SelectedIndex = 0;
        else
            ShowProject();
    }

    /// <summary>Fills the notes box and the Team chat tab for the selected project.</summary>
    private void ShowProject()
    {
        string? folder = SelectedFolder;
        // The flag guards the Text assignments below, so SaveNotes neither writes back what was
        // just read nor writes an empty file after a failed read. The catch does not rethrow, so
        // the flag is cleared after a failure too.
        _loadingNotes = true;
        try
        {
            // With no folder the path is empty, File.Exists is false and the box is cleared.
            string notesPath = folder is null ? "" : SessionNotes.CurrentPath(folder);
            _txtNotes.Text = File.Exists(notesPath) ? File.ReadAllText(notesPath) : "";
        }
        catch (Exception exception)
        {
            _txtNotes.Text = "";
            BigDialog.Show(this, "Could not read the session notes:\n" + exception.Message, RevisionHistory.TitleBar);
        }
        _loadingNotes = false;
        _txtNotes.Enabled = folder is not null;

        if (_chatTab is not null)
        {
            RemoveTab(_chatTab);
            _chatTab = null;
        }
        if (folder is null)
            return;
        // A folder without project settings still gets a chat tab, using defaults with its full
        // path.
        ProjectSettings project = ProjectSettings.Load(folder) ?? new ProjectSettings { Folder = Path.GetFullPath(folder) };
        // The team callback runs each time the chat tab asks, so sessions opened later are
        // included. Names are de-duplicated ignoring case.
        _chatTab = new ChatTab(project.ChatPath, () => project.Team.Concat(_sessions.Select(session => session.TabLabel))
                                                                .Distinct(StringComparer.OrdinalIgnoreCase));
        _tabs.TabPages.Insert(ChatTabIndex, _chatTab);
    }

    private void SaveNotes()
    {
        if (_loadingNotes || SelectedFolder is not string folder)
            return;
        try
        {
            File.WriteAllText(SessionNotes.CurrentPath(folder), _txtNotes.Text);
        }
        catch (Exception exception)
        {
            // Failures are logged rather than shown, since this runs on every change to the text.
            AppLog.Write("notes-log.txt", $"notes save fail {folder}: {exception.Message}");
        }
    }

    private void Launch()
    {
        if (SelectedFolder is not string folder)
        {
            BigDialog.Show(this, "Add a project folder and select it first.", RevisionHistory.TitleBar);
            return;
        }
        IAiProvider provider = _providers[_cmbProvider.SelectedIndex];
        // The key dialog opens only when a required key is not saved; if it returns false, nothing
        // launches.
        if (provider.ApiKeyRequired && !ProviderKeys.Has(provider.Id) && !KeyDialog.Ask(this, provider))
            return;

        try
        {
            ProjectSettings? project = ProjectSettings.Load(folder);
            // A master project passes its children's folders to the session as extra folders; any
            // other project passes none.
            List<string> extraFolders = project is { IsMaster: true }
                ? project.Children.Select(child => child.Folder).ToList()
                : [];
            // The id is taken before Start, so a failed launch still uses up a number.
            int sessionId = _nextSessionId++;
            ConsoleLaunch launch = ConsoleLaunch.Start(
                provider,
                folder,
                string.IsNullOrWhiteSpace(_txtNotes.Text) ? null : _txtNotes.Text,
                _settings.ConsoleFontPoints,
                sessionId,
                provider.ShortName + " " + sessionId,
                _settings.ProjectFolders.Contains(folder, StringComparer.OrdinalIgnoreCase),
                extraFolders);
            // The tab is added only when Start returns. Exceptions from Start and from
            // AddSessionTab land in the dialog below.
            AddSessionTab(launch);
        }
        catch (Exception exception)
        {
            BigDialog.Show(this, exception.Message, RevisionHistory.TitleBar);
        }
    }

    private void AddSessionTab(ConsoleLaunch launch)
    {
        TabPage page = new()
        {
            Name = "tabSession" + launch.SessionId,
            Text = launch.TabLabel + " - " + ProjectSettings.NameOf(launch.FolderPath),
            UseVisualStyleBackColor = true,
        };
        ConsoleSessionHost session = new(launch, page) { IsShownCheck = () => _tabs.SelectedTab == page };
        // A session that ends on its own removes its tab the same way the Close button does.
        session.SessionClosed += RemoveSession;

        Button btnSend = MakeButton("btnSessionSend", "Send to AI");
        btnSend.Click += (_, _) => ShowSendDialog(session);
        Button btnRelease = MakeButton("btnSessionRelease", "Release to desktop");
        btnRelease.Click += (_, _) =>
        {
            // Release comes first, so the CloseCapturedSession that follows leaves the window
            // running on the desktop.
            session.ReleaseToDesktop();
            RemoveSession(session);
        };
        Button btnClose = MakeButton("btnSessionClose", "Close");
        btnClose.Click += (_, _) => RemoveSession(session);
        FlowLayoutPanel bar = new() { Name = "panelSessionBar", Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.Add(btnSend);
        bar.Controls.Add(btnRelease);
        bar.Controls.Add(btnClose);

        page.Controls.Add(session);
        page.Controls.Add(bar);
        UiStyle.ApplyTo(bar);
        _sessions.Add(session);
        _tabs.TabPages.Add(page);
        _tabs.SelectedTab = page;
        // Capture starts last, once the session is in _sessions and its page is in the tab control
        // and selected, so hook messages and tab switches can already find it.
        session.BeginCapture();
    }

    /// <summary>
    /// Ends the session, unless it was released to the desktop, and removes its tab.
    /// </summary>
    private void RemoveSession(ConsoleSessionHost session)
    {
        session.CloseCapturedSession();
        _sessions.Remove(session);
        RemoveTab(session.TabPage);
    }

    /// <summary>
    /// A selected tab hands the selection to the tab before it first: Mono's TabControl keeps an
    /// index past the end otherwise.
    /// </summary>
    private void RemoveTab(TabPage page)
    {
        // For example, removing the selected tab at index 5 selects index 4 first; at index 0 the
        // index stays 0.
        if (_tabs.SelectedTab == page)
            _tabs.SelectedIndex = Math.Max(0, _tabs.TabPages.IndexOf(page) - 1);
        _tabs.TabPages.Remove(page);
        page.Dispose();
    }

    private void ShowSendDialog(ConsoleSessionHost? current)
    {
        using SendDialog dialog = new(_sessions, current!, () => _txtNotes.Text);
        dialog.ShowDialog(this);
    }

    private void ShowEmailDialog()
    {
        if (SelectedFolder is not string folder)
        {
            BigDialog.Show(this, "Add a project folder and select it first.", RevisionHistory.TitleBar);
            return;
        }
        using EmailNotesDialog dialog = new(_settings, folder, _txtNotes.Text);
        dialog.ShowDialog(this);
    }

    /// <summary>Opens the file in an editor tab, one tab per file.</summary>
    private void OpenEditor(string path, string title)
    {
        string full = Path.GetFullPath(path);
        // There is at most one editor per file: the full path is compared, ignoring case, with
        // each open editor tab's path.
        FileEditorTab? editor = _tabs.TabPages.OfType<FileEditorTab>()
            .FirstOrDefault(open => open.FilePath.Equals(full, StringComparison.OrdinalIgnoreCase));
        if (editor is null)
        {
            // A new tab is given a heading built from the title, "# " plus the title and a blank
            // line.
            editor = new FileEditorTab(full, title, "# " + title + Environment.NewLine + Environment.NewLine);
            FileEditorTab closing = editor;
            Button btnClose = MakeButton("btnEditorClose", "Close");
            btnClose.Click += (_, _) => CloseEditor(closing);
            FlowLayoutPanel bar = new() { Name = "panelEditorClose", Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            bar.Controls.Add(btnClose);
            editor.Controls.Add(bar);
            UiStyle.ApplyTo(bar);
            _tabs.TabPages.Add(editor);
        }
        _tabs.SelectedTab = editor;
        editor.FocusEditor();
    }

    private void CloseEditor(FileEditorTab editor)
    {
        // A false from ConfirmClose keeps the tab open.
        if (!editor.ConfirmClose())
            return;
        RemoveTab(editor);
    }

    /// <summary>
    /// Only the selected AI tab shows its console; the Setup tab checks again each time it is
    /// opened.
    /// </summary>
    private void ShowSelectedTab()
    {
        // Every session is told, so the one leaving view hides its console and the newly selected
        // one shows its own.
        foreach (ConsoleSessionHost session in _sessions)
            session.SetGuestVisible(session.TabPage == _tabs.SelectedTab);
        if (_tabs.SelectedTab == _setupTab)
            _setupTab.RefreshChecks();
    }

    private void mainForm_FormClosing(object? sender, FormClosingEventArgs closingArgs)
    {
        // The first editor that refuses stops the loop and cancels the closing.
        foreach (FileEditorTab editor in _tabs.TabPages.OfType<FileEditorTab>())
        {
            if (!editor.ConfirmClose())
            {
                closingArgs.Cancel = true;
                return;
            }
        }
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        // The hooks post to this window, so they are installed once its handle exists and removed
        // before the base closing code runs.
        ConsoleKeyHook.Install(Handle);
        GuestMouseHook.Install(Handle);
    }

    protected override void OnFormClosed(FormClosedEventArgs eventArgs)
    {
        ConsoleKeyHook.Remove();
        GuestMouseHook.Remove();
        base.OnFormClosed(eventArgs);
    }

    /// <summary>
    /// The hooks post a key caught over a guest (lParam is the guest) and the pointer entering a
    /// guest (wParam is the guest); each goes to the session that holds that guest.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == ConsoleKeyHook.ForwardMessage)
        {
            // The key code is in WParam. A guest that no session holds is ignored, and handled
            // messages return without reaching base.
            nint guest = message.LParam;
            _sessions.FirstOrDefault(session => session.GuestHandle == guest)?.ForwardKey((Keys)message.WParam.ToInt32());
            return;
        }
        if (message.Msg == GuestMouseHook.EnterMessage)
        {
            nint guest = message.WParam;
            _sessions.FirstOrDefault(session => session.GuestHandle == guest)?.RegainFocusFromPointer();
            return;
        }
        base.WndProc(ref message);
    }
}
