/*
 * Holds settings-import preview rows: each line pairs a setting's current and incoming value with
 * the value to apply, and is selected by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>Pre-apply preview for adding saved settings to an existing Valheim server.</summary>
internal sealed class ValheimImportLine
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string OldValue { get; init; }
    public required string NewValue { get; init; }
    public required string ApplyValue { get; init; }
    public bool Selected { get; set; } = true;
    /// <summary>
    /// A blank value appears as "(blank)". For example, Label Port, old "" and new 2456 give "Port:
    /// (blank)  →  2456".
    /// </summary>
    public string Summary => Label + ": " + Shown(OldValue) + "  →  " + Shown(NewValue);

    private static string Shown(string value) => value.Length == 0 ? "(blank)" : value;
}

internal sealed class ValheimImportPreview
{
    public List<string> Warnings { get; } = [];
    public List<ValheimImportLine> Lines { get; } = [];
}
