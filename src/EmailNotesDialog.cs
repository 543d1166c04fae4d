/*
 * Emails the project's session notes and docs/SOP.txt from the user's Gmail account, and shows the
 * repo's git state first so the sender can commit and push beforehand. The constructor loads
 * MailSettings and builds the form; once the form is shown, RefreshGitSummary reads git on a
 * background task and hands the result to ShowGitSummary on the UI thread. ShowGitSummary decides
 * whether the push button appears, and the push button re-runs RefreshGitSummary when its
 * PowerShell window exits. Send validates input, saves mail settings, sends asynchronously under
 * SetBusy, and puts the latest _git into the message body.
 */
namespace AI_BUDDY;

/// <summary>
/// Sends the current prompt and project guidance without requiring anyone else to install a mail app.
/// </summary>
internal sealed class EmailNotesDialog : Form
{
    private readonly AppSettings _settings;
    private readonly MailSettings _mail;
    private readonly string _projectFolder;
    private readonly string _notesText;
    private readonly ComboBox _cmbTo;
    private readonly TextBox _txtMessage;
    private readonly Label _lblGit;
    private readonly Button _btnPush;
    private readonly TextBox _txtFrom;
    private readonly TextBox _txtPassword;
    private readonly Button _btnSend;
    private readonly Button _btnCancel;
    /// <summary>
    /// Starts as a not-a-repo summary, so a Send clicked before the background git read finishes
    /// still has a summary for the body.
    /// </summary>
    private GitSummary _git = new() { IsRepo = false };
    /// <summary>
    /// True only while SendAsync is in flight; the FormClosing handler reads it to refuse closing.
    /// </summary>
    private bool _busy;

    public EmailNotesDialog(AppSettings settings, string projectFolder, string notesText)
    {
        _settings = settings;
        // Load returns a new empty MailSettings when the file is missing or unreadable, so _mail
        // is never null.
        _mail = MailSettings.Load();
        _projectFolder = projectFolder;
        _notesText = notesText;

        Text = "Email notes";
        Font = UiStyle.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(1100, 860);
        MinimumSize = new Size(900, 760);
        Padding = new Padding(24);

        _cmbTo = new ComboBox
        {
            Name = "cmbEmailTo",
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDown,
        };
        _cmbTo.Items.Add("notes.recipient@mail.example");
        foreach (var address in settings.RecipientEmails)
            _cmbTo.Items.Add(address);
        // The saved last recipient wins; the fixed first item is used only when nothing was
        // remembered.
        _cmbTo.Text = string.IsNullOrWhiteSpace(settings.LastRecipient) ? "notes.recipient@mail.example" : settings.LastRecipient;

        _txtMessage = new TextBox
        {
            Name = "txtEmailMessage",
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            PlaceholderText = "Optional note for the person picking this up",
        };

        _lblGit = new Label
        {
            Name = "lblEmailGit",
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "Checking git...",
        };

        _btnPush = new Button
        {
            Name = "btnEmailPush",
            Text = "Commit && push first",
            AutoSize = true,
            Visible = false,
            Padding = new Padding(16, 4, 16, 4),
        };
        _btnPush.Click += btnPush_Click;

        _txtFrom = new TextBox
        {
            Name = "txtEmailFrom",
            Dock = DockStyle.Fill,
            Text = _mail.FromAddress ?? "notes.recipient@mail.example",
        };

        _txtPassword = new TextBox
        {
            Name = "txtEmailPassword",
            Dock = DockStyle.Fill,
            UseSystemPasswordChar = true,
            PlaceholderText = _mail.HasPassword ? "saved - type only to change it" : "16-letter Gmail app password",
        };
        var appPasswordLink = new LinkLabel
        {
            Name = "lnkAppPassword",
            Text = "Get an app password",
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
        };
        appPasswordLink.LinkClicked += (_, _) => OpenUrl(MailSettings.AppPasswordHelpUrl);

        _btnSend = new Button
        {
            Name = "btnEmailSend",
            Text = "Send",
            AutoSize = true,
            Padding = new Padding(32, 6, 32, 6),
        };
        _btnSend.Click += btnSend_Click;

        _btnCancel = new Button
        {
            Name = "btnEmailCancel",
            Text = "Cancel",
            AutoSize = true,
            Padding = new Padding(24, 6, 24, 6),
            DialogResult = DialogResult.Cancel,
        };

        var buttonsRow = new FlowLayoutPanel
        {
            Name = "panelEmailButtons",
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
        };
        // With RightToLeft flow, Cancel is added first so it sits at the far right and Send sits
        // to its left.
        buttonsRow.Controls.Add(_btnCancel);
        buttonsRow.Controls.Add(_btnSend);

        var passwordRow = new FlowLayoutPanel
        {
            Name = "panelEmailPassword",
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
        };
        // Docking is turned off so the fixed 520-pixel width takes effect inside the top-down flow
        // panel.
        _txtPassword.Dock = DockStyle.None;
        _txtPassword.Width = 520;
        passwordRow.Controls.Add(_txtPassword);
        passwordRow.Controls.Add(appPasswordLink);

        var table = new TableLayoutPanel
        {
            Name = "tableEmail",
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        // Row styles are by index: row 2 (Message) takes all leftover height, row 3 (Git) gets 150
        // pixels and row 4 (push button) sizes to content.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        table.Controls.Add(MakeCaption("Project"), 0, 0);
        table.Controls.Add(new Label
        {
            Name = "lblEmailProject",
            Text = projectFolder,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        }, 1, 0);
        table.Controls.Add(MakeCaption("To"), 0, 1);
        table.Controls.Add(_cmbTo, 1, 1);
        table.Controls.Add(MakeCaption("Message"), 0, 2);
        table.Controls.Add(_txtMessage, 1, 2);
        table.Controls.Add(MakeCaption("Git"), 0, 3);
        table.Controls.Add(_lblGit, 1, 3);
        table.Controls.Add(_btnPush, 1, 4);
        table.Controls.Add(MakeCaption("Send from Gmail"), 0, 5);
        table.Controls.Add(_txtFrom, 1, 5);
        table.Controls.Add(MakeCaption("App password"), 0, 6);
        table.Controls.Add(passwordRow, 1, 6);
        // The span is set before Add so the buttons row covers both columns of the last row.
        table.SetColumnSpan(buttonsRow, 2);
        table.Controls.Add(buttonsRow, 0, 7);

        Controls.Add(table);
        // No accept button, so pressing Enter in any field never triggers Send.
        AcceptButton = null;
        CancelButton = _btnCancel;
        UiStyle.ApplyTo(this);
        Text = RevisionHistory.TitleBar + " - Email notes";

        // The git read starts on Shown because its continuation calls BeginInvoke, which needs the
        // form's window handle.
        Shown += (_, _) => RefreshGitSummary();
        FormClosing += (_, closingArgs) =>
        {
            // Blocks Cancel, Escape and the title-bar close while a send is running.
            if (_busy)
                closingArgs.Cancel = true;
        };
    }

    /// <summary>
    /// Spaces are stripped for the control name, so "Send from Gmail" becomes
    /// "lblEmailCaptionSendfromGmail".
    /// </summary>
    private static Label MakeCaption(string text) => new()
    {
        Name = "lblEmailCaption" + text.Replace(" ", string.Empty),
        Text = text,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 10, 16, 0),
    };

