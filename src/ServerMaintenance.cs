/*
 * Handles a server install on disk. It checks whether a folder looks like one, backs up a server's
 * world save and config files into a timestamped folder, and removes the install together with
 * that world and those configs. World and backup folders are derived from the server name under
 * the user profile's Zomboid folder. Config files are those in SetupState.ConfigDir named
 * <ServerName>.ini or <ServerName>_*.
 */
namespace DorroZo;

internal static class ServerMaintenance {
    internal static bool IsInstallFolder(string root) => IsServerInstall(root);

    /// <summary>
    /// Example: ConfigDir C:\cfg and server MyServer give C:\cfg\MyServer.*, a pattern naming that
    /// server's files.
    /// </summary>
    internal static string ConfigNote(SetupState state) =>
        Directory.Exists(state.ConfigDir) ? state.ConfigDir + "\\" + state.ServerName + ".*" : "No server config folder was found.";

    /// <summary>
    /// Deletes the install folder, then the configs, then the world. The world is deleted only when
    /// it lies strictly inside Saves\Multiplayer, so an empty ServerName (world equal to that
    /// folder) or one such as .. (resolving above it) leaves it alone. Finally root is passed to
    /// ServerFiles.Forget. The file at ServerFiles.LastPath is deleted when its trimmed text
    /// resolves to the same full path.
    /// </summary>
    internal static void RemoveInstall(SetupState state) {
        var root = Path.GetFullPath(state.InstallRoot);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var world = Path.Combine(home, "Zomboid", "Saves", "Multiplayer", state.ServerName);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        DeleteServerConfigs(state);
        if (Directory.Exists(world) && IsSafeChild(world, Path.Combine(home, "Zomboid", "Saves", "Multiplayer")))
            Directory.Delete(world, true);
        ServerFiles.Forget(root);
        if (File.Exists(ServerFiles.LastPath)
            && string.Equals(Path.GetFullPath(File.ReadAllText(ServerFiles.LastPath).Trim()), root, StringComparison.OrdinalIgnoreCase))
            File.Delete(ServerFiles.LastPath);
    }

    internal static bool TryBackup(SetupState state, out string dest) {
        var world = WorldSaveDir(state);
        // The stamp has minute resolution, so a second backup in the same minute lands in the same
        // folder and overwrites matching files.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        dest = BackupDirectory(state.ServerName, stamp);
        var has = false;
        if (Directory.Exists(world)) {
            CopyTree(world, Path.Combine(dest, "world"));
            has = true;
        }
        if (Directory.Exists(state.ConfigDir)) {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.EnumerateFiles(state.ConfigDir)) {
                var name = Path.GetFileName(file);
                if (name.Equals(state.ServerName + ".ini", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(state.ServerName + "_", StringComparison.OrdinalIgnoreCase)) {
                    File.Copy(file, Path.Combine(dest, name), true);
                    has = true;
                }
            }
        }
        // Returns true only when the world or at least one config file was copied.
        return has;
    }

    public static string WorldSaveDir(SetupState state) => WorldFolder(state.ServerName);

    /// <summary>
    /// Where the server writes a world for a given server name.
    /// </summary>
    public static string WorldFolder(string serverName)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "Saves", "Multiplayer", serverName);

    /// <summary>Where backups of one server are kept, one timestamped folder each.</summary>
    public static string BackupDirectory(string serverName, string stamp)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "backups",
                        serverName, stamp);

    private static void DeleteServerConfigs(SetupState state) {
        if (!Directory.Exists(state.ConfigDir)) return;
        var name = state.ServerName;
        // Empty names, and names with characters invalid in a file name, delete nothing. An empty
        // name would otherwise match .ini and every file starting with _.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
        foreach (var file in Directory.EnumerateFiles(state.ConfigDir))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals(name + ".ini", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)) File.Delete(file);
        }
    }

    private static bool IsServerInstall(string root) {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var full = Path.GetFullPath(root);
        // Rejects very short paths and drive roots: C:\ trims to C:, which ends with a colon.
        if (full.Length < 4 || full.TrimEnd('\\').EndsWith(':')) return false;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.Equals(full.TrimEnd('\\'), home.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
        // Beyond those checks, a folder counts only if it holds steamcmd\steamcmd.exe or
        // server\StartServer64.bat.
        return File.Exists(Path.Combine(full, "steamcmd", "steamcmd.exe"))
               || File.Exists(Path.Combine(full, "server", "StartServer64.bat"));
    }

    private static bool IsSafeChild(string path, string parent)
    {
        // The trailing separator keeps a sibling such as ...\Multiplayer2 from passing as a child
        // of ...\Multiplayer, and the final check rejects the parent itself.
        var child = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var container = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return child.StartsWith(container, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(child, container, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies recursively, overwriting existing files and leaving any extra files in dest
    /// untouched.
    /// </summary>
    private static void CopyTree(string source, string dest) {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyTree(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

}
