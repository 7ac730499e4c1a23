/*
 * Presets are fixed records of section, key and value changes, with optional spawn-region and
 * spawn-point text and a flag marking user-saved ones. StoredPreset is a mutable shape with
 * settable, nullable members for the same data.
 */
namespace DorroZo;

sealed class SettingsPreset
{
    public SettingsPreset(
        string name,
        string blurb,
        (string Section, string Key, string Value)[] changes,
        string? spawnRegions = null,
        string? spawnPoints = null,
        bool custom = false,
        string? path = null)
    {
        Name = name;
        Blurb = blurb;
        Changes = changes;
        SpawnRegions = spawnRegions;
        SpawnPoints = spawnPoints;
        Custom = custom;
        Path = path;
    }

    public string Name { get; }
    public string Blurb { get; }
    /// <summary>
    /// Each tuple is one edit: a section, which may be empty for keys outside any section, then a
    /// key and the value to write.
    /// </summary>
    public (string Section, string Key, string Value)[] Changes { get; }
    public string? SpawnRegions { get; }
    public string? SpawnPoints { get; }
    public bool Custom { get; }
    public string? Path { get; }

    public override string ToString()
    {
        // Custom presets get a suffix wherever they are shown through ToString, such as list
        // controls, so saved ones stand apart from built-in ones.
        return Custom ? Name + "  ·  saved" : Name;
    }
}

sealed class StoredPreset
{
    public string Name { get; set; } = "";
    public string? Blurb { get; set; }
    public List<StoredChange>? Changes { get; set; }
    public string? SpawnRegions { get; set; }
    public string? SpawnPoints { get; set; }
}
