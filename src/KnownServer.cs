/*
 * Wraps one loaded install for display in a combo box and turns it into a single line of build
 * label, mod count and name through ToString. Each property is computed on every read. The mod
 * count comes from the Mods line of the install's ini. The build label combines a branch, taken
 * from the update script or the stored setting, with a version found in the tail of the server's
 * console file or its newest debug logs under the user profile. Nothing is cached, so each redraw
 * of a row reads these files again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorroZo;

/// <summary>
/// One installed server, built for a combo box to show as one short line.
/// ToString is what the box draws.
/// </summary>
public sealed class KnownServer(SetupState state)
{
    /// <summary>The install itself, loaded.</summary>
    public SetupState State { get; } = state;

    /// <summary>Two installs can share a name, so the box writes the folder too.</summary>
    public bool ShowFolder { get; set; }

    /// <summary>Build it is running on.</summary>
    public string VersionText => VersionLabel(State);

    /// <summary>Mod count.</summary>
    public string ModsText
    {
        get
        {
            // Recounted from disk on each read; the singular is used only for exactly one, so zero
            // reads "0 mods".
            int count = CountMods(State.IniPath);
            return count + (count == 1 ? " mod" : " mods");
        }
    }

    /// <summary>
    /// With ShowFolder set, the folder takes the place of the public name; otherwise the public
    /// name is added in brackets only when it is not blank.
    /// </summary>
    public string NameText => ShowFolder
        ? State.ServerName + "  —  " + State.InstallRoot
        : State.ServerName + (string.IsNullOrWhiteSpace(State.PublicName) ? "" : "  (" + State.PublicName + ")");

    public override string ToString() => VersionText + "   " + ModsText + "   " + NameText;
    private static int CountMods(string iniPath)
    {
        // A missing ini counts as zero mods, as does a file with no Mods line.
        if (!File.Exists(iniPath)) return 0;
        foreach (string line in File.ReadLines(iniPath))
        {
            int eq = line.IndexOf('=');
            // Only the first line whose key is Mods, compared without case, is used; eq > 0 skips
            // lines that begin with '='.
            if (eq > 0 && line[..eq].Trim().Equals("Mods", StringComparison.OrdinalIgnoreCase))
            {
                // Semicolons split the entries, and empty or blank parts are dropped, so
                // "Mods=a;;b; " counts 2.
                return line[(eq + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
            }
        }
        return 0;
    }

    /// <summary>
    /// Which Build the server stands on. The Update script carries its branch in the
    /// open; the console's own version stamp is added where one is found.
    /// </summary>
    private static string VersionLabel(SetupState state)
    {
        string branch = state.ResolvedBetaBranch();
        string update = Path.Combine(state.InstallRoot, "Update-PZServer.bat");
        // When the update script exists it overrides the stored branch: its -beta argument is
        // used, and a script without one clears the branch to empty.
        if (File.Exists(update))
        {
            Match stamped = Regex.Match(File.ReadAllText(update), @"-beta\s+([A-Za-z0-9._-]+)");
            branch = stamped.Success ? stamped.Groups[1].Value : "";
        }

        string? consoleVersion = ReadConsoleVersion(state);
        // On the legacy branch the console version is shown only when it starts with "41.";
        // otherwise the label is plain "Build 41".
        if (branch == "legacy41")
        {
            return consoleVersion == null || !consoleVersion.StartsWith("41.", StringComparison.Ordinal)
                ? "Build 41" : "Build " + consoleVersion;
        }
        // Any other named branch is shown as it is, followed by the version when one was found.
        if (branch.Length > 0)
        {
            return consoleVersion is null ? branch : branch + " " + consoleVersion;
        }
        // With no branch, a missing version or one starting with "41." gives "Build 42"; a version
        // such as "42.1.0" gives "Build 42.1.0".
        return consoleVersion is null || consoleVersion.StartsWith("41.", StringComparison.Ordinal)
            ? "Build 42" : "Build " + consoleVersion;
    }

    /// <summary>
    /// What the server last reported as its own version. Only the end of a
    /// log is opened, which is where the newest start is.
    /// </summary>
    private static string? ReadConsoleVersion(SetupState state)
    {
        string zomboid = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        string? fromConsole = ReadVersionForServer(Path.Combine(zomboid, "server-console.txt"), state.ServerName);
        // The console file is tried first, and the debug logs are read only when it names no
        // version for this server.
        if (fromConsole is not null) return fromConsole;

        string logs = Path.Combine(zomboid, "Logs");
        if (!Directory.Exists(logs)) return null;
        // The eight newest debug logs by write time are searched newest first, and the first hit
        // wins.
        foreach (FileInfo log in Directory.EnumerateFiles(logs, "*DebugLog-server.txt")
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Take(8))
        {
            string? fromLog = ReadVersionForServer(log.FullName, state.ServerName);
            if (fromLog is not null) return fromLog;
        }
        return null;
    }

    /// <summary>
    /// The first "version=" after the most recent mention of this server, or else the
    /// last one before it.
    /// </summary>
    private static string? ReadVersionForServer(string path, string serverName)
    {
        // A missing file or an empty server name gives null.
        if (!File.Exists(path) || serverName.Length == 0) return null;

        string tail;
        // FileShare.ReadWrite lets the file be read while the server still holds it open for
        // writing.
        using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            long length = stream.Length;
            if (length == 0) return null;
            // At most the last 65,536 bytes are read; for a 200,000-byte log the read starts at
            // offset 134,464.
            int want = (int)Math.Min(length, 65536);
            stream.Seek(length - want, SeekOrigin.Begin);
            byte[] buffer = new byte[want];
            stream.ReadExactly(buffer);
            tail = Encoding.UTF8.GetString(buffer);
        }

        // The last mention of the server name, ignoring case, anchors the search.
        int mission = tail.LastIndexOf(serverName, StringComparison.OrdinalIgnoreCase);
        if (mission < 0) return null;

        // A version after that mention is preferred, and the first one found there is taken.
        Match after = Regex.Match(tail[mission..], @"version=(\d+\.\d+\.\d+)");
        if (after.Success) return after.Groups[1].Value;

        // Otherwise the nearest version before the mention is used, which is the last match in the
        // earlier text.
        MatchCollection before = Regex.Matches(tail[..mission], @"version=(\d+\.\d+\.\d+)");
        return before.Count > 0 ? before[before.Count - 1].Groups[1].Value : null;
    }
}
