namespace AI_BUDDY;

/// <summary>
/// The one large, readable font every form and tab uses.
/// </summary>
internal static class UiStyle
{
    public static Font Text { get; } = new("Segoe UI", 14f);

    /// <summary>
    /// Gives the font to the control and all its children. The caption is left alone.
    /// </summary>
    public static void ApplyTo(Control control)
    {
        control.Font = Text;
        foreach (Control child in control.Controls)
        {
            ApplyTo(child);
        }
    }
}
