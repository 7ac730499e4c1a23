using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace DorroZo;

/// <summary>One looked-up update, ready to be fetched.</summary>
internal sealed class UpdateOffer
{
    public required Version Version { get; init; }
    public required Uri Exe { get; init; }
    public string Notes { get; init; } = "";
}

/// <summary>
/// Updates over HTTP or HTTPS. There is no installer and no signing here:
/// the manifest names a version and a download, the download is a single
/// file, and a small script swaps it in once this process has ended.
/// What that does not give you is the authentication Velopack or MSIX
/// provides. Whoever can write the folder the manifest lives in can put
/// software on every machine, so point this at storage only your release
/// process can write to.
/// </summary>
internal static class AppUpdate
{
    // Leave room for growth, not for a mistake.
    private const long MaxBytes = 250L * 1024 * 1024;

    public static Version Current
    {
        // Build is negative when the version has no third number, and
        // Version's constructor throws on a negative build.
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>Null when there is no address, or nothing newer.</summary>
    public static async Task<UpdateOffer?> LookAsync(CancellationToken cancel = default)
    {
        var url = (AppSettings.Load().UpdateUrl ?? "").Trim();
        if (url.Length == 0) return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var manifest) || !IsWeb(manifest))
            throw new InvalidOperationException("The update address has to start with http:// or https://.");

        using var client = Client();
        using var response = await client.GetAsync(manifest, cancel).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("latest.json was not found at that address.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The server returned {(int)response.StatusCode}.");

        // A 200 with an HTML page means the address is wrong. Say that
        // instead of failing to read it as JSON.
        if ((response.Content.Headers.ContentType?.MediaType ?? "")
            .Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That address opened a web page, not latest.json.");

        UpdateFile? file;
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            file = await JsonSerializer.DeserializeAsync<UpdateFile>(body, JsonOpts, cancel).ConfigureAwait(false);
        }
        catch (JsonException) { throw new InvalidOperationException("latest.json is not an update file."); }

        if (file is null || !Version.TryParse(file.Version, out var found) || string.IsNullOrWhiteSpace(file.Url))
            throw new InvalidOperationException("latest.json needs a version and a url.");

        var build = found.Build < 0 ? 0 : found.Build;
        found = new Version(found.Major, found.Minor, build);
        if (found <= Current) return null;

        var exe = file.Url.Contains("://", StringComparison.Ordinal)
            ? new Uri(file.Url, UriKind.Absolute)
            : new Uri(manifest, file.Url);
        if (!IsWeb(exe))
            throw new InvalidOperationException("The download address has to start with http:// or https://.");

        // A manifest that sends the download elsewhere is either a config
        // error or someone standing between the manager and the update.
        if (!string.Equals(exe.Host, manifest.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The download has to be on the same server as latest.json.");

        return new UpdateOffer { Version = found, Exe = exe, Notes = file.Notes ?? "" };
    }

    private sealed class UpdateFile
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>Fetch the new exe into the update folder, for SwapAndRestart.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, CancellationToken cancel = default)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorroZo", "update");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "Solvirel-next.exe");
        if (File.Exists(dest)) File.Delete(dest);

        using var client = Client();
        using var response = await client.GetAsync(offer.Exe, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The download returned {(int)response.StatusCode}.");

        var type = response.Content.Headers.ContentType?.MediaType ?? "";
        if (type.Contains("html", StringComparison.OrdinalIgnoreCase)
            || type.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The server sent a page instead of the app.");

        var length = response.Content.Headers.ContentLength;
        if (length is > MaxBytes)
            throw new InvalidOperationException("That download is larger than an app update.");

        await using (var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var output = File.Create(dest))
        {
            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                if (total > MaxBytes) throw new InvalidOperationException("That download is larger than an app update.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            }
        }

        // Something far too small to be the app is not moved into place.
        if (new FileInfo(dest).Length < 1_000_000)
        {
            File.Delete(dest);
            throw new InvalidOperationException("The download is too small to be Solvirel.");
        }
        return dest;
    }

    /// <summary>
    /// Swap the running exe once this process has gone. Only works for a
    /// published single-file build; a debug run has nothing to replace.
    /// </summary>
    public static void SwapAndRestart(string downloadedExe)
    {
        var current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current))
            throw new InvalidOperationException("This copy cannot replace itself. Run the published exe.");

        var script = Path.Combine(Path.GetDirectoryName(downloadedExe) ?? Path.GetTempPath(), "apply.ps1");
        var src = Quote(downloadedExe);
        var dst = Quote(current);
        File.WriteAllText(script,
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue\r\n" +
            // Defender or a still-releasing handle can keep the old exe
            // locked for a beat after the process id goes away.
            "$moved = $false\r\n" +
            "for ($i = 0; $i -lt 30; $i++) {\r\n" +
            "  try {\r\n" +
            $"    Move-Item -LiteralPath {src} -Destination {dst} -Force -ErrorAction Stop\r\n" +
            "    $moved = $true\r\n" +
            "    break\r\n" +
            "  } catch { Start-Sleep -Seconds 1 }\r\n" +
            "}\r\n" +
            $"Start-Process -LiteralPath {dst}\r\n" +
            $"Remove-Item -LiteralPath {Quote(script)} -Force -ErrorAction SilentlyContinue\r\n");

        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        System.Windows.Application.Current?.Shutdown();
    }

    private static string Quote(string path) => "'" + path.Replace("'", "''") + "'";

    private static bool IsWeb(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    private static HttpClient Client()
    {
        // No redirects at all, so a manifest cannot send the download
        // somewhere it did not say.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromMinutes(10);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Solvirel");
        return client;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
