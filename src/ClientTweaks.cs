/*
 * Applies lag-reducing edits to the game's client files: ApplyFiles sets seven key=value entries
 * in the options file, then rewrites the -Xmx heap flag in the JSON launch file to a size from
 * ClientMemoryMb, returning notes that LagFixMessage joins for display. The JSON path comes from
 * LocateClientJson, which checks each Steam library root from SteamLibraryRoots in turn, or from
 * AcceptFolder when a folder holds the files. No state is kept between calls.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DorroZo;

// Lag fix. Writes options.ini and ProjectZomboid64.json edits.
static class ClientTweaks
{
    /// <summary>
    /// Mirrors the native MEMORYSTATUSEX layout, so field order and sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>
    /// Fills the struct and returns false on failure; Length must be set first.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    internal static bool GameIsOpen()
    {
        // Process names are matched without the ".exe" extension.
        return Process.GetProcessesByName("ProjectZomboid64").Length > 0;
    }

    internal static string OptionsFile()
    {
        // Built from the user profile only; whether the file exists is not checked here.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Zomboid", "options.ini");
    }

    // Where the game normally sits. Null when it cannot be found there.
    internal static string LocateClientJson()
    {
        return FindClientJson();
    }

    internal static void AcceptFolder(string picked, ref string options, ref string json)
    {
        // Each ref argument is left as it was unless its file exists in the picked folder, so the
        // two paths are replaced independently.
        if (File.Exists(Path.Combine(picked, "options.ini"))) options = Path.Combine(picked, "options.ini");
        if (File.Exists(Path.Combine(picked, "ProjectZomboid64.json"))) json = Path.Combine(picked, "ProjectZomboid64.json");
    }

    internal static List<string> ApplyFiles(string options, string json)
    {
        var notes = new List<string>();

        // The options file must already exist, since SetOption reads it first; each call reads and
        // rewrites the whole file.
        SetOption(options, "bloodDecals", "0");
        SetOption(options, "corpseShadows", "false");
        SetOption(options, "3DGroundItem", "false");
        SetOption(options, "textureCompression", "true");
        SetOption(options, "fogQuality", "0");
        SetOption(options, "puddles", "0");
        SetOption(options, "water", "0");
        notes.Add("Updated " + options);

        if (json != null && File.Exists(json))
        {
            int mb = ClientMemoryMb();
            string text = File.ReadAllText(json);
            // Replaces every -Xmx flag with any number and unit; on an 8 GB machine "-Xmx3g"
            // becomes "-Xmx4096m".
            string boosted = Regex.Replace(text, @"-Xmx\d+[mMgG]", "-Xmx" + mb + "m");

            if (boosted == text)
            {
                notes.Add("ProjectZomboid64.json has no -Xmx line, so memory was left unchanged.");
            }
            else
            {
                File.WriteAllText(json, boosted);
                notes.Add("Set game memory to " + mb + " MB in " + json);
            }
        }
        else
        {
            notes.Add("ProjectZomboid64.json was not found, so game memory was not changed.");
        }

        return notes;
    }

    internal static string LagFixMessage(IReadOnlyList<string> notes)
    {
        return string.Join("\r\n\r\n", notes) +
            "\r\n\r\nStart Project Zomboid after this. Blood, corpse shadows, 3D ground items, fog, puddles, and water are turned down. Texture compression is on.";
    }

    private static void SetOption(string path, string key, string value)
    {
        var lines = File.ReadAllLines(path).ToList();

        for (int i = 0; i < lines.Count; i++)
        {
            // Lines with no '=' or starting with '=' are skipped; keys are trimmed and compared
            // case-insensitively.
            int split = lines[i].IndexOf('=');
            if (split > 0 && lines[i].Substring(0, split).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching line is replaced, rewritten with no spaces around '='.
                lines[i] = key + "=" + value;
                File.WriteAllLines(path, lines);
                return;
            }
        }

        // A missing key is appended at the end of the file.
        lines.Add(key + "=" + value);
        File.WriteAllLines(path, lines);
    }

    private static int ClientMemoryMb()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };

        // Give the game half the machine's memory, between 2 GB and 8 GB.
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0)
        {
            // Falls back to 3072 MB when the call fails or reports no memory.
            return 3072;
        }

        // Half of RAM in MB, clamped: 16 GB gives 8192, 6 GB gives 3072, 2 GB gives 1024 raised to
        // 2048, 32 GB gives 16384 cut to 8192.
        return Math.Clamp((int)(status.TotalPhys / (1024ul * 1024) / 2), 2048, 8192);
    }

    private static string FindClientJson()
    {
        // The first root containing the file wins, in the order the roots are yielded.
        foreach (string root in SteamLibraryRoots())
        {
            string candidate = Path.Combine(root, "steamapps", "common", "ProjectZomboid", "ProjectZomboid64.json");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    internal static IEnumerable<string> SteamLibraryRoots()
    {
        // Case-insensitive set drops duplicates that the registry views and keys can return.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var registryViews = new[] { RegistryView.Registry64, RegistryView.Registry32 };

        foreach (RegistryView view in registryViews)
        {
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            foreach (string subKey in new[] { @"SOFTWARE\WOW6432Node\Valve\Steam", @"SOFTWARE\Valve\Steam" })
            {
                using var steam = local.OpenSubKey(subKey);
                string installPath = steam?.GetValue("InstallPath") as string;

                if (!string.IsNullOrEmpty(installPath) && roots.Add(installPath))
                    yield return installPath;
            }
        }

        using (RegistryKey user = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
        {
            string steamPath = user?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(steamPath))
            {
                // Slashes are turned into backslashes so this path can match a registry
                // InstallPath in the set.
                steamPath = steamPath.Replace('/', '\\');
                if (roots.Add(steamPath)) yield return steamPath;
            }
        }

        // Only one root's libraryfolders.vdf is read.
        string baseRoot = roots.FirstOrDefault();
        if (baseRoot == null) yield break;

        string libraryFile = Path.Combine(baseRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(libraryFile)) yield break;

        // Captures each quoted value following a "path" key.
        foreach (Match match in Regex.Matches(File.ReadAllText(libraryFile), @"""path""\s+""([^""]+)"""))
        {
            // Undoes doubled backslashes in the file's escaped strings.
            string libraryPath = match.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\');

            if (libraryPath.Length > 0 && roots.Add(libraryPath))
                yield return libraryPath;
        }
    }
}
