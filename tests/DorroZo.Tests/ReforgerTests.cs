/*
 * Drives the Reforger installer and transfer code against throwaway folders in the temp directory,
 * with NewServer giving each server its own root. The tests check that written config reads back,
 * that a short RCON password or an empty mod id is refused with no side effects, and that an
 * imported export can be undone.
 */
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class ReforgerTests
{
    /// <summary>
    /// Only the path is built here. The folder appears when the installer writes to it, and the
    /// refused-password test relies on that.
    /// </summary>
    private static ReforgerServer NewServer() =>
        new() { InstallRoot = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N")) };

    [Fact]
    public void ConfigWrittenComesBackOnRead()
    {
        var server = NewServer();
        server.Name = "North Reforger";
        server.MaxPlayers = 40;
        ReforgerInstaller.WriteFiles(server, false);

        var read = NewServer();
        read.InstallRoot = server.InstallRoot;
        ReforgerInstaller.ReadConfig(read);

        Assert.Equal(("North Reforger", 40), (read.Name, read.MaxPlayers));
    }

    [Fact]
    public void BadRconPasswordIsRefusedAndNothingIsWritten()
    {
        var server = NewServer();
        server.RconPassword = "ab";

        Assert.Throws<InvalidOperationException>(() => ReforgerInstaller.WriteFiles(server, false));
        // The refusal must happen before any write, since even the install root must not exist
        // afterwards.
        Assert.False(Directory.Exists(server.InstallRoot));
    }

    [Fact]
    public void ModWithABadIdIsRefusedAndTheListStaysAsItWas()
    {
        var server = NewServer();
        ReforgerInstaller.WriteFiles(server, false);

        Assert.ThrowsAny<Exception>(() => ReforgerInstaller.AddMod(server, "", "Broken", "", true));
        ReforgerInstaller.AddMod(server, "5965550F24A0C152", "Where Am I", "", true);

        // Single proves that the failed add left no partial entry behind.
        Assert.Equal("5965550F24A0C152", Assert.Single(server.Mods).ModId);
    }

    [Fact]
    public void ImportAppliesTheExportAndUndoRestores()
    {
        var server = NewServer();
        server.Name = "Before";
        ReforgerInstaller.WriteFiles(server, false);
        var file = Path.Combine(server.InstallRoot, "export.solvirel");
        var source = NewServer();
        source.Name = "After";
        source.MaxPlayers = 12;
        ReforgerTransfer.Export(source, file, false, null);

        ReforgerTransfer.Apply(server, ReforgerTransfer.ReadImport(server, file));
        Assert.Equal(("After", 12), (server.Name, server.MaxPlayers));

        Assert.True(ReforgerTransfer.Undo(server));
        Assert.Equal("Before", server.Name);
    }
}
