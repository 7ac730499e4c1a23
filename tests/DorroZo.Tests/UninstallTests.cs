/*
 * Checks that the Reforger and Workshop removal routines delete a folder only when it holds the
 * file that marks an install. Otherwise they must throw InvalidOperationException and leave the
 * folder and its contents in place.
 */
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

/// <summary>The Uninstall page's removal of an Arma Reforger and a Workshop game install.</summary>
public class UninstallTests
{
    private static string NewRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void ReforgerInstallIsRemovedAndAFolderThatIsNoInstallIsRefused()
    {
        var server = new ReforgerServer { InstallRoot = NewRoot() };
        // Creating the executable at ExePath is what makes this root count as an install; other
        // gets no executable.
        Directory.CreateDirectory(Path.GetDirectoryName(server.ExePath)!);
        File.WriteAllText(server.ExePath, "");
        var other = new ReforgerServer { InstallRoot = NewRoot() };
        File.WriteAllText(Path.Combine(other.InstallRoot, "keep.txt"), "kept");

        ReforgerInstaller.Remove(server);

        Assert.False(Directory.Exists(server.InstallRoot));
        Assert.Throws<InvalidOperationException>(() => ReforgerInstaller.Remove(other));
        Assert.True(File.Exists(Path.Combine(other.InstallRoot, "keep.txt")));
    }

    [Fact]
    public void WorkshopInstallIsRemovedAndAFolderThatIsNoInstallIsRefused()
    {
        // A fresh Id per run keeps games from different runs apart. StartFiles names app.txt,
        // which the test then creates in ServerDir so this root counts as an install.
        var spec = new WorkshopSpec
        {
            Id = "testgame-" + Guid.NewGuid().ToString("N"), Name = "Test game", ThemeId = "windows", ServerAppId = "376030", WorkshopAppId = "346110",
            Kind = WorkshopKind.Ark, StartFiles = ["app.txt"], Port = 7777, Protocol = "UDP", ReadyLine = "Listening", SaveFolder = "Saved", ModNote = ""
        };
        var server = new WorkshopServer { GameId = spec.Id, InstallRoot = NewRoot() };
        Directory.CreateDirectory(server.ServerDir);
        File.WriteAllText(Path.Combine(server.ServerDir, "app.txt"), "");
        // This uses the same game and spec but has no ServerDir or start file, so removal must be
        // refused.
        var other = new WorkshopServer { GameId = spec.Id, InstallRoot = NewRoot() };

        WorkshopFiles.Remove(spec, server);

        Assert.False(Directory.Exists(server.InstallRoot));
        Assert.Throws<InvalidOperationException>(() => WorkshopFiles.Remove(spec, other));
        Assert.True(Directory.Exists(other.InstallRoot));
    }
}
