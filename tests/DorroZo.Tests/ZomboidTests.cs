/*
 * Tests the Project Zomboid config code. It covers editing the server ini and SandboxVars Lua in
 * place, warnings when one setting is turned off by another, reading mod.info from a downloaded
 * Workshop item, and listing mods from the saved client mods folder. Write gives every file its
 * own temp folder.
 */
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

/// <summary>
/// Shares the app settings collection with StartTests so that xUnit does not run them in parallel,
/// since both save AppSettings.
/// </summary>
[Collection("app settings")]
public class ZomboidTests
{
    private static string Write(string name, string text)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorrozo-" + Guid.NewGuid().ToString("N"))).FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void EditorSaveWritesEditedRowsInPlaceAndKeepsTheRest()
    {
        var ini = Write("servertest.ini", "# Players\nPVP=true\nPublicName=My  server\nbad key=1\n");
        var lua = Write("servertest_SandboxVars.lua", "SandboxVars = {\n    -- speed\n    Speed = 2,\n    ZombieConfig = {\n        RespawnHours = 72.0,\n    },\n    Zombies = 4,\n}\n");
        var iniRows = ConfigText.ReadIni(ini);
        var luaRows = ConfigText.ReadLua(lua);
        // The comment line and the key containing a space are not returned as rows.
        Assert.Equal(["PVP", "PublicName"], iniRows.Select(row => row.Key));
        // A value nested in a table is labeled with that table's name; top-level values are
        // labeled with SandboxVars.
        Assert.Equal(["SandboxVars / Speed", "ZombieConfig / RespawnHours", "SandboxVars / Zombies"], luaRows.Select(row => row.Label));

        iniRows[0].Value = "false";
        // The trailing newline is expected to be dropped when written, as the later assert on the
        // RespawnHours line shows with its indent and comma intact.
        luaRows[1].Value = "0.0\n";
        ConfigText.WriteIni(ini, iniRows);
        ConfigText.WriteLua(lua, luaRows);

        // Lines that were not read, such as the comment and the bad key, survive the rewrite, and
        // so does the doubled space.
        Assert.Equal(["# Players", "PVP=false", "PublicName=My  server", "bad key=1"], File.ReadAllLines(ini));
        Assert.Equal("        RespawnHours = 0.0,", File.ReadAllLines(lua)[4]);
        Assert.Equal(["2", "0.0", "4"], ConfigText.ReadLua(lua).Select(row => row.Value));
        Assert.Throws<FileNotFoundException>(() => ConfigText.ReadIni(ini + ".missing"));
    }

    [Fact]
    public void SaveWarnsOfSettingsThatAnotherTurnsOffAndTheToggleCanBeCorrected()
    {
        var ini = ConfigText.ReadIni(Write("servertest.ini", "SleepAllowed=false\nSleepNeeded=true\nPVP=true\nSafetyToggleTimer=2\n"));
        var lua = ConfigText.ReadLua(Write("servertest_SandboxVars.lua", "SandboxVars = {\n    MultiplierConfig = {\n        Global = 2.0,\n        GlobalToggle = false,\n        Fitness = 1.0,\n    },\n    ZombieConfig = {\n        RespawnHours = 0.0,\n        RespawnMultiplier = 0.1,\n    },\n}\n"));
        var all = ini.Concat(lua).ToList();
        SettingRow Row(string key) => all.First(row => row.Key == key);

        // SleepNeeded is reported because SleepAllowed is false, and RespawnMultiplier because
        // RespawnHours is 0. SafetyToggleTimer and Fitness have nothing blocking them here.
        Assert.Contains("SleepAllowed is false", SettingBlocks.Check(Row("SleepNeeded"), all)!.Message);
        Assert.Null(SettingBlocks.Check(Row("SafetyToggleTimer"), all));
        Assert.Contains("RespawnHours is 0", SettingBlocks.Check(Row("RespawnMultiplier"), all)!.Message);
        Assert.Null(SettingBlocks.Check(Row("Fitness"), all));
        var global = SettingBlocks.Check(Row("Global"), all)!;
        // Correct turns GlobalToggle on. After that, the Fitness check is expected to return a
        // warning that has its own Correct action.
        global.Correct!();
        Assert.Equal("true", Row("GlobalToggle").Value);
        Assert.NotNull(SettingBlocks.Check(Row("Fitness"), all)!.Correct);
    }

    [Fact]
    public void DownloadedWorkshopItemGivesItsModIdsRequirementsAndMaps()
    {
        var item = Path.Combine(WorkshopClient.SteamCmdDir, "steamapps", "workshop", "content", "108600", "2392709985");
        // The three Parent steps climb from the map folder back to mods/Tsarslib, where mod.info
        // is written.
        var mod = Directory.CreateDirectory(Path.Combine(item, "mods", "Tsarslib", "media", "maps", "Tsar Town")).Parent!.Parent!.Parent!.FullName;
        File.WriteAllText(Path.Combine(mod, "mod.info"), "name=Tsar's Common Library\nid=tsarslib\nrequire=\\ModManager, \\Brita\n");

        Assert.Equal(item, WorkshopClient.FindDownloaded("2392709985"));
        Assert.Null(WorkshopClient.FindDownloaded(""));
        // An empty id and an id that climbs out with .. are both refused.
        Assert.Null(WorkshopClient.FindDownloaded("../2392709985"));
        var found = new WorkshopMod { WorkshopId = "2392709985" };
        WorkshopClient.ApplyInstalledFiles(found);
        // require loses its leading backslashes and is split on commas. Map names come from
        // media/maps, and the title comes from name.
        Assert.Equal(["tsarslib", "ModManager", "Brita", "Tsar Town", "Tsar's Common Library"], found.ModIds.Concat(found.Requires).Concat(found.MapFolders).Append(found.Title));
    }

    [Fact]
    public void ModsInTheSavedClientModsFolderAreListed()
    {
        var folder = Path.GetDirectoryName(Write("readme.txt", ""))!;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Hydrocraft")).FullName, "mod.info"), "name=Hydrocraft\nid=Hydrocraft\n");
        var settings = AppSettings.Load();
        settings.ClientModsFolder = folder;
        settings.Save();

        Assert.Contains(WorkshopClient.EnumerateClientMods(), hit => hit.Path == Path.Combine(folder, "Hydrocraft") && hit.Title == "Hydrocraft" && hit.Source == "Local");
    }
}
