/*
 * Runs a hidden check of the dedicated-server services from the command line and exits the process
 * with a step's result code. TryRun reads the folder and step from the arguments, and Run sets up
 * a timestamped log, builds one PalworldServer for the test folder and sends it to a single step
 * method. Every step logs through the same Out callback and returns 0 on success, 2 when a needed
 * file or folder is absent, 3 when the server exits early and 4 when it is still running after
 * being stopped. Run's finally block puts back the remembered install folder marker, however the
 * step ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DorroZo;

/// <summary>
/// A console prover for the Palworld installer. It uses the same services the app uses, aimed at a folder the caller
/// chooses, so a real install can be checked without anyone pressing anything. Turned on with "--prove-palworld [folder]
/// [step]". Steps: install, launch, commands, settings, backup, mods. The remembered install folder is put back when it ends.
/// </summary>
internal static class PalworldProve
{
    public static bool TryRun(string[] args)
    {
        // Only the first "--prove-palworld" counts, and both following values are optional; for
        // example "--prove-palworld D:\T mods" gives folder D:\T and step mods, while
        // "--prove-palworld --other" keeps the default folder and the install step, because a
        // value starting with '-' is taken as another switch.
        int at = Array.IndexOf(args, "--prove-palworld");
        if (at < 0) return false;
        string folder = at + 1 < args.Length && !args[at + 1].StartsWith('-') ? args[at + 1] : @"F:\SolvirelPalTest";
        string step = at + 2 < args.Length && !args[at + 2].StartsWith('-') ? args[at + 2] : "install";
        // Run executes on a thread-pool thread and this call blocks until its exit code is known,
        // so the awaits and Progress callbacks inside do not use the caller's synchronization
        // context; the process then ends with that code.
        Environment.Exit(System.Threading.Tasks.Task.Run(() => Run(folder, step)).GetAwaiter().GetResult());
        return true;
    }

    private static int Run(string folder, string step)
    {
        Directory.CreateDirectory(folder);
        string logPath = Path.Combine(folder, "prove.log");
        // The log is opened in append mode, so repeated runs in one folder build up a single
        // prove.log, and AutoFlush keeps lines written even if the server or a step fails partway.
        using var log = new StreamWriter(logPath, true, Encoding.UTF8) { AutoFlush = true };
        void Out(string text) { string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text; lock (log) { Console.WriteLine(line); log.WriteLine(line); } }

        string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "palworld-install.txt");
        // The marker's text is read before any step runs, because steps use the same services as
        // the app and the finally block needs the earlier value to restore.
        string? remembered = File.Exists(marker) ? File.ReadAllText(marker) : null;
        Out("Step " + step + " in " + folder);
        try
        {
            var server = new PalworldServer
            {
                InstallRoot = folder,
                ServerName = "Solvirel Prove",
                Description = "Palworld prove run",
                AdminPassword = "proveadmin",
                ServerPassword = "",
                Port = 18211,
                MaxPlayers = 4,
                PublicLobby = false,
            };
            // Install falls through to the installed check and then to Launch, so the install step
            // also proves a start and stop; every other step needs an existing install and returns
            // 2 without one.
            if (step.Equals("install", StringComparison.OrdinalIgnoreCase)) Install(server, Out).GetAwaiter().GetResult();
            if (!PalworldInstaller.IsInstalled(server)) { Out("PalServer.exe is missing."); return 2; }
            if (step.Equals("install", StringComparison.OrdinalIgnoreCase) || step.Equals("launch", StringComparison.OrdinalIgnoreCase)) return Launch(server, Out);
            if (step.Equals("commands", StringComparison.OrdinalIgnoreCase)) return Commands(server, Out);
            if (step.Equals("settings", StringComparison.OrdinalIgnoreCase)) return Settings(server, Out);
            if (step.Equals("backup", StringComparison.OrdinalIgnoreCase)) return Backup(server, Out);
            if (step.Equals("mods", StringComparison.OrdinalIgnoreCase)) return Mods(server, Out).GetAwaiter().GetResult();
            // An unknown step name still passes the installed check first, then returns 0 without
            // doing anything.
            Out("Nothing to do for " + step + " yet.");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including the FileNotFoundException thrown by Install, is logged in
            // full and turns into exit code 1.
            Out(ex.ToString());
            return 1;
        }
        finally
        {
            // Put back the folder that was remembered before, so an ordinary install is not left pointing at the prove folder.
            if (remembered == null) { if (File.Exists(marker)) File.Delete(marker); }
            else File.WriteAllText(marker, remembered);
            // The log writer is still open here, because its using declaration disposes it only
            // after the finally block ends.
            Out("Restored the remembered Palworld folder.");
        }
    }

    private static async System.Threading.Tasks.Task Install(PalworldServer server, Action<string> line)
    {
        // Progress reports from the installer are passed straight to the log callback, so download
        // and update output appear in both the console and prove.log.
        var installer = new ServerInstaller();
        SetupState setup = PalworldInstaller.AsSetup(server);
        var progress = new Progress<string>(line);
        using var cancel = new System.Threading.CancellationTokenSource();
        // steamcmd.exe is downloaded only when it is not already in SteamCmdDir, so later runs in
        // the same folder reuse it.
        if (!File.Exists(Path.Combine(server.SteamCmdDir, "steamcmd.exe")))
            await installer.DownloadSteamCmdAsync(setup, progress, cancel.Token);
        line("SteamCMD app_update 2394010 validate");
        await installer.InstallAppAsync(setup, "2394010", "Palworld dedicated server", "", progress, cancel.Token);
        if (!PalworldInstaller.IsInstalled(server))
            throw new FileNotFoundException("PalServer.exe was not installed.", Path.Combine(server.ServerDir, "PalServer.exe"));
        // Settings are written only after the executable is confirmed, so a failed install leaves
        // no settings file behind from this step.
        PalworldInstaller.WriteSettings(server);
        line("Installed " + Path.Combine(server.ServerDir, "PalServer.exe"));
        line("Settings " + server.IniPath);
        NoteFiles(server, line);
    }

    /// <summary>
    /// Proves the mod engine end to end: it builds a test mod in the dedicated server's own mod folder, turns it on, tries a
    /// Workshop download, and starts the server so the mod's bootstrap can be seen creating ManagedMods. It then lists what
    /// ManagedMods holds, stops the server and turns mods back off.
    /// </summary>
    private static async System.Threading.Tasks.Task<int> Mods(PalworldServer server, Action<string> line)
    {
        // The test mod is placed under the server's own Mods\Workshop folder, and the PackageName
        // in Info.json matches the name enabled in the mod settings below.
        string source = Path.Combine(server.ServerDir, "Mods", "Workshop", "solvirel-prove");
        Directory.CreateDirectory(source);
        const string info = "{\r\n  \"ModName\": \"Solvirel Prove\",\r\n  \"PackageName\": \"SolvirelProve\",\r\n  \"Version\": \"1.0.0\",\r\n  \"InstallRule\": [ { \"IsServer\": true } ]\r\n}";
        File.WriteAllText(Path.Combine(source, "Info.json"), info);
        PalworldModFiles.WriteSettings(PalworldModFiles.SettingsPath(server), true, new[] { "SolvirelProve" });
        line("Wrote Mods\\Workshop\\solvirel-prove\\Info.json and turned SolvirelProve on.");

        // Workshop item 0 does not exist, so this download is expected to fail.
        try { await PalworldModFiles.DownloadWorkshopAsync(server, "0", new Progress<string>(line)); line("Workshop item 0 downloaded. That was not expected."); }
        catch (Exception ex) { line("Workshop item 0: " + ex.Message); }

        // Switch the REST API on before the server starts.
        EnableRest(server, line);
        var proc = PalworldInstaller.StartAttached(server);
        line("Started pid " + proc.Id);
        var lines = new System.Collections.Generic.List<string>();
        // Every output line is kept for the readiness search, but only lines mentioning mods, the
        // REST API or the running message are logged, so the log stays short.
        void Seen(string? text) { if (text != null) { lock (lines) lines.Add(text); if (text.Contains("mod", StringComparison.OrdinalIgnoreCase) || text.Contains("REST API", StringComparison.OrdinalIgnoreCase) || text.Contains("Running Palworld", StringComparison.OrdinalIgnoreCase)) line(text); } }
        proc.OutputDataReceived += (_, e) => Seen(e.Data);
        proc.ErrorDataReceived += (_, e) => Seen(e.Data);
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        var end = DateTime.UtcNow.AddMinutes(3);
        bool ready = false;
        // Polls every 300 ms for up to three minutes and stops early if the process exits or the
        // running line appears.
        while (DateTime.UtcNow < end && !proc.HasExited && !ready)
        {
            lock (lines) ready = lines.Exists(t => t.Contains("Running Palworld dedicated server", StringComparison.OrdinalIgnoreCase));
            if (!ready) System.Threading.Thread.Sleep(300);
        }
        line(ready ? "Server reported it is up." : "No ready line.");
        string managed = Path.Combine(server.ServerDir, "Mods", "ManagedMods");
        // Logs the folder names directly under ManagedMods, separated by commas, or says the
        // folder is missing.
        line(Directory.Exists(managed) ? "ManagedMods exists: " + string.Join(", ", System.Linq.Enumerable.Select(Directory.GetDirectories(managed), Path.GetFileName)) : "ManagedMods was not created.");
        PalworldProfile.Instance.StopProcessAsync(proc, line, 20000, server).GetAwaiter().GetResult();
        // Mods are switched off with an empty list whether or not the server stopped, so later
        // runs do not start with the test mod enabled.
        PalworldModFiles.WriteSettings(PalworldModFiles.SettingsPath(server), false, System.Array.Empty<string>());
        line("Turned mods back off.");
        return proc.HasExited ? 0 : 4;
    }

    /// <summary>Switches the REST API on in this prove's config, on its own port, so commands can be sent.</summary>
    private static void EnableRest(PalworldServer server, Action<string> line)
    {
        // Only exact text is replaced: a file that already has other values, such as a different
        // REST port, is written back unchanged. The enable switch is matched without regard to
        // case, but the port text must match exactly.
        if (!File.Exists(server.IniPath)) return;
        string text = File.ReadAllText(server.IniPath);
        text = text.Replace("RESTAPIEnabled=False", "RESTAPIEnabled=True", StringComparison.OrdinalIgnoreCase);
        text = text.Replace("RESTAPIPort=8212", "RESTAPIPort=18212", StringComparison.Ordinal);
        File.WriteAllText(server.IniPath, text);
        line("REST API switched on at port 18212 for this test.");
    }

    /// <summary>
    /// Logs the size of each key file, or says it is missing, and reports whether the shipping
    /// command-line executable exists.
    /// </summary>
    private static void NoteFiles(PalworldServer server, Action<string> line)
    {
        foreach (string relative in new[] { "PalServer.exe", "DefaultPalWorldSettings.ini" })
        {
            string path = Path.Combine(server.ServerDir, relative);
            line(File.Exists(path) ? relative + "  " + new FileInfo(path).Length + " bytes" : relative + " missing");
        }
        string shipping = Path.Combine(server.ServerDir, "Pal", "Binaries", "Win64", "PalServer-Win64-Shipping-Cmd.exe");
        line(File.Exists(shipping) ? "Shipping cmd exe is present." : "Shipping cmd exe is absent. Launch uses PalServer.exe.");
    }

    private static int Launch(PalworldServer server, Action<string> line)
    {
        NoteFiles(server, line);
        var proc = PalworldInstaller.StartAttached(server);
        line("Started pid " + proc.Id + "  " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
        bool ready = false;
        // Any one of four startup phrases sets ready, and every output line is logged in full,
        // unlike the filtered logging in Mods.
        void Seen(string? text) { if (text != null) { line(text); if (text.Contains("Running Palworld dedicated server", StringComparison.OrdinalIgnoreCase) || text.Contains("has been started", StringComparison.OrdinalIgnoreCase) || text.Contains("startup complete", StringComparison.OrdinalIgnoreCase) || text.Contains("Listening", StringComparison.OrdinalIgnoreCase)) ready = true; } }
        proc.OutputDataReceived += (_, e) => Seen(e.Data);
        proc.ErrorDataReceived += (_, e) => Seen(e.Data);
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        var readyAt = DateTime.UtcNow.AddMinutes(4);
        while (DateTime.UtcNow < readyAt && !proc.HasExited && !ready) System.Threading.Thread.Sleep(500);
        // Waits up to four minutes, checking every 500 ms; a process that has exited by then
        // returns 3 with its exit code.
        if (proc.HasExited) { line("Process exited early. Code " + proc.ExitCode); return 3; }
        line(ready ? "Server reported it is up." : "Process is still running. No ready line matched yet.");
        line("Sending Shutdown.");
        PalworldProfile.Instance.StopProcessAsync(proc, line, 20000, null).GetAwaiter().GetResult();
        // If the process is still running once the stop call returns, this waits up to five more
        // seconds before the final state is logged.
        if (!proc.HasExited) proc.WaitForExit(5000);
        line(proc.HasExited ? "Server process ended. Code " + proc.ExitCode : "Server process is still running.");
        return proc.HasExited ? 0 : 4;
    }

    /// <summary>
    /// Proves the admin path end to end: switches the REST API on, starts the server, waits for it to report it is up,
    /// and sends a set of admin commands through the REST API the in-game window uses.
    /// </summary>
    private static int Commands(PalworldServer server, Action<string> line)
    {
        EnableRest(server, line);

        var proc = PalworldInstaller.StartAttached(server);
        line("Started pid " + proc.Id);
        var lines = new System.Collections.Generic.List<string>();
        // Both output streams feed the same list, which the wait loop below searches for the
        // running line.
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (lines) lines.Add(e.Data); line(e.Data); } };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (lines) lines.Add(e.Data); line(e.Data); } };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        var readyAt = DateTime.UtcNow.AddMinutes(3);
        bool ready = false;
        while (DateTime.UtcNow < readyAt && !proc.HasExited && !ready)
        {
            lock (lines) ready = lines.Exists(t => t.Contains("Running Palworld dedicated server", StringComparison.OrdinalIgnoreCase));
            if (!ready) System.Threading.Thread.Sleep(300);
        }
        if (proc.HasExited) { line("Process exited before a command could be sent. Code " + proc.ExitCode); return 3; }
        // Commands are still sent when no ready line appeared within three minutes, as long as the
        // process is still running.
        line(ready ? "Server reported it is up." : "No ready line yet. Sending commands anyway.");

        // Send each command through the REST API.
        foreach (string words in new[] { "Save", "ShowPlayers", "Info", "Broadcast Prove", "Shutdown 2 Prove stop" })
        {
            // Each command is tried on its own, so one failure is logged and the remaining
            // commands are still sent.
            try
            {
                string? reply = PalworldRest.TryCommandAsync(server, words).GetAwaiter().GetResult();
                // A null reply is logged as the REST API being off, and the command is counted as
                // not sent.
                line(reply == null ? "REST is off. " + words + " was not sent." : words + " -> " + reply);
            }
            catch (Exception ex) { line(words + " failed: " + ex.Message); }
        }

        PalworldProfile.Instance.StopProcessAsync(proc, line, 20000, server).GetAwaiter().GetResult();
        return proc.HasExited ? 0 : 4;
    }

    private static int Settings(PalworldServer server, Action<string> line)
    {
        if (!File.Exists(server.DefaultIniPath)) { line("DefaultPalWorldSettings.ini is missing."); return 2; }
        var raw = PalworldSettingsFile.ReadValues(File.ReadAllText(server.DefaultIniPath));
        // Key names are compared without regard to case in both directions, so keys that differ
        // only in case count as the same key.
        var known = new System.Collections.Generic.HashSet<string>(PalworldSettingsCatalog.Fields.Select(field => field.Key), StringComparer.OrdinalIgnoreCase);
        line("Default file has " + raw.Count + " keys. The editor knows " + known.Count + ".");
        // Keys found in the default file but not in the editor are logged sorted, with their
        // default values; fields the editor has but the file lacks are listed afterwards in the
        // catalog's own order.
        foreach (string key in raw.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase))
            if (!known.Contains(key)) line("Missing from editor: " + key + "=" + raw[key]);
        foreach (var field in PalworldSettingsCatalog.Fields)
            if (!raw.ContainsKey(field.Key)) line("In the editor but not in the default file: " + field.Key);
        return 0;
    }

    private static int Backup(PalworldServer server, Action<string> line)
    {
        string worldDir = PalworldProfile.Instance.Backups.WorldDirectory(server);
        line("World folder: " + worldDir);
        line(Directory.Exists(worldDir) ? "World folder exists." : "World folder is not there yet.");
        // With no world folder there is nothing to back up, so the step returns 2 before creating
        // anything.
        if (!Directory.Exists(worldDir)) return 2;
        string dest = PalworldProfile.Instance.Backups.Destination(server, "prove");
        // An earlier "prove" backup is deleted first, so the result holds only this run's copy.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        CopyTree(worldDir, Path.Combine(dest, "world"));
        // The settings file is copied beside the world folder under its own file name, overwriting
        // any copy already there.
        if (File.Exists(server.IniPath)) File.Copy(server.IniPath, Path.Combine(dest, Path.GetFileName(server.IniPath)), true);
        line("Backup written to " + dest);
        return 0;
    }

    /// <summary>
    /// Copies recursively, depth first, overwriting files with the same name; empty subfolders are
    /// still created in the destination.
    /// </summary>
    private static void CopyTree(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        foreach (string folder in Directory.GetDirectories(source)) CopyTree(folder, Path.Combine(dest, Path.GetFileName(folder)));
    }
}
