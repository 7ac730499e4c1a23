/*
 * Runs a scripted check of a Valheim dedicated-server setup when the command line carries
 * --prove-valheim, logging every result to the console and to prove.log in the target folder.
 * TryRun parses the folder and step, then Run picks one of four paths: install (the default),
 * launch, setting (port change) or rest (mods, backup, export, presets, import and undo). Launch
 * is shared: ChangePort and Rest both end in it or call it, and it hands the started process back
 * through a ref so Run's finally can kill a server left running. The remembered-install file is
 * read before any step and put back afterwards, and the process exit code reports which check
 * failed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace DorroZo;

internal static class ValheimProve
{
    /// <summary>
    /// Returns false when the flag is absent, so the caller carries on normally; otherwise the
    /// process ends with Run's code. Examples: "--prove-valheim launch" keeps the default folder
    /// with step launch; "--prove-valheim D:\X rest" uses D:\X with step rest; "--prove-valheim
    /// --other" keeps both defaults.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        int index = Array.IndexOf(args, "--prove-valheim");
        if (index < 0) return false;
        string folder = @"F:\SolvirelValheimTest";
        string step = "";
        // A following argument that starts with '-' is treated as another flag, not as a folder or
        // step.
        if (index + 1 < args.Length && !args[index + 1].StartsWith('-'))
        {
            if (args[index + 1].Equals("launch", StringComparison.OrdinalIgnoreCase)
                || args[index + 1].Equals("setting", StringComparison.OrdinalIgnoreCase)
                || args[index + 1].Equals("rest", StringComparison.OrdinalIgnoreCase))
                step = args[index + 1];
            else
            {
                folder = args[index + 1];
                // A step is only taken from the second position after a folder. An unknown word
                // there falls through to the install path, because only the three names are
                // matched later.
                if (index + 2 < args.Length && !args[index + 2].StartsWith('-')) step = args[index + 2];
            }
        }
        // Run executes on a pool thread while this thread blocks for its result, and
        // Environment.Exit ends the process with that code.
        Environment.Exit(Task.Run(() => Run(folder, step)).GetAwaiter().GetResult());
        return true;
    }

    /// <summary>
    /// Exit codes: 0 passed, 1 exception, 2 start script missing, 3 launch files missing after
    /// install, and Launch, ChangePort and Rest add 4 to 8.
    /// </summary>
    private static int Run(string folder, string step)
    {
        Directory.CreateDirectory(folder);
        string logPath = Path.Combine(folder, "prove.log");
        // Opens in append mode, so repeated runs accumulate in one log. AutoFlush puts each line
        // on disk as it is written.
        using var log = new StreamWriter(logPath, true, Encoding.UTF8) { AutoFlush = true };
        void Line(string text)
        {
            string row = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
            Console.WriteLine(row);
            log.WriteLine(row);
        }

        // Production keeps one remembered install. The seam saves it aside and puts it back.
        string remember = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "valheim-install.txt");
        // Captured before any step runs, so the finally block can restore exactly this content, or
        // remove the file if there was none.
        string? memory = File.Exists(remember) ? File.ReadAllText(remember) : null;

        Line(step.Equals("launch", StringComparison.OrdinalIgnoreCase) ? "Launch in " + folder
            : step.Equals("setting", StringComparison.OrdinalIgnoreCase) ? "Setting in " + folder
            : step.Equals("rest", StringComparison.OrdinalIgnoreCase) ? "Mods, commands, backup, and export in " + folder
            : "Install in " + folder);
        // Declared outside the try so the finally block can still see a server that Launch started
        // and left running.
        Process? process = null;
        try
        {
            var server = new ValheimServer
            {
                InstallRoot = folder,
                ServerName = "Solvirel Prove",
                WorldName = "Dedicated",
                Password = "harborlight",
                Port = 2456,
                Public = false,
                Crossplay = false,
                Branch = "public",
                SaveDir = Path.Combine(folder, "saves")
            };
            if (step.Equals("launch", StringComparison.OrdinalIgnoreCase))
                return Launch(server, Line, ref process);
            if (step.Equals("setting", StringComparison.OrdinalIgnoreCase))
                return ChangePort(server, Line, ref process);
            if (step.Equals("rest", StringComparison.OrdinalIgnoreCase))
                return Rest(LoadSaved(folder) ?? server, Line, ref process);

            // The real installer.
            var installer = new ServerInstaller();
            SetupState state = ValheimInstaller.AsSetup(server);
            var progress = new Progress<string>(Line);
            using (var cancel = new CancellationTokenSource())
            {
                // SteamCMD is only downloaded when steamcmd.exe is not already in the SteamCmdDir
                // folder; a second run reuses it.
                if (!File.Exists(Path.Combine(server.SteamCmdDir, "steamcmd.exe")))
                    installer.DownloadSteamCmdAsync(state, progress, cancel.Token).GetAwaiter().GetResult();
                Line("SteamCMD app_update 896660 validate");
                installer.InstallAppAsync(state, "896660", "Valheim dedicated server", "", progress, cancel.Token).GetAwaiter().GetResult();
            }

            if (!ValheimInstaller.IsInstalled(server))
            {
                Line("start_headless_server.bat is missing.");
                return 2;
            }
            Line("Found " + server.StartFile + "  " + new FileInfo(server.StartFile).Length + " bytes");
            // Each line that mentions valheim_server overwrites the token, so the last such line
            // in the shipped script wins; with no match the default stays.
            string token = "valheim_server";
            foreach (string row in File.ReadAllLines(server.StartFile))
                if (row.Contains("valheim_server", StringComparison.OrdinalIgnoreCase))
                    token = ValheimInstaller.ExeToken(row);
            Line("Launch token in the shipped script: " + token);

            ValheimInstaller.WriteLaunchFiles(server);
            Line(File.Exists(server.StartBat) ? "Wrote Start-Valheim.bat. The server was not started." : "Start-Valheim.bat is missing.");
            Line("World folder: " + server.WorldsDir);
            // Returns 0 only when both the shipped script and the generated Start-Valheim.bat
            // exist; otherwise 3.
            return File.Exists(server.StartFile) && File.Exists(server.StartBat) ? 0 : 3;
        }
        catch (Exception ex)
        {
            Line(ex.Message);
            return 1;
        }
        finally
        {
            // Kills the whole process tree of any server still alive after an early return or
            // exception, so no server outlives the run.
            if (process is not null && !process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); Line("Killed a server that was still running."); }
                catch (Exception ex) { Line(ex.Message); }
            }
            // With no remembered file at the start, any file created during the run is deleted;
            // otherwise the original text is written back.
            if (memory is null)
            {
                if (File.Exists(remember)) File.Delete(remember);
            }
            else File.WriteAllText(remember, memory);
            Line(memory is null ? "No remembered Valheim folder to restore." : "Restored the remembered Valheim folder.");
        }
    }

    private static ValheimServer? LoadSaved(string folder)
    {
        string path = Path.Combine(folder, "valheim-settings.json");
        if (!File.Exists(path)) return null;
        ValheimServer? server = JsonSerializer.Deserialize<ValheimServer>(File.ReadAllText(path));
        // Returns null when the JSON is missing, deserializes to null or has a blank InstallRoot,
        // which makes Run fall back to its built-in settings.
        return server is null || string.IsNullOrWhiteSpace(server.InstallRoot) ? null : server;
    }

    // Starts the server for real and watches the console, the listeners, and the save.
    private static int Launch(ValheimServer server, Action<string> line, ref Process? process, string probe = "help", bool expectPlugin = false)
    {
        if (!ValheimInstaller.IsInstalled(server))
        {
            line("start_headless_server.bat is missing.");
            return 2;
        }
        // Any running valheim_server, whatever its port, stops the check before ports are
        // inspected; that process is not touched.
        if (Process.GetProcessesByName("valheim_server").Length > 0)
        {
            line("valheim_server is already running. It was left alone.");
            return 4;
        }

        string before = Listeners(server.Port);
        line("Listeners before start: " + before);
        // Listeners reports entries such as "2456 closed", so the game port must have neither a
        // UDP nor a TCP listener before starting.
        if (!before.Contains(server.Port + " closed"))
        {
            line("Port " + server.Port + " is in use. The server was not started.");
            return 5;
        }

        var lines = new List<string>();

        // Replaces the password with "(set)" in every captured or logged line. The empty check is
        // needed because string.Replace throws on an empty old value.
        string Secrets(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!string.IsNullOrEmpty(server.Password))
                text = text.Replace(server.Password, "(set)", StringComparison.Ordinal);
            return text;
        }
        void Remember(string? text)
        {
            if (text is null) return;
            // Output and error events arrive on other threads while the wait loop reads the list,
            // so every access to it takes this lock.
            lock (lines)
                lines.Add(Secrets(text));
        }
        process = ValheimInstaller.StartAttached(server);
        line(process.StartInfo.Arguments.Contains("-port " + server.Port)
            ? "The process was started with -port " + server.Port + "."
            : "The process was started without -port " + server.Port + ".");
        line("Started valheim_server.exe pid " + process.Id);
        // The handlers are attached before the asynchronous reads begin, so no early console line
        // is missed.
        process.OutputDataReceived += (_, e) => Remember(e.Data);
        process.ErrorDataReceived += (_, e) => Remember(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        bool ready = false;
        // Polls every 500 ms for up to three minutes; the loop stops on the ready line, on process
        // exit or on the deadline.
        DateTime ends = DateTime.UtcNow.AddMinutes(3);
        while (DateTime.UtcNow < ends && !process.HasExited)
        {
            lock (lines)
                if (lines.Any(row => row.Contains("Game server connected", StringComparison.OrdinalIgnoreCase))) ready = true;
            if (ready) break;
            Thread.Sleep(500);
        }
        List<string> gathered;
        // Copies the list under the lock so the long logging loop below does not hold it while new
        // lines keep arriving.
        lock (lines) gathered = [.. lines];
        line(ready ? "Ready line seen." : "Ready line was not seen.");
        line("Console lines: " + gathered.Count);
        int shown = 0;
        foreach (string row in gathered)
            if (row.Length > 0)
            {
                // Prints at most 80 non-empty lines; the 81st prints an ellipsis instead and
                // stops. Empty lines are neither printed nor counted.
                if (shown++ >= 80) { line("…"); break; }
                line("out  " + row);
            }

        string listening = Listeners(server.Port);
        line("Listeners while up: " + listening);
        // With port 2456 this looks for "2457 udp", which also matches "2457 udp+tcp".
        line(listening.Contains((server.Port + 1) + " udp") ? (server.Port + 1) + " was listed as UDP." : (server.Port + 1) + " was not listed as UDP.");

        // Defaults to true when no plugin is expected, so the plugin check cannot fail a plain
        // launch in the final result.
        bool namesMod = !expectPlugin;
        if (expectPlugin)
        {
            string modLog = ValheimModFiles.LogPath(server);
            string text = "";
            DateTime seeLog = DateTime.UtcNow.AddSeconds(45);
            while (DateTime.UtcNow < seeLog && !process.HasExited)
            {
                if (File.Exists(modLog))
                {
                    // The log is still being written by the running server, so ReadShared opens it
                    // with write sharing allowed.
                    text = ReadShared(modLog);
                    if (text.Contains("AzuContainerSizes", StringComparison.OrdinalIgnoreCase)) break;
                }
                Thread.Sleep(500);
            }
            line(File.Exists(modLog) ? "BepInEx wrote " + modLog : "BepInEx did not write a log.");
            namesMod = text.Contains("AzuContainerSizes", StringComparison.OrdinalIgnoreCase);
            line(namesMod ? "The log names AzuContainerSizes." : "The log does not name AzuContainerSizes.");
            int noted = 0;
            foreach (string row in text.Split('\n'))
                if (row.Contains("AzuContainerSizes", StringComparison.OrdinalIgnoreCase) || row.Contains("Chainloader", StringComparison.OrdinalIgnoreCase))
                {
                    // Logs at most 12 matching lines, whether they name the mod or the
                    // Chainloader.
                    if (noted++ >= 12) break;
                    line("mod  " + Secrets(row.Trim()));
                }
        }

        int seen;
        // Marks how many lines existed before the probe, so only the probe's replies are gathered
        // afterwards.
        lock (lines) seen = lines.Count;

        try
        {
            // The probe is "help" by default; Rest passes "Banned". A failed write is logged, and
            // the check goes on to stop the server.
            process.StandardInput.WriteLine(probe);
            process.StandardInput.Flush();
            line("Sent " + probe + ". players was not sent. The password was not sent.");
        }
        catch (Exception ex) { line("Could not write to the server: " + ex.Message); }
        // A fixed six-second wait gives the server time to answer before the new lines are read.
        Thread.Sleep(6000);

        List<string> after;
        lock (lines) after = [.. lines.Skip(seen)];
        if (after.Count == 0) line("No new console output after " + probe + ".");
        foreach (string row in after.Take(20)) line("after  " + row);

        if (!process.HasExited)
            ValheimInstaller.StopAsync(process, s => line(Secrets(s)), 20000).GetAwaiter().GetResult();
        else
            line("Process already exited. Code " + SafeExit(process));
        // Lines after the probe window are the ones that arrived during and after the stop; at
        // most 20 are shown.
        lock (lines)
            foreach (string row in lines.Skip(seen + after.Count).Take(20))
                line("stop  " + row);
        line(process.HasExited ? "Exit code " + SafeExit(process) : "Process still running after stop.");
        line("Listeners after stop: " + Listeners(server.Port));
        ListSaves(server, line);

        // Stray servers are killed here, but the nonzero count still makes the result 6 below.
        Process[] leftover = Process.GetProcessesByName("valheim_server");
        if (leftover.Length == 0) line("No valheim_server process is running.");
        else
        {
            line(leftover.Length + " valheim_server process(es) still running.");
            foreach (Process stray in leftover) { try { stray.Kill(entireProcessTree: true); } catch { } }
        }

        // Passes only when the ready line was seen, the next port was listed as UDP, the plugin
        // was named if one was expected, the process exited and none are left; otherwise 6.
        return ready && listening.Contains((server.Port + 1) + " udp") && namesMod && process.HasExited && leftover.Length == 0 ? 0 : 6;
    }

    private static string SafeExit(Process process)
    {
        // ExitCode throws when the code cannot be read, for example if the process has not exited,
        // so the log shows "unknown" instead.
        try { return process.ExitCode.ToString(); }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Lists the world folder recursively, up to 40 entries; the 41st prints an ellipsis and stops.
    /// </summary>
    private static void ListSaves(ValheimServer server, Action<string> line)
    {
        if (!Directory.Exists(server.WorldsDir))
        {
            line("Save folder is missing.");
            return;
        }
        int count = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(server.WorldsDir, "*", SearchOption.AllDirectories))
        {
            if (count++ >= 40) { line("save  …"); break; }
            line("save  " + Path.GetRelativePath(server.WorldsDir, entry));
        }
        if (count == 0) line("Save folder is empty.");
    }

    /// <summary>
    /// Moves the port to 2466, checks that validation, the launch arguments and the regenerated
    /// script all carry it, then launches on it. The finally block puts the original port back and
    /// rewrites the script, even after an early return or exception.
    /// </summary>
    private static int ChangePort(ValheimServer server, Action<string> line, ref Process? process)
    {
        int remembered = server.Port;
        try
        {
            const int moved = 2466;
            server.Port = moved;
            string? refusal = ValheimSettings.Validate(server);
            // A validation message is logged and returns 6 before any file is written.
            if (refusal is not null) { line(refusal); return 6; }

            string arguments = ValheimInstaller.LaunchArguments(server, false);
            line(arguments.Contains("-password") || arguments.Contains(server.Password)
                ? "The settings copy still contains the password."
                : "The settings copy leaves the password out.");
            line(arguments.Contains("-port " + moved) ? "The settings copy contains -port " + moved + "." : "The settings copy is missing the new port.");

            ValheimInstaller.WriteLaunchFiles(server);
            string script = File.ReadAllText(server.StartBat);
            line(script.Contains("-port " + moved) ? "Start-Valheim.bat contains -port " + moved + "." : "Start-Valheim.bat is missing the new port.");
            line(script.Contains("-password ") ? "The password argument is in the start script and was not logged." : "The password argument is missing.");
            // Returns 6 without launching unless both the argument string and the written script
            // carry the new port.
            if (!script.Contains("-port " + moved) || !arguments.Contains("-port " + moved)) return 6;

            return Launch(server, line, ref process);
        }
        finally
        {
            // Restores the in-memory port first, so the rewritten start script carries the
            // original port again.
            server.Port = remembered;
            try
            {
                ValheimInstaller.WriteLaunchFiles(server);
                string script = File.ReadAllText(server.StartBat);
                line(script.Contains("-port " + remembered) ? "Restored -port " + remembered + "." : "Could not restore the port.");
            }
            catch (Exception ex) { line(ex.Message); }
        }
    }

    // Mods, console commands, the screens, the backup, the export, the presets,
    // the import preview, the import, and the undo, against the installed server.
    // Everything is watched to change nothing that was not asked for: the shipped
    // start script keeps its length and its last write time, and the preset and
    // the export leave the password out.
    private static int Rest(ValheimServer server, Action<string> line, ref Process? process)
    {
        if (!ValheimInstaller.IsInstalled(server))
        {
            line("start_headless_server.bat is missing.");
            return 2;
        }
        // Length and last write time of the shipped script are saved here and compared at the end
        // to prove it was never rewritten.
        var shipped = new FileInfo(server.StartFile);
        long shippedBytes = shipped.Length;
        DateTime shippedWrite = shipped.LastWriteTimeUtc;
        int remembered = server.Port;

        line("Workshop app id " + ValheimProfile.Instance.Mods.WorkshopAppId + ".");
        line("Commands: " + string.Join(", ", ValheimProfile.Instance.Commands.Select(command => command.Name)));
        line(ValheimProfile.Instance.Commands.Any(command => command.Template.Contains("players", StringComparison.OrdinalIgnoreCase))
            ? "players is in the command list." : "players is not in the command list.");
        foreach (GameScreen screen in ValheimProfile.Instance.Screens)
            line("screen  " + screen.Label + "  ready=" + screen.Ready);

        // The pack first.
        string pack = Path.Combine(server.InstallRoot, "mod-cache", "pack.zip");
        // A zip already in mod-cache is installed without downloading; otherwise the pack is
        // fetched and its version logged.
        if (File.Exists(pack))
        {
            line("Installing BepInExPack Valheim from the saved zip.");
            ValheimModFiles.InstallPackZip(server, pack);
        }
        else
        {
            line("Downloading BepInExPack Valheim.");
            string version = ValheimModFiles.InstallPackAsync(server, line, CancellationToken.None).GetAwaiter().GetResult();
            line("Pack version " + version + ".");
        }
        line(ValheimModFiles.PackInstalled(server)
            ? "winhttp.dll, doorstop_config.ini, and BepInEx are next to the server."
            : "The BepInEx pack files are missing.");
        // Without the pack files nothing after this point can work, so the run stops with 7.
        if (!ValheimModFiles.PackInstalled(server)) return 7;

        // The mod itself, saved zip first.
        string mod = Path.Combine(server.InstallRoot, "mod-cache", "mod.zip");
        if (File.Exists(mod))
        {
            int copied = ValheimModFiles.InstallPluginZip(server, mod);
            line("Copied " + copied + " plugin dll from the saved zip.");
        }
        else
        {
            line("Downloading Azumatt-AzuContainerSizes.");
            ValheimModFiles.InstallPluginAsync(server, "Azumatt", "AzuContainerSizes", line, CancellationToken.None).GetAwaiter().GetResult();
        }
        line("Plugins: " + string.Join(", ", ValheimModFiles.PluginNames(server)));

        // The launch result is held until the end, so backup, export and preset checks still run
        // and log even when the launch failed.
        int launched = Launch(server, line, ref process, "Banned", expectPlugin: true);

        string backup = ValheimTransfer.BackupWorld(server);
        bool saveKept = Directory.Exists(Path.Combine(backup, "world"));
        bool batKept = File.Exists(Path.Combine(backup, "Start-Valheim.bat"));
        line("Backup folder: " + backup);
        line(saveKept ? "The backup contains the save folder." : "The backup is missing the save folder.");
        line(batKept ? "The backup contains Start-Valheim.bat." : "The backup is missing the start script.");

        string file = Path.Combine(server.InstallRoot, "prove-export.solvirel");
        ValheimTransfer.Export(server, file, false);
        string exported = ReadZip(file);
        // Only checked when a password is set, because every string contains the empty string.
        bool exportSecret = server.Password.Length > 0 && exported.Contains(server.Password, StringComparison.Ordinal);
        line(exportSecret ? "The export contains the password." : "The export leaves the password out.");
        // The export is read as the concatenated text of all its zip entries, so this looks for a
        // JSON password key anywhere in it.
        line(exported.Contains("\"Key\": \"password\"", StringComparison.OrdinalIgnoreCase) ? "The export has a password setting." : "The export has no password setting.");
        line(exported.Contains("valheim", StringComparison.OrdinalIgnoreCase) ? "The export is marked valheim." : "The export is not marked valheim.");

        ValheimTransfer.SavePreset(server, "prove");
        string presetFile = File.ReadAllText(Path.Combine(server.InstallRoot, "presets", "prove.json"));
        line(server.Password.Length > 0 && presetFile.Contains(server.Password, StringComparison.Ordinal) ? "The preset contains the password." : "The preset leaves the password out.");

        const int moved = 2466;
        // The port is changed and written out so that loading the preset has something to undo; a
        // passing preset brings it back to the remembered port.
        server.Port = moved;
        ValheimInstaller.WriteLaunchFiles(server);
        line("Changed the port to " + moved + ".");
        ValheimTransfer.LoadPreset(server, "prove");
        string afterPreset = File.ReadAllText(server.StartBat);
        line(server.Port == remembered ? "The preset restored port " + remembered + "." : "The preset left the port at " + server.Port + ".");
        line(afterPreset.Contains("-password ", StringComparison.Ordinal)
            ? "The password argument is still in the start script and was not logged."
            : "The password argument is missing.");

        // The import preview, then the import itself, then the undo.
        server.Port = moved;
        ValheimInstaller.WriteLaunchFiles(server);
        ValheimImportPreview preview = ValheimTransfer.ReadImport(server, file);
        line("Import would change " + preview.Lines.Count + " setting(s).");
        foreach (ValheimImportLine row in preview.Lines)
            line("diff  " + row.Key + "  " + row.OldValue + " -> " + row.NewValue);
        foreach (string warning in preview.Warnings) line("warn  " + warning);
        ValheimTransfer.ApplyImport(server, preview);
        line(server.Port == remembered ? "Import restored port " + remembered + "." : "Import left the port at " + server.Port + ".");

        // After the import, Undo is expected to return the settings from just before it, so the
        // port should read 2466 again.
        bool undone = ValheimTransfer.Undo(server);
        line(undone ? "Undo restored the settings from before the import." : "Undo found nothing.");
        line(server.Port == moved ? "Undo put the port back to " + moved + "." : "Undo left the port at " + server.Port + ".");

        // Puts the original port back and rewrites the script, so a later launch uses the starting
        // configuration.
        server.Port = remembered;
        ValheimInstaller.WriteLaunchFiles(server);
        string afterSetting = File.ReadAllText(server.StartBat);
        line(afterSetting.Contains("-port " + remembered) ? "Restored -port " + remembered + "." : "Could not restore the port.");

        var afterShipped = new FileInfo(server.StartFile);
        line(afterShipped.Length == shippedBytes && afterShipped.LastWriteTimeUtc == shippedWrite
            ? "The shipped start script was not changed." : "The shipped start script changed.");

        // Returns 0 when every kept check holds; otherwise a failed launch's own code takes
        // priority, and any other failure gives 8.
        return launched == 0 && saveKept && batKept && !exportSecret && server.Port == remembered
            && afterSetting.Contains("-port " + remembered) && afterShipped.Length == shippedBytes && afterShipped.LastWriteTimeUtc == shippedWrite
            ? 0 : launched != 0 ? launched : 8;
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file open while another process still has it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string ReadZip(string path)
    {
        // Entry texts are joined with no separator, so a match can only be trusted for text inside
        // a single entry.
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var text = new StringBuilder();
        foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            text.Append(reader.ReadToEnd());
        }
        return text.ToString();
    }

    private static string Listeners(int port)
    {
        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
        var udp = new HashSet<int>(properties.GetActiveUdpListeners().Select(point => point.Port));
        var tcp = new HashSet<int>(properties.GetActiveTcpListeners().Select(point => point.Port));
        var parts = new List<string>();
        // Checks the given port and the next two. Example for 2456: "2456 closed, 2457 udp, 2458
        // closed" when only 2457 has a UDP listener.
        foreach (int p in new[] { port, port + 1, port + 2 })
        {
            string kind = udp.Contains(p) && tcp.Contains(p) ? "udp+tcp" : udp.Contains(p) ? "udp" : tcp.Contains(p) ? "tcp" : "closed";
            parts.Add(p + " " + kind);
        }
        return string.Join(", ", parts);
    }
}
