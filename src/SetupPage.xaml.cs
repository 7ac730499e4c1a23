/*
 * Binds the page to a SetupViewModel and keeps its JoinPassword equal to both password boxes.
 * Edits are stored only after Open has set the DataContext. Writing a box's Password raises
 * PasswordChanged again, so _sync blocks those echoes. The install log scrolls to its end on every
 * text change.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>
/// The setup page. It has two join password boxes, so the password is copied across,
/// both ways, when either box changes.
/// </summary>
public partial class SetupPage : Page
{
    public SetupPage()
    {
        InitializeComponent();
    }

    public void Open(SetupViewModel setup)
    {
        DataContext = setup;
        SyncPasswords(setup.JoinPassword);
    }

    private bool _sync;

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_sync || DataContext is not SetupViewModel setup || sender is not PasswordBox changed) return;

        _sync = true;
        setup.JoinPassword = changed.Password;
        if (!ReferenceEquals(sender, SettingsPassword)) SettingsPassword.Password = changed.Password;
        if (!ReferenceEquals(sender, DonePassword)) DonePassword.Password = changed.Password;
        _sync = false;
    }

    private void SyncPasswords(string password)
    {
        // Without the flag, loading the boxes here would write the same value back to the view
        // model.
        _sync = true;
        SettingsPassword.Password = password;
        DonePassword.Password = password;
        _sync = false;
    }

    /// <summary>
    /// Keeps the newest output in view while SteamCMD and the server are running.
    /// </summary>
    private void LogChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) box.ScrollToEnd();
    }

}