    /// <summary>
    /// Resets the label and hides the push button, reads git on the thread pool, then marshals the
    /// result back with BeginInvoke. IsDisposed is checked on both sides of BeginInvoke because the
    /// form can close while the read or the marshal is pending.
    /// </summary>
    private void RefreshGitSummary()
    {
        _lblGit.Text = "Checking git...";
        _btnPush.Visible = false;

        _ = Task.Run(() => NotesMailer.ReadGitSummary(_projectFolder))
            .ContinueWith(task =>
            {
                if (IsDisposed)
                    return;
                BeginInvoke(() =>
                {
                    if (IsDisposed)
                        return;
                    // A failed read becomes a not-a-repo summary, so the label shows the
                    // not-a-repo warning and no push button.
                    _git = task.IsFaulted ? new GitSummary { IsRepo = false } : task.Result;
                    ShowGitSummary();
                });
            });
    }

    /// <summary>
    /// Example: a repo with a remote, 2 uncommitted files, an upstream and 0 unpushed commits shows
    /// the remote/branch line, the last-commit line and "⚠ 2 changed file(s) are not committed.",
    /// and the push button shows. A folder that is not a repo shows only its warning line.
    /// </summary>
    private void ShowGitSummary()
    {
        var lines = new List<string>();
        if (_git.IsRepo)
        {
            lines.Add((_git.Remote.Length == 0 ? "(no remote)" : _git.Remote) + "   branch " + _git.Branch);
            lines.Add("Last commit: " + _git.LastCommit);
        }

        var warnings = _git.Warnings();
        lines.AddRange(warnings.Select(warning => "⚠ " + warning));
        if (warnings.Count == 0)
            lines.Add("✓ Everything is committed and pushed.");

        _lblGit.Text = string.Join(Environment.NewLine, lines);
        // Needs a remote plus something to push: NeedsPush also covers a branch with no upstream
        // yet.
        _btnPush.Visible = _git.IsRepo && _git.Remote.Length > 0 && (_git.NeedsPush || _git.ChangedFiles > 0);
    }

