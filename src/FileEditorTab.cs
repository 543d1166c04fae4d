/*
 * Shows one text file in a tab, tracks whether it has unsaved edits and writes it back on demand.
 * The constructor builds a toolbar over a rich text box. It then fills the box from a template,
 * when the file is missing and a template was given, or from the file itself. The `_loading` flag
 * keeps programmatic loads from counting as edits, so `_dirty` changes only through user typing, a
 * template seed, `LoadText` or a successful `Save`. `UpdateTitle` copies `_dirty` into the tab
 * caption and the Save button. The owner calls `ConfirmClose` before closing the tab.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AI_BUDDY;

/// <summary>
/// One editable file shown as a tab.
/// Nothing is saved unless Save is pressed or the user agrees to save when closing.
/// </summary>
internal sealed class FileEditorTab : TabPage
{
    private readonly RichTextBox _editor;
    private readonly TextBox _txtFind;
    private readonly Button _btnSave;
    private readonly string _title;
    /// <summary>
    /// Set only while `LoadText` replaces the text, so the `TextChanged` handler ignores that
    /// change.
    /// </summary>
    private bool _loading;
    private bool _dirty;

    public string FilePath { get; }

    public bool IsDirty => _dirty;

    public FileEditorTab(string filePath, string title, string? templateWhenMissing)
    {
        // Relative paths are resolved against the current directory, so the label and every
        // message show the absolute path.
        FilePath = Path.GetFullPath(filePath);
        _title = title;

        Name = "tabEditor";
        Padding = new Padding(8);
        UseVisualStyleBackColor = true;

        // Small in-file find.
        _txtFind = new TextBox
        {
            Name = "txtEditorFind",
            Width = 360,
            PlaceholderText = "Find",
            Margin = new Padding(0, 6, 8, 6),
        };
        _txtFind.KeyDown += (_, keyArgs) =>
        {
            if (keyArgs.KeyCode != Keys.Enter)
            {
                return;
            }

            // Stops the Enter key from reaching the single-line find box after it has started a
            // search.
            keyArgs.SuppressKeyPress = true;
            FindNext();
        };

        Button btnFind = MakeButton("btnEditorFind", "Find");
        btnFind.Click += (_, _) => FindNext();

        Button btnSelectAll = MakeButton("btnEditorSelectAll", "Select All");
        btnSelectAll.Click += (_, _) =>
        {
            _editor.Focus();
            _editor.SelectAll();
        };

        Button btnDelete = MakeButton("btnEditorDelete", "Delete selected");
        btnDelete.Click += (_, _) =>
        {
            // With no selection nothing changes. A deletion raises `TextChanged`, so the tab is
            // marked as changed.
            if (_editor.SelectionLength > 0)
            {
                _editor.SelectedText = string.Empty;
            }
        };

        Button btnReload = MakeButton("btnEditorReload", "Reload");
        btnReload.Click += (_, _) => Reload(askFirst: true);

        _btnSave = MakeButton("btnEditorSave", "Save");
        _btnSave.Click += (_, _) => Save();

        var lblPath = new Label
        {
            Name = "lblEditorPath",
            Text = FilePath,
            AutoSize = true,
            Margin = new Padding(16, 14, 0, 0),
        };

        var bar = new FlowLayoutPanel
        {
            Name = "panelEditorBar",
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
        };
        bar.Controls.Add(_txtFind);
        bar.Controls.Add(btnFind);
        bar.Controls.Add(btnSelectAll);
        bar.Controls.Add(btnDelete);
        bar.Controls.Add(btnReload);
        bar.Controls.Add(_btnSave);
        bar.Controls.Add(lblPath);

        _editor = new RichTextBox
        {
            Name = "rtfEditor",
            Dock = DockStyle.Fill,
            AcceptsTab = true,
            DetectUrls = false,
            WordWrap = true,
            HideSelection = false,
        };
        _editor.TextChanged += (_, _) =>
        {
            if (_loading)
            {
                return;
            }

            _dirty = true;
            UpdateTitle();
        };

        // The bar is added after the editor, so it is docked first and takes the top strip. The
        // Fill editor gets the rest.
        Controls.Add(_editor);
        Controls.Add(bar);

        UiStyle.ApplyTo(this);
        // Assigned after `ApplyTo`, so this font is the last one set on the editor.
        _editor.Font = UiStyle.Text;

        // A seeded template counts as unsaved: `_dirty` is set after `LoadText` clears it, so Save
        // is enabled and closing asks to save. A missing file with no template loads as empty,
        // clean text.
        if (!File.Exists(FilePath) && templateWhenMissing is not null)
        {
            LoadText(templateWhenMissing);
            _dirty = true;
        }
        else
        {
            Reload(askFirst: false);
        }

        UpdateTitle();
    }

    private static Button MakeButton(string name, string text)
    {
        return new Button
        {
            Name = name,
            Text = text,
            AutoSize = true,
            Padding = new Padding(12, 2, 12, 2),
            Margin = new Padding(0, 4, 8, 4),
        };
    }

    private void LoadText(string text)
    {
        _loading = true;
        // Line endings are cut to `\n`, so "a\r\nb" loads as "a\nb".
        _editor.Text = text.Replace("\r\n", "\n");
        // Applies the editor font to all the text, then collapses the selection to the start.
        _editor.SelectAll();
        _editor.SelectionFont = UiStyle.Text;
        _editor.Select(0, 0);
        _loading = false;
        _dirty = false;
    }

    private void Reload(bool askFirst)
    {
        // Asks only when there are unsaved edits. Answering no keeps them untouched.
        if (askFirst && _dirty
            && !BigDialog.AskYesNo(
                FindForm(),
                $"Discard your changes and reload {_title}?",
                RevisionHistory.TitleBar))
        {
            return;
        }

        try
        {
            LoadText(File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty);
        }
        catch (Exception ex)
        {
            // If the read fails, `LoadText` never runs, so the previous text and dirty state stay
            // as they were.
            BigDialog.Show(
                FindForm(),
                $"Could not read {FilePath}:\n{ex.Message}",
                RevisionHistory.TitleBar);
        }

        UpdateTitle();
    }

    /// <summary>Write the editor back to the file. True on success.</summary>
    public bool Save()
    {
        try
        {
            // Creates any missing folders so a new file can be saved. A path with no directory
            // part skips this step.
            string? dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Every line ending is first made `\n` and then `Environment.NewLine`, so "a\r\nb" and
            // "a\nb" are written the same way.
            File.WriteAllText(FilePath, _editor.Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            _dirty = false;
            UpdateTitle();
            return true;
        }
        catch (Exception ex)
        {
            BigDialog.Show(
                FindForm(),
                $"Could not save {FilePath}:\n{ex.Message}",
                RevisionHistory.TitleBar);
            // A failed save leaves `_dirty` set, so the edits still count as unsaved.
            return false;
        }
    }

    /// <summary>True when it is safe to close (saved or the user said no).</summary>
    public bool ConfirmClose()
    {
        if (!_dirty)
        {
            return true;
        }

        // Answering no discards the edits and allows the close. Answering yes allows it only if
        // `Save` succeeds.
        if (!BigDialog.AskYesNo(
            FindForm(),
            $"Save changes to {_title}?\n{FilePath}",
            RevisionHistory.TitleBar))
        {
            return true;
        }

        return Save();
    }

    public void FocusEditor()
    {
        _editor.Focus();
    }

    private void FindNext()
    {
        string target = _txtFind.Text;
        if (target.Length == 0)
        {
            return;
        }

        // The search starts after the current selection, so pressing Find again moves past the
        // last match. If nothing is found and the search did not start at 0, it wraps once to the
        // beginning.
        int start = _editor.SelectionStart + _editor.SelectionLength;
        int index = _editor.Find(target, start, RichTextBoxFinds.None);
        if (index < 0 && start > 0)
        {
            index = _editor.Find(target, 0, RichTextBoxFinds.None);
        }

        // `Find` selects the match. `HideSelection` is false, so the match stays visible, and
        // focus moves only when there was a hit.
        if (index >= 0)
        {
            _editor.Focus();
        }
    }

    private void UpdateTitle()
    {
        // For example, a tab titled "notes" with unsaved edits reads "notes *".
        Text = _title + (_dirty ? " *" : string.Empty);
        _btnSave.Enabled = _dirty;
    }
}
