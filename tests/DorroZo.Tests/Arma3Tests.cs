using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class Arma3Tests
{
    private static Arma3Server NewServer() =>
        new() { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };

    [Fact]
    public void ConfigWrittenComesBackOnReadAndOtherLinesStay()
    {
        var server = NewServer();
        Directory.CreateDirectory(server.InstallRoot);
        File.WriteAllText(server.ConfigPath, "maxPlayers = 8;\r\nclass Missions { class One { template = \"a.altis\"; }; };\r\n");
        server.Hostname = "North";
        server.MaxPlayers = 32;
        server.Motd1 = "Welcome";
        Arma3Installer.WriteFiles(server, false);

        var read = new Arma3Server { InstallRoot = server.InstallRoot };
        Arma3Installer.ReadConfig(read);

        Assert.Equal(("North", 32, "Welcome"), (read.Hostname, read.MaxPlayers, read.Motd1));
        Assert.Contains("class Missions", File.ReadAllText(server.ConfigPath));
        Assert.Throws<FileNotFoundException>(() => Arma3Installer.ReadConfig(NewServer()));
    }

    [Fact]
    public void BadValuesAreRefusedAndNothingIsWritten()
    {
        var counters = NewServer();
        counters.MissionsToServerRestart = 2;
        counters.MissionsToShutdown = 2;
        var blank = NewServer();
        blank.Hostname = " ";

        Assert.Throws<InvalidOperationException>(() => Arma3Installer.WriteFiles(counters, false));
        Assert.NotNull(Arma3Installer.Validate(blank));
        Assert.False(Directory.Exists(counters.InstallRoot));
    }

    [Fact]
    public void EnabledModGoesIntoTheLaunchLineOnce()
    {
        var server = NewServer();
        Arma3Installer.EnableMod(server, "ace");
        Arma3Installer.EnableMod(server, "@ace");
        Arma3Installer.EnableMod(server, Path.Combine("!Workshop", "@cba"));

        Assert.Equal("@ace;" + Path.Combine("!Workshop", "@cba"), server.ModLine);
        Assert.Contains("-mod=@ace", Arma3Installer.LaunchArguments(server));
    }

    [Fact]
    public void ImportAppliesTheExportWithoutPasswordsAndUndoRestores()
    {
        var server = NewServer();
        server.Port = 2402;
        server.PasswordAdmin = "keep";
        Arma3Installer.WriteFiles(server, false);
        var file = Path.Combine(server.InstallRoot, "export.solvirel");
        var source = NewServer();
        source.PasswordAdmin = "other";
        Arma3Transfer.Export(source, file, false, null);

        Arma3Transfer.Apply(server, Arma3Transfer.ReadImport(server, file));
        Assert.Equal((2302, "keep"), (server.Port, server.PasswordAdmin));

        Assert.True(Arma3Transfer.Undo(server));
        Assert.Equal(2402, server.Port);
    }
}
