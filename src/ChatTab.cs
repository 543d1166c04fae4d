/*
 * Shows a shared chat file as a read-only log and appends new messages to it from the input row at
 * the bottom. The constructor builds the controls and fills the view once. RefreshView re-reads
 * the whole file through TeamChat.Read, so text written by other writers appears only after
 * Refresh or after the next post. Post appends through TeamChat.Append and then refreshes. The
 * recipient box offers "all" plus the names the supplied delegate yields at refresh time.
 */
using System.Text;
namespace AI_BUDDY;

/// <summary>
/// The team chat window: one shared file every AI and the user writes into,
/// read and posted to right here.
/// </summary>
internal sealed class ChatTab : TabPage
{
    readonly string _chatPath;
    /// <summary>
    /// Invoked on every refresh rather than once, so the recipient list follows whatever names
    /// exist at that moment.
    /// </summary>
    readonly Func<IEnumerable<string>> _names;
    readonly RichTextBox _view;
    readonly ComboBox _cmbTo;
    readonly TextBox _txtPost;

    public ChatTab(string chatPath, Func<IEnumerable<string>> chatNames)
    {
        _chatPath = chatPath;
        _names = chatNames;
        Name = "tabChat";
        Text = "Team chat";
        Padding = new Padding(8);
        UseVisualStyleBackColor = true;

        _view = new RichTextBox
        {
            Name = "rtfChatView",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            DetectUrls = false,
            BackColor = SystemColors.Window,
        };
        _cmbTo = new ComboBox
        {
            Name = "cmbChatTo",
            Width = 320,
            DropDownStyle = ComboBoxStyle.DropDown,
            Margin = new Padding(0, 6, 8, 6),
        };
        _txtPost = new TextBox
        {
            Name = "txtChatPost",
            Width = 900,
            PlaceholderText = "Message from Velvovan",
            Margin = new Padding(0, 6, 8, 6),
        };
        // Enter posts the message. SuppressKeyPress stops the key from being processed any further
        // by the text box.
        _txtPost.KeyDown += (_, keyArgs) =>
        {
            if (keyArgs.KeyCode == Keys.Enter)
            {
                keyArgs.SuppressKeyPress = true;
                Post();
            }
        };
        Button btnPost = new Button
        {
            Name = "btnChatPost",
            Text = "Post",
            AutoSize = true,
            Padding = new Padding(16, 2, 16, 2),
            Margin = new Padding(0, 4, 8, 4),
        };
        btnPost.Click += (_, _) => Post();
        Button btnRefresh = new Button
        {
            Name = "btnChatRefresh",
            Text = "Refresh",
            AutoSize = true,
            Padding = new Padding(12, 2, 12, 2),
            Margin = new Padding(0, 4, 8, 4),
        };
        btnRefresh.Click += (_, _) => RefreshView();

        FlowLayoutPanel post = new FlowLayoutPanel
        {
            Name = "panelChatPost",
            Dock = DockStyle.Bottom,
            AutoSize = true,
            WrapContents = true,
        };
        post.Controls.Add(new Label
        {
            Name = "lblChatTo",
            Text = "To",
            AutoSize = true,
            Margin = new Padding(0, 12, 8, 0),
        });
        post.Controls.Add(_cmbTo);
        post.Controls.Add(_txtPost);
        post.Controls.Add(btnPost);
        post.Controls.Add(btnRefresh);

        // The Fill view is added before the Bottom panel. WinForms docks controls in reverse order
        // of addition, so the panel takes the bottom strip first and the view fills what remains.
        Controls.Add(_view);
        Controls.Add(post);
        UiStyle.ApplyTo(this);
        // Set after ApplyTo so this font takes precedence over anything ApplyTo assigned to the
        // view.
        _view.Font = UiStyle.Text;
        RefreshView();
    }

    /// <summary>Re-reads the chat file and repopulates the recipient list.</summary>
    public void RefreshView()
    {
        // Saves the current entry before the list is rebuilt and restores it afterwards, so a
        // typed recipient survives a refresh. A blank entry becomes "all".
        string typed = _cmbTo.Text;
        _cmbTo.Items.Clear();
        _cmbTo.Items.Add("all");
        foreach (string name in _names())
        {
            _cmbTo.Items.Add(name);
        }
        _cmbTo.Text = string.IsNullOrWhiteSpace(typed) ? "all" : typed;

        // Each message becomes three lines: a header with time, sender and receiver, then its
        // text, then a blank separator.
        StringBuilder shown = new StringBuilder();
        foreach (ChatMessage chat in TeamChat.Read(_chatPath))
        {
            shown.AppendLine("[" + chat.Time + "]  " + chat.Sender
                             + "  ->  " + chat.Receiver);
            shown.AppendLine(chat.Text);
            shown.AppendLine();
        }
        // When Read yields nothing, a placeholder showing the file path replaces the log.
        _view.Text = shown.Length == 0
            ? "No messages yet. " + _chatPath
            : shown.ToString();
        // Moves the caret to the end and scrolls there, so the newest message is visible.
        _view.SelectionStart = _view.TextLength;
        _view.ScrollToCaret();
    }

    void Post()
    {
        // Whitespace-only text posts nothing. A blank recipient is sent as "all".
        string text = _txtPost.Text.Trim();
        string to = string.IsNullOrWhiteSpace(_cmbTo.Text) ? "all" : _cmbTo.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        try
        {
            // The box is cleared only after Append returns, so a failed write keeps the typed
            // message for another try. The exception is shown in a dialog instead of escaping the
            // event handler.
            TeamChat.Append(_chatPath, "Velvovan", to, text);
            _txtPost.Clear();
            RefreshView();
        }
        catch (Exception error)
        {
            BigDialog.Show(FindForm(), "Could not post to " + _chatPath + ":\n"
                           + error.Message, RevisionHistory.TitleBar);
        }
    }
}
