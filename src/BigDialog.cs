/*
 * Builds modal, auto-sizing dialogs in code: a one-column table holds a wrapping label above
 * either a single OK button or a nested two-column Yes/No button table. Both methods create a
 * fresh form and style it through UiStyle.ApplyTo after every control is attached. They show it
 * centered on the owner when one is given, or on the screen otherwise, and dispose it on return.
 */
using System.Windows.Forms;

namespace AI_BUDDY;

/// <summary>
///  Message box replacement sized for 85-year-old eyes: readable font, text that wraps, proper scaling.
/// </summary>
internal static class BigDialog
{
	/// <summary>
	/// The two auto-sized rows let the form shrink or grow to fit the text and the buttons.
	/// </summary>
	public static void Show(IWin32Window? owner, string text, string title)
	{
		using Form form = new()
		{
			Text = title,
			Font = UiStyle.Text,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Padding = new Padding(24)
		};

		TableLayoutPanel panel = new()
		{
			AutoSize = true,
			ColumnCount = 1,
			RowCount = 2,
			Dock = DockStyle.Fill
		};
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

		Label label = new()
		{
			Text = text,
			AutoSize = true,
			MaximumSize = new System.Drawing.Size(780, 0),
			Font = UiStyle.Text,
			Padding = new Padding(0, 0, 0, 20)
		};

		Button ok = new()
		{
			Text = "OK",
			DialogResult = DialogResult.OK,
			AutoSize = true,
			Font = UiStyle.Text,
			Padding = new Padding(24, 8, 24, 8),
			Anchor = AnchorStyles.None
		};

		// Enter closes the dialog through OK, and the result is ignored below, so every way of
		// closing behaves the same.
		form.AcceptButton = ok;
		panel.Controls.Add(label, 0, 0);
		panel.Controls.Add(ok, 0, 1);
		form.Controls.Add(panel);
		UiStyle.ApplyTo(form);

		_ = owner is null ? form.ShowDialog() : form.ShowDialog(owner);
	}

	/// <summary>
	///  Asks a Yes/No question; returns true only when the user clicks Yes.
	/// </summary>
	public static bool AskYesNo(IWin32Window? owner, string text, string title)
	{
		using Form form = new()
		{
			Text = title,
			Font = UiStyle.Text,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Padding = new Padding(24)
		};

		TableLayoutPanel panel = new()
		{
			AutoSize = true,
			ColumnCount = 1,
			RowCount = 2,
			Dock = DockStyle.Fill
		};
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

		Label label = new()
		{
			Text = text,
			AutoSize = true,
			MaximumSize = new System.Drawing.Size(780, 0),
			Font = UiStyle.Text,
			Padding = new Padding(0, 0, 0, 20)
		};

		Button yes = new()
		{
			Text = "Yes",
			DialogResult = DialogResult.Yes,
			AutoSize = true,
			Font = UiStyle.Text,
			Padding = new Padding(24, 8, 24, 8),
			Margin = new Padding(8, 0, 8, 0)
		};

		Button no = new()
		{
			Text = "No",
			DialogResult = DialogResult.No,
			AutoSize = true,
			Font = UiStyle.Text,
			Padding = new Padding(24, 8, 24, 8),
			Margin = new Padding(8, 0, 8, 0)
		};

		TableLayoutPanel buttons = new()
		{
			AutoSize = true,
			ColumnCount = 2,
			RowCount = 1,
			Anchor = AnchorStyles.None
		};
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		buttons.Controls.Add(yes, 0, 0);
		buttons.Controls.Add(no, 1, 0);

		form.AcceptButton = yes;
		// Escape maps to No, and closing from the title bar yields Cancel, which also counts as
		// false below.
		form.CancelButton = no;
		panel.Controls.Add(label, 0, 0);
		panel.Controls.Add(buttons, 0, 1);
		form.Controls.Add(panel);
		UiStyle.ApplyTo(form);

		return (owner is null ? form.ShowDialog() : form.ShowDialog(owner)) == DialogResult.Yes;
	}
}
