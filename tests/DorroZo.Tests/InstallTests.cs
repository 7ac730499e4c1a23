using System.Runtime.CompilerServices;
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class InstallTests
{
    private sealed class Collect<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];
        public void Report(T value) => Items.Add(value);
    }

    internal static string Stub([CallerFilePath] string here = "", string name = "steamcmd/steamcmd") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../stubs", name));

    [Fact]
    public async Task InstallRunsSteamCmdAndReportsItsProgress()
    {
        var state = new SetupState { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), MemoryGb = 6, BetaBranch = "unstable" };
        Directory.CreateDirectory(state.SteamCmdDir);
        File.Copy(Stub(), Path.Combine(state.SteamCmdDir, "steamcmd"));
        var log = new Collect<string>();
        var gauge = new Collect<InstallSignal>();

        await new ServerInstaller().InstallServerAsync(state, log, CancellationToken.None, gauge);

        Assert.Contains(gauge.Items, s => s.Percent == 50 && s.BytesDone == 512 && s.BytesTotal == 1024);
        Assert.Equal(100, gauge.Items[^1].Percent);
        Assert.Contains("-Xmx6g", File.ReadAllText(Path.Combine(state.ServerDir, "StartServer64.bat")));
        Assert.Contains("+app_update 380870 -beta unstable validate", File.ReadAllText(Path.Combine(state.InstallRoot, "Update-PZServer.bat")));
        Assert.Contains(ServerFiles.ListInstalled(), known => known.State.InstallRoot == state.InstallRoot);
    }

    [Fact]
    public async Task SteamCmdGetsTheBranchOnceAsTheValheimSetupPassesIt()
    {
        var state = new SetupState { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(state.SteamCmdDir);
        File.Copy(Stub(), Path.Combine(state.SteamCmdDir, "steamcmd"));
        var log = new Collect<string>();

        await new ServerInstaller().InstallAppAsync(state, "896660", "Valheim dedicated server", ValheimInstaller.BetaArgument(new ValheimServer { Branch = "public-test" }), log, CancellationToken.None);

        Assert.Contains("Branch 'public-test' of app '896660' requested.", log.Items);
    }

    [Fact]
    public void SavedSetupComesBackFromItsInstallFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N"));
        ServerInstaller.Save(new SetupState { InstallRoot = root, ServerName = "north", GamePort = 17000 });

        var loaded = ServerInstaller.Load(root);

        Assert.Equal(("north", 17000), (loaded!.ServerName, loaded.GamePort));
        Assert.Null(ServerInstaller.Load(root + "-missing"));
    }

    [Fact]
    public void ClosedToThePublicIsReadBackOffWhenTheInstallIsImported()
    {
        var state = new SetupState { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), ServerName = "dorrozo-" + Guid.NewGuid().ToString("N"), OpenToPublic = false };
        Directory.CreateDirectory(state.ServerDir);
        File.WriteAllText(Path.Combine(state.ServerDir, "StartServer64.bat"), "");
        File.WriteAllText(Path.Combine(state.ServerDir, "Start-" + state.ServerName + ".bat"), "");
        try
        {
            new ServerInstaller().ApplySettings(state);

            Assert.False(ServerFiles.ImportExisting(state.InstallRoot).OpenToPublic);
        }
        finally
        {
            File.Delete(state.IniPath);
        }
    }

    [Fact]
    public void BootFinishesOnlyOnTheStartedLine()
    {
        var boot = new ServerBootProgress();

        Assert.True(boot.Observe("LOG  : General > LuaManager loading", out var status, out var percent, out _));
        Assert.False(boot.Finished);
        Assert.False(boot.Observe("LOG  : General > LuaManager again", out _, out _, out _));
        Assert.True(boot.Observe("*** SERVER STARTED ***", out status, out percent, out _));
        Assert.True(boot.Finished);
        Assert.Equal(100, percent);
    }

    [Fact]
    public void ServerStartsTakesACommandAndStopsOnQuit()
    {
        var state = new SetupState { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), ServerName = "north" };
        Directory.CreateDirectory(state.ServerDir);
        File.Copy(Stub(name: "pzserver/StartServer64.bat"), Path.Combine(state.ServerDir, "StartServer64.bat"));
        File.SetUnixFileMode(Path.Combine(state.ServerDir, "StartServer64.bat"), (UnixFileMode)0b111_101_101);
        Assert.Throws<FileNotFoundException>(() => ServerInstaller.StartServerAttached(new SetupState { InstallRoot = state.InstallRoot + "-missing" }));

        using var server = ServerInstaller.StartServerAttached(state);
        using var exited = new ManualResetEventSlim();
        server.Exited += (_, _) => exited.Set();
        var boot = new ServerBootProgress();
        while (!boot.Finished && server.StandardOutput.ReadLine() is { } line) boot.Observe(line, out _, out _, out _);
        StdinTransport.Send(server, "players");
        var answer = server.StandardOutput.ReadLine();
        StdinTransport.Send(server, "quit");

        Assert.True(server.WaitForExit(10_000));
        Assert.True(exited.Wait(10_000));
        Assert.Equal(("Players connected (0):", 0), (answer, server.ExitCode));
    }

    [Fact]
    public async Task WorkshopGameInstallsThroughSteamCmdAndIsFoundAgain()
    {
        var spec = new WorkshopSpec
        {
            Id = "testgame-" + Guid.NewGuid().ToString("N"), Name = "Test game", ThemeId = "windows", ServerAppId = "376030", WorkshopAppId = "346110",
            Kind = WorkshopKind.Ark, StartFiles = ["app.txt"], Port = 7777, Protocol = "UDP", ReadyLine = "Listening", SaveFolder = "Saved", ModNote = ""
        };
        var server = new WorkshopServer { GameId = spec.Id, InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), Port = 7777 };
        Directory.CreateDirectory(server.SteamCmdDir);
        File.Copy(Stub(), Path.Combine(server.SteamCmdDir, "steamcmd.exe"));
        var log = new Collect<string>();

        await WorkshopFiles.InstallAsync(spec, server, log, CancellationToken.None);

        Assert.Equal("376030", File.ReadAllText(Path.Combine(server.ServerDir, "app.txt")).Trim());
        Assert.True(WorkshopFiles.IsInstalled(spec, WorkshopFiles.Load(spec)));
        Assert.StartsWith("Installed.", log.Items[^1]);
    }

    [Fact]
    public async Task WorkshopItemsDownloadThroughSteamCmdAndGoIntoTheModList()
    {
        var spec = new WorkshopSpec
        {
            Id = "testgame-" + Guid.NewGuid().ToString("N"), Name = "Test game", ThemeId = "windows", ServerAppId = "343050", WorkshopAppId = "322330",
            Kind = WorkshopKind.Dst, StartFiles = ["app.txt"], Port = 10999, Protocol = "UDP", ReadyLine = "Listening", SaveFolder = "Saved", ModNote = ""
        };
        var server = new WorkshopServer { GameId = spec.Id, InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")), Port = 10999, WorkshopIds = ["5", "", "7", "5"] };
        Directory.CreateDirectory(server.SteamCmdDir);
        File.Copy(Stub(), Path.Combine(server.SteamCmdDir, "steamcmd.exe"));

        await WorkshopFiles.DownloadWorkshopAsync(spec, server, ["5", "7"], new Collect<string>(), CancellationToken.None);

        Assert.True(Directory.Exists(Path.Combine(server.SteamCmdDir, "steamapps", "workshop", "content", "322330", "7")));
        Assert.Equal(["5", "7"], File.ReadAllLines(Path.Combine(server.ServerDir, "solvirel-workshop.txt")));
        Assert.Equal("ServerModSetup(\"5\")", File.ReadAllLines(Path.Combine(server.ServerDir, "mods", "dedicated_server_mods_setup.lua"))[0]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => WorkshopFiles.DownloadWorkshopAsync(spec, server, ["0"], new Collect<string>(), CancellationToken.None));

        var ark = new WorkshopSpec
        {
            Id = spec.Id, Name = spec.Name, ThemeId = spec.ThemeId, ServerAppId = spec.ServerAppId, WorkshopAppId = spec.WorkshopAppId,
            Kind = WorkshopKind.Ark, StartFiles = spec.StartFiles, Port = spec.Port, Protocol = spec.Protocol, ReadyLine = spec.ReadyLine, SaveFolder = spec.SaveFolder, ModNote = ""
        };
        var arkServer = new WorkshopServer { GameId = ark.Id, InstallRoot = server.InstallRoot, WorkshopIds = ["9"] };
        var ini = Path.Combine(arkServer.ServerDir, "ShooterGame", "Saved", "Config", "WindowsServer", "GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllLines(ini, ["[ServerSettings]", "MaxPlayers=10", "[SessionSettings]", "SessionName=A"]);
        WorkshopFiles.WriteModList(ark, arkServer);
        Assert.Equal(["[ServerSettings]", "ActiveMods=9", "MaxPlayers=10", "[SessionSettings]", "SessionName=A"], File.ReadAllLines(ini));
    }
}
