/*
 * Exercises the Valheim transfer and mod-file code on temp installs. The first test follows one
 * server through export, import preview, apply, undo and world backup, then checks how launch
 * values are quoted. The second installs a BepInEx pack and a plugin from zips built by the Zip
 * helper, then checks the installed package list, the missing dependencies and removal.
 */
using System.IO.Compression;
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class ValheimTests
{
    [Fact]
    public void ExportLeavesThePasswordOutAndImportThenUndoMoveThePort()
    {
        var server = new ValheimServer { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), Password = "secret1" };
        Directory.CreateDirectory(server.ServerDir);
        File.WriteAllText(server.StartFile, "set SteamAppId=892970\r\nvalheim_server -nographics\r\n");
        ValheimInstaller.WriteLaunchFiles(server);
        var file = Path.Combine(server.InstallRoot, "out.solvirel");
        // The export's settings.json must not carry the password, so a later import keeps the
        // server's own password.
        ValheimTransfer.Export(server, file, false);
        using (var zip = ZipFile.OpenRead(file))
            Assert.DoesNotContain("secret1", new StreamReader(zip.GetEntry("settings.json")!.Open()).ReadToEnd());

        server.Port = 2466;
        ValheimInstaller.WriteLaunchFiles(server);
        var preview = ValheimTransfer.ReadImport(server, file);
        // Only the port differs from the export, so the preview holds one line; the password is
        // left out, so it is not listed either.
        Assert.Equal("port", Assert.Single(preview.Lines).Key);
        ValheimTransfer.ApplyImport(server, preview);
        Assert.Equal((2456, "secret1"), (server.Port, server.Password));
        Assert.Contains("-port 2456", File.ReadAllText(server.StartBat));

        Assert.True(ValheimTransfer.Undo(server));
        Assert.Equal(2466, server.Port);
        File.WriteAllText(Path.Combine(server.WorldsDir, "Dedicated.db"), "");
        var backup = ValheimTransfer.BackupWorld(server);
        Assert.True(File.Exists(Path.Combine(backup, "world", "Dedicated.db")) && File.Exists(Path.Combine(backup, "Start-Valheim.bat")));
        // A file that is not an export, here the start batch file, is rejected.
        Assert.Throws<InvalidDataException>(() => ValheimTransfer.ReadImport(server, server.StartBat));

        server.Password = "100%sure";
        ValheimInstaller.WriteLaunchFiles(server);
        // In a batch file % starts a variable reference, so a literal percent in the password must
        // be written doubled.
        Assert.Contains("-password \"100%%sure\"", File.ReadAllText(server.StartBat));
        // The trailing backslash of D:\ is doubled inside the quotes so it does not escape the
        // closing quote on the command line.
        Assert.Contains("-savedir \"D:\\\\\" -saveinterval", ValheimInstaller.LaunchArguments(new ValheimServer { SaveDir = @"D:\" }));
    }

    [Fact]
    public void PackAndPluginZipsUnpackAndMissingDependenciesAreNamed()
    {
        var server = new ValheimServer { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(server.InstallRoot);
        var pack = Zip(server, "pack.zip", ("manifest.json", "{}"), ("BepInExPack_Valheim/winhttp.dll", ""), ("BepInExPack_Valheim/doorstop_config.ini", ""), ("BepInExPack_Valheim/BepInEx/core/BepInEx.dll", ""));
        var mod = Zip(server, "mod.zip", ("manifest.json", "{\"version_number\": \"1.2.0\", \"dependencies\": [\"denikson-BepInExPack_Valheim-5.4.0\", \"Owner-Needed-1.0.0\"]}"), ("plugins/Mod.dll", ""));

        ValheimModFiles.InstallPackZip(server, pack);
        Assert.Equal(1, ValheimModFiles.InstallPluginZip(server, mod, "Azumatt-Mod"));

        Assert.True(ValheimModFiles.PackInstalled(server));
        Assert.Equal(("Azumatt", "Mod", "1.2.0"), Assert.Single(ValheimModFiles.InstalledPackages(server)));
        // BepInExPack_Valheim is satisfied by the installed pack, and the missing package is named
        // without its version suffix.
        Assert.Equal(["Owner-Needed"], ValheimModFiles.MissingDependencyNames(server).Result);
        ValheimModFiles.RemoveInstalled(server, "Azumatt-Mod");
        Assert.Empty(ValheimModFiles.PluginNames(server));
    }

    private static string Zip(ValheimServer server, string name, params (string Path, string Text)[] entries)
    {
        var path = Path.Combine(server.InstallRoot, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, because a Create-mode
        // archive allows only one open entry stream at a time.
        foreach (var (entry, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
        return path;
    }
}
