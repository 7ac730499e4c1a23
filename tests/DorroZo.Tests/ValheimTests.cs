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
        ValheimTransfer.Export(server, file, false);
        using (var zip = ZipFile.OpenRead(file))
            Assert.DoesNotContain("secret1", new StreamReader(zip.GetEntry("settings.json")!.Open()).ReadToEnd());

        server.Port = 2466;
        ValheimInstaller.WriteLaunchFiles(server);
        var preview = ValheimTransfer.ReadImport(server, file);
        Assert.Equal("port", Assert.Single(preview.Lines).Key);
        ValheimTransfer.ApplyImport(server, preview);
        Assert.Equal((2456, "secret1"), (server.Port, server.Password));
        Assert.Contains("-port 2456", File.ReadAllText(server.StartBat));

        Assert.True(ValheimTransfer.Undo(server));
        Assert.Equal(2466, server.Port);
    }
}
