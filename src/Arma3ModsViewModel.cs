/*
 * Backs the Arma 3 mods page. The server view lists the @ folders inside the server folder and
 * which of them the -mod line loads; Turn on and Turn off edit that line and write the launch
 * files. Workshop items need the Arma 3 game's Steam login, so mods are folders put there by hand.
 * The client view lists the @ folders of the game install on this PC, which stay there.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class Arma3ModsViewModel : ObservableObject
{
    private readonly bool _client;
    private Arma3Server _server = new();

    public Arma3ModsViewModel(bool client)
    {
        _client = client;
        Heading = client ? "Client mods" : "Mods";
        Reload();
    }

    public bool IsServer => !_client;
    public string Heading { get; }
    public ObservableCollection<string> Mods { get; } = new();

    [ObservableProperty] private string? _selected;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _loaded = "";

    [RelayCommand]
    private void Reload()
    {
        Mods.Clear();
        _server = Arma3Installer.Load();
        Loaded = _server.ModLine.Length == 0 ? "The -mod line is empty." : "-mod=" + _server.ModLine;
        var root = _client
            ? ClientTweaks.SteamLibraryRoots().Select(library => Path.Combine(library, "steamapps", "common", "Arma 3")).FirstOrDefault(Directory.Exists)
            : Arma3Installer.IsInstalled(_server) ? _server.InstallRoot : null;
        if (root == null)
        {
            Status = _client ? "Arma 3 is not installed in Steam on this PC." : "Install the Arma 3 server first.";
            return;
        }
        foreach (var folder in new[] { root, Path.Combine(root, "!Workshop") }.Where(Directory.Exists).SelectMany(folder => Directory.GetDirectories(folder, "@*")))
            Mods.Add(Path.GetRelativePath(root, folder));
        Status = Mods.Count == 0 ? "No @ mod folders are in " + root + "." : Mods.Count + " mod folder(s) in " + root + ".";
    }

    [RelayCommand]
    private void TurnOn()
    {
        if (!Ready()) return;
        var name = Selected!;
        Arma3Installer.EnableMod(_server, name);
        Reload();
        Status = "Turned on " + name + ". Restart the server to load it.";
    }

    [RelayCommand]
    private void TurnOff()
    {
        if (!Ready()) return;
        var name = Selected!;
        _server.ModLine = string.Join(";", _server.ModLine.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(mod => !mod.Equals(name, StringComparison.OrdinalIgnoreCase)));
        Arma3Installer.WriteFiles(_server, false);
        Reload();
        Status = "Turned off " + name + ". Restart the server to drop it.";
    }

    private bool Ready()
    {
        if (_client || !Arma3Installer.IsInstalled(_server)) { Status = "Install the Arma 3 server first."; return false; }
        if (string.IsNullOrEmpty(Selected)) { Status = "Select a mod folder first."; return false; }
        return true;
    }
}
