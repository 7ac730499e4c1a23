/*
 * The web hosts the program calls, in one place. DORROZO_WEB, when set (such as
 * http://127.0.0.1:5123), stands in for every one of them, so tests and tries serve the answers on
 * this machine; the paths stay as they are.
 */
namespace DorroZo;

internal static class WebHosts
{
    public static string SteamCommunity => Host("https://steamcommunity.com");
    public static string SteamApi => Host("https://api.steampowered.com");
    public static string SteamCdn => Host("https://steamcdn-a.akamaihd.net");
    public static string Thunderstore => Host("https://thunderstore.io");
    public static string GitHubApi => Host("https://api.github.com");

    private static string Host(string real) =>
        Environment.GetEnvironmentVariable("DORROZO_WEB") is { Length: > 0 } local ? local.TrimEnd('/') : real;
}