    private void btnPush_Click(object? sender, EventArgs eventArgs)
    {
        // Commits only when porcelain status lists changes; an empty commit message falls back to
        // "Session notes". The push always runs and sets upstream to origin for the current
        // branch. git stands for the path FindGit found, which PATH may not list.
        var script =
            "Set-Alias git " + ProcessRunner.PsQuote(ToolChecks.FindGit() ?? "git.exe") + "; " +
            "git status --short; " +
            "if (git status --porcelain) { " +
            "$commitMessage = Read-Host 'Commit message (Enter for \"Session notes\")'; " +
            "if (-not $commitMessage) { $commitMessage = 'Session notes' }; " +
            "git add -A; " +
            "git commit -m $commitMessage " +
            "}; " +
            "git push -u origin HEAD; " +
            "Write-Host 'Close this window to return to AI_BUDDY.'";

        try
        {
            // A null process means nothing to watch, so no refresh is scheduled.
            var process = ProcessRunner.RunInPowerShellWindow(script, _projectFolder);
            if (process == null)
                return;

            // Exited fires only with EnableRaisingEvents set. The handler runs off the UI thread,
            // so the refresh is marshalled back to show the new commit and push state.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                process.Dispose();
                if (IsDisposed)
                    return;
                BeginInvoke(new Action(RefreshGitSummary));
            };
        }
        catch (Exception exception)
        {
            // Any error from starting the window is shown to the user rather than thrown out of
            // the click handler.
            BigDialog.Show(this, exception.Message, RevisionHistory.TitleBar);
        }
    }

    /// <summary>
    /// Checks run in order: To address, From address, then a password that is either typed or saved
    /// and decryptable. GetPassword returns null when decryption fails, so an unreadable saved
    /// password counts as missing.
    /// </summary>
    private async void btnSend_Click(object? sender, EventArgs eventArgs)
    {
        var toAddress = _cmbTo.Text.Trim();
        var fromAddress = _txtFrom.Text.Trim();

        if (!IsEmail(toAddress))
        {
            BigDialog.Show(this, "Enter a valid To address.", RevisionHistory.TitleBar);
            return;
        }

        if (!IsEmail(fromAddress))
        {
            BigDialog.Show(this, "Enter the Gmail address to send from.", RevisionHistory.TitleBar);
            return;
        }

        if (_txtPassword.Text.Length == 0 && _mail.GetPassword() == null)
        {
            BigDialog.Show(this, "Enter your Gmail app password.\nUse the link under the box to make one.", RevisionHistory.TitleBar);
            return;
        }

        // Save what the user typed, even when the message then fails to send.
        try
        {
            _mail.FromAddress = fromAddress;
            // An empty box keeps the stored password; typed text replaces it, and SetPassword
            // strips spaces first.
            if (_txtPassword.Text.Length > 0)
                _mail.SetPassword(_txtPassword.Text);
            _mail.Save();
        }
        catch (Exception exception)
        {
            BigDialog.Show(this, "Could not save mail settings:\n" + exception.Message, RevisionHistory.TitleBar);
            // Returning here means no send is attempted if the settings could not be written.
            return;
        }

        var subject = NotesMailer.BuildSubject(_projectFolder);
        // Uses whichever git summary is current, which is the not-a-repo placeholder if the
        // background read has not finished.
        var body = NotesMailer.BuildBody(_projectFolder, _notesText, _txtMessage.Text, _git);
        var attachments = new[]
        {
            SessionNotes.CurrentPath(_projectFolder),
            Path.Combine(_projectFolder, "docs", "SOP.txt"),
        };

        // Send and Cancel are disabled and closing is blocked before the await, so a second click
        // cannot start a second send.
        SetBusy(true);
        try
        {
            await NotesMailer.SendAsync(_mail, toAddress, subject, body, attachments);
        }
        catch (Exception exception)
        {
            // Busy is cleared before the error dialog so the user can fix the input and retry, or
            // cancel.
            SetBusy(false);
            BigDialog.Show(this, "The email was not sent.\n\n" + NotesMailer.Explain(exception), RevisionHistory.TitleBar);
            return;
        }

        // The recipient is remembered only after a successful send.
        _settings.RememberRecipient(toAddress);
        _settings.Save();
        SetBusy(false);

        BigDialog.Show(this, "Notes sent to " + toAddress + ".", RevisionHistory.TitleBar);
        // _busy is already false, so FormClosing lets this Close through.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _btnSend.Enabled = !busy;
        _btnSend.Text = busy ? "Sending..." : "Send";
        _btnCancel.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private static bool IsEmail(string text)
    {
        if (text.Length == 0 || !text.Contains('@'))
            return false;

        try
        {
            return new System.Net.Mail.MailAddress(text).Address.Equals(text, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of running it
            // as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // No browser handler registered; nothing useful to report.
        }
    }
}
