/*
 * Asks which lines of a Valheim settings import to apply: the warnings above a tick per line;
 * unticked lines are not applied.
 */
using System.Windows;

namespace DorroZo;

internal static class ValheimImportDialog
{
    public static bool Confirm(Window? owner, ValheimImportPreview preview)
    {
        var picks = preview.Lines.Select(line => new ChangePick { Label = line.Summary }).ToList();
        var hint = preview.Lines.Count == 0 ? "Nothing in this file is different." : string.Join(Environment.NewLine, preview.Warnings.Append("Tick the changes to import."));
        if (!EditorDialogs.PickChanges(owner, "Import Valheim settings", hint, picks)) return false;
        for (var i = 0; i < picks.Count; i++) preview.Lines[i].Selected = picks[i].IsChecked;
        return true;
    }
}
