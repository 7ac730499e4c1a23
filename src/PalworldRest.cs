/*
 * Drives a game server's admin web interface running on this machine. IsEnabled reads the server's
 * settings file to decide whether the interface is on, and which port and password to use. The
 * public methods call it first and return null when it fails. TryCommandAsync matches a typed
 * console line against known command names and sends the matching HTTP call. Every call goes
 * through CallAsync, which tries the versioned path and then the bare one. SendAsync opens a new
 * HttpClient with Basic authentication for each request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DorroZo;

internal static class PalworldRest
{
    public static bool IsEnabled(PalworldServer server, out int port, out string password)
    {
        // These defaults stand whenever the settings file leaves a key out. Port 8212 is used
        // unless RESTAPIPort holds a valid number.
        port = 8212;
        password = server.AdminPassword ?? "";
        try
        {
            // A missing settings file counts as switched off, even if the server object has a
            // password.
            if (!File.Exists(server.IniPath))
            {
                return false;
            }

            var values = PalworldSettingsFile.ReadValues(File.ReadAllText(server.IniPath));

            // The value must read True in any letter case; a missing key also counts as off.
            if (!values.TryGetValue("RESTAPIEnabled", out var enabled) || !enabled.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A port outside 1 to 65535, or text that is not a number, keeps 8212.
            if (values.TryGetValue("RESTAPIPort", out var portText) && int.TryParse(portText, out var parsedPort) && parsedPort is > 0 and <= 65535)
            {
                port = parsedPort;
            }

            if (values.TryGetValue("AdminPassword", out var inIni))
            {
                // The password in the settings file wins over the server's own AdminPassword.
                // Surrounding quotes are removed, so "secret" in quotes becomes secret.
                password = inIni.Trim().Trim('"');
            }

            return true;
        }
        catch
        {
            // Any failure while reading or parsing the file is reported as not enabled, not as an
            // error.
            return false;
        }
    }

    public static async Task<IReadOnlyList<string>?> PlayerNamesAsync(PalworldServer server)
    {
        if (!IsEnabled(server, out var port, out var password))
        {
            return null;
        }

        // Errors from CallAsync, such as HTTP 401 or a timeout, are not caught here and reach the
        // caller.
        var players = await FetchPlayersAsync(port, password).ConfigureAwait(false);
        // Falls back to the user id when the name is empty, then drops players whose name and id
        // are both empty.
        return players
            .Select(player => player.Name.Length > 0 ? player.Name : player.UserId)
            .Where(name => name.Length > 0)
            .ToList();
    }

    public static async Task<string?> TryCommandAsync(PalworldServer server, string line)
    {
        if (!IsEnabled(server, out var port, out var password))
        {
            return null;
        }

        var command = line.Trim();
        // A leading slash is dropped so that /Save and Save act the same.
        if (command.StartsWith('/'))
        {
            command = command[1..].Trim();
        }

        if (command.Length == 0)
        {
            return null;
        }

        if (Is(command, "Save"))
        {
            return await CallAsync(port, password, HttpMethod.Post, "/save", "").ConfigureAwait(false);
        }

        // Shutdown matches alone or followed by a space. Anything after it, such as wait seconds
        // and a message, goes to ShutdownAsync.
        if (Is(command, "Shutdown") || command.StartsWith("Shutdown ", StringComparison.OrdinalIgnoreCase))
        {
            return await ShutdownAsync(port, password, After(command, "Shutdown")).ConfigureAwait(false);
        }

        if (Is(command, "DoExit"))
        {
            return await CallAsync(port, password, HttpMethod.Post, "/stop", "{}").ConfigureAwait(false);
        }

        if (Is(command, "Broadcast") || command.StartsWith("Broadcast ", StringComparison.OrdinalIgnoreCase))
        {
            return await AnnounceAsync(port, password, After(command, "Broadcast")).ConfigureAwait(false);
        }

        if (Is(command, "ShowPlayers"))
        {
            return await PlayersTextAsync(port, password).ConfigureAwait(false);
        }

        if (Is(command, "Info"))
        {
            return await InfoTextAsync(port, password).ConfigureAwait(false);
        }

        // Unlike the checks above, these three match the name as a bare prefix. After then strips
        // exactly the name's length, so KickPlayerabc passes abc. UnBanPlayer does not start with
        // BanPlayer, so the order of the checks does not matter.
        if (command.StartsWith("KickPlayer", StringComparison.OrdinalIgnoreCase))
        {
            return await ModerateAsync(port, password, "/kick", After(command, "KickPlayer"), allowMessage: true).ConfigureAwait(false);
        }

        if (command.StartsWith("BanPlayer", StringComparison.OrdinalIgnoreCase))
        {
            return await ModerateAsync(port, password, "/ban", After(command, "BanPlayer"), allowMessage: true).ConfigureAwait(false);
        }

        if (command.StartsWith("UnBanPlayer", StringComparison.OrdinalIgnoreCase))
        {
            return await ModerateAsync(port, password, "/unban", After(command, "UnBanPlayer"), allowMessage: false).ConfigureAwait(false);
        }

        // These are in-game console commands with no web call. They get a hint instead of falling
        // through to the generic reply.
        if (Is(command, "AdminPassword") || command.StartsWith("AdminPassword ", StringComparison.OrdinalIgnoreCase) ||
            Is(command, "TeleportToPlayer") || command.StartsWith("TeleportToPlayer ", StringComparison.OrdinalIgnoreCase) ||
            Is(command, "TeleportToMe") || command.StartsWith("TeleportToMe ", StringComparison.OrdinalIgnoreCase) ||
            Is(command, "ToggleSpectate"))
        {
            return "That command is typed in the game, after /AdminPassword. The server API does not have it.";
        }

        return $"The REST API has no call for {command}.";
    }

    /// <summary>
    /// Parses an optional leading wait in seconds and a message. Shutdown 30 Back soon gives wait
    /// 30 and message Back soon. Shutdown now fails the number parse, so wait stays 1 and the whole
    /// of now becomes the message.
    /// </summary>
    private static async Task<string> ShutdownAsync(int port, string password, string rest)
    {
        var wait = 1;
        var message = "Stopping";
        rest = rest.Trim();
        if (rest.Length > 0)
        {
            var space = rest.IndexOf(' ');
            // A negative number, such as -5, fails the check and becomes the message text.
            if (int.TryParse(space < 0 ? rest : rest[..space], out var seconds) && seconds >= 0)
            {
                wait = seconds;
                var text = space < 0 ? "" : rest[(space + 1)..].Trim();
                if (text.Length > 0)
                {
                    message = text;
                }
            }
            else
            {
                message = rest;
            }
        }

        var body = JsonSerializer.Serialize(new { waittime = wait, message });
        var result = await CallAsync(port, password, HttpMethod.Post, "/shutdown", body).ConfigureAwait(false);
        // The chosen wait is appended so the user sees the delay that was actually sent.
        return result + " (wait " + wait + "s)";
    }

    private static async Task<string> AnnounceAsync(int port, string password, string message)
    {
        message = message.Trim();
        if (message.Length == 0)
        {
            // Returns without contacting the server when the message is empty.
            return "Type the message to send.";
        }

        var body = JsonSerializer.Serialize(new { message });
        return await CallAsync(port, password, HttpMethod.Post, "/announce", body).ConfigureAwait(false);
    }

    private static async Task<string> PlayersTextAsync(int port, string password)
    {
        var players = await FetchPlayersAsync(port, password).ConfigureAwait(false);
        if (players.Count == 0)
        {
            return "No players online.";
        }

        return string.Join(Environment.NewLine, players.Select(player =>
        {
            var name = player.Name.Length > 0 ? player.Name : "(no name)";
            // Shows the user id when there is one, otherwise the player id. An entry with no ids
            // prints as name  level N.
            var id = player.UserId.Length > 0 ? player.UserId : player.PlayerId;
            return name + (id.Length == 0 ? "" : "  " + id) + "  level " + player.Level;
        }));
    }

    private static async Task<string> InfoTextAsync(int port, string password)
    {
        var raw = await CallAsync(port, password, HttpMethod.Get, "/info", "").ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(raw);
            var element = document.RootElement;
            var name = Text(element, "servername");
            var version = Text(element, "version");
            var description = Text(element, "description");
            // With name Srv, version 1.2 and description Hi, the result is Srv (1.2). Hi. With
            // only a version, the result is just that version.
            var head = name.Length == 0 ? version : name + (version.Length == 0 ? "" : " (" + version + ")");
            if (description.Length > 0)
            {
                head = head.Length == 0 ? description : head + ". " + description;
            }

            // Falls back to the raw body when the JSON has none of the three fields or fails to
            // parse.
            return head.Length == 0 ? raw : head;
        }
        catch
        {
            return raw;
        }
    }

    private static async Task<string> ModerateAsync(int port, string password, string path, string rest, bool allowMessage)
    {
        rest = rest.Trim();
        if (rest.Length == 0)
        {
            return "Type a player name or user id.";
        }

        var players = await FetchPlayersAsync(port, password).ConfigureAwait(false);
        // BanPlayer Bob cheating gives rest Bob cheating, head Bob and trailing cheating.
        var space = rest.IndexOf(' ');
        var head = space < 0 ? rest : rest[..space];
        var trailing = space < 0 ? "" : rest[(space + 1)..].Trim();

        // The whole rest is compared first, so a name with spaces can match. Otherwise the first
        // word is compared against name, user id or player id.
        static bool Names(PalPlayer player, string text) =>
            player.Name.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            player.UserId.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            player.PlayerId.Equals(text, StringComparison.OrdinalIgnoreCase);
        var match = players.FirstOrDefault(player => Names(player, rest));
        if (match.Name is null)
        {
            match = players.FirstOrDefault(player => Names(player, head));
        }

        string userId;
        string message = "";
        // PalPlayer is a struct, so a failed search yields a default value whose Name is null
        // rather than a null result. That case is caught here.
        if (match.Name is not null && (match.UserId.Length > 0 || match.PlayerId.Length > 0 || match.Name.Length > 0))
        {
            userId = match.UserId.Length > 0 ? match.UserId : match.PlayerId;
            // Trailing text becomes the message only when the first word matched the player's
            // name. A match on an id, or on the whole rest, sends no message.
            if (match.Name.Equals(head, StringComparison.OrdinalIgnoreCase) && !match.Name.Equals(rest, StringComparison.OrdinalIgnoreCase))
            {
                message = trailing;
            }
        }
        else if (LooksLikeId(head))
        {
            userId = head;
            message = trailing;
        }
        else
        {
            return "No online player matches that. Use the user id from ShowPlayers.";
        }

        // Unban never carries a message, even when extra text was typed.
        var body = allowMessage && message.Length > 0
            ? JsonSerializer.Serialize(new { userid = userId, message })
            : JsonSerializer.Serialize(new { userid = userId });
        return await CallAsync(port, password, HttpMethod.Post, path, body).ConfigureAwait(false);
    }

    /// <summary>
    /// Malformed JSON, or a body without a players array, gives an empty or partly filled list
    /// rather than an exception. A missing or non-integer level becomes 0.
    /// </summary>
    private static async Task<List<PalPlayer>> FetchPlayersAsync(int port, string password)
    {
        var raw = await CallAsync(port, password, HttpMethod.Get, "/players", "").ConfigureAwait(false);
        var list = new List<PalPlayer>();
        try
        {
            using var document = JsonDocument.Parse(raw);
            if (!document.RootElement.TryGetProperty("players", out var players) || players.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var entry in players.EnumerateArray())
            {
                list.Add(new PalPlayer(
                    Text(entry, "name"),
                    Text(entry, "userId"),
                    Text(entry, "playerId"),
                    entry.TryGetProperty("level", out var level) && level.TryGetInt32(out var value) ? value : 0));
            }
        }
        catch
        {
        }

        return list;
    }

    private static string Text(JsonElement element, string name)
    {
        // A missing field, or a field that is not a JSON string, such as a number or null, reads
        // as empty.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static bool LooksLikeId(string token)
    {
        if (token.StartsWith("steam_", StringComparison.OrdinalIgnoreCase) ||
            token.StartsWith("gdk_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Besides the steam_ and gdk_ prefixes, any token of 16 or more hex digits counts as an
        // id. For example, a 16-character string like 0123abcd0123abcd qualifies.
        return token.Length >= 16 && token.All(c => Uri.IsHexDigit(c));
    }

    private static bool Is(string command, string name) => command.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cuts off exactly the length of the command name, so it relies on the caller having already
    /// checked the prefix.
    /// </summary>
    private static string After(string command, string name) =>
        command.Length > name.Length ? command[name.Length..].Trim() : "";

    private static async Task<string> CallAsync(int port, string password, HttpMethod method, string path, string body)
    {
        var used = "/v1/api" + path;
        var result = await SendAsync(port, password, method, used, body).ConfigureAwait(false);
        // Only a 404 triggers the retry without the /v1/api prefix; other errors are not retried.
        if (result.status == 404)
        {
            used = path;
            result = await SendAsync(port, password, method, used, body).ConfigureAwait(false);
        }

        var text = result.body.Trim();
        if (text.Length > 2000)
        {
            // The body is cut to 2000 characters so a large response cannot flood the console
            // output.
            text = text[..2000];
        }

        if (result.status >= 400)
        {
            // The error names the path of the last attempt, so after a retry it shows the bare
            // path.
            throw new InvalidOperationException("REST " + result.status + " " + used + (text.Length == 0 ? "" : " " + text));
        }

        // A successful call with an empty body, such as a save, still returns a status line like
        // REST 200 /v1/api/save.
        return text.Length == 0 ? "REST " + result.status + " " + used : text;
    }

    private static async Task<(int status, string body)> SendAsync(int port, string password, HttpMethod method, string path, string body)
    {
        // Each request uses a fresh client with an 8 second timeout. A timeout surfaces to the
        // caller as an exception.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Basic authentication uses the fixed user name admin with the chosen password.
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password));
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", token);

        using var request = new HttpRequestMessage(method, "http://127.0.0.1:" + port + path);
        // Only POST carries a JSON body; GET sends none, so the empty body strings passed for GET
        // are ignored.
        if (method == HttpMethod.Post)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        using var response = await client.SendAsync(request).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Error statuses are returned rather than thrown, so CallAsync can decide whether to retry
        // or fail.
        return ((int)response.StatusCode, content);
    }

    /// <summary>
    /// Holds the four player fields read from the /players response; missing strings are empty and
    /// a missing level is 0.
    /// </summary>
    private readonly record struct PalPlayer(string Name, string UserId, string PlayerId, int Level);
}
