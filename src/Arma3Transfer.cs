/*
 * Backs up an Arma 3 server's profiles, missions and settings files, and moves its settings
 * between the live server, named preset JSON files and .solvirel zip archives (settings.json and
 * manifest.json). Arma3Installer.Fields decides which keys travel. Imports go through ReadImport,
 * Confirm and Apply; Apply validates a copy first and snapshots the current files to
 * backups/last-import, which Undo copies back.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Windows;

namespace DorroZo;

internal static class Arma3Transfer
{
    private static JsonSerializerOptions Json() => new() { WriteIndented = true };

    /// <summary>Copies profiles, MPMissions, server.cfg, the start script and the settings into backups/&lt;time&gt;.</summary>
    public static string Backup(Arma3Server server)
    {
        var folder = ReforgerTransfer.NewBackupFolder(server.InstallRoot);
        ReforgerTransfer.CopyTree(server.ProfilesDir, Path.Combine(folder, "profiles"));
        ReforgerTransfer.CopyTree(server.MissionsDir, Path.Combine(folder, "MPMissions"));
        Snapshot(server, folder);
        return folder;
    }

    public static void SavePreset(Arma3Server server, string name, bool includePasswords)
    {
        var path = ReforgerTransfer.PresetPath(server.InstallRoot, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Changes(server, includePasswords, null), Json()));
    }

    public static void ApplyPreset(Arma3Server server, string name)
    {
        var path = ReforgerTransfer.PresetPath(server.InstallRoot, name);
        if (!File.Exists(path)) throw new FileNotFoundException("That preset was not found.", path);
        var preview = new ReforgerImportPreview();
        foreach (var item in JsonSerializer.Deserialize<List<StoredChange>>(File.ReadAllText(path)) ?? new())
            if (!string.IsNullOrWhiteSpace(item.Key))
                preview.Lines.Add(new ReforgerImportLine { Key = item.Key, ApplyValue = item.Value ?? "" });
        Apply(server, preview);
    }

    /// <summary>A null or empty categories collection exports every category.</summary>
    public static void Export(Arma3Server server, string path, bool includePasswords, IReadOnlyCollection<string>? categories)
    {
        WriteArchive(path, Changes(server, includePasswords, categories), "arma3", includePasswords);
    }

    /// <summary>A .solvirel zip: the changes as settings.json, and manifest.json marked with the game.</summary>
    internal static void WriteArchive(string path, List<StoredChange> changes, string game, bool includePasswords)
    {
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        ReforgerTransfer.WriteEntry(zip, "settings.json", JsonSerializer.Serialize(changes, Json()));
        ReforgerTransfer.WriteEntry(zip, "manifest.json", JsonSerializer.Serialize(new ExportManifest
        {
            GameBuild = 0, SolvirelVersion = game, Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Categories = changes.Select(change => change.Section ?? "").Distinct().ToList(), PasswordsIncluded = includePasswords
        }, Json()));
    }

    /// <summary>The changes of a .solvirel zip; a manifest of another game, or none, adds a warning.</summary>
    internal static List<StoredChange> ReadArchive(string path, string game, string gameName, List<string> warnings)
    {
        using var zip = ZipFile.OpenRead(path);
        var changes = JsonSerializer.Deserialize<List<StoredChange>>(ReforgerTransfer.ReadText(zip.GetEntry("settings.json")
            ?? throw new InvalidDataException("The .solvirel file has no settings.json."))) ?? new();
        var manifest = zip.GetEntry("manifest.json") is { } entry ? JsonSerializer.Deserialize<ExportManifest>(ReforgerTransfer.ReadText(entry)) : null;
        if (manifest == null || !manifest.SolvirelVersion.Equals(game, StringComparison.OrdinalIgnoreCase))
            warnings.Add("This file was not exported from " + gameName + ". Importing it can write the wrong settings.");
        return changes;
    }

    /// <summary>The lines of an export that differ from the server; passwords show only as set or blank.</summary>
    public static ReforgerImportPreview ReadImport(Arma3Server server, string path)
    {
        var preview = new ReforgerImportPreview();
        foreach (var change in ReadArchive(path, "arma3", "Arma 3", preview.Warnings))
        {
            var field = Arma3Installer.Fields.FirstOrDefault(item => item.Key.Equals(change.Key ?? "", StringComparison.OrdinalIgnoreCase));
            if (field.Key == null) continue;
            var value = change.Value ?? "";
            var current = Arma3Installer.ReadValue(server, field.Key);
            if (current.Equals(value, StringComparison.Ordinal)) continue;
            preview.Lines.Add(new ReforgerImportLine
            {
                Key = field.Key, Label = field.Key,
                OldValue = field.Secret ? ReforgerTransfer.Hidden(current) : ReforgerTransfer.Short(current),
                NewValue = field.Secret ? ReforgerTransfer.Hidden(value) : ReforgerTransfer.Short(value),
                ApplyValue = value
            });
        }
        return preview;
    }

    /// <summary>Shows the warnings and a tick per line; unticked lines are not applied.</summary>
    public static bool Confirm(Window? owner, ReforgerImportPreview preview)
    {
        var picks = preview.Lines.Select(line => new ChangePick { Label = line.Caption }).ToList();
        var hint = preview.Lines.Count == 0 ? "Nothing in this file is different." : string.Join(Environment.NewLine, preview.Warnings.Append("Tick the changes to import."));
        if (!EditorDialogs.PickChanges(owner, "Import Arma 3 settings", hint, picks)) return false;
        for (var i = 0; i < picks.Count; i++) preview.Lines[i].Selected = picks[i].IsChecked;
        return true;
    }

    /// <summary>Applies the ticked lines to a copy, validates it, snapshots the files for Undo and writes.</summary>
    public static void Apply(Arma3Server server, ReforgerImportPreview preview)
    {
        var candidate = JsonSerializer.Deserialize<Arma3Server>(JsonSerializer.Serialize(server))!;
        candidate.InstallRoot = server.InstallRoot;
        foreach (var line in preview.Lines) if (line.Selected) Arma3Installer.WriteValue(candidate, line.Key, line.ApplyValue);
        var problem = Arma3Installer.Validate(candidate);
        if (problem != null) throw new InvalidOperationException(problem);
        Snapshot(server, Path.Combine(server.InstallRoot, "backups", "last-import"));
        CopyFields(candidate, server);
        Arma3Installer.WriteFiles(server, false);
    }

    /// <summary>Puts back the files from before the last import; false when there is none.</summary>
    public static bool Undo(Arma3Server server)
    {
        var folder = Path.Combine(server.InstallRoot, "backups", "last-import");
        var settings = Path.Combine(folder, Path.GetFileName(server.SettingsPath));
        var config = Path.Combine(folder, Path.GetFileName(server.ConfigPath));
        if (!File.Exists(settings) && !File.Exists(config)) return false;
        ReforgerTransfer.CopyFile(settings, server.SettingsPath);
        ReforgerTransfer.CopyFile(config, server.ConfigPath);
        ReforgerTransfer.CopyFile(Path.Combine(folder, Path.GetFileName(server.StartBat)), server.StartBat);
        if (File.Exists(server.SettingsPath) && JsonSerializer.Deserialize<Arma3Server>(File.ReadAllText(server.SettingsPath)) is { } saved)
            CopyFields(saved, server);
        if (File.Exists(server.ConfigPath)) Arma3Installer.ReadConfig(server);
        return true;
    }

    private static void CopyFields(Arma3Server from, Arma3Server to)
    {
        foreach (var field in Arma3Installer.Fields) Arma3Installer.WriteValue(to, field.Key, Arma3Installer.ReadValue(from, field.Key));
        to.ServerName = to.Hostname;
    }

    private static List<StoredChange> Changes(Arma3Server server, bool includePasswords, IReadOnlyCollection<string>? categories)
    {
        return Arma3Installer.Fields
            .Where(field => (categories == null || categories.Count == 0 || categories.Contains(field.Category)) && (includePasswords || !field.Secret))
            .Select(field => new StoredChange { Section = field.Category, Key = field.Key, Value = Arma3Installer.ReadValue(server, field.Key) })
            .ToList();
    }

    private static void Snapshot(Arma3Server server, string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in new[] { server.ConfigPath, server.StartBat, server.SettingsPath })
            ReforgerTransfer.CopyFile(file, Path.Combine(folder, Path.GetFileName(file)));
    }
}
