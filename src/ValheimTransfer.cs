/*
 * Backs up a Valheim server's saves and start script, and moves its launch settings between the
 * live server, named preset JSON files and .solvirel zip archives (settings.json and
 * manifest.json). ValheimSettings.Fields decides which keys travel; the join password is left out
 * of presets, and of exports unless asked for. Imports go through ReadImport, the confirm dialog
 * and ApplyImport, which validates a copy first and snapshots the current files to
 * backups/last-import for Undo.
 */
using System.Text.Json;

namespace DorroZo;

internal static class ValheimTransfer
{
    private static JsonSerializerOptions Json() => new() { WriteIndented = true };

    /// <summary>Copies the saves folder into backups/&lt;time&gt;/world with Start-Valheim.bat beside it.</summary>
    public static string BackupWorld(ValheimServer server)
    {
        var folder = ReforgerTransfer.NewBackupFolder(server.InstallRoot);
        ReforgerTransfer.CopyTree(server.WorldsDir, Path.Combine(folder, "world"));
        ReforgerTransfer.CopyFile(server.StartBat, Path.Combine(folder, Path.GetFileName(server.StartBat)));
        return folder;
    }

    public static void SavePreset(ValheimServer server, string name)
    {
        var path = ReforgerTransfer.PresetPath(server.InstallRoot, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Changes(server, false, null), Json()));
    }

    /// <summary>Applies every value of the preset; the current join password stays.</summary>
    public static void LoadPreset(ValheimServer server, string name)
    {
        var path = ReforgerTransfer.PresetPath(server.InstallRoot, name);
        if (!File.Exists(path)) throw new FileNotFoundException("That preset was not found.", path);
        var preview = new ValheimImportPreview();
        foreach (var item in JsonSerializer.Deserialize<List<StoredChange>>(File.ReadAllText(path)) ?? new())
            if (!string.IsNullOrWhiteSpace(item.Key))
                preview.Lines.Add(new ValheimImportLine { Key = item.Key, Label = item.Key, OldValue = "", NewValue = "", ApplyValue = item.Value ?? "" });
        ApplyImport(server, preview);
    }

    public static List<string> PresetNames(ValheimServer server)
    {
        var folder = Path.Combine(server.InstallRoot, "presets");
        if (!Directory.Exists(folder)) return new();
        return Directory.GetFiles(folder, "*.json").Select(file => Path.GetFileNameWithoutExtension(file)).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A null or empty categories collection exports every group.</summary>
    public static void Export(ValheimServer server, string path, bool includePasswords, IReadOnlyCollection<string>? categories = null)
    {
        Arma3Transfer.WriteArchive(path, Changes(server, includePasswords, categories), "valheim", includePasswords);
    }

    /// <summary>The lines of an export that differ from the server; the password shows only as set or blank.</summary>
    public static ValheimImportPreview ReadImport(ValheimServer server, string path)
    {
        var preview = new ValheimImportPreview();
        foreach (var change in Arma3Transfer.ReadArchive(path, "valheim", "Valheim", preview.Warnings))
        {
            var field = ValheimSettings.Fields.FirstOrDefault(item => item.Key.Equals(change.Key ?? "", StringComparison.OrdinalIgnoreCase));
            if (field == null) continue;
            var value = change.Value ?? "";
            var current = ValheimSettings.Read(server, field.Key);
            if (current.Equals(value, StringComparison.Ordinal)) continue;
            var secret = field.Key == "password";
            preview.Lines.Add(new ValheimImportLine
            {
                Key = field.Key, Label = field.Label,
                OldValue = secret ? ReforgerTransfer.Hidden(current) : ReforgerTransfer.Short(current),
                NewValue = secret ? ReforgerTransfer.Hidden(value) : ReforgerTransfer.Short(value),
                ApplyValue = value
            });
        }
        return preview;
    }

    /// <summary>Applies the ticked lines to a copy, validates it, snapshots the files for Undo and writes.</summary>
    public static void ApplyImport(ValheimServer server, ValheimImportPreview preview)
    {
        var candidate = JsonSerializer.Deserialize<ValheimServer>(JsonSerializer.Serialize(server))!;
        foreach (var line in preview.Lines) if (line.Selected) Put(candidate, line.Key, line.ApplyValue);
        var problem = ValheimSettings.Validate(candidate);
        if (problem != null) throw new InvalidOperationException(problem);
        var folder = Path.Combine(server.InstallRoot, "backups", "last-import");
        Directory.CreateDirectory(folder);
        foreach (var file in new[] { server.SettingsPath, server.StartBat })
            ReforgerTransfer.CopyFile(file, Path.Combine(folder, Path.GetFileName(file)));
        foreach (var field in ValheimSettings.Fields) Put(server, field.Key, ValheimSettings.Read(candidate, field.Key));
        ValheimInstaller.WriteLaunchFiles(server);
    }

    /// <summary>Puts back the files and settings from before the last import; false when there is none.</summary>
    public static bool Undo(ValheimServer server)
    {
        var folder = Path.Combine(server.InstallRoot, "backups", "last-import");
        var settings = Path.Combine(folder, Path.GetFileName(server.SettingsPath));
        if (!File.Exists(settings)) return false;
        ReforgerTransfer.CopyFile(settings, server.SettingsPath);
        ReforgerTransfer.CopyFile(Path.Combine(folder, Path.GetFileName(server.StartBat)), server.StartBat);
        if (JsonSerializer.Deserialize<ValheimServer>(File.ReadAllText(server.SettingsPath)) is { } saved)
            foreach (var field in ValheimSettings.Fields) Put(server, field.Key, ValheimSettings.Read(saved, field.Key));
        return true;
    }

    /// <summary>Bool settings travel as "true" or "false" and are written through their flag.</summary>
    private static void Put(ValheimServer server, string key, string value) =>
        ValheimSettings.Write(server, key, value, value.Equals("true", StringComparison.OrdinalIgnoreCase));

    private static List<StoredChange> Changes(ValheimServer server, bool includePasswords, IReadOnlyCollection<string>? categories)
    {
        return ValheimSettings.Fields
            .Where(field => (categories == null || categories.Count == 0 || categories.Contains(field.Group)) && (includePasswords || field.Key != "password"))
            .Select(field => new StoredChange { Section = field.Group, Key = field.Key, Value = ValheimSettings.Read(server, field.Key) })
            .ToList();
    }
}
