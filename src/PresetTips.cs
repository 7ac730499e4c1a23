namespace DorroZo;

/// <summary>The tooltip of a preset in the editor's dropdown: its blurb, then every setting it writes.</summary>
internal static class PresetTips
{
    public static string Describe(SettingsPreset preset)
    {
        var lines = new List<string> { preset.Blurb };
        foreach (var (section, key, value) in preset.Changes)
        {
            lines.Add((section.Length == 0 ? key : section + "." + key) + " = " + value);
        }
        if (preset.SpawnRegions != null || preset.SpawnPoints != null)
        {
            lines.Add("Replaces the saved starting towns.");
        }
        return string.Join(Environment.NewLine, lines.Where(line => line.Length > 0));
    }
}
