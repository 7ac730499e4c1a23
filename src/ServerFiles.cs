/*
 * Keeps the known install folders in two small text files under local application data, one
 * holding the most recent root and one holding all remembered roots, and builds the combo box
 * entries from them. ListInstalled merges both files, keeps only folders that hold the start
 * script, and loads each folder's saved state. It then adds one entry for every ini in the user
 * profile's config folder whose name is not yet listed, pinned to the first install.
 * ImportExisting decides which folder is the install root from where the start script sits, fills
 * a new state from the existing ini when the folder has no saved state, saves and remembers it. ListConfigs
 * narrows that config folder to server ini files and is shared by listing, importing and name
 * guessing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorroZo;

/// <summary>
/// Reading the server's own files in a fixed set of places, and remembering which
/// completed installs the menu should offer.
/// </summary>
internal static class ServerFiles
{
    /// <summary>
    /// A fixed folder under the user profile, read no matter which install root is in use.
    /// </summary>
    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "Server");

    public static string LastPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "last-install.txt");

    public static string InstallListPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "installs.txt");

    public static void Remember(SetupState state)
    {
        // The last-install file is overwritten on each call and holds a single root.
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        File.WriteAllText(LastPath, state.InstallRoot);

        // One line per completed setup, so the menu can offer every server
        // instead of only the last one finished.
        List<string> roots = ReadRoots();
        // LastPath was written just above and ReadRoots appends its content, so the new root is
        // already in the list and reaches the file through ReadRoots; the Contains check only
        // stops a second copy, and a root already in the list can end up written twice, which
        // ListInstalled removes with Distinct.
        if (!roots.Contains(state.InstallRoot, StringComparer.OrdinalIgnoreCase))
        {
            roots.Add(state.InstallRoot);
        }
        File.WriteAllLines(InstallListPath, roots);
    }

    /// <summary>
    /// Drops one folder from the remembered installs, leaving the files themselves alone.
    /// </summary>
    public static void Forget(string installRoot)
    {
        List<string> roots = ReadRoots();
        // Matching ignores case, so every spelling of the folder is removed.
        roots.RemoveAll(root => string.Equals(root, installRoot, StringComparison.OrdinalIgnoreCase));
        // An emptied list deletes the file instead of leaving it blank.
        if (roots.Count == 0)
        {
            if (File.Exists(InstallListPath)) File.Delete(InstallListPath);
        }
        else
        {
            File.WriteAllLines(InstallListPath, roots);
        }
    }

    /// <summary>
    /// Every installed server, read out of each one's own settings file, for the
    /// Server combo box. Versions are not read here; the box does it when it draws a row.
    /// </summary>
    public static List<KnownServer> ListInstalled()
    {
        // Distinct first, so re-importing the same folder does not list it twice. Case is
        // ignored, so a capitalised path that is the same Windows folder does not keep two rows.
        List<string> roots = ReadRoots().Where(IsServerRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        List<KnownServer> known = [];
        foreach (string root in roots)
        {
            // Load returns null when the install has no config file yet, so it falls
            // back to a state with the one field this menu needs.
            SetupState state = ServerInstaller.Load(root) ?? new SetupState { InstallRoot = root };
            // InstallRoot is reset to the listed folder, so a saved state that holds another path
            // is shown under the folder where it was found.
            state.InstallRoot = root;
            // A folder holding the server files itself is its own server directory.
            if (string.IsNullOrWhiteSpace(state.ServerDirectory) && File.Exists(Path.Combine(root, "StartServer64.bat"))
                && !File.Exists(Path.Combine(root, "server", "StartServer64.bat")))
            {
                state.ServerDirectory = root;
            }
            known.Add(new KnownServer(state));
        }

        // Every server config in the usual folder not already listed is added once,
        // against the first install's folder.
        HashSet<string> seen = new(known.Select(server => server.State.ServerName), StringComparer.OrdinalIgnoreCase);
        // With no installs, loose config files add no rows; otherwise each one goes against the
        // first install's folder.
        if (known.Count > 0)
        {
            string home = known[0].State.InstallRoot;
            foreach (string path in ListConfigs())
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // HashSet.Add returns false for a name already present, ignoring case, so a config
                // that matches a listed server or an earlier config is skipped.
                if (!seen.Add(name)) continue;

                // Each extra row loads its own copy of the first install's state, then takes the
                // file name as its server name, so the rows differ in name and, where the ini has
                // one, public name.
                SetupState derived = ServerInstaller.Load(home) ?? new SetupState { InstallRoot = home };
                derived.InstallRoot = home;
                derived.ServerName = name;
                // Label the row with the public name where the ini has one.
                string publicName = ConfigText.GetIniValue(path, "PublicName");
                if (publicName.Length > 0)
                {
                    derived.PublicName = publicName;
                }
                known.Add(new KnownServer(derived));
            }
        }

        // Two installs can share a name, so when there is more than one install folder
        // the box names every row after the folder it runs from too.
        bool ambiguous = known.Select(server => server.State.InstallRoot)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        // Every row gets the same flag, so either all rows show their folder or none do.
        foreach (KnownServer server in known) server.ShowFolder = ambiguous;
        return known;
    }

    /// <summary>
    /// Whether this folder is worth listing: it holds the server's start script, either
    /// itself or in a server subfolder.
    /// </summary>
    public static bool IsServerRoot(string root) =>
        File.Exists(Path.Combine(root, "server", "StartServer64.bat"))
        || File.Exists(Path.Combine(root, "StartServer64.bat"));

    /// <summary>
    /// Takes in a dedicated server installed elsewhere, from the folder the user picked.
    /// </summary>
    public static SetupState ImportExisting(string picked)
    {
        if (string.IsNullOrWhiteSpace(picked))
        {
            throw new InvalidOperationException("Pick the folder that contains the dedicated server.");
        }
        // Trim and GetFullPath make a relative pick absolute against the current directory and
        // normalise it before it is compared or saved.
        picked = Path.GetFullPath(picked.Trim());
        string root;
        string serverDirectory = "";
        // Script inside a server subfolder: the pick is the root, and the server directory stays
        // unset.
        if (File.Exists(Path.Combine(picked, "server", "StartServer64.bat")))
        {
            root = picked;
        }
        else if (File.Exists(Path.Combine(picked, "StartServer64.bat")))
        {
            // The server subfolder of an install made here belongs to its parent.
            string? parent = Path.GetDirectoryName(picked);
            // The pick is a folder named server whose parent holds the settings file or a steamcmd
            // folder, so the parent becomes the root; for example, picking C:\Srv\server while
            // C:\Srv\steamcmd exists gives the root C:\Srv.
            if (parent is not null && picked.Equals(Path.Combine(parent, "server"), StringComparison.OrdinalIgnoreCase)
                && (File.Exists(Path.Combine(parent, "solvirel-settings.json")) || Directory.Exists(Path.Combine(parent, "steamcmd"))))
            {
                root = parent;
            }
            else
            {
                // Otherwise the picked folder is both the root and the server directory.
                root = picked;
                serverDirectory = picked;
            }
        }
        else
        {
            throw new InvalidOperationException("That folder is not a Project Zomboid dedicated server.\r\n\r\n"
                + "Pick the folder that contains StartServer64.bat, or the folder that contains a server subfolder with that file.");
        }

        SetupState? loaded = ServerInstaller.Load(root);
        SetupState state = loaded ?? new SetupState { InstallRoot = root };
        state.InstallRoot = root;
        if (serverDirectory.Length > 0)
        {
            state.ServerDirectory = serverDirectory;
        }
        // Only an import without saved state guesses the name and reads the ini; a saved state
        // keeps its own values, and only its root and possibly its server directory are
        // overwritten.
        if (loaded is null)
        {
            state.ServerName = GuessServerName(state);
            CopyIni(state);
        }
        // Saved whether or not a state was loaded, so the new root and server directory persist.
        ServerInstaller.Save(state);
        Remember(state);
        return state;
    }

    /// <summary>
    /// The name comes, in order, from the first Start-&lt;name&gt;.bat found in the server
    /// directory, then from servertest.ini if that config exists, then from the only config if
    /// there is exactly one, and otherwise is servertest; for example, Start-Alpha.bat gives Alpha.
    /// </summary>
    private static string GuessServerName(SetupState state)
    {
        if (Directory.Exists(state.ServerDir))
        {
            foreach (string path in Directory.EnumerateFiles(state.ServerDir, "Start-*.bat"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // The length check skips a file named just "Start-.bat", which would give an empty
                // name.
                if (name.StartsWith("Start-", StringComparison.OrdinalIgnoreCase) && name.Length > "Start-".Length)
                {
                    return name.Substring("Start-".Length);
                }
            }
        }
        List<string> configs = ListConfigs();
        if (configs.Any(path => Path.GetFileName(path).Equals("servertest.ini", StringComparison.OrdinalIgnoreCase)))
        {
            return "servertest";
        }
        if (configs.Count == 1)
        {
            return Path.GetFileNameWithoutExtension(configs[0]);
        }
        return "servertest";
    }

    /// <summary>
    /// Copies the ini's values into the new state and keeps the state's defaults where a key is
    /// missing; numbers must parse and be above zero to be used.
    /// </summary>
    private static void CopyIni(SetupState state)
    {
        if (!File.Exists(state.IniPath))
        {
            return;
        }
        string publicName = ConfigText.GetIniValue(state.IniPath, "PublicName");
        if (publicName.Length > 0)
        {
            state.PublicName = publicName;
        }
        // The password is copied even when it is empty, so a missing key leaves JoinPassword
        // empty.
        state.JoinPassword = ConfigText.GetIniValue(state.IniPath, "Password");
        if (int.TryParse(ConfigText.GetIniValue(state.IniPath, "MaxPlayers"), out int maxPlayers) && maxPlayers > 0)
        {
            state.MaxPlayers = maxPlayers;
        }
        if (int.TryParse(ConfigText.GetIniValue(state.IniPath, "DefaultPort"), out int gamePort) && gamePort > 0)
        {
            state.GamePort = gamePort;
        }
        if (int.TryParse(ConfigText.GetIniValue(state.IniPath, "UDPPort"), out int directPort) && directPort > 0)
        {
            state.DirectPort = directPort;
        }
        string open = ConfigText.GetIniValue(state.IniPath, "Open");
        // A missing Open key leaves OpenToPublic as it was; "true" in any case sets it true, and
        // any other non-empty value sets it false.
        if (open.Length > 0)
        {
            state.OpenToPublic = open.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Lines from the install list come first, trimmed and with blanks dropped, then the
    /// last-install root is appended, so the result can hold duplicates; ListInstalled removes them
    /// with Distinct.
    /// </summary>
    private static List<string> ReadRoots()
    {
        List<string> roots = [];
        if (File.Exists(InstallListPath))
        {
            roots.AddRange(File.ReadAllLines(InstallListPath).Select(line => line.Trim()).Where(line => line.Length > 0));
        }
        if (File.Exists(LastPath))
        {
            string last = File.ReadAllText(LastPath).Trim();
            if (last.Length > 0) roots.Add(last);
        }
        return roots;
    }

    /// <summary>
    /// Reads the settings file a setup leaves behind, for Server Config to reopen with
    /// what was chosen rather than the defaults. Null if no setup has been done yet.
    /// </summary>
    public static SetupState? ReadLastInstall()
    {
        if (!File.Exists(LastPath))
        {
            return null;
        }
        string root = File.ReadAllText(LastPath).Trim();
        // A blank file gives null; a root with no saved state still gives a minimal state that
        // carries the folder.
        return root.Length == 0 ? null : (ServerInstaller.Load(root) ?? new SetupState { InstallRoot = root });
    }

    /// <summary>
    /// Every config file in the server's usual place, for the file menu.
    /// </summary>
    public static List<string> ListConfigs()
    {
        List<string> paths = new List<string>();
        if (!Directory.Exists(ConfigDir))
        {
            return paths;
        }
        // Only the top level of the folder is searched.
        foreach (string path in Directory.EnumerateFiles(ConfigDir, "*.ini"))
        {
            string name = Path.GetFileName(path);
            // Sandbox and spawn files are not server configs
            if (name.EndsWith("_SandboxVars.ini", StringComparison.OrdinalIgnoreCase)
                || name.Contains("_spawn", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            paths.Add(path);
        }
        // Sorting without case keeps the menu order stable and makes ListInstalled add its extra
        // rows alphabetically.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        return paths;
    }
}
