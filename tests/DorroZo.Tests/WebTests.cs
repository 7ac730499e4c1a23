/*
 * Runs the program's web-facing code against an HttpListener on a loopback port, with DORROZO_WEB
 * pointing the program there. The constructor starts the listener and a background loop. The loop
 * logs each request body and answers from files that Serve places under the temp root. Each test
 * first serves the JSON or zip it needs, then calls the Thunderstore, Steam Workshop or Palworld
 * REST code and checks what it parsed or sent. Dispose clears the variable and stops the listener.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using DorroZo;
using Xunit;

namespace DorroZo.Tests;

/// <summary>
/// Web jobs against answers served on this machine: the files under Root are served at their
/// relative paths (query strings ignored), and DORROZO_WEB points the program's web hosts here.
/// </summary>
public sealed class WebTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorrozo-web-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _host;
    /// <summary>
    /// Request bodies are kept in arrival order. The loop adds to this list from another thread, so
    /// every read and write takes the lock.
    /// </summary>
    private readonly List<string> _bodies = [];

    public WebTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(_host + "/");
        _listener.Start();
        Environment.SetEnvironmentVariable("DORROZO_WEB", _host);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (_bodies) _bodies.Add(body);
                // Each URL path maps to a folder holding an index file, so one path can also be a
                // prefix of other paths. AbsolutePath carries no query string, which is why
                // queries are ignored.
                var file = Path.Combine(_root, context.Request.Url!.AbsolutePath.Trim('/'), "index");
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                context.Response.Close();
            }
        });
    }

    private void Serve(string path, string text) => Serve(path, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The path is trimmed of slashes so that it lands under _root, matching the lookup the
    /// listener loop does.
    /// </summary>
    private void Serve(string path, byte[] bytes)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, path.Trim('/'))).FullName;
        File.WriteAllBytes(Path.Combine(folder, "index"), bytes);
    }

    private static byte[] Zip(params (string Path, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory has been written
        // into the stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (entry, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
        return memory.ToArray();
    }

    [Fact]
    public async Task ValheimStoreSearchFindsThePackageAndInstallsItAfterThePack()
    {
        Serve("/c/valheim/api/v1/package/", "[{\"name\": \"AzuContainerSizes\", \"owner\": \"Azumatt\", \"package_url\": \"https://thunderstore.io/c/valheim/p/Azumatt/AzuContainerSizes/\", \"versions\": [{\"description\": \"Bigger chests\", \"downloads\": 40}, {\"downloads\": 2}]},"
            + " {\"name\": \"Other\", \"owner\": \"Someone\", \"versions\": [{\"description\": \"Maps\", \"downloads\": 900}]}]");
        Serve("/api/experimental/package/denikson/BepInExPack_Valheim/", "{\"latest\": {\"version_number\": \"5.4.2202\", \"download_url\": \"" + _host + "/files/pack\"}}");
        Serve("/files/pack", Zip(("BepInExPack_Valheim/winhttp.dll", ""), ("BepInExPack_Valheim/doorstop_config.ini", ""), ("BepInExPack_Valheim/BepInEx/core/BepInEx.dll", "")));
        Serve("/api/experimental/package/Azumatt/AzuContainerSizes/", "{\"latest\": {\"version_number\": \"1.0.3\", \"download_url\": \"" + _host + "/files/mod\"}}");
        Serve("/files/mod", Zip(("manifest.json", "{\"version_number\": \"1.0.3\"}"), ("AzuContainerSizes.dll", "")));
        var server = new ValheimServer { InstallRoot = Path.Combine(_root, "valheim") };

        // Only AzuContainerSizes has a version description containing chests. Its download count
        // is summed over its versions: 40 + 2 = 42.
        var found = await ValheimModFiles.SearchAsync("chests", 1, CancellationToken.None, "most-downloaded");
        var hit = Assert.Single(found.Hits);
        // Installing it is expected to fetch the BepInEx pack first, as the PackInstalled check
        // below shows.
        await ValheimModFiles.InstallFromStoreAsync(server, hit.Namespace, hit.Name, _ => { });

        Assert.Equal(("Azumatt", 42L), (hit.Namespace, hit.Downloads));
        // An empty query returns both packages, ordered by downloads: Someone at 900 comes before
        // Azumatt at 42.
        Assert.Equal(["Someone", "Azumatt"], (await ValheimModFiles.SearchAsync("", 1, CancellationToken.None, "most-downloaded")).Hits.Select(item => item.Namespace));
        Assert.True(ValheimModFiles.PackInstalled(server));
        Assert.Equal(("Azumatt", "AzuContainerSizes", "1.0.3"), Assert.Single(ValheimModFiles.InstalledPackages(server)));
        // No file is served for this package, so the listener's 404 surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => ValheimModFiles.LatestVersionAsync("Nobody", "Nothing"));
    }

    [Fact]
    public async Task WorkshopLinkLooksUpTheItemAndItsModIdsGoIntoTheIni()
    {
        Serve("/ISteamRemoteStorage/GetPublishedFileDetails/v1/", "{\"response\": {\"publishedfiledetails\": [{\"result\": 1, \"publishedfileid\": \"2169435993\", \"title\": \"Brita's Weapon Pack\","
            + " \"description\": \"Guns.\\r\\nWorkshop ID: 2169435993\\r\\nMod ID: Brita\\r\\nMod ID: Brita_2\", \"time_updated\": 1700000000, \"tags\": [{\"tag\": \"Build 41\"}]}]}}");

        var mod = await WorkshopClient.LookupAsync("https://steamcommunity.com/sharedfiles/filedetails/?id=2169435993", CancellationToken.None);

        // BuildNumber comes from the Build 41 tag, and ModIds come from each Mod ID line in the
        // description.
        Assert.Equal(("Brita's Weapon Pack", 41), (mod!.Title, mod.BuildNumber));
        Assert.Equal(["Brita", "Brita_2"], mod.ModIds);
        Assert.Null(await WorkshopClient.LookupAsync("not a link", CancellationToken.None));
        var ini = Path.Combine(_root, "servertest.ini");
        File.WriteAllText(ini, "PVP=true\nMods=\n");
        // WorkshopItems is absent from the file and must be added, while Mods is replaced and PVP
        // stays as it was.
        ConfigText.SetIniValue(ini, "WorkshopItems", mod.WorkshopId);
        ConfigText.SetIniValue(ini, "Mods", string.Join(";", mod.ModIds));
        Assert.Equal(("2169435993", "Brita;Brita_2", "true"), (ConfigText.GetIniValue(ini, "WorkshopItems"), ConfigText.GetIniValue(ini, "Mods"), ConfigText.GetIniValue(ini, "PVP")));
    }

    [Fact]
    public async Task PalworldRestListsPlayersAndSavesOnTheServersOwnPort()
    {
        var server = new PalworldServer { InstallRoot = Path.Combine(_root, "palworld") };
        Directory.CreateDirectory(Path.GetDirectoryName(server.IniPath)!);
        // RESTAPIPort is set to the listener's port, so the REST calls reach this test's server.
        File.WriteAllText(server.IniPath, "[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(RESTAPIEnabled=True,RESTAPIPort=" + new Uri(_host).Port + ",AdminPassword=\"pw\")\r\n");
        Serve("/v1/api/players", "{\"players\": [{\"name\": \"Ann\", \"userId\": \"steam_1\"}, {\"name\": \"\", \"userId\": \"steam_2\"}, {\"name\": \"Ann Lee\", \"userId\": \"steam_3\"}]}");
        Serve("/v1/api/save", "");
        Serve("/v1/api/kick", "");

        // A player with an empty name is listed by userId instead.
        Assert.Equal(["Ann", "steam_2", "Ann Lee"], await PalworldRest.PlayerNamesAsync(server));
        Assert.Equal("REST 200 /v1/api/save", await PalworldRest.TryCommandAsync(server, "/Save"));
        // A name containing a space is matched as a whole, and the kick body carries that player's
        // userId, steam_3.
        Assert.Equal("REST 200 /v1/api/kick", await PalworldRest.TryCommandAsync(server, "KickPlayer Ann Lee"));
        lock (_bodies) Assert.Equal("{\"userid\":\"steam_3\"}", _bodies[^1]);
        File.WriteAllText(server.IniPath, "OptionSettings=(RESTAPIEnabled=False)");
        // With the REST API turned off in the ini, the command result is null.
        Assert.Null(await PalworldRest.TryCommandAsync(server, "Save"));
    }

    [Fact]
    public async Task WorkshopDependenciesAreTheChildrenSteamsWebApiNames()
    {
        Serve("/ISteamRemoteStorage/GetPublishedFileDetails/v1/", "{\"response\": {\"publishedfiledetails\": [{\"title\": \"Big Base\", \"time_updated\": 1700000000, \"children\": [{\"publishedfileid\": \"111\"}, {\"publishedfileid\": 222}]}]}}");

        // Child ids are accepted as JSON strings or numbers and come back as strings. time_updated
        // is read as Unix seconds and returned in UTC.
        var (updated, ids, title) = await WorkshopFiles.DetailsAsync("999", CancellationToken.None);

        Assert.Equal(("Big Base", new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc)), (title, updated));
        Assert.Equal(["111", "222"], ids);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORROZO_WEB", null);
        _listener.Stop();
    }
}
