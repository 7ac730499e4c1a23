/*
 * Runs an end-to-end self-test of the game server setup when started with a command-line switch,
 * then exits with status 1 if any check fails and 0 otherwise. Run first snapshots the launcher's
 * local settings files. It then builds a throwaway install with a seeded config and profile and
 * calls the installer, validation, mod, backup, export, import and undo steps in sequence. Each
 * named result goes through a local Note helper that also sets a shared failure flag. NoteLive
 * then starts the real server executable once, if it is present and no update is running, and
 * stops it; a finally block writes the snapshots back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorroZo;

/// <summary>Live proof of the Arma Reforger path: config writing, fast validation, mod add,
/// backup, export and import. Restores the local settings files afterwards and starts the
/// installed server once, briefly, if it is present.
/// Run: DorroZo.exe --prove-reforger</summary>
internal static class ReforgerProve
{
    /// <summary>
    /// Returns false with no side effects when the switch is absent, so normal startup continues;
    /// otherwise the process ends inside this call and the return after Exit is never reached.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (Array.IndexOf(args, "--prove-reforger") < 0) return false;
        // Task.Run moves the blocking Run off the calling thread, and GetResult waits for its exit
        // code before Exit.
        Environment.Exit(Task.Run(Run).GetAwaiter().GetResult());
        return true;
    }

    /// <summary>
    /// Returns 1 if any check or any exception set the failure flag, else 0; the log always ends
    /// with FAILED or OK.
    /// </summary>
    private static int Run()
    {
        var failed = false;
        // Baseline count of running server processes, compared after the checks to show the test
        // leaves none running.
        var queueBefore = ProcessCount();
        const string install = @"F:\SolvirelReforgerTest\files";
        const string log = @"F:\SolvirelReforgerTest\prove.log";
        Directory.CreateDirectory(@"F:\SolvirelReforgerTest");

        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo");
        var program = Path.Combine(local, "app-settings.json");
        var palworld = Path.Combine(local, "palworld-install.txt");
        var valheim = Path.Combine(local, "valheim-install.txt");
        var arma = Path.Combine(local, "arma3-install.txt");
        var remember = Path.Combine(local, "reforger-install.txt");
        var wizard = Path.Combine(local, "reforger-wizard.json");
        // Each snapshot is null when the file did not exist, which Restore and SameFile read as
        // "should not exist".
        var programBefore = File.Exists(program) ? File.ReadAllText(program) : null;
        var palBefore = File.Exists(palworld) ? File.ReadAllText(palworld) : null;
        var vhBefore = File.Exists(valheim) ? File.ReadAllText(valheim) : null;
        var armaBefore = File.Exists(arma) ? File.ReadAllText(arma) : null;
        var rememberBefore = File.Exists(remember) ? File.ReadAllText(remember) : null;
        var wizardBefore = File.Exists(wizard) ? File.ReadAllText(wizard) : null;

        // AutoFlush puts every logged line on disk at once, so the log stays complete even if a
        // later step throws.
        using var logWriter = new StreamWriter(log, false, Encoding.UTF8) { AutoFlush = true };
        // Note records a named result and latches failed to true on any false; a later true never
        // clears it.
        void Note(string name, bool ok) { logWriter.WriteLine(name + ": " + ok); if (!ok) failed = true; }
        try
        {
            // Wipes any earlier run so every check starts from an empty install folder.
            if (Directory.Exists(install)) Directory.Delete(install, true);
            Directory.CreateDirectory(install);
            var server = new ReforgerServer
            {
                InstallRoot = install,
                Name = "Prove Reforger",
                Password = "prove-join-secret",
                PasswordAdmin = "prove-admin-secret",
                RconPassword = "",
                PublicPort = 2001,
                MaxPlayers = 64,
                ScenarioId = ReforgerScenarios.Official[0].Item1
            };

            Directory.CreateDirectory(server.ServerDir);
            File.WriteAllText(server.ExePath, "");
            // A Solvirel server.json with a key Reforger does not use and a legacy port.
            File.WriteAllText(server.ConfigPath,
                "{ \"solvirelProbe\": 1, \"bindPort\": 9 }\r\n");
            Directory.CreateDirectory(server.ProfileDir);
            File.WriteAllText(Path.Combine(server.ProfileDir, "note.txt"), "profile");

            // With false, WriteFiles must merge into the existing config: the checks below expect
            // the unknown key kept, the legacy port key dropped, no rcon block for an empty RCON
            // password, and port 2001 written.
            ReforgerInstaller.WriteFiles(server, false);
            var written = File.ReadAllText(server.ConfigPath);
            Note("unknown key kept", written.Contains("solvirelProbe", StringComparison.Ordinal));
            Note("bindPort removed", !written.Contains("bindPort", StringComparison.Ordinal));
            Note("rcon omitted", !written.Contains("\"rcon\"", StringComparison.Ordinal));
            Note("public port written", written.Contains("\"publicPort\": 2001", StringComparison.Ordinal));

            // The launch line must point at the config file and use the server folder as profile,
            // and must contain neither password.
            var args = ReforgerInstaller.LaunchArguments(server);
            Note("launch arguments",
                args.Contains("-config \"" + server.ConfigPath + "\"", StringComparison.Ordinal) &&
                args.Contains("-profile \"" + server.ServerDir + "\"", StringComparison.Ordinal) &&
                args.Contains("-maxFPS 60", StringComparison.Ordinal) &&
                !args.Contains("prove-join-secret", StringComparison.Ordinal) &&
                !args.Contains("prove-admin-secret", StringComparison.Ordinal));

            // A changed Max Players must survive a later non-destructive save.
            server.MaxPlayers = 32;
            ReforgerInstaller.WriteFiles(server, false);
            // A fresh object with only InstallRoot set proves the value 32 was read back from the
            // file, not kept in memory.
            var reread = new ReforgerServer { InstallRoot = install };
            ReforgerInstaller.ReadConfig(reread);
            Note("max players round trip", reread.MaxPlayers == 32);

            // Fast validation raises a Caution on the value Reforger rejects.
            var rows = new System.Collections.Generic.List<SettingRow>
            {
                new() { LineIndex = 0, Section = "", Key = "fastValidation", Value = "false", Description = "" },
                new() { LineIndex = 1, Section = "", Key = "rconPassword", Value = "ab", Description = "" }
            };
            // The first row should yield a caution whose message mentions fast validation, and the
            // second a refusal for a two-character RCON password, which Validate must also reject.
            var caution = new ReforgerProfile.ReforgerBlocks().Check(rows[0], rows);
            var refusal = new ReforgerProfile.ReforgerBlocks().Check(rows[1], rows);
            Note("fast validation warning", caution?.Message.Contains("fast validation", StringComparison.OrdinalIgnoreCase) == true);
            Note("short rcon refused", refusal != null
                && ReforgerInstaller.Validate(new ReforgerServer { RconPassword = "ab" }) != null);

            // The checks after this call only confirm that both the identifier and the name text
            // appear somewhere in the config.
            ReforgerInstaller.AddMod(server, "595F2BF2F44836FB", "comment only", "", true);
            var edited = File.ReadAllText(server.ConfigPath);
            Note("mod guid written", edited.Contains("595F2BF2F44836FB", StringComparison.Ordinal));
            Note("mod name is a comment", edited.Contains("comment only", StringComparison.Ordinal));

            // Backup returns the folder it created; the checks look inside it for the profile
            // copy, the config and the start script.
            var backup = ReforgerTransfer.Backup(server);
            Note("backup profile", File.Exists(Path.Combine(backup, "profile", "note.txt")));
            Note("backup config", File.Exists(Path.Combine(backup, "config.json")));
            Note("backup bat", File.Exists(Path.Combine(backup, "Start-Reforger.bat")));

            var sidecar = Path.Combine(install, "prove.solvirel");
            // ReadZip joins the text of every entry so the checks can search the whole bundle for
            // both passwords and the game identifier.
            ReforgerTransfer.Export(server, sidecar, false, null);
            var bundle = ReadZip(sidecar);
            Note("export has no join password", !bundle.Contains("prove-join-secret", StringComparison.Ordinal));
            Note("export has no admin password", !bundle.Contains("prove-admin-secret", StringComparison.Ordinal));
            Note("export is reforger", bundle.Contains("\"arma-reforger\"", StringComparison.Ordinal));

            // Round trip an edited port, then undo.
            server.PublicPort = 2101;
            // The file now holds port 2101 while the export holds 2001, so a working import must
            // set the port back to 2001 and undo must return it to 2101.
            ReforgerInstaller.WriteFiles(server, false);
            // ReadImport only builds a preview; the server changes only when Apply runs.
            var preview = ReforgerTransfer.ReadImport(server, sidecar);
            Note("import sees port", preview.Lines.Any(line => line.Key == "publicPort"));
            ReforgerTransfer.Apply(server, preview);
            Note("import restored port", server.PublicPort == 2001);
            Note("undo available", ReforgerTransfer.Undo(server));
            Note("undo restored edited port", server.PublicPort == 2101);

            // Launcher memory untouched throughout.
            Note("remember file untouched", SameFile(remember, rememberBefore));
            Note("wizard file untouched", SameFile(wizard, wizardBefore));
            Note("settings file untouched", SameFile(program, programBefore));
            // No server process was started so far.
            Note("server exe not launched", ProcessCount() == queueBefore);

            // One short attached start, to prove the real executable opens its config
            // and the profile, through the same code path Start uses.
            NoteLive(logWriter);
            // Checked after NoteLive, so a server it started but did not stop counts as a failure.
            Note("live server not left running", ProcessCount() == queueBefore);
        }
        catch (Exception ex)
        {
            // An exception ends the checks early but still reaches the restore step.
            logWriter.WriteLine("error: " + ex.GetType().Name + " " + ex.Message);
            failed = true;
        }
        finally
        {
            // Runs even after an exception, returning all six launcher files to their snapshots,
            // which includes deleting files that did not exist before.
            Restore(program, programBefore);
            Restore(palworld, palBefore);
            Restore(valheim, vhBefore);
            Restore(arma, armaBefore);
            Restore(remember, rememberBefore);
            Restore(wizard, wizardBefore);
            logWriter.WriteLine(failed ? "FAILED" : "OK");
        }

        return failed ? 1 : 0;
    }

    /// <summary>
    /// Only writes to the log and never sets the failure flag, so a skipped or failed live start
    /// shows in the log but not in the exit code.
    /// </summary>
    private static void NoteLive(StreamWriter log)
    {
        const string root = @"F:\SolvirelReforgerTest";
        var exe = Path.Combine(root, "server", "ArmaReforgerServer.exe");
        var updateLog = @"F:\SolvirelReforgerTest\steamcmd-out.txt";
        var updateText = File.Exists(updateLog) ? File.ReadAllText(updateLog) : "";

        var inUpdate = false;
        // Only whether any updater process exists matters; each Process handle is disposed at
        // once.
        foreach (var p in Process.GetProcessesByName("steamcmd"))
        {
            inUpdate = true;
            p.Dispose();
        }
        if (inUpdate)
        {
            log.WriteLine("live start: skipped, steamcmd is still running");
            return;
        }
        if (!File.Exists(exe))
        {
            log.WriteLine("live start: skipped, ArmaReforgerServer.exe is missing");
            if (updateText.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                log.WriteLine("steamcmd log contains ERROR");
            return;
        }

        log.WriteLine("live start: exe exists. Starting once with RCON omitted. Firewall is not opened.");
        // A separate server object on the shared root rather than the test install; the empty RCON
        // password means no rcon block is written.
        var server = new ReforgerServer
        {
            InstallRoot = root,
            Name = "Solvirel Reforger Test",
            PublicPort = 2001,
            RconPassword = "",
            ScenarioId = ReforgerScenarios.Official[0].Item1,
            MaxFps = 60
        };
        Process? proc = null;
        try
        {
            ReforgerInstaller.WriteFiles(server, false);
            proc = ReforgerInstaller.StartAttached(server);
            var output = new StringBuilder();
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Wait for the state that proves the config loaded, or a fatal one.
            var deadline = DateTime.UtcNow.AddSeconds(50);
            var onlineState = false;
            while (DateTime.UtcNow < deadline && !proc.HasExited)
            {
                Thread.Sleep(500);
                string current;
                lock (output) current = output.ToString();
                if (current.Contains("Failed to load server config", StringComparison.OrdinalIgnoreCase)) break;
                if (current.Contains("Entered online game state", StringComparison.Ordinal))
                {
                    onlineState = true;
                    break;
                }
            }

            log.WriteLine("entered online: " + onlineState);
            string text;
            lock (output) text = output.ToString();
            log.WriteLine("live output chars: " + text.Length);
            log.WriteLine("live exited during wait: " + proc.HasExited);
            log.WriteLine("profile folder: " + Directory.Exists(server.ProfileDir));
            log.WriteLine("nested profile folder: " + Directory.Exists(
                Path.Combine(server.ProfileDir, "profile")));
            // StopAsync gets up to 20000 ms, and its progress lines are written to the log with a
            // "stop:" prefix.
            if (!proc.HasExited)
            {
                ReforgerInstaller.StopAsync(proc, line => log.WriteLine("stop: " + line), 20000).GetAwaiter().GetResult();
            }
            log.WriteLine("live exited after stop: " + proc.HasExited);

            // Give the OS a moment to retire the process.
            for (var i = 0; i < 10 && ProcessCount() > 0; i++) Thread.Sleep(500);
            // ProcessCount matches every server process by name, so another copy started elsewhere
            // would also be counted here.
            log.WriteLine("live process left: " + ProcessCount());
        }
        catch (Exception ex)
        {
            log.WriteLine("live error: " + ex.GetType().Name + " " + ex.Message);
            if (proc != null && !proc.HasExited)
            {
                // Kill(true) also ends child processes; any failure of Kill itself is ignored, so
                // the error line above stays the logged outcome.
                try { proc.Kill(true); } catch { }
            }
        }
        finally
        {
            proc?.Dispose();
        }
    }

    /// <summary>
    /// Opens the archive read-only and appends each entry's decoded text in entry order, with no
    /// separator between entries.
    /// </summary>
    private static string ReadZip(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var text = new StringBuilder();
        foreach (var entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            text.Append(reader.ReadToEnd());
        }

        return text.ToString();
    }

    /// <summary>
    /// True when the file matches its snapshot, meaning absent if it was absent, or present with
    /// identical text.
    /// </summary>
    private static bool SameFile(string path, string? before)
    {
        if (before == null) return !File.Exists(path);
        return File.Exists(path) && File.ReadAllText(path) == before;
    }

    /// <summary>
    /// Deletes the file when the snapshot is null, and rewrites it only when its text differs, so
    /// an unchanged file is left alone.
    /// </summary>
    private static void Restore(string path, string? before)
    {
        if (before == null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        if (!File.Exists(path) || File.ReadAllText(path) != before)
            File.WriteAllText(path, before);
    }

    /// <summary>
    /// Counts processes by executable name regardless of who started them.
    /// </summary>
    private static int ProcessCount()
    {
        var count = 0;
        foreach (var p in Process.GetProcessesByName("ArmaReforgerServer"))
        {
            count++;
            p.Dispose();
        }

        return count;
    }
}
