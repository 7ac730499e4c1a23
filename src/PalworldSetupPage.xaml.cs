/*
 * Mirrors the admin and join passwords across two pairs of password boxes and the setup view
 * model, and keeps the install log scrolled to its end. Open must run first, because it sets the
 * view model as DataContext and fills all four boxes; until then the handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>Multi-step in-app Palworld installer.</summary>
public partial class PalworldSetupPage : Page
{
    /// <summary>
    /// Set while this code writes a box, because that write raises PasswordChanged again; the
    /// handlers then return early, so one edit is copied only once.
    /// </summary>
    private bool _sync;

    public PalworldSetupPage()
    {
        InitializeComponent();
    }

    public void Open(PalworldSetupViewModel setup)
    {
        DataContext = setup;
        Sync(setup);
    }

    private void OnAdminChanged(object sender, RoutedEventArgs e)
    {
        if (_sync || DataContext is not PalworldSetupViewModel vm || sender is not PasswordBox pb) return;
        _sync = true;
        vm.AdminPassword = pb.Password;
        // Only the other box of the pair is written, since the sender already holds the value.
        if (!ReferenceEquals(sender, AdminPassword)) AdminPassword.Password = pb.Password;
        if (!ReferenceEquals(sender, DoneAdminPassword)) DoneAdminPassword.Password = pb.Password;
        _sync = false;
    }

    private void OnJoinChanged(object sender, RoutedEventArgs e)
    {
        if (_sync || DataContext is not PalworldSetupViewModel vm || sender is not PasswordBox pb) return;
        _sync = true;
        vm.ServerPassword = pb.Password;
        if (!ReferenceEquals(sender, JoinPassword)) JoinPassword.Password = pb.Password;
        if (!ReferenceEquals(sender, DoneJoinPassword)) DoneJoinPassword.Password = pb.Password;
        _sync = false;
    }

    private void Sync(PalworldSetupViewModel setup)
    {
        _sync = true;
        AdminPassword.Password = setup.AdminPassword;
        DoneAdminPassword.Password = setup.AdminPassword;
        JoinPassword.Password = setup.ServerPassword;
        DoneJoinPassword.Password = setup.ServerPassword;
        _sync = false;
    }

    private void LogChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.ScrollToEnd();
    }
}
