using DorroZo;
using Xunit;

namespace DorroZo.Tests;

public class StartTests
{
    [Fact]
    public void SavedGameIdComesBackOnTheNextLoad()
    {
        var home = Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var settings = AppSettings.Load();
        settings.GameId = "valheim";
        settings.Save();

        Assert.Equal("valheim", AppSettings.Load().GameId);
    }
}
