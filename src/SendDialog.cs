/*
 * A dialog that types a message into one of the open AI sessions. The message can be built from
 * the screen text of a chosen session, from the session notes, or from the clipboard. The "Send
 * to" and "Copy from" lists are filled once from the sessions list, in its order, so each combo's
 * SelectedIndex is used directly as an index into that list. Sending leaves the dialog open and
 * clears the message box only when the target accepts the text, so several messages can go out in
 * a row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AI_BUDDY
{
    // One place, any of the sessions open, and nobody has to leave their screen.  Cutting and
    // pasting between two AIs is how people actually wire these things together: one writes,
    // another reviews, a third summarises, and the person in the middle is just plumbing.  This
    // does the plumbing.
    internal sealed class SendDialog : Form
    {
        /// <summary>
        /// Its order must match the combo items added in the constructor, because selected indices
        /// are looked up here.
        /// </summary>
        private readonly IReadOnlyList<ConsoleSessionHost> _sessions;
        /// <summary>
        /// Called on each click rather than once, so the notes inserted are the ones current at
        /// that moment.
        /// </summary>
        private readonly System.Func<string> _notesText;
        private readonly ComboBox _cmbTo;
        private readonly ComboBox _cmbFrom;
        private readonly TextBox _txtMessage;
        private readonly CheckBox _chkEnter;

        public SendDialog(
            IReadOnlyList<ConsoleSessionHost> sessions,
            ConsoleSessionHost current,
            System.Func<string> notesText)
        {
            _sessions = sessions;
            _notesText = notesText;
            Font = UiStyle.Text;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(1100, 760);
            MinimumSize = new System.Drawing.Size(900, 600);
            Padding = new Padding(24);

            _cmbTo = new ComboBox { Name = "cmbSendTo", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbFrom = new ComboBox { Name = "cmbSendFrom", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (ConsoleSessionHost session in sessions)
            {
                _cmbTo.Items.Add(LabelFor(session));
                _cmbFrom.Items.Add(LabelFor(session));
            }

            // Defaults pick a different session to send to than to copy from. With three sessions
            // and the current one at index 0, "Copy from" gets 0 and "Send to" gets 1. With one
            // session that is also current, firstOther is -1 and both fall back to 0. With no
            // sessions, both stay at -1.
            int currentIndex = current == null ? -1 : IndexOf(current);
            int firstOther = Enumerable.Range(0, sessions.Count).FirstOrDefault(index => index != currentIndex, -1);
            _cmbTo.SelectedIndex = firstOther >= 0 ? firstOther : (sessions.Count > 0 ? 0 : -1);
            _cmbFrom.SelectedIndex = currentIndex >= 0 ? currentIndex : (sessions.Count > 0 ? 0 : -1);

            _txtMessage = new TextBox
            {
                Name = "txtSendMessage",
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                PlaceholderText = "Message for the AI. New lines are sent as \" | \".",
            };

            Button insertScreen = MakeButton("btnInsertScreen", "Insert its screen");
            insertScreen.Click += (_, _) => InsertScreen();
            TableLayoutPanel fromRow = new TableLayoutPanel
            {
                Name = "tableSendFrom",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
            };
            fromRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            fromRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fromRow.Controls.Add(_cmbFrom, 0, 0);
            fromRow.Controls.Add(insertScreen, 1, 0);

            Button insertNotes = MakeButton("btnInsertNotes", "Insert session notes");
            insertNotes.Click += (_, _) => Insert(_notesText());
            Button insertClipboard = MakeButton("btnInsertClipboard", "Insert clipboard");
            insertClipboard.Click += (_, _) => InsertClipboard();
            FlowLayoutPanel insertRow = new FlowLayoutPanel { Name = "panelSendInsert", Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            insertRow.Controls.Add(insertNotes);
            insertRow.Controls.Add(insertClipboard);

            _chkEnter = new CheckBox { Name = "chkSendEnter", Text = "Press Enter to submit", Checked = true, AutoSize = true };

            Button send = MakeButton("btnSendMessage", "Send");
            send.Click += sendButton_Click;
            Button close = MakeButton("btnSendClose", "Close");
            // Together with CancelButton below, this lets Esc or Close end the dialog. Send has no
            // DialogResult, so clicking it keeps the dialog open.
            close.DialogResult = DialogResult.Cancel;
            // RightToLeft places the first control added at the right edge, so the controls read
            // checkbox, Send, Close from left to right.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Name = "panelSendButtons", Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(close);
            buttons.Controls.Add(send);
            buttons.Controls.Add(_chkEnter);

            TableLayoutPanel table = new TableLayoutPanel
            {
                Name = "tableSend",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The first two rows get fixed heights for the two combos. The message row takes all
            // remaining height, and the button row sizes to its contents.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(MakeCaption("Send to"), 0, 0);
            table.Controls.Add(_cmbTo, 1, 0);
            table.Controls.Add(MakeCaption("Copy from"), 0, 1);
            table.Controls.Add(fromRow, 1, 1);
            table.Controls.Add(insertRow, 1, 2);
            table.Controls.Add(MakeCaption("Message"), 0, 3);
            table.Controls.Add(_txtMessage, 1, 3);
            table.SetColumnSpan(buttons, 2);
            table.Controls.Add(buttons, 0, 4);
            Controls.Add(table);
            CancelButton = close;
            UiStyle.ApplyTo(this);
            Text = RevisionHistory.TitleBar + " - Send to AI";
        }

        private static string LabelFor(ConsoleSessionHost session)
        {
            return session.SessionId + "  " + session.TabLabel + "  (" + session.Provider.DisplayName + ")";
        }

        /// <summary>
        /// Matches by reference only, so an equal but different session object gives -1.
        /// </summary>
        private int IndexOf(ConsoleSessionHost session)
        {
            for (int index = 0; index < _sessions.Count; index++)
            {
                if (ReferenceEquals(_sessions[index], session)) return index;
            }

            return -1;
        }

        private static Button MakeButton(string name, string text)
        {
            return new Button
            {
                Name = name,
                Text = text,
                AutoSize = true,
                Padding = new Padding(16, 4, 16, 4),
                Margin = new Padding(6),
            };
        }

        private static Label MakeCaption(string text)
        {
            return new Label
            {
                Name = "lblSendCaption" + text.Replace(" ", string.Empty),
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 12, 16, 0),
            };
        }

        // Appends rather than replaces: the intended text may already be there, and throwing it
        // away to paste into is the kind of thing that happens once and ruins an afternoon.
        private void Insert(string text)
        {
            // Null or empty input adds nothing, not even a separator.
            if (string.IsNullOrEmpty(text)) return;
            // A newline is added only when text is already present. Inserting "def\n" into "abc"
            // leaves "abc" + NewLine + "def", because trailing whitespace on the inserted text is
            // trimmed.
            string separator = _txtMessage.TextLength > 0 ? System.Environment.NewLine : string.Empty;
            _txtMessage.AppendText(separator + text.TrimEnd());
            _txtMessage.Focus();
        }

        private void InsertClipboard()
        {
            // Any exception from reading the clipboard is caught and ignored, so the button then
            // simply inserts nothing.
            try
            {
                if (Clipboard.ContainsText()) Insert(Clipboard.GetText());
            }
            catch (System.Exception)
            {
            }
        }

        private void InsertScreen()
        {
            // Returns quietly when no session is selected, which is the case when the list is
            // empty.
            if (_cmbFrom.SelectedIndex < 0) return;
            ConsoleSessionHost source = _sessions[_cmbFrom.SelectedIndex];
            string screen = source.ReadScreen();
            // A null screen shows a message and leaves the text box unchanged.
            if (screen == null)
            {
                BigDialog.Show(this, "Could not read the screen of " + source.TabLabel + ".", RevisionHistory.TitleBar);
                return;
            }

            // The tab label goes on a header line of its own, so the receiving AI can tell where
            // the pasted screen came from.
            Insert("[screen of " + source.TabLabel + "]" + System.Environment.NewLine + screen);
        }

        private void sendButton_Click(object sender, System.EventArgs eventArgs)
        {
            // -1 here means no session could be selected, because the sessions list was empty.
            if (_cmbTo.SelectedIndex < 0)
            {
                BigDialog.Show(this, "Open an AI tab first.", RevisionHistory.TitleBar);
                return;
            }

            string message = _txtMessage.Text.Trim();
            // Whitespace-only text is dropped silently, without a message.
            if (message.Length == 0) return;

            ConsoleSessionHost target = _sessions[_cmbTo.SelectedIndex];
            // The checkbox state is passed along with the text. On failure the message stays in
            // the box so it can be sent again.
            if (!target.SendText(message, _chkEnter.Checked))
            {
                BigDialog.Show(this, "Could not type into " + target.TabLabel + ". Is the tab still open?", RevisionHistory.TitleBar);
                return;
            }

            // Clearing only after a successful send leaves the box ready for the next message.
            _txtMessage.Clear();
        }
    }
}
