/*
 * Keeps the game's Workshop id list in the Ids collection and offers commands to search, add,
 * remove, check for updates and add required items. Each command loads the stored server record
 * again through WorkshopFiles.Load, changes it, saves it and then calls Reload, so Ids always
 * shows what was last saved. Add and Dependencies download through WorkshopFiles and report
 * progress lines in Status. CheckUpdates compares each item's Workshop update time with the newest
 * file write time in its local folder. Status is the single place where results, progress and
 * errors are shown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

internal partial class WorkshopModsViewModel : ObservableObject
{
    private readonly WorkshopProfile _game;

    public ObservableCollection<string> Ids { get; } = new();

    [ObservableProperty]
    private string _workshopId = "";
    [ObservableProperty]
    private string _search = "";
    [ObservableProperty]
    private string _status = "";
    [ObservableProperty]
    private string? _selected;

    public WorkshopModsViewModel(WorkshopProfile game)
    {
        _game = game;
        // Fills Ids before the page binds, so the list is not empty on first display.
        Reload();
    }

    public string Note => _game.Spec.ModNote;

    private void Reload()
    {
        Ids.Clear();
        foreach (var id in WorkshopFiles.Load(_game.Spec).WorkshopIds)
            Ids.Add(id);
    }

    /// <summary>Open the search in the browser; the user pastes an id from the page.</summary>
    [RelayCommand]
    private void Find()
    {
        // A null Search becomes an empty query, and escaping keeps spaces and '&' from breaking
        // the query string.
        var query = Uri.EscapeDataString(Search ?? "");
        var url = $"https://steamcommunity.com/workshop/browse/?appid={_game.Spec.WorkshopAppId}&searchtext={query}";
        // UseShellExecute is needed on .NET to hand a URL to the default browser.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        Status = "The Workshop search opened in the browser. Paste an id or a workshop URL, then Add.";
    }

    [RelayCommand]
    private async Task Add()
    {
        // For example, "…/filedetails/?id=123456&x=1" gives "123456", and text with no leading
        // digits gives "".
        var id = ExtractId(WorkshopId);
        if (id.Length == 0)
        {
            Status = "Enter a workshop id or a steamcommunity.com URL.";
            return;
        }

        var server = WorkshopFiles.Load(_game.Spec);
        // An id that is already listed is not added twice, but it is still downloaded again below.
        if (!server.WorkshopIds.Contains(id))
            server.WorkshopIds.Add(id);

        try
        {
            Status = "Downloading " + id + "…";
            // Progress<string> posts each line back to the context it was created on, here the UI
            // thread, so Status can be set safely.
            await WorkshopFiles.DownloadWorkshopAsync(_game.Spec, server, [id],
                new Progress<string>(line => Status = line), CancellationToken.None);
            WorkshopFiles.Save(_game.Spec, server);
            // The input box is cleared only on success, so after a failure the user can retry with
            // the same text.
            WorkshopId = "";
            Reload();
            Status = "Added " + id + ".";
        }
        catch (Exception ex)
        {
            // The id is saved even though the download failed.
            WorkshopFiles.Save(_game.Spec, server);
            Reload();
            Status = ex.Message + " The id is saved. A new machine still has to download it.";
        }
    }

    [RelayCommand]
    private void Remove()
    {
        if (string.IsNullOrWhiteSpace(Selected))
            return;
        var server = WorkshopFiles.Load(_game.Spec);
        // RemoveAll drops every copy of the selected id, not only the first.
        server.WorkshopIds.RemoveAll(id => id == Selected);
        WorkshopFiles.Save(_game.Spec, server);
        Reload();
    }

    /// <summary>Compare each id with the newest file in its workshop download folder.</summary>
    [RelayCommand]
    private async Task CheckUpdates()
    {
        var server = WorkshopFiles.Load(_game.Spec);
        if (server.WorkshopIds.Count == 0)
        {
            Status = "No workshop ids yet.";
            return;
        }

        var notes = new List<string>();
        foreach (var id in server.WorkshopIds)
        {
            try
            {
                var (updated, _, title) = await WorkshopFiles.DetailsAsync(id, CancellationToken.None);
                var folder = WorkshopFiles.LocalWorkshopFolder(server, _game.Spec.WorkshopAppId, id);
                // A null folder means no local copy was found, so there is nothing to compare
                // against.
                if (folder is null)
                {
                    notes.Add(title + " is not downloaded yet.");
                    continue;
                }
                // DefaultIfEmpty keeps Max from throwing on an empty folder and yields DateTime's
                // default value, so any real Workshop time then counts as newer.
                var newest = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Select(path => File.GetLastWriteTimeUtc(path)).DefaultIfEmpty().Max();
                // The two-minute margin absorbs small clock gaps. Example: a Workshop time of
                // 12:01 against a newest file time of 12:00 still matches. A null update time also
                // counts as matching.
                if (updated is { } mod && mod > newest.AddMinutes(2))
                    notes.Add(title + " has a newer Workshop copy.");
                else
                    notes.Add(title + " matches the copy on disk.");
            }
            catch (Exception ex)
            {
                // A failure for one id is noted and the loop goes on to the next id.
                notes.Add(id + ": " + ex.Message);
            }
        }
        Status = string.Join(Environment.NewLine, notes);
    }

    /// <summary>Read Steam's list of required children and offer the missing ids.</summary>
    [RelayCommand]
    private async Task Dependencies()
    {
        var server = WorkshopFiles.Load(_game.Spec);
        var missing = new List<string>();
        // Only the listed ids are scanned, so children of newly added items are found only on a
        // later run.
        foreach (var id in server.WorkshopIds.ToList())
        {
            try
            {
                var (_, required, _) = await WorkshopFiles.DetailsAsync(id, CancellationToken.None);
                foreach (var child in required)
                    if (!server.WorkshopIds.Contains(child))
                        missing.Add(child);
            }
            catch (Exception ex)
            {
                // Unlike CheckUpdates, the first failure stops the whole scan and nothing is
                // added.
                Status = ex.Message;
                return;
            }
        }
        // Two items can require the same child, so duplicates are removed before counting.
        missing = missing.Distinct().ToList();
        if (missing.Count == 0)
        {
            Status = "No missing Workshop children.";
            return;
        }
        if (MessageBox.Show(Application.Current?.MainWindow,
                "Add " + missing.Count + " required workshop id" + (missing.Count == 1 ? "" : "s") + "?",
                "Dependencies", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // When the user declines, the missing ids are only shown and nothing is saved.
            Status = string.Join(", ", missing);
            return;
        }
        server.WorkshopIds.AddRange(missing);
        var done = "Added " + string.Join(", ", missing) + ".";
        try
        {
            await WorkshopFiles.DownloadWorkshopAsync(_game.Spec, server, missing,
                new Progress<string>(line => Status = line), CancellationToken.None);
        }
        catch (Exception ex)
        {
            done = ex.Message + " The ids are saved.";
        }
        // The new ids are saved whether or not the download threw.
        WorkshopFiles.Save(_game.Spec, server);
        Reload();
        Status = done;
    }

    // Takes the digits after "id=" in a URL, or the leading digits of a plain id.
    private static string ExtractId(string text)
    {
        // Example: "  98765 extra" gives "98765". For text holding "id=", only the digits right
        // after the first match, in any letter case, are kept.
        text = (text ?? "").Trim();
        const string key = "id=";
        var at = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
            text = text[(at + key.Length)..];
        return new string(text.TakeWhile(char.IsDigit).ToArray());
    }
}
