namespace DorroZo;

/// <summary>Where a setting goes on Palworld's settings dialog.</summary>
internal sealed record PalField(
    string Group,
    string Key,
    string Label,
    string Help,
    PalValueKind Kind,
    string Default,
    string[]? Choices = null,
    double? Min = null,
    double? Max = null);
