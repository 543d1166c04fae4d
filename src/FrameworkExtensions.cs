using System.Runtime.CompilerServices;

namespace AI_BUDDY;

/// <summary>
/// Members the code calls that .NET Framework 4.8 does not have and Polyfill does not give.
/// </summary>
internal static class FrameworkExtensions
{
    /// <summary>
    /// The grey placeholder label of each text box that has one.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint value)
    {
        public int ToInt32() => ((IntPtr)value).ToInt32();
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// Grey text shown over the box while it is empty. A label inside the box carries it, so
        /// it works on single- and multi-line boxes alike and never becomes the box's Text.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out Label? label) ? label.Text : string.Empty;
            set
            {
                if (!Placeholders.TryGetValue(textBox, out Label? label))
                {
                    label = new Label
                    {
                        Name = textBox.Name + "Placeholder",
                        Dock = DockStyle.Fill,
                        ForeColor = SystemColors.GrayText,
                        BackColor = SystemColors.Window,
                        Cursor = Cursors.IBeam,
                    };
                    Label shown = label;
                    shown.Click += (_, _) => textBox.Focus();
                    textBox.TextChanged += (_, _) => shown.Visible = textBox.TextLength == 0;
                    textBox.Controls.Add(shown);
                    Placeholders.Add(textBox, shown);
                }
                label.Text = value;
                label.Visible = textBox.TextLength == 0;
            }
        }
    }
}
