/*
 * One proposed setting change from an import: Caption shows label, old and new value, and Selected
 * starts true.
 */
namespace DorroZo;

internal sealed class ReforgerImportLine
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string OldValue { get; init; } = "";
    public string NewValue { get; init; } = "";
    public string ApplyValue { get; init; } = "";
    public bool Selected { get; set; } = true;
    public string Caption => $"{this.Label}: {this.OldValue} → {this.NewValue}";
}
