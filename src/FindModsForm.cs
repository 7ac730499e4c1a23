/*
 * Lets the player pick a workshop mod, then either appends it to a server's saved mod list or
 * passes it to an install callback. Three async loaders each fill _found and then call ShowFound:
 * the popular list on Load, a name search, and an id-or-link lookup. ShowFound rebuilds the
 * visible list and hides Build41Only mods unless the box is unchecked or the result came from a
 * lookup. Selecting a row runs ShowDetail, which fills the text pane and points the embedded
 * browser at the mod's page. AddSelected acts on the selected row, and whether an install delegate
 * was passed decides which path it takes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DorroZo;

namespace DorroZo
{
    // The picker for the workshop lists. Most‑subscribed opens on launch so
    // there is something on screen before the player types anything.
    internal sealed class FindModsForm : Form
    {
        /// <summary>
        /// The caller's list, changed in place by AddSelected; _save is what persists it.
        /// </summary>
        private readonly List<WorkshopMod> _installed;
        private readonly Action _save;
        private readonly Label _resultsHeading;
        private readonly CheckBox _currentBuild;
        private readonly ListBox _results = new ListBox { IntegralHeight = false };
        private readonly TextBox _search = new TextBox();
        private readonly TextBox _lookup = new TextBox();
        private readonly Label _status = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(1400, 0) };
        private readonly TextBox _detail = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        private readonly WebBrowser _page = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
        /// <summary>
        /// Full, unfiltered result of the last successful load. Each loader assigns it only after
        /// its await succeeds, so a failed request leaves the previous results in place.
        /// </summary>
        private List<WorkshopMod> _found = new List<WorkshopMod>();
        /// <summary>
        /// Set only by a successful lookup, and cleared by the other two loaders. While set,
        /// ShowFound skips the older-build filter so a looked-up mod is always listed.
        /// </summary>
        private bool _showLookup;
        /// <summary>
        /// Null means server-list mode (duplicate check, copy, save); non-null means local install
        /// mode.
        /// </summary>
        private readonly Func<WorkshopMod, IProgress<string>, System.Threading.Tasks.Task> _install;

        /// <summary>
        /// addLabel replaces the add button's text, and passing install also changes the close
        /// button to a plain "Back".
        /// </summary>
        public FindModsForm(List<WorkshopMod> installed, Action save, string addLabel = null, Func<WorkshopMod, IProgress<string>, System.Threading.Tasks.Task> install = null)
        {
            _resultsHeading = new Label { Text = "All-time most subscribed" };
            _currentBuild = new CheckBox { Text = "Hide mods for an older build", Checked = true, AutoSize = true };
            _installed = installed;
            _save = save;
            _install = install;
            Text = "Find mods";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1480, 980);
            MinimumSize = new Size(1100, 760);
            Font = FormLayout.Ui(1.0f, FontStyle.Regular);

            // Three rows: a fixed search bar, a middle area that takes all leftover height, and a
            // fixed action strip.
            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
            toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
            var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));

            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 12, 8, 8);
            _search.PlaceholderText = "Search the workshop by name";
            var searchButton = new Button { Text = "Search", Dock = DockStyle.Fill, Margin = new Padding(4, 10, 12, 8) };
            searchButton.Click += async (_, _) => await SearchAsync();
            // SuppressKeyPress keeps the Enter key press from reaching the text box once it has
            // started a search.
            _search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SearchAsync(); } };

            _lookup.Dock = DockStyle.Fill;
            _lookup.Margin = new Padding(4, 12, 8, 8);
            _lookup.PlaceholderText = "Workshop id or Steam URL";
            var lookupButton = new Button { Text = "Look up", Dock = DockStyle.Fill, Margin = new Padding(4, 10, 12, 8) };
            lookupButton.Click += async (_, _) => await LookupAsync();

            var browse = new Button { Text = "Game workshop", Dock = DockStyle.Fill, Margin = new Padding(4, 10, 0, 8) };
            browse.Click += (_, _) => ModUi.OpenUrl("https://steamcommunity.com/workshop/browse/?appid=108600");

            bar.Controls.Add(_search, 0, 0);
            bar.Controls.Add(searchButton, 1, 0);
            bar.Controls.Add(_lookup, 2, 0);
            bar.Controls.Add(lookupButton, 3, 0);
            bar.Controls.Add(browse, 4, 0);
            toolbar.Controls.Add(bar, 0, 0);

            _results.Font = Font;
            ModUi.PaintModList(_results);
            _results.Dock = DockStyle.Fill;

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 66));
            _resultsHeading.Dock = DockStyle.Fill;
            _resultsHeading.TextAlign = ContentAlignment.BottomLeft;
            var headingRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            headingRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headingRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _currentBuild.Anchor = AnchorStyles.Left;
            _currentBuild.Margin = new Padding(12, 8, 0, 0);
            // Refilters the existing _found without fetching again. The empty string makes
            // ShowFound rewrite the status with the new counts.
            _currentBuild.CheckedChanged += (_, _) => ShowFound("");
            headingRow.Controls.Add(_resultsHeading, 0, 0);
            headingRow.Controls.Add(_currentBuild, 1, 0);
            right.Controls.Add(headingRow, 0, 0);
            right.Controls.Add(_results, 0, 1);
            right.Controls.Add(_detail, 0, 2);
            right.Controls.Add(_page, 0, 3);
            toolbar.Controls.Add(right, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
            actions.Controls.Add(ModUi.MakeButton(addLabel ?? "Add selected to this server", async (_, _) => await AddSelected()));
            actions.Controls.Add(ModUi.MakeButton(install == null ? "Back to server mods" : "Back", (_, _) => Close()));
            _status.Margin = new Padding(8, 16, 8, 4);
            actions.Controls.Add(_status);
            toolbar.Controls.Add(actions, 0, 2);

            // Items.Clear in ShowFound clears the selection, so this can pass null, which blanks
            // the detail pane.
            _results.SelectedIndexChanged += (_, _) => ShowDetail(_results.SelectedItem as WorkshopMod);

            Controls.Add(toolbar);
            UiScale.Apply(this, true);

            // The most popular mods appear when the window opens.
            Load += async (_, _) => await LoadPopularAsync();
        }

        private async System.Threading.Tasks.Task LoadPopularAsync()
        {
            _status.Text = "Loading the all-time most subscribed workshop mods…";
            _showLookup = false;
            try
            {
                // No cancellation is offered; the request runs until it completes or throws.
                var found = await WorkshopClient.PopularAsync(System.Threading.CancellationToken.None, WorkshopClient.GameAppId);
                foreach (var mod in found) WorkshopClient.ApplyInstalledFiles(mod);
                _found = found;
                _resultsHeading.Text = "All-time most subscribed";
                ShowFound("Select one to read the page, then add it.");
                // Overrides the count line ShowFound just wrote, because "0 shown." alone would
                // not say the fetch came back empty.
                if (found.Count == 0) _status.Text = "Could not load the popular list.";
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private async System.Threading.Tasks.Task SearchAsync()
        {
            var phrase = _search.Text.Trim();
            // The phrase is trimmed first, so " a " becomes "a", has length 1 and is rejected
            // without a request.
            if (phrase.Length < 2) { _status.Text = "Type at least two characters."; return; }
            _resultsHeading.Text = "Search results — select a mod to open its page";
            _status.Text = "Searching the workshop…";
            _showLookup = false;
            try
            {
                var found = await WorkshopClient.SearchAsync(phrase, System.Threading.CancellationToken.None, WorkshopClient.GameAppId);
                foreach (var mod in found) WorkshopClient.ApplyInstalledFiles(mod);
                _found = found;
                ShowFound("Select one to read the page, then add it.");
                if (found.Count == 0) _status.Text = "No workshop items matched.";
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private async System.Threading.Tasks.Task LookupAsync()
        {
            _status.Text = "Looking up that workshop id…";
            try
            {
                // A null result gets the input-format hint rather than an error.
                var mod = await WorkshopClient.LookupAsync(_lookup.Text, System.Threading.CancellationToken.None);
                if (mod is null)
                {
                    _status.Text = "Paste a numeric workshop id or a steamcommunity.com file link.";
                    return;
                }
                WorkshopClient.ApplyInstalledFiles(mod);
                _resultsHeading.Text = "Workshop lookup";
                // Set before ShowFound so the single mod is listed even if it is Build41Only and
                // the filter box is checked.
                _showLookup = true;
                _found = new List<WorkshopMod> { mod };
                ShowFound("");
                // Selecting index 0 fires SelectedIndexChanged, so the details and page load
                // without a click.
                _results.SelectedIndex = 0;
                // Replaces the count text from ShowFound with the mod's title, workshop id and mod
                // ids.
                _status.Text = mod.ModIds.Count == 0
                    ? mod.Title + " — workshop id " + mod.WorkshopId + ". The page did not list a Mod ID."
                    : mod.Title + " — workshop " + mod.WorkshopId + ", mod " + string.Join(", ", mod.ModIds);
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        /// <summary>
        /// A null next rebuilds the list only. An empty string also writes the count line without a
        /// trailing hint, and any other text is appended after the counts.
        /// </summary>
        private void ShowFound(string next = null)
        {
            // Captured before Clear, because Clear drops the selection.
            var previous = _results.SelectedItem as WorkshopMod;
            _results.Items.Clear();
            var hidden = 0;
            foreach (var mod in _found)
            {
                if (_currentBuild.Checked && !_showLookup && mod.Build41Only)
                {
                    hidden++;
                    continue;
                }
                _results.Items.Add(mod);
            }
            if (previous != null)
            {
                // Reselects the earlier item if the list still contains it; otherwise nothing
                // stays selected.
                var index = _results.Items.IndexOf(previous);
                if (index >= 0) _results.SelectedIndex = index;
            }
            if (next is null) return;
            // An InstalledGameBuild of 0 means no build was found, so the build sentence is left
            // out.
            var build = WorkshopMod.InstalledGameBuild == 0 ? "" : " Game is Build " + WorkshopMod.InstalledGameBuild + ".";
            var filter = hidden == 0 ? "" : " " + hidden + " older mod(s) hidden.";
            // With 3 listed, 2 hidden, no build found and next "Select one…", the status reads "3
            // shown. 2 older mod(s) hidden. Select one…".
            _status.Text = _results.Items.Count + " shown." + filter + build + (next.Length == 0 ? "" : " " + next);
        }

        private void ShowDetail(WorkshopMod mod)
        {
            if (mod is null) { _detail.Text = ""; return; }
            var build = WorkshopMod.InstalledGameBuild == 0
                ? "Your game version was not found."
                : "Your game is Build " + WorkshopMod.InstalledGameBuild + ".";
            _detail.Text = build + Environment.NewLine + mod.Details();
            // Without a workshop id the browser is not navigated, so it keeps showing the last
            // page it loaded.
            if (mod.HasWorkshopId)
                _page.Navigate("https://steamcommunity.com/sharedfiles/filedetails/?id=" + mod.WorkshopId);
        }

        private async System.Threading.Tasks.Task AddSelected()
        {
            if (!(_results.SelectedItem is WorkshopMod mod))
            {
                _status.Text = "Select a search result first.";
                return;
            }
            // The duplicate check runs only in server mode, and only for a non-empty workshop id.
            // A mod with an empty id therefore never counts as already on the server.
            if (_install is null && _installed.Any(m => m.WorkshopId == mod.WorkshopId && mod.WorkshopId.Length > 0))
            {
                _status.Text = mod.Title + " is already on the server.";
                return;
            }
            if (mod.Build41Only)
            {
                // Button2 makes "No" the default, so pressing Enter declines the older mod.
                var ok = MessageBox.Show(this, mod.Title + " is tagged for Build " + mod.BuildNumber + ". Your game is Build " + WorkshopMod.InstalledGameBuild + ", so this mod is older than the game you have." + Environment.NewLine + Environment.NewLine + "Add it anyway?", "Older than your game", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (ok != DialogResult.Yes) return;
            }
            if (_install != null)
            {
                try
                {
                    _status.Text = "Installing " + mod.Title + " into the client mods folder…";
                    // Progress<string> created here posts each reported line back to the UI
                    // thread, so the callback can update the label directly.
                    var progress = new Progress<string>(line => { _status.Text = line; });
                    await _install(mod, progress);
                    _status.Text = "Installed " + mod.Title + " in the client mods folder.";
                }
                catch (Exception ex)
                {
                    _status.Text = ex.Message;
                }
                // Install mode ends here, without adding to _installed or calling _save.
                return;
            }
            // The saved list gets its own WorkshopMod rather than the one held by _found and the
            // list box.
            var copy = new WorkshopMod
            {
                WorkshopId = mod.WorkshopId,
                Title = mod.Title,
                BuildLabel = mod.BuildLabel,
                BuildNumber = mod.BuildNumber,
                Updated = mod.Updated,
                Blurb = mod.Blurb
            };
            copy.ModIds.AddRange(mod.ModIds);
            copy.MapFolders.AddRange(mod.MapFolders);
            // Runs again on the copy so the installed-file data reflects the object being stored.
            WorkshopClient.ApplyInstalledFiles(copy);
            if (copy.ModIds.Count == 0)
            {
                // The page did not list a Mod ID, so let the player supply one.
                var entered = ModUi.Prompt(this, "Mod id", mod.Title + " did not list a Mod ID." + Environment.NewLine + "Open the mod’s mod.info and enter the id= value." + Environment.NewLine + "Leave this blank to store only the workshop id.");
                // A null from the prompt cancels the add entirely, while a blank answer still adds
                // the mod with no mod id.
                if (entered is null) return;
                if (entered.Trim().Length > 0) copy.ModIds.Add(entered.Trim());
            }
            // Added before saving, so if _save throws the mod stays in the in-memory list and the
            // status reports it as unsaved.
            _installed.Add(copy);
            try
            {
                _save();
                _status.Text = "Added " + mod.Title + " and saved the mod list. Restart the server so it downloads the workshop item.";
            }
            catch (Exception ex)
            {
                _status.Text = "Added " + mod.Title + " to the list, but it was not saved: " + ex.Message;
            }
        }
    }
}
