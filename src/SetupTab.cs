/*
 * Shows the results of ToolChecks.RunAll as a four-column table (state, label, detail, optional
 * button), with a Refresh bar and a missing-tool count above it. RefreshChecks runs the checks on
 * a worker task and hands the result back to the UI thread with BeginInvoke, where ShowChecks
 * rebuilds every row. A row button either runs its DirectAction in this process and refreshes, or
 * starts its PowerShell script in a separate window and leaves refreshing to the user.
 */
namespace AI_BUDDY;

/// <summary>
/// The Setup tab: one row per check of ToolChecks.RunAll, with a button where the check offers a
/// fix. The checks run programs with long timeouts, so they run off the UI thread.
/// </summary>
internal sealed class SetupTab : TabPage
{
    private readonly IReadOnlyList<IAiProvider> _providers;
    /// <summary>
    /// Read again at every refresh, so the checks follow whichever project is selected at that
    /// moment.
    /// </summary>
    private readonly Func<string?> _projectFolder;
    private readonly TableLayoutPanel _rows;
    private readonly Label _lblSummary;
    private readonly Button _btnRefresh;

    public SetupTab(IReadOnlyList<IAiProvider> providers, Func<string?> projectFolder)
    {
        _providers = providers;
        _projectFolder = projectFolder;
        Name = "tabSetup";
        Text = "Setup";
        Padding = new Padding(8);
        UseVisualStyleBackColor = true;

        _btnRefresh = new Button
        {
            Name = "btnSetupRefresh",
            Text = "Refresh",
            AutoSize = true,
            Padding = new Padding(16, 2, 16, 2),
            Margin = new Padding(0, 4, 16, 4),
        };
        _btnRefresh.Click += (_, _) => RefreshChecks();
        _lblSummary = new Label
        {
            Name = "lblSetupSummary",
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 0),
        };
        FlowLayoutPanel bar = new()
        {
            Name = "panelSetupBar",
            Dock = DockStyle.Top,
            AutoSize = true,
        };
        bar.Controls.Add(_btnRefresh);
        bar.Controls.Add(_lblSummary);

        _rows = new TableLayoutPanel
        {
            Name = "tableSetupChecks",
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 4,
        };
        // State and label size to their text, the detail column takes the remaining width, and the
        // button column sizes to its button.
        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // The rows are added before the bar, so docking gives the bar the top strip.
        Controls.Add(_rows);
        Controls.Add(bar);
        // The font is applied after all children are added so they all get it; rows made later get
        // it in ShowChecks.
        UiStyle.ApplyTo(this);
    }

    /// <summary>Runs every check again for the project selected now.</summary>
    public void RefreshChecks()
    {
        // Refresh stays disabled while a run is in flight so a second run cannot start; ShowChecks
        // or the failure path enables it again.
        _btnRefresh.Enabled = false;
        _lblSummary.Text = "Checking...";
        // The folder is read here on the UI thread, before the worker starts.
        string? folder = _projectFolder();
        _ = Task.Run(() => ToolChecks.RunAll(_providers, folder))
            .ContinueWith(task =>
            {
                // The continuation runs off the UI thread; if the tab was disposed meanwhile it
                // has no handle to invoke on, so the result is dropped.
                if (IsDisposed)
                    return;
                BeginInvoke(() =>
                {
                    // On failure only the base exception's message is shown, and the previous rows
                    // stay in place.
                    if (task.IsFaulted)
                    {
                        _lblSummary.Text = "The checks failed: " + task.Exception!.GetBaseException().Message;
                        _btnRefresh.Enabled = true;
                        return;
                    }
                    ShowChecks(task.Result);
                });
            });
    }

    private void ShowChecks(List<SetupCheck> checks)
    {
        _rows.SuspendLayout();
        // Disposing a control also removes it from its parent's Controls, so repeatedly taking
        // index 0 empties the table and frees the old cells.
        while (_rows.Controls.Count > 0)
        {
            _rows.Controls[0].Dispose();
        }
        // The row styles are rebuilt so there is exactly one auto-size style per check.
        _rows.RowStyles.Clear();
        _rows.RowCount = checks.Count;
        for (int row = 0; row < checks.Count; row++)
        {
            SetupCheck check = checks[row];
            _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _rows.Controls.Add(MakeCell(check.State.ToString(), StateColor(check.State)), 0, row);
            _rows.Controls.Add(MakeCell(check.Label, SystemColors.ControlText), 1, row);
            _rows.Controls.Add(MakeCell(check.Detail, SystemColors.ControlText), 2, row);
            if (check.ActionText is not null)
            {
                Button action = new()
                {
                    Name = "btnSetupAction" + row,
                    Text = check.ActionText,
                    AutoSize = true,
                    Padding = new Padding(12, 2, 12, 2),
                };
                // The lambda captures this iteration's check, so each button acts on its own row.
                action.Click += (_, _) => RunAction(check);
                _rows.Controls.Add(action, 3, row);
            }
        }
        // The new cells get the shared font before layout resumes.
        UiStyle.ApplyTo(_rows);
        _rows.ResumeLayout();

        // The summary counts only checks flagged CountsAsMissingTool, not rows in the Missing
        // state; two flagged checks give "2 tool(s) missing.".
        int missing = checks.Count(check => check.CountsAsMissingTool);
        _lblSummary.Text = missing == 0 ? "No tools are missing." : missing + " tool(s) missing.";
        _btnRefresh.Enabled = true;
    }

    /// <summary>
    /// A maximum width of 900 with height 0 lets long text wrap onto more lines instead of widening
    /// its column.
    /// </summary>
    private static Label MakeCell(string text, Color color) => new()
    {
        Text = text,
        ForeColor = color,
        AutoSize = true,
        MaximumSize = new Size(900, 0),
        Margin = new Padding(0, 8, 16, 8),
    };

    /// <summary>
    /// Any state other than Ok or Missing shows in dark goldenrod.
    /// </summary>
    private static Color StateColor(SetupState state) => state switch
    {
        SetupState.Ok => Color.DarkGreen,
        SetupState.Missing => Color.DarkRed,
        _ => Color.DarkGoldenrod,
    };

    /// <summary>
    /// Work done in this process refreshes the list at once; a script opens its own window, and
    /// Refresh shows what it changed.
    /// </summary>
    private void RunAction(SetupCheck check)
    {
        try
        {
            if (check.DirectAction is not null)
            {
                // DirectAction takes precedence, so a check that has both runs only the direct
                // action.
                check.DirectAction();
                RefreshChecks();
            }
            else if (check.ActionScript is not null)
            {
                // Any returned process handle is disposed at once while the script window keeps
                // running, and no refresh follows.
                ProcessRunner.RunInPowerShellWindow(check.ActionScript, check.ActionFolder)?.Dispose();
            }
        }
        catch (Exception exception)
        {
            // A failure from either kind of action is shown in a dialog over the owning form
            // instead of escaping the click handler.
            BigDialog.Show(FindForm(), exception.Message, RevisionHistory.TitleBar);
        }
    }
}
