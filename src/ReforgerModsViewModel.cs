/*
 * Backs a mod-list page for either the server or the client view: it loads the server from
 * ReforgerInstaller, mirrors its mods into rows for display, and runs commands that edit or report
 * on that list. The list commands first call Ready, which writes an install hint into Status and
 * stops when the server is not installed. After an add or remove, Reload replaces the cached
 * server and rebuilds Mods, so the rows come from a fresh Load. Results and caught errors are
 * reported through Status rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public sealed class ReforgerModRow
{
    public required ReforgerMod Mod { get; init; }

    /// <summary>
    /// Falls back to the id alone when the name is blank or whitespace, e.g. id "A" with name ""
    /// gives "A", and with name "B" gives "A — B".
    /// </summary>
    public string Caption => string.IsNullOrWhiteSpace(this.Mod.Name)
        ? this.Mod.ModId
        : $"{this.Mod.ModId} — {this.Mod.Name}";
}

public partial class ReforgerModsViewModel : ObservableObject
{
    /// <summary>
    /// True for the client view; IsServer is its inverse, and Reload skips the default hint when it
    /// is set.
    /// </summary>
    private readonly bool _client;
    /// <summary>
    /// Replaced on every Reload; commands read the mod list and install root from this object, so
    /// they see only what the last Load returned.
    /// </summary>
    private ReforgerServer _server = new();

    public ReforgerModsViewModel(bool client)
    {
        this._client = client;
        this.IsServer = !client;
        this.Heading = client ? "Client mods" : "Mods";
        // Loads in the constructor so Mods already holds rows when the page binds to it.
        this.Reload();
    }

    public bool IsServer { get; }
    public string Heading { get; }
    public ObservableCollection<ReforgerModRow> Mods { get; } = new();

    public const string WorkshopUrl = "https://reforger.armaplatform.com/workshop";

    [ObservableProperty]
    private ReforgerModRow? _selected;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _modId = "";

    [ObservableProperty]
    private string _modName = "";

    [ObservableProperty]
    private string _modVersion = "";

    [ObservableProperty]
    private bool _required = true;

    [RelayCommand]
    private void AddMod()
    {
        if (!this.Ready())
        {
            return;
        }

        try
        {
            // The input fields are cleared only after AddMod returns; if it throws, the entered
            // values stay for the user to correct.
            ReforgerInstaller.AddMod(this._server, this.ModId, this.ModName, this.ModVersion, this.Required);
            this.ModId = "";
            this.ModName = "";
            this.ModVersion = "";
            this.Reload();
            this.Status = "Added the Workshop GUID. The server downloads it. The name is only a comment.";
        }
        catch (Exception error)
        {
            this.Status = error.Message;
        }
    }

    [RelayCommand]
    private void RemoveMod()
    {
        if (!this.Ready() || this.Selected == null)
        {
            // Ready may already have written the install hint; it is replaced only when nothing is
            // selected, so an uninstalled server with no selection shows "Select a mod.".
            this.Status = this.Selected == null ? "Select a mod." : this.Status;
            return;
        }

        try
        {
            ReforgerInstaller.RemoveMod(this._server, this.Selected.Mod.ModId);
            this.Reload();
            this.Status = "Removed the mod from config.json.";
        }
        catch (Exception error)
        {
            this.Status = error.Message;
        }
    }

    [RelayCommand]
    private void CheckUpdates()
    {
        if (!this.Ready())
        {
            return;
        }

        // A mod counts as pinned when its Version has non-whitespace text, e.g. versions "" and
        // "1.2" pin only the second mod.
        var pinned = this._server.Mods.Where(mod => !string.IsNullOrWhiteSpace(mod.Version)).Select(mod => mod.ModId).ToList();
        this.Status = pinned.Count == 0
            ? "Every mod has a blank version, so the server downloads the latest file when it starts."
            : "These mods are pinned and will not take a newer file until Version is cleared: " + string.Join(", ", pinned) + ".";
    }

    [RelayCommand]
    private void CheckDependencies()
    {
        if (!this.Ready())
        {
            return;
        }

        this.Status = "config.json does not list mod dependencies. The server downloads what each GUID needs when it starts.";
    }

    [RelayCommand]
    private void AddMissing()
    {
        if (!this.Ready())
        {
            return;
        }

        this.Status = "There is no dependency list to add. Paste any extra GUID from the mod's Bohemia Workshop page.";
    }

    [RelayCommand]
    private void CopyToClient()
    {
        if (!this.Ready())
        {
            return;
        }

        var list = string.Join(Environment.NewLine, this._server.Mods.Select(mod => mod.ModId));
        // Joining an empty mod list yields an empty string, so length zero means the server has no
        // mods.
        if (list.Length == 0)
        {
            this.Status = "This server has no mods to give the player.";
            return;
        }

        // A clipboard failure does not stop the workshop opening; the status then says the GUIDs
        // were not copied.
        var copied = true;
        try { System.Windows.Clipboard.SetText(list); } catch { copied = false; }
        ModUi.OpenUrl(WorkshopUrl);
        this.Status = "Players receive this list from the server. "
            + (copied ? "The GUIDs are copied, and" : "The GUIDs could not be copied because the clipboard is busy, but")
            + " the Bohemia Workshop is open so they can subscribe there. This app does not copy files into the game.";
    }

    [RelayCommand]
    private void OpenWorkshop() => ModUi.OpenUrl(WorkshopUrl);

    [RelayCommand]
    private void OpenFolder()
    {
        // A missing install folder is ignored without any status message.
        if (!Directory.Exists(this._server.InstallRoot))
        {
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = this._server.InstallRoot, UseShellExecute = true });
    }

    private bool Ready()
    {
        if (ReforgerInstaller.IsInstalled(this._server))
        {
            return true;
        }

        this.Status = "Install the server before editing the mod list.";
        return false;
    }

    private void Reload()
    {
        this._server = ReforgerInstaller.Load();
        this.Mods.Clear();
        foreach (var mod in this._server.Mods)
        {
            this.Mods.Add(new ReforgerModRow { Mod = mod });
        }

        // The hint is written only for the server view and only when Status is empty, so it
        // appears on first load but does not overwrite an earlier message.
        if (!this._client && this.Status.Length == 0)
        {
            this.Status = "Mods are Bohemia Workshop GUIDs in game.mods. Open Bohemia Workshop and copy the ID from the mod's page. The server downloads the files.";
        }
    }
}
