/*
 * Wraps a WorkshopServer for display, with "App" plus GameId, the name, and a count such as "1
 * mod" or "3 mods".
 */
namespace DorroZo;

/// one game server row with the version and mod counts the ui wants
public sealed class WorkshopServerRow
{
    public required WorkshopServer Server { get; init; }
    public string VersionText => "App " + Server.GameId;
    public string ModsText =>
        Server.WorkshopIds.Count + (Server.WorkshopIds.Count == 1 ? " mod" : " mods");
    public string NameText => Server.ServerName;
}
