using System.Runtime.CompilerServices;
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

[Collection("app settings")]
public class StartTests
{
    /// <summary>The app's data folder (LocalApplicationData) goes to a fresh temp folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void UseTempAppData()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    [Fact]
    public void SavedGameIdComesBackOnTheNextLoad()
    {
        var settings = AppSettings.Load();
        settings.GameId = "valheim";
        settings.Save();

        Assert.Equal("valheim", AppSettings.Load().GameId);
    }
}
