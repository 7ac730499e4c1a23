/*
 * Builds the WinForms pieces the mod screens share: auto-sized buttons wired to a click handler,
 * links opened through the shell, an owner-drawn mod list and a modal one-line prompt. Each
 * PaintModList call adds one more DrawItem handler to the list, so it belongs once per list.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DorroZo;

/// <summary>Small pieces the mod forms and pages share: buttons, links, the mod list look and a text prompt.</summary>
internal static class ModUi
{
    public static Button MakeButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(4) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// UseShellExecute lets the shell choose the program for the URL instead of starting it as an
    /// executable.
    /// </summary>
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>Draws each mod by its text, red when it has a problem and blue when an update waits.</summary>
    public static void PaintModList(ListBox list)
    {
        list.DrawMode = DrawMode.OwnerDrawFixed;
        // Rows are the font height plus 6px, so a 15px font gives 21px rows.
        list.ItemHeight = list.Font.Height + 6;
        list.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // An index of -1 means there is no item to draw, so only the background is painted.
            if (e.Index < 0)
            {
                return;
            }
            object item = list.Items[e.Index];
            // Selection outranks both marks, and a problem outranks a waiting update, so a mod
            // with both shows red.
            Color color = (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText
                : item is WorkshopMod { Problem.Length: > 0 } ? Color.Firebrick
                : item is WorkshopMod { UpdateAvailable: true } ? Color.RoyalBlue
                : list.ForeColor;
            TextRenderer.DrawText(e.Graphics, item.ToString(), list.Font, e.Bounds, color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }

    /// <summary>Asks for one line of text; null when the user cancels.</summary>
    public static string? Prompt(IWin32Window owner, string title, string text)
    {
        using var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = FormLayout.Ui() };
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        var input = new TextBox { Width = 360 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([ok, cancel]);
        layout.Controls.AddRange([new Label { Text = text, AutoSize = true, MaximumSize = new Size(360, 0) }, input, buttons]);
        form.Controls.Add(layout);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The text is trimmed, so OK with only spaces returns an empty string rather than null;
        // Enter and Esc act as OK and Cancel.
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
    }
}
