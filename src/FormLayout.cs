using System.Drawing;
using System.Windows.Forms;

namespace DorroZo;

/// <summary>The font the WinForms forms are laid out in, at a size relative to the base 9 pt.</summary>
internal static class FormLayout
{
    public static Font Ui(float relative = 1.0f, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", 9f * relative, style);
}

/// <summary>
/// Scales a WinForms form by the font size picked in Settings. A remembered form also gets back
/// the size and place it had when it was last closed in this run.
/// </summary>
internal static class UiScale
{
    private static readonly Dictionary<string, Rectangle> Placements = new();

    public static void Apply(Form form, bool remember = true)
    {
        float scale = (float)AppSettings.Load().FontScale;
        if (Math.Abs(scale - 1f) > 0.01f)
        {
            form.Scale(new SizeF(scale, scale));
            form.Font = new Font(form.Font.FontFamily, form.Font.Size * scale, form.Font.Style);
        }
        if (!remember)
        {
            return;
        }
        string key = form.GetType().FullName ?? form.Name;
        if (Placements.TryGetValue(key, out var bounds))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
        }
        form.FormClosed += (_, _) => Placements[key] = form.Bounds;
    }
}
