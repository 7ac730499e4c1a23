/*
 * Builds the launch list of installed servers across the supported games and decides which of them
 * start with the app. Each server is identified by a string key that joins a game id, an install
 * root and a server name. Installed produces rows carrying that key, and SelectedKey derives the
 * key of the server the settings point at. ShouldStart compares a key against the saved auto-start
 * list or, when there is no list, against that selected key.
 */
namespace DorroZo;

/// <summary>Identity for every server the app knows, as a launch-list key.</summary>
internal static class LaunchCatalog
{
    /// <summary>
    /// The ASCII unit separator joins the three parts, because it does not normally occur in folder
    /// paths or server names.
    /// </summary>
    private const char Sep = '\u001F';

    /// <summary>
    /// For example, game "palworld", root "D:\Srv" and name "Main" join as palworld, Sep, D:\Srv,
    /// Sep, Main; other methods here compare keys ignoring case.
    /// </summary>
    public static string Key(string gameId, string root, string name) => gameId + Sep + root + Sep + name;

    /// <summary>Every installed server as a launch-list row.</summary>
    public static List<Row> Installed()
    {
        // Rows come out in a fixed order: every Project Zomboid server first, then at most one
        // each for Palworld, Valheim and Arma Reforger, then the workshop games in catalog order.
        var rows = new List<Row>();
        foreach (KnownServer found in ServerFiles.ListInstalled())
        {
            SetupState state = found.State;
            // The key uses the server name from the setup state, while the shown label is
            // NameText.
            rows.Add(new Row(Key("project-zomboid", state.InstallRoot, state.ServerName),
                "Project Zomboid", found.NameText));
        }
        if (PalworldInstaller.Remembered() is PalworldServer palworld)
            rows.Add(new Row(Key("palworld", palworld.InstallRoot, palworld.ServerName),
                "Palworld", palworld.ServerName));

        if (ValheimInstaller.Remembered() is ValheimServer valheim)
            rows.Add(new Row(Key("valheim", valheim.InstallRoot, valheim.ServerName),
                "Valheim", valheim.ServerName));

        if (ReforgerInstaller.Remembered() is ReforgerServer reforger)
            rows.Add(new Row(Key("arma-reforger", reforger.InstallRoot, reforger.Name),
                "Arma Reforger", reforger.Name));

        foreach (WorkshopSpec working in WorkshopCatalog.All)
            if (WorkshopFiles.Remembered(working) is WorkshopServer made)
                rows.Add(new Row(Key(working.Id, made.InstallRoot, made.ServerName),
                    working.Name, made.ServerName));
        return rows;
    }

    /// <summary>The server the home page currently has open, as a launch-list key.</summary>
    public static string? SelectedKey(AppSettings settings)
    {
        // If the settings name one of these games and it has no remembered server, the result is
        // null and the lookup does not fall through to Project Zomboid.
        if (settings.GameId == "palworld")
            return PalworldInstaller.Remembered() is PalworldServer palworld
                ? Key("palworld", palworld.InstallRoot, palworld.ServerName) : null;
        if (settings.GameId == "valheim")
            return ValheimInstaller.Remembered() is ValheimServer valheim
                ? Key("valheim", valheim.InstallRoot, valheim.ServerName) : null;
        if (settings.GameId == "arma-reforger")
            return ReforgerInstaller.Remembered() is ReforgerServer reforger
                ? Key("arma-reforger", reforger.InstallRoot, reforger.Name) : null;
        if (WorkshopCatalog.Find(settings.GameId) is { } working)
            return WorkshopFiles.Remembered(working) is WorkshopServer made
                ? Key(working.Id, made.InstallRoot, made.ServerName) : null;
        // Any other game id falls back to Project Zomboid: first the server matching both the
        // saved name and the install root, ignoring case, then the first installed server,
        // otherwise null.
        KnownServer? chosen = ServerFiles.ListInstalled().FirstOrDefault(server =>
            server.State.ServerName.Equals(settings.ServerName, StringComparison.OrdinalIgnoreCase)
            && server.State.InstallRoot.Equals(settings.InstallRoot, StringComparison.OrdinalIgnoreCase))
            ?? ServerFiles.ListInstalled().FirstOrDefault();
        return chosen is null ? null : Key("project-zomboid", chosen.State.InstallRoot, chosen.State.ServerName);
    }

    /// <summary>
    /// Nothing starts when StartServerOnLaunch is off. With no saved list, only the selected server
    /// starts; with a list, each key in it starts, so an empty list starts none.
    /// </summary>
    public static bool ShouldStart(AppSettings settings, string key) =>
        settings.StartServerOnLaunch && (settings.AutoStartServers is null
            ? key.Equals(SelectedKey(settings), StringComparison.OrdinalIgnoreCase)
            : settings.AutoStartServers.Any(saved => saved.Equals(key, StringComparison.OrdinalIgnoreCase)));

    public readonly record struct Row(string Key, string Game, string Name);
}
