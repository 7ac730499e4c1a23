/*
 * Hosts the app's one window: a game menu of artwork down the left, a navigation pane of the
 * current game's screens, and a content area that most Show methods fill by building a page,
 * opening it on a view model and calling MarkActive so the matching pane item lights. Requests
 * reach those methods from pane items, menu buttons and events raised by the home and setup view
 * models. GameCatalog.Current is the state they share: SwitchTo changes it and then rebuilds
 * theme, title, pane and menu, so screens opened afterwards belong to the new game. Mod and setup
 * view models are kept in fields so a finder page or a revisit returns to the same state, and
 * window bounds are saved per mode to a JSON file on close and restored on load.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using UiButton = Wpf.Ui.Controls.Button;

namespace DorroZo;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Lets the navigation view build a page of any type through its parameterless constructor; a
    /// type without one makes Activator throw rather than yield null.
    /// </summary>
    private sealed class ActivatorPageProvider : INavigationViewPageProvider
    {
        public object GetPage(Type pageType) => Activator.CreateInstance(pageType)!;
    }

    /// <summary>
    /// Always the home of one fixed profile, whatever game is current; the constructor wires its
    /// events once, and some handlers check the current game id before acting on them.
    /// </summary>
    public HomeViewModel Home => ProjectZomboidProfile.Instance.HomeView;

    public PalworldHomeViewModel PalworldHome => PalworldProfile.Instance.HomeView;

    /// <summary>
    /// Read fresh on each access, so it follows whichever game GameCatalog.Current holds at that
    /// moment.
    /// </summary>
    public IHomeScreen ActiveHome => GameCatalog.Current.Home;

    public SettingsViewModel Settings { get; } = new();

    /// <summary>
    /// Zero until OnLoaded reads the native handle; view models created afterwards copy it into
    /// their own OwnerHandle.
    /// </summary>
    public IntPtr OwnerHandle { get; private set; }

    /// <summary>
    /// Non-null only when the command line carries --shots; it turns the run into a screenshot run
    /// that skips saving placement, the update check, the Steam prompt and auto-start.
    /// </summary>
    private readonly string? _shotFolder;
    private bool _shotStarted;
    private bool _gameMenuOpen;
    /// <summary>
    /// Text summary of the last menu build; RefreshGameMenu rebuilds the buttons only when a new
    /// summary differs, so the three-second timer does not recreate controls on every tick.
    /// </summary>
    private string _gameMenuSignature = "";
    private readonly System.Windows.Threading.DispatcherTimer _gameMenuTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// One pane item per screen id, so MarkActive can light exactly one; RebuildPane clears and
    /// refills it.
    /// </summary>
    private readonly Dictionary<ScreenId, NavigationViewItem> _nav = new();
    /// <summary>
    /// The last highlighted screen, kept so a rebuilt pane can light it again and
    /// ApplySteamFeatures can tell the client mods screen is showing.
    /// </summary>
    private ScreenId? _active;
    private HomePage? _homePage;
    /// <summary>
    /// Mod view models outlive their pages so BackFromFind can reopen the same list after a search.
    /// </summary>
    private ModsViewModel? _mods;
    private ClientModsViewModel? _client;
    private PalworldModsViewModel? _palMods;
    private ValheimModsViewModel? _valheimMods;
    /// <summary>
    /// Tell BackFromFind which list a finder page came from; it tests them in a fixed order, with
    /// the server list last.
    /// </summary>
    private bool _findFromClient;
    private bool _findPalworld;
    private bool _findValheim;
    /// <summary>
    /// Game pane widths when open and when folded to its rail; PlaceTitle reserves the same
    /// numbers, and the rail value matches the pane's width in the XAML.
    /// </summary>
    private const double GameMenuWide = 304;
    private const double GameMenuRail = 120;
    /// <summary>
    /// Frozen once and shared by every frame the menu builds.
    /// </summary>
    private static readonly System.Windows.Media.Brush GameRunningBrush = Frozen(System.Windows.Media.Color.FromRgb(27, 138, 62));
    private static readonly System.Windows.Media.Brush GameOfflineBrush = Frozen(System.Windows.Media.Color.FromRgb(196, 43, 28));

    public MainWindow()
    {
        // Each --shots overwrites the folder, so the last one wins; for example "--shots out"
        // gives "out", and a trailing --shots with nothing after it gives the relative folder
        // "shots".
        var argv = Environment.GetCommandLineArgs();
        for (int i = 0; i < argv.Length; i++)
        {
            if (argv[i] == "--shots")
            {
                _shotFolder = i + 1 < argv.Length ? argv[i + 1] : "shots";
            }
        }
        if (_shotFolder != null)
        {
            // A screenshot run pins the catalog to one fixed game before the components load, so
            // its captures do not depend on the game remembered from earlier runs.
            GameCatalog.Use(GameCatalog.Resolve("project-zomboid"), false);
        }
        InitializeComponent();
        ApplyWindowTitle();
        // Must follow InitializeComponent, since RootNavigation is only assigned there.
        RootNavigation.SetPageProviderService(new ActivatorPageProvider());
        Home.EditorRequested += (ini, tab) => ShowEditor(ini, tab);
        Home.ModsRequested += (ini, dir) => ShowMods(ini, dir);
        Home.ClientModsRequested += () => ShowClientMods();
        Home.InstallersRequested += dir => ShowInstallers(dir);
        Home.SpawnsRequested += ini => ShowSpawns(ini);
        Home.CommandsRequested += () => ShowCommands();
        Home.InstallRequested += () => ShowCreateServer();
        // Ignores console lines while any game other than the fixed id is current; otherwise it
        // shows home and focuses the console at idle priority, after the page has been laid out.
        Home.ConsoleLineReady += () =>
        {
            if (GameCatalog.Current.Id != "project-zomboid")
            {
                return;
            }
            ShowHome();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => Home.FocusConsole());
        };
        // After a save, reapplies both consoles' appearance and phone mode with resizing; when the
        // settings say Steam is on this PC but no library file is found, it prompts for Steam
        // before the pane is rebuilt.
        Settings.Saved += () =>
        {
            Home.ApplyConsoleAppearance();
            PalworldHome.ApplyConsoleAppearance();
            ApplyPhoneMode(AppSettings.Load().PhoneMode, true);
            if (AppSettings.Load().SteamOnThisPc == true && WorkshopClient.LibraryFile() == null)
            {
                ShellDialogs.PromptForSteam(this);
            }
            ApplySteamFeatures();
        };
        TrySetIcon();
        // The pane's open state has no event, so a property descriptor watches it; BeginInvoke
        // lets labels and title margin read the pane after the change has settled.
        DependencyPropertyDescriptor.FromProperty(NavigationView.IsPaneOpenProperty, typeof(NavigationView))
            .AddValueChanged(RootNavigation, (_, _) => Dispatcher.BeginInvoke(() => { ApplyPaneLabels(); PlaceTitle(); }));
        _gameMenuTimer.Tick += (_, _) => RefreshGameMenu();
        // A preview handler sees left clicks before child controls can handle them, so the caption
        // drag still works over the custom title bar.
        PreviewMouseLeftButtonDown += OnCaptionDrag;
        Loaded += OnLoaded;
        ContentRendered += OnContentRendered;
        // Every game is shut down on close; placement is saved only in normal runs, so screenshot
        // runs leave the saved layout alone.
        Closing += (_, _) =>
        {
            foreach (var game in GameCatalog.All)
            {
                game.Shutdown();
            }
            if (_shotFolder == null)
            {
                SavePlacement();
            }
        };
    }

    public void ShowPage(Type page)
    {
        // A type that is not a UIElement is still created, then dropped, and the content stays as
        // it was.
        if (Activator.CreateInstance(page) is UIElement element)
        {
            RootNavigation.ReplaceContent(element);
        }
    }

    /// <summary>
    /// Does nothing until ShowHome has created the page.
    /// </summary>
    public void RefitHome() => _homePage?.RefitLog();

    public void ShowHome()
    {
        // One home page is reused across games and rebound each time; PrepareHome runs before Bind
        // so the current game's home is ready when bound.
        _homePage ??= new HomePage();
        GameCatalog.Current.PrepareHome();
        _homePage.Bind(ActiveHome);
        RootNavigation.ReplaceContent(_homePage);
        MarkActive(ScreenId.Home);
    }

    /// <summary>
    /// The most recently opened editor, still set after the user has navigated away from it.
    /// </summary>
    public EditorPage? Editor { get; private set; }

    public void ShowEditor(string ini, string? tab = null)
    {
        var page = new EditorPage();
        page.Open(ini, tab, this);
        Editor = page;
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.ServerSettings);
    }

    public void ShowMods(string ini, string serverDir = "")
    {
        // Replaces the kept list, so a later ShowFindMods or BackFromFind works on this server's
        // mods.
        _mods = new ModsViewModel(ini, serverDir) { DialogOwner = this, OwnerHandle = OwnerHandle };
        var page = new ModsPage();
        page.Open(_mods);
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Mods);
    }

    public void ShowFindMods()
    {
        // Does nothing until ShowMods has run; clearing the other finders' flags aims BackFromFind
        // at the server list.
        if (_mods == null)
        {
            return;
        }
        _findFromClient = _findPalworld = _findValheim = false;
        var page = new FindModsPage();
        page.Open(_mods.CreateFinder());
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Mods);
    }

    public void ShowClientMods()
    {
        // A fresh client list each time, which the find and back paths then reuse.
        _client = new ClientModsViewModel { DialogOwner = this, OwnerHandle = OwnerHandle };
        var page = new ClientModsPage();
        page.Open(_client);
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.ClientMods);
    }

    public void ShowClientFind()
    {
        if (_client == null)
        {
            return;
        }
        _findFromClient = true;
        _findPalworld = _findValheim = false;
        var page = new FindModsPage();
        page.Open(_client.CreateFinder());
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.ClientMods);
    }

    public void ShowPalworldMods(bool client)
    {
        // The flag picks the list's mode and which pane item lights.
        _palMods = new PalworldModsViewModel(client) { DialogOwner = this, OwnerHandle = OwnerHandle };
        var page = new PalworldModsPage();
        page.Open(_palMods);
        RootNavigation.ReplaceContent(page);
        MarkActive(client ? ScreenId.ClientMods : ScreenId.Mods);
    }

    public void ShowPalworldFind()
    {
        if (_palMods == null)
        {
            return;
        }
        // Clearing the other flags here keeps their branches of BackFromFind from catching this
        // return.
        _findPalworld = true;
        _findFromClient = _findValheim = false;
        var page = new FindModsPage();
        page.Open(_palMods.CreateFinder());
        RootNavigation.ReplaceContent(page);
        // The highlighted item follows the list's own mode, not the flag it was opened with.
        MarkActive(_palMods.IsServerMode ? ScreenId.Mods : ScreenId.ClientMods);
    }

    /// <summary>
    /// The first flag that is set and has its view model wins, tested in this order; for example,
    /// after ShowClientFind only _findFromClient is set, so the client list is reloaded and
    /// reopened. Valheim and client lists reload on return, the palworld list reopens as it was,
    /// and the server list is told it came back from a search.
    /// </summary>
    public void BackFromFind()
    {
        if (_findValheim && _valheimMods != null)
        {
            _findValheim = false;
            _valheimMods.Load();
            var valheimPage = new ValheimModsPage();
            valheimPage.Open(_valheimMods);
            RootNavigation.ReplaceContent(valheimPage);
            MarkActive(ScreenId.Mods);
            return;
        }
        if (_findPalworld && _palMods != null)
        {
            _findPalworld = false;
            var palPage = new PalworldModsPage();
            palPage.Open(_palMods);
            RootNavigation.ReplaceContent(palPage);
            MarkActive(_palMods.IsServerMode ? ScreenId.Mods : ScreenId.ClientMods);
            return;
        }
        if (_findFromClient && _client != null)
        {
            _client.Reload();
            var back = new ClientModsPage();
            back.Open(_client);
            RootNavigation.ReplaceContent(back);
            MarkActive(ScreenId.ClientMods);
            return;
        }
        // With no server list ever opened there is nowhere to return, and the finder page stays.
        if (_mods == null)
        {
            return;
        }
        _mods.NoteReturnedFromFind();
        var page = new ModsPage();
        page.Open(_mods, restore: false);
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Mods);
    }

    public void ShowInstallers(string serverDir = "")
    {
        var page = new InstallersPage();
        // A fresh view model per open, bound to the given server folder and this window as dialog
        // owner.
        page.Open(new InstallersViewModel(serverDir) { DialogOwner = this, OwnerHandle = OwnerHandle });
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Installers);
    }

    public void ShowSpawns(string ini)
    {
        var page = new SpawnsPage();
        page.Open(new SpawnsViewModel(ini) { DialogOwner = this });
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Spawns);
    }

    public void ShowCommands()
    {
        var page = new CommandsPage();
        // Uses the current game's command page, not Home's.
        page.Open(GameCatalog.Current.Home.CommandPage);
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Commands);
    }

    public void ShowValheimMods(bool client)
    {
        // A fresh list each time; ShowValheimFind and BackFromFind then use this one.
        _valheimMods = new ValheimModsViewModel(client);
        var page = new ValheimModsPage();
        page.Open(_valheimMods);
        RootNavigation.ReplaceContent(page);
        MarkActive(client ? ScreenId.ClientMods : ScreenId.Mods);
    }

    public void ShowValheimFind()
    {
        // Only a server-mode list opens the finder; a client list, or none yet, leaves the page as
        // it is.
        if (_valheimMods == null || !_valheimMods.IsServer)
        {
            return;
        }
        _findValheim = true;
        _findFromClient = _findPalworld = false;
        var page = new ValheimFindPage();
        page.Open(_valheimMods.CreateFinder());
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Mods);
    }

    public void ShowFeedback()
    {
        RootNavigation.ReplaceContent(new FeedbackPage());
        MarkActive(ScreenId.Feedback);
    }

    public void ShowHardware()
    {
        RootNavigation.ReplaceContent(new HardwarePage());
        MarkActive(ScreenId.Hardware);
    }

    public void ShowAddress()
    {
        var page = new AddressPage();
        page.Open();
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Address);
    }

    public void ShowUninstall()
    {
        var page = new UninstallPage();
        page.Open();
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Uninstall);
    }

    /// <summary>Opens a screen through its owning game; an id the game does not have goes home and a screen that is not ready shows its pending page.</summary>
    public void ShowScreen(ScreenId id)
    {
        var game = GameCatalog.Current;
        var feature = GameFeatures.Find(game, id);
        var screen = feature?.Item(game);
        // A screen the current game lacks falls back to Home once; if Home itself is missing the
        // inner call just returns, which ends the recursion.
        if (feature == null || screen == null)
        {
            if (id != ScreenId.Home)
            {
                ShowScreen(ScreenId.Home);
            }
            return;
        }
        // A screen that exists but is not ready gets the pending page instead of opening.
        if (!screen.Ready)
        {
            ShowPending(screen);
            return;
        }
        // A ready screen is opened by its feature, which is handed this window and the game.
        feature.Open(this, game);
    }

    public void ShowPending(GameScreen screen)
    {
        var page = new PendingPage();
        page.Open(GameCatalog.Current, screen);
        RootNavigation.ReplaceContent(page);
        // Lights the pending screen's own item, so the pane still shows what was clicked.
        MarkActive(screen.Id);
    }

    public void MarkNav(ScreenId? active) => MarkActive(active);

    /// <summary>
    /// Null clears every item; an id with no item is still stored, so a later RebuildPane lights it
    /// if the new pane has it.
    /// </summary>
    private void MarkActive(ScreenId? active)
    {
        _active = active;
        foreach (var (id, item) in _nav)
        {
            item.IsActive = id == active;
        }
    }

    /// <summary>The title bar names the game, so a second copy of the app says which one it opened.</summary>
    private void ApplyWindowTitle()
    {
        var game = GameCatalog.Current.WindowTitle;
        Title = game;
        AppTitleBar.Title = game;
    }

    // ---- the game menu ---- a rail of game artwork down the window's left edge.
    // Opened, it adds a search box, a sort and two filters over the artwork.

    private void ToggleGameMenu(object sender, RoutedEventArgs e) => SetGameMenuOpen(!_gameMenuOpen);

    /// <summary>
    /// Width and title margin change together, hence PlaceTitle; the open state is part of the menu
    /// signature, so RefreshGameMenu always rebuilds after a toggle.
    /// </summary>
    private void SetGameMenuOpen(bool open)
    {
        _gameMenuOpen = open;
        GamePane.Width = open ? GameMenuWide : GameMenuRail;
        GameMenuTitle.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        GameMenuFilters.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        PlaceTitle();
        RefreshGameMenu();
    }

    /// <summary>
    /// Subscribes once per game at load; a change named IsRunning, or a null name meaning every
    /// property, queues a refresh through the dispatcher, so the rebuild runs on the window's
    /// thread whichever thread raised it.
    /// </summary>
    private void WatchGameRunning()
    {
        foreach (var game in GameCatalog.All)
        {
            if (game.Home is INotifyPropertyChanged changed)
            {
                changed.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is null or "IsRunning")
                    {
                        Dispatcher.BeginInvoke(RefreshGameMenu);
                    }
                };
            }
        }
    }

    private void GameSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshGameMenu();

    private void GameFilterChanged(object sender, RoutedEventArgs e) => RefreshGameMenu();

    private void RefreshGameMenu()
    {
        // Handlers can fire while the XAML is still loading, such as the sort box's initial
        // selection, before the list field is assigned.
        if (GameMenuList == null)
        {
            return;
        }
        var rows = GameCatalog.All
            .Select(game =>
            {
                bool installed, running;
                // A game whose status check throws counts as neither installed nor running, so one
                // failing profile does not break the whole menu.
                try
                {
                    installed = game.ServerInstalled;
                    // Running is only asked of installed games; an uninstalled one is never
                    // running here.
                    running = installed && game.ServerRunning;
                }
                catch
                {
                    installed = false;
                    running = false;
                }
                return (Game: game, Installed: installed, Running: running);
            })
            .ToList();
        // The controls are null-guarded for the same loading reason; missing ones mean no search,
        // no filters and sort index 0.
        var query = GameSearch?.Text.Trim() ?? "";
        var hideBare = HideUninstalled?.IsChecked == true;
        var workshop = WorkshopOnly?.IsChecked == true;
        var sort = GameSort?.SelectedIndex ?? 0;
        // A row must pass all three: a case-insensitive substring match on the name when there is
        // a query, installed when bare games are hidden, and a positive workshop app id when
        // workshop only is ticked.
        IEnumerable<(IGameProfile Game, bool Installed, bool Running)> kept = rows.Where(row =>
        {
            if (query.Length > 0 && !row.Game.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (hideBare && !row.Installed)
            {
                return false;
            }
            if (workshop && row.Game.Mods.WorkshopAppId <= 0)
            {
                return false;
            }
            return true;
        });
        // Index 1 sorts by name alone, 2 puts running games first, and anything else, 0 included,
        // puts installed games first; names break ties. With A and C installed and B not, index 0
        // gives A, C, B.
        IOrderedEnumerable<(IGameProfile Game, bool Installed, bool Running)> ordered = sort switch
        {
            1 => kept.OrderBy(row => row.Game.Name, StringComparer.OrdinalIgnoreCase),
            2 => kept.OrderByDescending(row => row.Running).ThenBy(row => row.Game.Name, StringComparer.OrdinalIgnoreCase),
            _ => kept.OrderByDescending(row => row.Installed).ThenBy(row => row.Game.Name, StringComparer.OrdinalIgnoreCase),
        };
        kept = ordered;
        var list = kept.ToList();
        // Everything that changes the drawing goes in: mode, sort, filters, query, current game,
        // and each row's id with installed and running bits, so a rail view sorted 0 with no
        // filters might read "rail|0|00||x|x11;y00".
        var signature = (_gameMenuOpen ? "open|" : "rail|") + sort + "|"
            + (hideBare ? "1" : "0") + (workshop ? "1" : "0") + "|" + query + "|"
            + GameCatalog.Current.Id + "|"
            + string.Join(";", list.Select(row => row.Game.Id + (row.Installed ? "1" : "0") + (row.Running ? "1" : "0")));
        if (signature == _gameMenuSignature)
        {
            return;
        }
        _gameMenuSignature = signature;
        GameMenuList.Children.Clear();
        foreach (var row in list)
        {
            GameMenuList.Children.Add(MakeGameButton(row));
        }
        // An empty result shows a note instead of a blank list.
        if (list.Count == 0)
        {
            GameMenuList.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "No games match.",
                Margin = new Thickness(12, 8, 12, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>
    /// A frozen brush is read-only and can be shared across controls and threads.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private UiButton MakeGameButton((IGameProfile Game, bool Installed, bool Running) row)
    {
        // The folded rail uses smaller art and no names; the open menu adds a margin and the
        // game's name.
        var narrow = !_gameMenuOpen;
        var current = row.Game.Id == GameCatalog.Current.Id;
        var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var select = new System.Windows.Controls.Border
        {
            Width = 6,
            Height = narrow ? 40 : 48,
            Margin = new Thickness(0, 0, 6, 0),
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Only the current game gets a coloured stripe; it is a resource reference, so it follows
        // theme changes without a rebuild.
        if (current)
        {
            select.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "GamePaneSelectBrush");
        }
        stack.Children.Add(select);
        var art = GameArtThemes.Icon(row.Game.Id);
        // A game with no artwork gets no frame, so on the rail its button shows only the stripe.
        if (art != null)
        {
            // The art sits in a frame: green while the server runs, red while it
            // is off. A game with no server installed keeps the bare artwork.
            var frame = new System.Windows.Controls.Border
            {
                Width = narrow ? 90 : 112,
                Height = narrow ? 44 : 54,
                Margin = narrow ? new Thickness(0) : new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                CornerRadius = new CornerRadius(3),
                BorderThickness = row.Installed ? new Thickness(4) : new Thickness(0),
                BorderBrush = row.Installed
                    ? (row.Running ? GameRunningBrush : GameOfflineBrush)
                    : System.Windows.Media.Brushes.Transparent,
                Child = new System.Windows.Controls.Image
                {
                    Source = art,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(2),
                },
            };
            stack.Children.Add(frame);
        }
        if (!narrow)
        {
            stack.Children.Add(new Wpf.Ui.Controls.TextBlock
            {
                Text = row.Game.Name,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }
        // Tooltip examples: "Name, Server running" for a running server, and the bare name for a
        // game with no server installed.
        var state = row.Installed ? (row.Running ? "Server running" : "Server offline") : null;
        var button = new UiButton
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = narrow ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left,
            Margin = narrow ? new Thickness(2) : new Thickness(8, 2, 8, 2),
            Padding = narrow ? new Thickness(2, 6, 2, 6) : new Thickness(6, 8, 10, 8),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = state == null ? row.Game.Name : row.Game.Name + ", " + state,
            Content = stack,
        };
        button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        var game = row.Game;
        // Always shows home after the click, even when the game is already current, since SwitchTo
        // then returns without doing anything.
        button.Click += (_, _) => { SwitchTo(game); ShowHome(); };
        return button;
    }

    /// <summary>Walk someone through making a server — the game already mid-install, or whichever game they pick.</summary>
    public void ShowCreateServer()
    {
        // An install already under way wins over asking, so a second request returns to that game
        // instead of starting another.
        var installing = InstallingGame();
        if (installing != null)
        {
            SwitchTo(installing);
            installing.BeginInstall(this);
            return;
        }
        var chosen = ShellDialogs.PickGame(this);
        // A cancelled picker leaves everything as it was.
        if (chosen == null)
        {
            return;
        }
        SwitchTo(chosen);
        chosen.BeginInstall(this);
    }

    /// <summary>Which game's setup screen is mid-install, if one is.</summary>
    private IGameProfile? InstallingGame()
    {
        // Setup view models are checked in this order and the first mid-install wins; ones never
        // opened are null and skipped.
        if (_setup?.IsInstalling == true)
        {
            return ProjectZomboidProfile.Instance;
        }
        if (_palworld?.IsInstalling == true)
        {
            return PalworldProfile.Instance;
        }
        if (_valheim?.IsInstalling == true)
        {
            return ValheimProfile.Instance;
        }
        if (_arma3?.IsInstalling == true)
        {
            return Arma3Profile.Instance;
        }
        if (_reforger?.IsInstalling == true)
        {
            return ReforgerProfile.Instance;
        }
        return null;
    }

    /// <summary>Switches game on the menu: the chrome takes on the new game, and the next screen opened is that game's.</summary>
    private void SwitchTo(IGameProfile game)
    {
        // Picking the current game changes nothing, so the pane and menu are not rebuilt.
        if (game.Id == GameCatalog.Current.Id)
        {
            return;
        }
        if (game.Id == "project-zomboid")
        {
            Home.LoadServers();
        }
        // The catalog changes first, because theme, title, pane and menu each read the current
        // game.
        GameCatalog.Use(game, persist: true);
        AppTheme.ApplyCurrent(this);
        ApplyWindowTitle();
        RebuildPane();
        RefreshGameMenu();
    }

    /// <summary>
    /// Builds the pane from the current game's own tab list. A tab that needs Steam is
    /// left out only once Steam is known to be absent; while it is undecided (null) it shows.
    /// </summary>
    private void RebuildPane()
    {
        RootNavigation.MenuItems.Clear();
        RootNavigation.FooterMenuItems.Clear();
        _nav.Clear();
        // True when SteamOnThisPc is true or still null; only an explicit false hides Steam tabs.
        var steamChoice = AppSettings.Load().SteamOnThisPc != false;
        foreach (var screen in GameFeatures.Navigation(GameCatalog.Current))
        {
            if (screen.RequiresSteam && !steamChoice)
            {
                continue;
            }
            var item = new NavigationViewItem
            {
                Content = screen.Label,
                Icon = new SymbolIcon { Symbol = screen.Icon },
                Tag = screen.Id,
                ToolTip = screen.Label,
            };
            // The hardware item alone gets a fixed amber icon colour.
            if (screen.Id == ScreenId.Hardware)
            {
                ((SymbolIcon)item.Icon).Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE2, 0xB3, 0x2A));
            }
            var id = screen.Id;
            item.Click += (_, _) => ShowScreen(id);
            _nav[id] = item;
            if (screen.Footer)
            {
                RootNavigation.FooterMenuItems.Add(item);
            }
            else
            {
                RootNavigation.MenuItems.Add(item);
            }
        }
        // Re-lights the screen that was active, if the new pane still has it.
        MarkActive(_active);
        // New items must match the pane's current open state.
        ApplyPaneLabels();
    }

    private void ApplyPaneLabels()
    {
        // The label lives in ToolTip and is copied into Content only while the pane is open, so a
        // folded pane shows icons alone without losing the label.
        var open = RootNavigation.IsPaneOpen;
        foreach (var item in _nav.Values)
        {
            item.Content = open ? item.ToolTip : null;
        }
    }

    /// <summary>
    /// Phone mode: the pane goes to its minimal display mode and closes, the game menu folds
    /// to its rail, and the window shrinks to fit a narrow share of the screen.
    /// </summary>
    public void ApplyPhoneMode(bool phone, bool resize)
    {
        RootNavigation.PaneDisplayMode = phone ? NavigationViewPaneDisplayMode.LeftMinimal : NavigationViewPaneDisplayMode.Left;
        RootNavigation.IsPaneOpen = !phone;
        SetGameMenuOpen(!phone);
        PlaceTitle();
        // Leaving phone mode reopens the pane and menu but does not enlarge the window.
        if (!phone || !resize)
        {
            return;
        }
        // Limits are 55% of the work-area width and 70% of its height, with floors of 480 and 360;
        // on a 1920 by 1040 work area a 1100 by 760 window becomes 1056 by 728.
        var area = SystemParameters.WorkArea;
        if (Width > area.Width * 0.55)
        {
            Width = Math.Max(480, area.Width * 0.55);
        }
        if (Height > area.Height * 0.7)
        {
            Height = Math.Max(360, area.Height * 0.7);
        }
    }

    /// <summary>Per-game background art under everything; null keeps the default Mica window.</summary>
    public void ShowThemeArt(System.Windows.Media.ImageSource? picture, System.Windows.Media.Brush? scrim)
    {
        void Apply()
        {
            if (picture == null)
            {
                ThemePicture.Source = null;
                ThemePicture.Visibility = Visibility.Collapsed;
                ThemeScrim.Visibility = Visibility.Collapsed;
                // Clearing the pane back to the theme and restoring Mica keeps one
                // transparency throughout.
                RootNavigation.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                if (WindowBackdropType != Wpf.Ui.Controls.WindowBackdropType.Mica)
                {
                    WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica;
                }
                // Transparent, not the theme's solid colour, so the backdrop shows through.
                Background = System.Windows.Media.Brushes.Transparent;
                return;
            }
            // With art, the backdrop is turned off and the window goes black behind the picture,
            // and the scrim brush, or transparent when none is given, lies over it.
            ThemePicture.Source = picture;
            ThemePicture.Visibility = Visibility.Visible;
            ThemeScrim.Background = scrim ?? System.Windows.Media.Brushes.Transparent;
            ThemeScrim.Visibility = Visibility.Visible;
            RootNavigation.Background = System.Windows.Media.Brushes.Transparent;
            if (WindowBackdropType != Wpf.Ui.Controls.WindowBackdropType.None)
            {
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
            }
            Background = System.Windows.Media.Brushes.Black;
        }
        // Before load the art is applied at once; after load it waits for idle priority, so the
        // change lands after pending layout work.
        if (IsLoaded)
        {
            Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        else
        {
            Apply();
        }
    }

    /// <summary>The custom caption row is draggable, double-clickable to maximize, and keeps buttons working.</summary>
    private void OnCaptionDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only left clicks within 40 units of the window's top count as caption clicks.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.GetPosition(this).Y > 40)
        {
            return;
        }
        // A press that starts inside a button, text box or other interactive control is left to
        // that control.
        if (IsCaptionControl(e.OriginalSource as DependencyObject))
        {
            return;
        }
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            e.Handled = true;
            return;
        }
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that case is ignored and the window stays put.
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static bool IsCaptionControl(DependencyObject? node)
    {
        // Walks up the visual tree, so a click on any part of a button's template still counts as
        // the button. A link or other text element is not in the visual tree and is left to itself.
        while (node != null)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.TextBox or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox
                or System.Windows.Controls.ComboBox or System.Windows.Controls.Slider or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.Primitives.Thumb or ContentElement)
            {
                return true;
            }
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Keeps the title clear of the pane and the game menu. Called whenever either is folded.
    /// </summary>
    internal void PlaceTitle()
    {
        // Example: an open pane of 320 plus the open menu of 304 gives 624, and at a font scale of
        // 1.25 the title starts 780 units in.
        var pane = RootNavigation.IsPaneOpen ? RootNavigation.OpenPaneLength : RootNavigation.CompactPaneLength;
        if (pane < 1)
        {
            // The pane length can read 0 before it is measured; fall back to
            // the usual widths.
            pane = RootNavigation.IsPaneOpen ? 320 : 48;
        }
        var game = _gameMenuOpen ? GameMenuWide : GameMenuRail;
        // The reserve scales with the font scale, like the bars and the text.
        AppTitleBar.Margin = new Thickness((game + pane) * UiFont.Current, 0, 0, 0);
    }

    // ---- lifecycle ----

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handle exists only once the window is loaded; Home's owner and view models made
        // later depend on it.
        OwnerHandle = new WindowInteropHelper(this).Handle;
        Home.Owner = new HwndOwner(OwnerHandle);
        AppTheme.Attach(this);
        // Placement is restored before phone mode, which here does not resize, so a restored phone
        // placement keeps its size.
        RestorePlacement();
        if (AppSettings.Load().PhoneMode)
        {
            ApplyPhoneMode(true, resize: false);
        }
        PlaceTitle();
        UiFont.ApplyAll(AppSettings.Load().FontScale);
        WatchGameRunning();
        RefreshGameMenu();
        _gameMenuTimer.Start();
        // The pane is built before ShowScreen, so MarkActive has items to light.
        RebuildPane();
        if (AppSettings.Load().StartWithWindows)
        {
            AppSettings.SetWindowsStartup(true);
        }
        Home.LoadServers();
        ShowScreen(ScreenId.Home);
        // A screenshot run stops here, after the first home screen.
        if (_shotFolder != null)
        {
            return;
        }
        CheckForUpdateOnStart();
        ShellDialogs.PromptForSteam(this);
        ApplySteamFeatures();
        // Every game prepares its home and starts a server it was asked to start.
        foreach (var game in GameCatalog.All)
        {
            if (game.Id != "project-zomboid")
            {
                game.PrepareHome();
            }
            game.StartIfRequested();
        }
    }

    /// <summary>
    /// Looks for an update without making anyone wait for the looking, then asks whether
    /// to take it. Taking it replaces this program and restarts it.
    /// </summary>
    private async void CheckForUpdateOnStart()
    {
        try
        {
            var offer = await AppUpdate.LookAsync();
            if (offer == null)
            {
                return;
            }
            // The message reads "Version X is ready.", then the release notes when there are any,
            // then the question, with a warning added while a server runs.
            var notes = "Version " + offer.Version + " is ready.";
            if (!string.IsNullOrWhiteSpace(offer.Notes))
            {
                notes += "\r\n\r\n" + offer.Notes;
            }
            notes += "\r\n\r\nReplace this copy and reopen Solvirel?";
            if (SettingsViewModel.ServerIsRunning())
            {
                notes += "\r\n\r\nA server running in this window will stop.";
            }
            if (System.Windows.MessageBox.Show(this, notes, "Update",
                MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }
            var staged = await AppUpdate.DownloadAsync(offer);
            AppUpdate.SwapAndRestart(staged);
        }
        catch
        {
            // Offline or the release server is down: the app works the same without it.
        }
    }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        // The flag makes the screenshot run start only once, even if ContentRendered fires again;
        // it starts at idle priority so the first frame is drawn.
        if (_shotFolder == null || _shotStarted)
        {
            return;
        }
        _shotStarted = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            () => WpfShots.Run(this, _shotFolder));
    }

    // ---- first-run setup ----

    public SetupViewModel? Setup => _setup;

    /// <summary>
    /// Setup view models and pages are kept across opens, so an install under way survives
    /// navigating away and back.
    /// </summary>
    private SetupViewModel? _setup;
    private SetupPage? _setupPage;
    private PalworldSetupViewModel? _palworld;
    private PalworldSetupPage? _palworldPage;
    private ValheimSetupViewModel? _valheim;
    private ValheimSetupPage? _valheimPage;
    private Arma3SetupViewModel? _arma3;
    private Arma3SetupPage? _arma3Page;
    private ReforgerSetupViewModel? _reforger;
    private ReforgerSetupPage? _reforgerPage;

    public void ShowPalworldSetup(bool settings)
    {
        // A new view model shows the saved server as it is now, unless an install is running.
        if (_palworld is not { IsInstalling: true }) _palworld = new PalworldSetupViewModel { DialogOwner = this };
        _palworld.DialogOwner = this;
        // Removing before adding keeps repeated opens from stacking duplicate handlers.
        _palworld.Closed -= PalworldClosed;
        _palworld.Closed += PalworldClosed;
        _palworld.StartInApp -= PalworldStartInApp;
        _palworld.StartInApp += PalworldStartInApp;
        // The flag picks the settings step or the install step, and the pane item lit to match.
        if (settings)
        {
            _palworld.ShowSettings();
        }
        else
        {
            _palworld.ShowInstall();
        }
        _palworldPage ??= new PalworldSetupPage();
        _palworldPage.Open(_palworld);
        RootNavigation.ReplaceContent(_palworldPage);
        MarkActive(settings ? ScreenId.ServerSettings : ScreenId.Install);
    }

    // A fresh page on every open, after the setup state is refreshed.
    internal void ShowWorkshopInstall(WorkshopProfile game)
    {
        // Refreshing the setup state first means the new page shows the current install status.
        var setup = game.Setup;
        setup.Refresh();
        var page = new WorkshopSetupPage();
        page.Open(setup);
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Install);
    }

    // Rebuilt per open, so the settings it reads are current.
    internal void ShowWorkshopSettings(WorkshopProfile game)
    {
        var page = new WorkshopSettingsPage();
        page.Open(new WorkshopSettingsViewModel(game));
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.ServerSettings);
    }

    // Rebuilt per open, so the rows read the current state.
    internal void ShowWorkshopMods(WorkshopProfile game)
    {
        var page = new WorkshopModsPage();
        page.Open(new WorkshopModsViewModel(game));
        RootNavigation.ReplaceContent(page);
        MarkActive(ScreenId.Mods);
    }

    /// <summary>Opens the Valheim setup page on its install step.</summary>
    public void ShowValheimSetup()
    {
        if (_valheim is not { IsInstalling: true }) _valheim = new ValheimSetupViewModel { DialogOwner = this };
        _valheim.DialogOwner = this;
        _valheim.Closed -= ValheimClosed;
        _valheim.Closed += ValheimClosed;
        _valheim.ShowInstall();
        _valheimPage ??= new ValheimSetupPage();
        _valheimPage.Open(_valheim);
        RootNavigation.ReplaceContent(_valheimPage);
        MarkActive(ScreenId.Install);
    }

    /// <summary>
    /// Closing the setup returns to the current game's home.
    /// </summary>
    private void ValheimClosed() => ShowScreen(ScreenId.Home);

    /// <summary>Opens the Arma 3 setup page.</summary>
    public void ShowArma3Setup()
    {
        _arma3 ??= new Arma3SetupViewModel { DialogOwner = this };
        _arma3.DialogOwner = this;
        _arma3.Closed -= Arma3Closed;
        _arma3.Closed += Arma3Closed;
        _arma3.ShowInstalling();
        _arma3Page ??= new Arma3SetupPage();
        _arma3Page.Open(_arma3);
        RootNavigation.ReplaceContent(_arma3Page);
        MarkActive(ScreenId.Install);
    }

    private void Arma3Closed() => ShowScreen(ScreenId.Home);

    /// <summary>Opens the Arma Reforger setup page.</summary>
    public void ShowReforgerSetup()
    {
        _reforger ??= new ReforgerSetupViewModel { DialogOwner = this };
        _reforger.DialogOwner = this;
        _reforger.Closed -= ReforgerClosed;
        _reforger.Closed += ReforgerClosed;
        _reforger.ShowInstalling();
        _reforgerPage ??= new ReforgerSetupPage();
        _reforgerPage.Open(_reforger);
        RootNavigation.ReplaceContent(_reforgerPage);
        MarkActive(ScreenId.Install);
    }

    private void ReforgerClosed() => ShowScreen(ScreenId.Home);

    /// <summary>Arma 3 mods, server or client.</summary>
    public void ShowArma3Mods(bool client)
    {
        var page = new Arma3ModsPage();
        page.Open(new Arma3ModsViewModel(client));
        RootNavigation.ReplaceContent(page);
        MarkActive(client ? ScreenId.ClientMods : ScreenId.Mods);
    }

    /// <summary>Arma Reforger mods, server or client.</summary>
    public void ShowReforgerMods(bool client)
    {
        var page = new ReforgerModsPage();
        page.Open(new ReforgerModsViewModel(client));
        RootNavigation.ReplaceContent(page);
        MarkActive(client ? ScreenId.ClientMods : ScreenId.Mods);
    }

    private void PalworldStartInApp()
    {
        // The home is loaded and shown before the embedded server starts, so it starts on a
        // visible, loaded page.
        PalworldHome.Load();
        ShowScreen(ScreenId.Home);
        PalworldHome.StartEmbedded();
    }

    private void PalworldClosed() => ShowScreen(ScreenId.Home);

    public void ShowSetup()
    {
        // A new view model is made only when none exists or the last one finished, meaning not
        // installing and its button reads Close; otherwise the running one is reused.
        if (_setup == null || (!_setup.IsInstalling && _setup.NextText == "Close"))
        {
            _setup = new SetupViewModel { DialogOwner = this };
            _setupPage = new SetupPage();
        }
        _setup.ShowInstalling();
        _setup.Closed -= SetupClosed;
        _setup.Closed += SetupClosed;
        _setup.Installed -= SetupInstalled;
        _setup.Installed += SetupInstalled;
        _setupPage ??= new SetupPage();
        _setupPage.Open(_setup);
        RootNavigation.ReplaceContent(_setupPage);
        MarkActive(ScreenId.Install);
    }

    private void SetupClosed()
    {
        Home.LoadServers();
        ShowScreen(ScreenId.Home);
    }

    /// <summary>
    /// Reloads Home's server list as soon as an install finishes, without leaving the setup page.
    /// </summary>
    private void SetupInstalled() => Home.LoadServers();

    /// <summary>
    /// Applies the Steam answer: rebuilds the pane, lets the homes react to it, and leaves
    /// the client mods screen when Steam has been ruled out while it was open.
    /// </summary>
    private void ApplySteamFeatures()
    {
        // Read before RebuildPane: the screen must still be the client mods one and Steam
        // explicitly ruled out, not merely undecided.
        var hidingClientMods = AppSettings.Load().SteamOnThisPc == false && _active == ScreenId.ClientMods;
        RebuildPane();
        Home.ApplySteamChoice();
        if (GameCatalog.Current is ValheimProfile valheim)
        {
            valheim.HomeView.ApplySteamChoice();
        }
        if (hidingClientMods)
        {
            ShowScreen(ScreenId.Home);
        }
    }

    private void AfterDialog(System.Windows.Input.ICommand command)
    {
        command.Execute(null);
        ShowHome();
    }

    private void TrySetIcon()
    {
        try
        {
            // Looks for the embedded icon in the assembly that holds UiScale; a missing resource
            // or a failing decode leaves the default icon.
            var stream = typeof(UiScale).Assembly.GetManifestResourceStream("DorroZo.app.ico");
            if (stream != null)
            {
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(stream);
            }
        }
        catch
        {
        }
    }

    // ---- window placement ----

    /// <summary>Phone mode keeps a placement of its own.</summary>
    private string PlacementKey => "MainWindow" + (AppSettings.Load().PhoneMode ? "|phone" : "");

    /// <summary>
    /// One JSON file under the user's local application data folder, holding every placement key.
    /// </summary>
    private static string PlacementPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "window-layout.json");

    private void RestorePlacement()
    {
        // No saved entry, or one smaller than 240 by 160, falls back to 1100 by 760, left centred
        // by the startup location.
        if (!LoadPlacement().TryGetValue(PlacementKey, out var saved) || saved.Width < 240 || saved.Height < 160)
        {
            Width = 1100;
            Height = 760;
            return;
        }
        // A saved rectangle that no longer overlaps any screen enough also falls back to the
        // default size.
        if (!OnScreen(new System.Windows.Rect(saved.X, saved.Y, saved.Width, saved.Height)))
        {
            Width = 1100;
            Height = 760;
            return;
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = saved.X;
        Top = saved.Y;
        Width = saved.Width;
        Height = saved.Height;
        if (saved.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SavePlacement()
    {
        // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so that
        // size is saved with the maximized flag beside it.
        var bounds = WindowState == WindowState.Normal
            ? new System.Windows.Rect(Left, Top, Width, Height)
            : RestoreBounds;
        if (bounds.Width < 240 || bounds.Height < 160)
        {
            return;
        }
        // Reads the whole file and replaces only this mode's entry, so the other mode's placement
        // is kept.
        var collection = LoadPlacement();
        collection[PlacementKey] = new Placement
        {
            X = (int)bounds.X,
            Y = (int)bounds.Y,
            Width = (int)bounds.Width,
            Height = (int)bounds.Height,
            Maximized = WindowState == WindowState.Maximized,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(PlacementPath)!);
        File.WriteAllText(PlacementPath, JsonSerializer.Serialize(collection, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// One saved placement: whole-unit bounds plus whether the window was maximized.
    /// </summary>
    private sealed class Placement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }
    }

    private static Dictionary<string, Placement> LoadPlacement()
    {
        try
        {
            // A missing file, unreadable or malformed JSON, or a file holding only null all give
            // an empty collection.
            return File.Exists(PlacementPath)
                ? JsonSerializer.Deserialize<Dictionary<string, Placement>>(File.ReadAllText(PlacementPath)) ?? new Dictionary<string, Placement>()
                : new Dictionary<string, Placement>();
        }
        catch
        {
            return new Dictionary<string, Placement>();
        }
    }

    private static bool OnScreen(System.Windows.Rect bounds)
    {
        var rect = new System.Drawing.Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
        foreach (var screen in Screen.AllScreens)
        {
            var overlap = System.Drawing.Rectangle.Intersect(screen.WorkingArea, rect);
            // A rectangle counts as on screen when it overlaps some monitor's working area by at
            // least 80 by 80; a window at X = -1050 and 1100 wide over a single screen at 0
            // overlaps by only 50 and is rejected.
            if (overlap.Width >= 80 && overlap.Height >= 80)
            {
                return true;
            }
        }
        return false;
    }
}
