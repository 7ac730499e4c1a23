/*
 * Holds what setup gathered about one Workshop item and turns it into display text. The problem
 * rules compare its ids and build number against a static installed build shared by every
 * instance. That build must be set before Problem, ToString or Details can give a build warning.
 * ToString gives a one-line row label, Summary the title and mod ids, and Details a multi-line
 * text.
 */
namespace DorroZo;

/// <summary>
/// One Workshop item as seen during setup. Some add-ons contain several mod ids.
/// </summary>
public sealed class WorkshopMod
{
    public required string WorkshopId { get; init; }
    public List<string> ModIds { get; } = [];
    public List<string> MapFolders { get; } = [];
    public List<string> Requires { get; } = [];
    public List<string> MissingRequires { get; } = [];
    public string Title { get; set; } = "";
    public string BuildLabel { get; set; } = "Build not listed";
    /// <summary>
    /// This is the number that is compared; 0 means unknown, and then no build check applies.
    /// BuildLabel is only shown.
    /// </summary>
    public int BuildNumber { get; set; }

    /// <summary>Set by the caller after the game folder is known.</summary>
    public static int InstalledGameBuild { get; set; }

    /// <summary>True when this Workshop item is clearly for an older game than the installed build.</summary>
    public bool Build41Only => InstalledGameBuild > 0 && BuildNumber > 0 && BuildNumber < InstalledGameBuild;
    public DateTime? Updated { get; set; }
    public string Blurb { get; set; } = "";

    /// <summary>Workshop ids are decimal strings from Steam.</summary>
    public bool HasWorkshopId => WorkshopId.Length > 0 && WorkshopId.All(char.IsDigit);
    /// <summary>Set by the install screen when the Workshop copy is newer than the local cache.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>Plain text explaining what is wrong with this item.</summary>
    public string Problem
    {
        get
        {
            // The checks run in order and only the first that applies is reported. For example, an
            // item with a numeric id, no mod ids and an old build reports only the not-enabled
            // message.
            if (!HasWorkshopId && ModIds.Count > 0) return "Enabled in Mods, but no workshop id, so a new machine will not download it.";
            if (HasWorkshopId && ModIds.Count == 0) return "Workshop id only. The server can download it and still leave it turned off.";
            if (Build41Only) return "Tagged for Build " + BuildNumber + ". Your game is Build " + InstalledGameBuild + ", so this mod is too old.";
            return "";
        }
    }

    /// <summary>
    /// Uses "Workshop &lt;id&gt;" when the title is empty; for example, id 12345 with mod ids A and
    /// B gives "Workshop 12345  [A, B]".
    /// </summary>
    public string Summary => (Title.Length == 0 ? "Workshop " + WorkshopId : Title) + (ModIds.Count == 0 ? "" : "  [" + string.Join(", ", ModIds) + "]");

    public override string ToString()
    {
        var parts = new List<string> { BuildLabel };
        if (UpdateAvailable) parts.Add("update available");
        if (MissingRequires.Count > 0) parts.Add("missing " + string.Join(", ", MissingRequires));
        // The short tag re-tests Problem's conditions in the same order: an id without mod ids,
        // then a missing id, otherwise the build case.
        if (Problem.Length > 0) parts.Add(HasWorkshopId && ModIds.Count == 0 ? "not enabled" : !HasWorkshopId && ModIds.Count > 0 ? "no workshop id" : "Build 41 only");
        return string.Join(" · ", parts) + "   " + Summary;
    }

    /// <summary>Details for expanding a row, instead of forcing the checklist wider.</summary>
    public string Details()
    {
        var lines = new List<string> { Title.Length == 0 ? "Workshop item" : Title, "Build: " + BuildLabel };
        lines.Add("Workshop id: " + (HasWorkshopId ? WorkshopId : "missing"));
        lines.Add("Mod id: " + (ModIds.Count == 0 ? "missing" : string.Join(", ", ModIds)));
        lines.Add("Map folders: " + (MapFolders.Count == 0 ? "none" : string.Join(", ", MapFolders)));
        lines.Add("Needs: " + (Requires.Count == 0 ? "none listed" : string.Join(", ", Requires)));
        lines.Add("Updated: " + (Updated?.ToString("yyyy-MM-dd") ?? "unknown"));
        if (Blurb.Length > 0) lines.Add(Blurb);
        if (MissingRequires.Count > 0) lines.Add("Missing on this server: " + string.Join(", ", MissingRequires));
        if (UpdateAvailable) lines.Add("Workshop has a newer file than the copy on this PC. Restart the server and Project Zomboid will download it.");
        if (Problem.Length > 0) lines.Add(Problem);
        return string.Join(Environment.NewLine, lines);
    }
}
