/*
 * Shows a fixed reference text that names each key word and the steps it stands for, in a
 * read-only, wrapping, scrollable box. The text is a constant, and nothing in this tab runs any of
 * the steps.
 */
using System.Windows.Forms;

namespace AI_BUDDY;

/// <summary>Read-only list of the key words and what each one does.</summary>
internal sealed class KeyWordsTab : TabPage
{
    /// <summary>
    /// Line breaks are `\r\n` because a multiline `TextBox` breaks lines on CRLF. Each entry is a
    /// name line followed by its description, with blank lines between entries.
    /// </summary>
    private const string DefinitionText =
        "Claude does not run these. Each word goes to Grok, in the order you say them. A failure stops the rest.\r\n" +
        "\r\n" +
        "Release\r\n" +
        "\r\n" +
        "Push\r\n" +
        "Release build. If it succeeds, bump APP_REVISION, build again, commit, and push.\r\n" +
        "\r\n" +
        "Publish\r\n" +
        "Push gate (clean tree, HEAD matches origin), build the MSI, and copy AI_BUDDYSetup_Vn.nnn.msi to UploadFiles\\surfer Buddy.\r\n" +
        "\r\n" +
        "Upload\r\n" +
        "Run FileToHtmlDownloader, click Upload, and confirm downloads.example lists the new file.\r\n" +
        "\r\n" +
        "PPU\r\n" +
        "On a line by itself: Push, then Publish, then Upload.\r\n" +
        "\r\n" +
        "Mechanical\r\n" +
        "The current assembly.\r\n" +
        "\r\n" +
        "Explode\r\n" +
        "Exploded view: a PNG, and a short MP4 when Blender is installed. Does not assign SB part numbers.\r\n" +
        "\r\n" +
        "Status\r\n" +
        "Progress table, one row per part. Ref is the balloon on the exploded view. Does not assign SB part numbers.\r\n" +
        "\r\n" +
        "Section\r\n" +
        "A section view cut through the middle of the assembly.\r\n" +
        "\r\n" +
        "AddToSB\r\n" +
        "For each Status row, keep an SB part number already in the table. If the cell is empty, take the first free GEPart# at or above 410000, create that folder, and save DefaultLabelImage.jpg at 606 by 413. Alibre is not on this PC, so no .AD_PRT is written.\r\n";

    public KeyWordsTab()
    {
        Name = "tabKeyWords";
        Text = "Key Words";
        Padding = new Padding(16);
        UseVisualStyleBackColor = true;

        // Read-only, so the text can still be selected and copied but not edited. It fills the tab
        // and scrolls vertically when it overflows.
        var txtKeyWords = new TextBox
        {
            Name = "txtKeyWords",
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Text = DefinitionText,
        };

        Controls.Add(txtKeyWords);
    }
}
