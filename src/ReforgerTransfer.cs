/*
 * Copies a server's profile folder and its three settings files into backup folders, and moves
 * field values between the live server object, named preset JSON files and zip archives holding
 * settings.json and manifest.json. ReforgerInstaller.Fields drives which keys are read and written
 * everywhere. Presets go straight to Apply. Archives go through ReadImport, then Confirm, then
 * Apply, which skips any line whose Selected is false. Apply validates a copy before touching
 * anything and snapshots the current files to backups/last-import, which Undo copies back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

internal static class ReforgerTransfer
{
    /// <summary>
    /// The folder name comes from local time to the second, so two backups in the same second share
    /// a folder and the later copies overwrite the earlier ones. Source files or folders that do
    /// not exist are skipped without error.
    /// </summary>
    public static string Backup(ReforgerServer server)
    {
        var folder = NewBackupFolder(server.InstallRoot);
        CopyTree(server.ProfileDir, Path.Combine(folder, "profile"));
        CopyFile(server.ConfigPath, Path.Combine(folder, "config.json"));
        CopyFile(server.SettingsPath, Path.Combine(folder, "reforger-settings.json"));
        CopyFile(server.StartBat, Path.Combine(folder, "Start-Reforger.bat"));
        return folder;
    }

    /// <summary>Creates backups/&lt;time&gt; under an installed server's root, shared by every game's backup.</summary>
    internal static string NewBackupFolder(string installRoot)
    {
        if (string.IsNullOrWhiteSpace(installRoot) || !Directory.Exists(installRoot))
            throw new DirectoryNotFoundException("Install the server before backing it up.");
        var folder = Path.Combine(installRoot, "backups", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        return folder;
    }
    /// <summary>
    /// Writes every field from all sections, leaving out secret fields unless includePasswords is
    /// set. A preset with the same cleaned name is overwritten.
    /// </summary>
    public static void SavePreset(ReforgerServer server, string name, bool includePasswords)
    {
        var path = PresetPath(server.InstallRoot, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Changes(server, includePasswords, null), Json()));
    }
    public static void ApplyPreset(ReforgerServer server, string name)
    {
        var path = PresetPath(server.InstallRoot, name);
        if (!File.Exists(path)) throw new FileNotFoundException("That preset was not found.", path);
        // A file that deserializes to null gives an empty list, so Apply then only revalidates and
        // rewrites the current values.
        var changes = JsonSerializer.Deserialize<List<StoredChange>>(File.ReadAllText(path)) ?? new();
        var preview = new ReforgerImportPreview();
        // Entries with a blank key are dropped and null values become empty strings. Every
        // remaining entry is marked selected and applied without comparing it to current values or
        // asking the user.
        foreach (var item in changes)
            if (!string.IsNullOrWhiteSpace(item.Key))
                preview.Lines.Add(new ReforgerImportLine { Key = item.Key, ApplyValue = item.Value ?? "", Selected = true });
        Apply(server, preview);
    }
    /// <summary>
    /// A null or empty categories collection exports every section.
    /// </summary>
    public static void Export(ReforgerServer server, string path, bool includePasswords, IReadOnlyCollection<string>? categories)
    {
        var changes = Changes(server, includePasswords, categories);
        // Lists the distinct non-empty sections actually exported, for the manifest.
        var groups = changes.Select(change => change.Section ?? "").Where(group => group.Length > 0).Distinct().ToList();
        // ZipArchiveMode.Create builds a new archive, so an existing file at the path is deleted
        // first to replace it.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        WriteEntry(zip, "settings.json", JsonSerializer.Serialize(changes, Json()));
        WriteEntry(zip, "manifest.json", JsonSerializer.Serialize(new ExportManifest
        {
            GameBuild = 0, SolvirelVersion = "arma-reforger", Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Categories = groups, PasswordsIncluded = includePasswords
        }, Json()));
    }
    public static ReforgerImportPreview ReadImport(ReforgerServer server, string path)
    {
        var preview = new ReforgerImportPreview();
        using var zip = ZipFile.OpenRead(path);
        // A missing settings.json stops the import with InvalidDataException. A missing or foreign
        // manifest only adds a warning.
        var changes = JsonSerializer.Deserialize<List<StoredChange>>(ReadText(zip.GetEntry("settings.json")
            ?? throw new InvalidDataException("The .solvirel file has no settings.json."))) ?? new();
        var manifestEntry = zip.GetEntry("manifest.json");
        if (manifestEntry == null) {
            preview.Warnings.Add("This file has no manifest. It may not be an Arma Reforger export.");
        } else {
            var manifest = JsonSerializer.Deserialize<ExportManifest>(ReadText(manifestEntry));
            if (manifest == null || !manifest.SolvirelVersion.Equals("arma-reforger", StringComparison.OrdinalIgnoreCase))
                preview.Warnings.Add("This file was not exported from Arma Reforger. Importing it can write the wrong settings.");
            if (manifest != null && manifest.GameBuild != 0)
                preview.Warnings.Add($"This file names game build {manifest.GameBuild}. Reforger exports from this app use build 0 because no server version was read.");
        }
        // Keys are matched to Fields ignoring case, and keys with no matching field are skipped.
        // Values that already equal the current value under ordinal comparison are also skipped,
        // so the preview holds only real changes.
        foreach (var change in changes) {
            var key = change.Key ?? "";
            var field = ReforgerInstaller.Fields.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (field.Key == null) continue;
            var id = change.Value ?? "";
            var current = ReforgerInstaller.ReadValue(server, field.Key);
            if (current.Equals(id, StringComparison.Ordinal)) continue;
            // Secret fields show only "(set)" or "(blank)" in both columns, while ApplyValue keeps
            // the real value to write.
            var hidden = field.Secret;
            preview.Lines.Add(new ReforgerImportLine
            {
                Key = field.Key, Label = field.Label,
                OldValue = hidden ? Hidden(current) : Short(current),
                NewValue = hidden ? Hidden(id) : Short(id),
                ApplyValue = id
            });
        }
        return preview;
    }
    /// <summary>
    /// Builds the checklist dialog in code. Each check box writes its state back into its line's
    /// Selected flag through the Checked and Unchecked handlers.
    /// </summary>
    public static bool Confirm(Window? owner, ReforgerImportPreview preview)
    {
        var window = new Window { Title = "Import Arma Reforger settings", Width = 640, Height = 480, Owner = owner, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        var dock = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var ok = new Button { Content = "Import ticked lines", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 8, 12, 8), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 8, 12, 8), IsCancel = true };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        var notes = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        notes.Text = string.Join(Environment.NewLine, preview.Warnings);
        DockPanel.SetDock(notes, System.Windows.Controls.Dock.Top);
        var rows = new StackPanel();
        foreach (var line in preview.Lines) {
            var box = new CheckBox { Content = line.Caption, IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
            box.Checked += (_, _) => line.Selected = true; box.Unchecked += (_, _) => line.Selected = false;
            rows.Children.Add(box);
        }
        if (preview.Lines.Count == 0) rows.Children.Add(new TextBlock { Text = "Nothing in this file is different.", TextWrapping = TextWrapping.Wrap });
        dock.Children.Add(buttons); dock.Children.Add(notes); dock.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = dock; var accepted = false;
        // Cancel, Escape and the close box leave accepted false, so only the import button makes
        // this return true.
        ok.Click += (_, _) => { accepted = true; window.DialogResult = true; };
        return window.ShowDialog() == true && accepted;
    }
    public static void Apply(ReforgerServer server, ReforgerImportPreview preview)
    {
        // A JSON round trip gives an independent copy, so values that fail validation never reach
        // the live server.
        var candidate = JsonSerializer.Deserialize<ReforgerServer>(JsonSerializer.Serialize(server)) ?? new();
        // InstallRoot is taken from the live server instead of the round trip, and a null Mods
        // list is replaced with an empty one before validation.
        candidate.InstallRoot = server.InstallRoot; candidate.Mods ??= new();
        foreach (var line in preview.Lines) if (line.Selected) ReforgerInstaller.WriteValue(candidate, line.Key, line.ApplyValue);
        var problem = ReforgerInstaller.Validate(candidate);
        if (problem != null) throw new InvalidOperationException(problem);
        // The snapshot is taken only after validation passes. A rejected import therefore keeps
        // the earlier snapshot for Undo, while each accepted one replaces it.
        Snapshot(server);
        var root = server.InstallRoot;
        // Copies every field from the candidate, not just the ticked lines. Unticked fields still
        // hold their original values, so they come back unchanged.
        foreach (var field in ReforgerInstaller.Fields) ReforgerInstaller.WriteValue(server, field.Key, ReforgerInstaller.ReadValue(candidate, field.Key));
        server.InstallRoot = root; ReforgerInstaller.WriteFiles(server, false);
    }
    /// <summary>
    /// Returns false only when none of the three snapshot files exist. Files that do exist are
    /// copied over the live ones.
    /// </summary>
    public static bool Undo(ReforgerServer server)
    {
        var folder = Path.Combine(server.InstallRoot, "backups", "last-import");
        var settings = Path.Combine(folder, "reforger-settings.json");
        var config = Path.Combine(folder, "config.json");
        var start = Path.Combine(folder, "Start-Reforger.bat");
        if (!File.Exists(settings) && !File.Exists(config) && !File.Exists(start)) return false;
        if (File.Exists(settings)) File.Copy(settings, server.SettingsPath, true);
        if (File.Exists(config)) File.Copy(config, server.ConfigPath, true);
        if (File.Exists(start)) File.Copy(start, server.StartBat, true);
        // If the restored settings file is absent or reads as null, the files are restored but the
        // in-memory server keeps its current values, and the method still returns true.
        if (!File.Exists(server.SettingsPath)) return true;
        var saved = JsonSerializer.Deserialize<ReforgerServer>(File.ReadAllText(server.SettingsPath));
        if (saved == null) return true;
        var root = server.InstallRoot;
        foreach (var field in ReforgerInstaller.Fields) ReforgerInstaller.WriteValue(server, field.Key, ReforgerInstaller.ReadValue(saved, field.Key));
        // Mods are replaced from the restored file, or with an empty list when it holds none.
        server.InstallRoot = root; server.Mods = saved.Mods ?? new();
        return true;
    }
    private static List<StoredChange> Changes(ReforgerServer server, bool includePasswords, IReadOnlyCollection<string>? categories)
    {
        var changes = new List<StoredChange>();
        foreach (var field in ReforgerInstaller.Fields) {
            // For example, categories {"Network"} keeps only fields whose Section is "Network". A
            // null or empty collection keeps all fields.
            if (categories != null && categories.Count > 0 && !categories.Contains(field.Group)) continue;
            if (field.Secret && !includePasswords) continue;
            changes.Add(new StoredChange { Section = field.Group, Key = field.Key, Value = ReforgerInstaller.ReadValue(server, field.Key) });
        }
        return changes;
    }
    private static void Snapshot(ReforgerServer server)
    {
        var folder = Path.Combine(server.InstallRoot, "backups", "last-import"); Directory.CreateDirectory(folder);
        CopyFile(server.SettingsPath, Path.Combine(folder, "reforger-settings.json"));
        CopyFile(server.ConfigPath, Path.Combine(folder, "config.json"));
        CopyFile(server.StartBat, Path.Combine(folder, "Start-Reforger.bat"));
    }
    internal static string PresetPath(string root, string name)
    {
        // Names are trimmed and invalid file-name characters become '-'. For example, " a/b "
        // becomes presets/a-b.json, so names that differ only in such characters share one file.
        var safe = name.Trim();
        if (safe.Length == 0) throw new InvalidOperationException("Enter a preset name.");
        foreach (var item in Path.GetInvalidFileNameChars()) safe = safe.Replace(item, '-');
        return Path.Combine(root, "presets", safe + ".json");
    }
    internal static void CopyTree(string source, string dest)
    {
        if (!Directory.Exists(source)) return;
        foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) {
            // Paths relative to the source keep the folder structure under dest, and existing
            // files are overwritten.
            var target = Path.Combine(dest, Path.GetRelativePath(source, path));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(path, target, true);
        }
    }
    internal static void CopyFile(string source, string dest) { if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); File.Copy(source, dest, true); } }
    /// <summary>
    /// Disposing the writer flushes the text into the entry before the entry stream closes.
    /// </summary>
    internal static void WriteEntry(ZipArchive zip, string name, string text) { using var stream = zip.CreateEntry(name).Open(); using var writer = new StreamWriter(stream); writer.Write(text); }
    internal static string ReadText(ZipArchiveEntry entry) { using var stream = entry.Open(); using var reader = new StreamReader(stream); return reader.ReadToEnd(); }
    internal static string Hidden(string value) => value.Length == 0 ? "(blank)" : "(set)";
    /// <summary>
    /// A 100-character value shows its first 80 characters plus "…".
    /// </summary>
    internal static string Short(string value) => value.Length <= 80 ? value : value[..80] + "…";
    private static JsonSerializerOptions Json() => new() { WriteIndented = true };
}
