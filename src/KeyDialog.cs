/*
 * A modal form that collects one provider's API key and stores it through `ProviderKeys`. `Ask`
 * builds the form, shows it and returns true only when the Save handler stored the key and set the
 * result to OK. Cancel, Escape, closing the window or a failed store all return false. The prompt
 * says whether a key is already stored, and the link opens the provider's key page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AI_BUDDY;

/// <summary>
/// Enter an API key on a readable form, with a link to the provider's key page.
/// </summary>
internal sealed class KeyDialog : Form
{
    private readonly IAiProvider _provider;
    private readonly TextBox _txtKey;

    private KeyDialog(IAiProvider provider)
    {
        _provider = provider;
        Font = UiStyle.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(900, 330);
        Padding = new Padding(24);

        var lblPrompt = new Label
        {
            Name = "lblKeyPrompt",
            Dock = DockStyle.Top,
            Height = 90,
            Text = provider.ApiKeyName + " for " + provider.DisplayName + "\n" +
                   (ProviderKeys.Has(provider.Id)
                       ? "A key is saved. Type a new one to replace it."
                       : "No key saved yet."),
        };

        // Masks the typed key.
        _txtKey = new TextBox
        {
            Name = "txtApiKey",
            Dock = DockStyle.Top,
            UseSystemPasswordChar = true,
        };

        var linkHelp = new LinkLabel
        {
            Name = "lnkGetKey",
            Dock = DockStyle.Top,
            Height = 48,
            Text = "Get a key: " + provider.ApiKeyHelpUrl,
        };
        linkHelp.LinkClicked += (_, _) => OpenUrl(provider.ApiKeyHelpUrl);

        var btnSave = new Button
        {
            Name = "btnKeySave",
            Text = "Save",
            AutoSize = true,
            Padding = new Padding(32, 6, 32, 6),
        };
        btnSave.Click += saveButton_Click;

        var btnCancel = new Button
        {
            Name = "btnKeyCancel",
            Text = "Cancel",
            AutoSize = true,
            Padding = new Padding(24, 6, 24, 6),
            DialogResult = DialogResult.Cancel,
        };

        // Flows from right to left, so Cancel, added first, sits rightmost with Save on its left.
        var panelButtons = new FlowLayoutPanel
        {
            Name = "panelKeyButtons",
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
        };
        panelButtons.Controls.Add(btnCancel);
        panelButtons.Controls.Add(btnSave);

        // Docking runs from the last added control to the first. The button panel takes the
        // bottom, then the prompt, key box and link stack down from the top in that order.
        Controls.Add(linkHelp);
        Controls.Add(_txtKey);
        Controls.Add(lblPrompt);
        Controls.Add(panelButtons);

        // Enter runs the Save handler. Escape presses Cancel, whose `DialogResult` closes the
        // form.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        UiStyle.ApplyTo(this);
        Text = $"{RevisionHistory.TitleBar} - {provider.ApiKeyName}";
    }

    /// <summary>True when a new key was saved.</summary>
    public static bool Ask(IWin32Window? owner, IAiProvider provider)
    {
        // A form shown with `ShowDialog` is not disposed when it closes, so `using` disposes it
        // after the result is read.
        using var dialog = new KeyDialog(provider);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private void saveButton_Click(object? sender, EventArgs eventArgs)
    {
        // Surrounding whitespace is dropped. A blank or whitespace-only entry keeps the dialog
        // open.
        string key = _txtKey.Text.Trim();
        if (key.Length == 0)
        {
            BigDialog.Show(this, "Paste the key first.", RevisionHistory.TitleBar);
            return;
        }

        try
        {
            ProviderKeys.Set(_provider.Id, key);
        }
        catch (Exception ex)
        {
            BigDialog.Show(
                this,
                "Could not save the key:\n" + ex.Message,
                RevisionHistory.TitleBar);
            // The dialog stays open after a failed store, so the user can retry or cancel.
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // Shell execution is needed for the system's default handler to open a URL.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception)
        {
            // The link did not open; the URL is in the dialog text, so it can be copied by hand.
        }
    }
}
