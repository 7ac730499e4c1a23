using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class PalworldTests
{
    [Fact]
    public void ActiveListTurnsOnTheWorkshopPackageAndPaksAreListed()
    {
        var server = new PalworldServer { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };
        var package = Path.Combine(PalworldModFiles.WorkshopDir(server), "3456");
        Directory.CreateDirectory(package);
        File.WriteAllText(Path.Combine(package, "Info.json"), "{\"ModName\": \"Fast Travel\", \"PackageName\": \"FastTravel\", \"InstallRule\": [ { \"IsServer\": true } ]}");
        var pak = Path.Combine(server.InstallRoot, "Better_P.pak");
        File.WriteAllText(pak, "");
        PalworldModFiles.CopyPakFiles([pak], PalworldModFiles.PakDir(server));
        var path = PalworldModFiles.SettingsPath(server);
        PalworldModFiles.SetValue(path, "WorkshopRootDir", "");
        PalworldModFiles.WriteSettings(path, true, ["FastTravel"]);

        var rows = PalworldModFiles.ScanServer(server);

        Assert.Equal((true, "FastTravel"), (PalworldModFiles.ReadSettings(path).Enabled, Assert.Single(PalworldModFiles.ReadSettings(path).Names)));
        Assert.Collection(rows,
            row => Assert.Equal(("Fast Travel", "3456", true, true), (row.Title, row.WorkshopId, row.Enabled, row.ServerReady)),
            row => Assert.Equal(("Better_P", "pak", false), (row.Title, row.Kind, row.CanToggle)));
        Assert.Equal((false, 0), (PalworldModFiles.ReadSettings(Path.Combine(server.InstallRoot, "missing.ini")).Enabled, PalworldModFiles.ReadSettings(Path.Combine(server.InstallRoot, "missing.ini")).Names.Count));
    }

    [Fact]
    public async Task InstallThroughSteamCmdWritesTheSetupValuesAndIsRemembered()
    {
        var server = new PalworldServer { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), ServerName = "North", Port = 8300 };
        Assert.Throws<FileNotFoundException>(() => PalworldInstaller.WriteSettings(server));
        PalworldInstaller.Save(server);
        var setup = PalworldInstaller.AsSetup(server);
        Directory.CreateDirectory(setup.SteamCmdDir);
        File.Copy(InstallTests.Stub(), Path.Combine(setup.SteamCmdDir, "steamcmd"));

        await new ServerInstaller().InstallAppAsync(setup, "2394010", "Palworld dedicated server", "", new Progress<string>(), CancellationToken.None);
        PalworldInstaller.WriteSettings(server);
        var values = PalworldSettingsFile.ReadValues(File.ReadAllText(server.IniPath));

        Assert.Equal(("\"North\"", "8300", "1.000000"), (values["ServerName"], values["PublicPort"], values["ExpRate"]));
        Assert.Equal(server.InstallRoot, PalworldInstaller.Remembered()?.InstallRoot);
        File.WriteAllText(server.IniPath, File.ReadAllText(server.IniPath).Replace("PublicPort=", "PublicPort= "));
        PalworldInstaller.WriteSettings(server);
        Assert.Equal("8300", PalworldSettingsFile.ReadValues(File.ReadAllText(server.IniPath))["PublicPort"]);
    }

    [Fact]
    public async Task WorkshopItemDownloadedThroughSteamCmdIsListedWithItsName()
    {
        var server = new PalworldServer { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };
        var setup = PalworldInstaller.AsSetup(server);
        Directory.CreateDirectory(setup.SteamCmdDir);
        File.Copy(InstallTests.Stub(), Path.Combine(setup.SteamCmdDir, "steamcmd"));

        await ServerInstaller.RunSteamCmdAsync(setup.SteamCmdDir, "+login anonymous +workshop_download_item 1623730 3456 +quit", _ => { }, CancellationToken.None);
        PalworldModFiles.SetValue(PalworldModFiles.SettingsPath(server), "WorkshopRootDir", Path.Combine(setup.SteamCmdDir, "steamapps", "workshop", "content", "1623730"));

        var row = Assert.Single(PalworldModFiles.ScanServer(server));
        Assert.Equal(("Workshop item 3456", "3456", "", true), (row.Title, row.WorkshopId, row.Note, row.ServerReady));
    }
}
