/*
 * Plain data shapes with settable properties for moving settings in and out: an export manifest,
 * loose section, key and value triples, the imported result with its game build and spawn text,
 * and a note of which files existed before an import.
 */
using System.IO.Compression;
using System.Text.Json;

namespace DorroZo;

sealed class ExportManifest
{
    public string SolvirelVersion { get; set; } = "";
    public string Exported { get; set; } = "";
    public int GameBuild { get; set; }
    public List<string> Categories { get; set; } = new();
    public bool PasswordsIncluded { get; set; }
}

sealed class StoredChange
{
    /// <summary>
    /// Every member is nullable, so code reading these triples must handle missing parts.
    /// </summary>
    public string? Section { get; set; }
    public string? Key { get; set; }
    public string? Value { get; set; }
}

sealed class ImportedSettings
{
    public int GameBuild { get; set; }
    public List<StoredChange> Changes { get; set; } = new();
    public string? SpawnRegions { get; set; }
    public string? SpawnPoints { get; set; }
}

sealed class ImportBackupNote
{
    public List<ImportBackupFile> Files { get; set; } = new();
}

sealed class ImportBackupFile
{
    public string Name { get; set; } = "";
    public bool Existed { get; set; }
}
