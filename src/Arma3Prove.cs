/*
 * Runs a self-check, entered through a command-line switch, that drives the Arma 3 installer and
 * transfer code against a scratch install folder and logs one pass or fail line per check. TryRun
 * hands control to Run. Run first snapshots the app's saved settings and remembered install files,
 * then builds a server object with known values. It then writes the config, reads it back,
 * validates, enables a mod, backs up, exports, imports and undoes, in that order, and each step
 * uses files the earlier ones left. A finally block puts the snapshots back, and the process exits
 * with 1 if any check failed, 0 otherwise.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace DorroZo;

internal static class Arma3Prove
{
    /// <summary>
    /// Returns false when the switch is absent, so normal startup continues; when it is present the
    /// process ends inside this call, and the return true below is never reached.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (Array.IndexOf(args, "--prove-arma3") < 0) return false;
        // Run is started on the thread pool and waited on synchronously; its 0 or 1 becomes the
        // process exit code.
        Environment.Exit(Task.Run(Run).GetAwaiter().GetResult());
        return true;
    }

    static int Run()
    {
        // Counted before anything else so the last check can confirm that no server process
        // appeared during the run.
        var before = ProcessCount();
        var root = @"F:\SolvirelArma3Test\files";
        var logPath = @"F:\SolvirelArma3Test\prove.log";
        Directory.CreateDirectory(@"F:\SolvirelArma3Test");
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo");
        var settings = Path.Combine(appData, "app-settings.json");
        var palFile = Path.Combine(appData, "palworld-install.txt");
        var vhFile = Path.Combine(appData, "valheim-install.txt");
        var a3File = Path.Combine(appData, "arma3-install.txt");
        // Each snapshot is null when its file was absent; the finally block uses these to undo any
        // change the run made to the user's real data.
        string? settingsBefore = File.Exists(settings) ? File.ReadAllText(settings) : null;
        string? palBefore = File.Exists(palFile) ? File.ReadAllText(palFile) : null;
        string? vhBefore = File.Exists(vhFile) ? File.ReadAllText(vhFile) : null;
        string? a3Before = File.Exists(a3File) ? File.ReadAllText(a3File) : null;
        using var log = new StreamWriter(logPath, false, Encoding.UTF8) { AutoFlush = true };
        var failed = false;
        try
        {
            log.WriteLine("Live server was not started. Steam login was not used.");
            var anonOut = @"F:\SolvirelArma3Test\steamcmd-out.txt";
            var anonText = File.Exists(anonOut) ? File.ReadAllText(anonOut) : "";
            // Reads output saved from an earlier anonymous downloader attempt; if that file is
            // missing the text is empty and this check fails.
            Check("anonymous no subscription", anonText.Contains("No subscription", StringComparison.OrdinalIgnoreCase), ref failed, log);
            // Deleting and recreating the folder makes each run start from the same empty tree.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            var server = new Arma3Server
            {
                InstallRoot = root,
                Hostname = "Prove Server",
                PasswordAdmin = "prove-admin-secret",
                Password = "prove-join-secret",
                Port = 2302,
                MaxPlayers = 64,
                World = "empty"
            };
            File.WriteAllText(Path.Combine(root, "arma3server_x64.exe"), "");
            // Seeds server.cfg with a Mission class so the next checks can show that rewriting the
            // config keeps lines it does not manage.
            File.WriteAllText(server.ConfigPath, "class Mission { template = \"custom.altis\"; };\r\n");
            Directory.CreateDirectory(server.ProfilesDir);
            File.WriteAllText(Path.Combine(server.ProfilesDir, "note.txt"), "profile");
            Directory.CreateDirectory(server.MissionsDir);
            File.WriteAllText(Path.Combine(server.MissionsDir, "custom.altis.pbo"), "mission");

            Arma3Installer.WriteFiles(server, false);
            var cfg = File.ReadAllText(server.ConfigPath);
            Check("mission class kept", cfg.Contains("class Mission", StringComparison.Ordinal), ref failed, log);
            Check("hostname written", cfg.Contains("hostname = \"Prove Server\"", StringComparison.Ordinal), ref failed, log);
            var args = Arma3Installer.LaunchArguments(server);
            Check("port argument", args.Contains("-port=2302", StringComparison.Ordinal)
                && args.Contains("-config=server.cfg", StringComparison.Ordinal)
                && args.Contains("-world=empty", StringComparison.Ordinal)
                && args.Contains("-profiles=profiles", StringComparison.Ordinal), ref failed, log);

            // Changes one value and reads it back through a fresh object that knows only the
            // folder, so 32 must come from the file, not from memory.
            server.MaxPlayers = 32;
            Arma3Installer.WriteFiles(server, false);
            var reread = new Arma3Server { InstallRoot = root };
            Arma3Installer.ReadConfig(reread);
            Check("max players round trip", reread.MaxPlayers == 32, ref failed, log);

            // Setting both counters to 2 together must make Validate return a message rather than
            // null.
            var bad = new Arma3Server { MissionsToServerRestart = 2, MissionsToShutdown = 2 };
            Check("mission counters refused", Arma3Installer.Validate(bad) != null, ref failed, log);

            var prepared = new List<SettingRow>
            {
                new() { LineIndex = 0, Section = "", Key = "upnp", Value = "true", Description = "" },
                new() { LineIndex = 1, Section = "", Key = "missionsToServerRestart", Value = "2", Description = "" },
                new() { LineIndex = 2, Section = "", Key = "missionsToShutdown", Value = "2", Description = "" }
            };
            // The rule is run on the upnp row with the whole list as context; the check passes
            // only when the advice mentions 600, and null advice counts as a failure.
            var advice = new Arma3Profile.Arma3Blocks().Check(prepared[0], prepared);
            Check("upnp warning", advice?.Message.Contains("600", StringComparison.Ordinal) == true, ref failed, log);

            Directory.CreateDirectory(Path.Combine(root, "@testmod"));
            Arma3Installer.EnableMod(server, "testmod");
            Check("mod line", server.ModLine.Contains("@testmod", StringComparison.OrdinalIgnoreCase)
                && Arma3Installer.LaunchArguments(server).Contains("-mod=@testmod", StringComparison.OrdinalIgnoreCase), ref failed, log);

            // Backup returns the folder it wrote; the profile note, the mission file and
            // server.cfg created above must all be found inside it.
            var oldBackup = Arma3Transfer.Backup(server);
            Check("backup profile", File.Exists(Path.Combine(oldBackup, "profiles", "note.txt")), ref failed, log);
            Check("backup mission", File.Exists(Path.Combine(oldBackup, "MPMissions", "custom.altis.pbo")), ref failed, log);
            Check("backup cfg", File.Exists(Path.Combine(oldBackup, "server.cfg")), ref failed, log);

            var export = Path.Combine(root, "prove.solvirel");
            Arma3Transfer.Export(server, export, false, null);
            var exported = ReadZip(export);
            Check("export has no admin password", !exported.Contains("prove-admin-secret", StringComparison.Ordinal), ref failed, log);
            Check("export has no join password", !exported.Contains("prove-join-secret", StringComparison.Ordinal), ref failed, log);
            Check("export is arma3", exported.Contains("\"arma3\"", StringComparison.Ordinal), ref failed, log);
            // The port is changed and saved after exporting, so the import must bring back 2302,
            // and the undo must then return the edited 2402.
            server.Port = 2402;
            Arma3Installer.WriteFiles(server, false);
            var preview = Arma3Transfer.ReadImport(server, export);
            Check("import sees port", preview.Lines.Any(line => line.Key == "port"), ref failed, log);
            Arma3Transfer.Apply(server, preview);
            Check("import restored port", server.Port == 2302, ref failed, log);
            Check("undo available", Arma3Transfer.Undo(server), ref failed, log);
            Check("undo restored edited port", server.Port == 2402, ref failed, log);

            // Passes when the file is absent both before and now, or present with unchanged text;
            // it fails if the run created or changed it.
            Check("remember file untouched", (a3Before == null && !File.Exists(a3File))
                || (a3Before != null && File.Exists(a3File) && File.ReadAllText(a3File) == a3Before), ref failed, log);
            Check("server exe not launched", ProcessCount() == before, ref failed, log);
        }
        catch (Exception ex) { log.WriteLine("error: " + ex.GetType().Name + " " + ex.Message); failed = true; }
        finally
        {
            // These three files are restored only when they existed before and now differ; a file
            // the run created is left in place.
            if (settingsBefore != null && File.Exists(settings) && File.ReadAllText(settings) != settingsBefore)
                File.WriteAllText(settings, settingsBefore);
            if (palBefore != null && File.Exists(palFile) && File.ReadAllText(palFile) != palBefore)
                File.WriteAllText(palFile, palBefore);
            if (vhBefore != null && File.Exists(vhFile) && File.ReadAllText(vhFile) != vhBefore)
                File.WriteAllText(vhFile, vhBefore);
            // The install file is handled more strictly: it is deleted if it did not exist before,
            // and otherwise rewritten even when unchanged.
            if (a3Before == null && File.Exists(a3File)) File.Delete(a3File);
            else if (a3Before != null) File.WriteAllText(a3File, a3Before);
            log.WriteLine(failed ? "FAILED" : "OK");
        }
        return failed ? 1 : 0;
    }

    /// <summary>
    /// Joins the text of every archive entry in entry order, with no separator, so a password in
    /// any entry would be found by the checks above.
    /// </summary>
    static string ReadZip(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var all = new StringBuilder();
        foreach (var entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            all.Append(reader.ReadToEnd());
        }
        return all.ToString();
    }

    /// <summary>
    /// Counts running processes under both server executable names and disposes each handle once it
    /// has been counted.
    /// </summary>
    static int ProcessCount()
    {
        var n = 0;
        foreach (var p in Process.GetProcessesByName("arma3server_x64")) { n++; p.Dispose(); }
        foreach (var p in Process.GetProcessesByName("arma3server")) { n++; p.Dispose(); }
        return n;
    }

    /// <summary>
    /// Writes "name: True" or "name: False" to the log; failed only ever goes from false to true,
    /// so a single failing check marks the whole run as failed.
    /// </summary>
    static void Check(string name, bool ok, ref bool failed, StreamWriter log)
    {
        log.WriteLine(name + ": " + ok);
        if (!ok) failed = true;
    }
}
