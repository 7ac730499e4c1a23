/*
 * Links two password boxes to the settings model: Open sets it as data context and copies its
 * passwords in, again whenever the model's Steam password no longer matches its box, and each
 * box's change handler writes typed text back unless that copy is running.
 */
namespace DorroZo;

public partial class Arma3SetupPage
{
    /// <summary>
    /// True only while Sync fills the boxes, so the change handlers skip writing those values back.
    /// </summary>
    private bool _sync;

    public Arma3SetupPage()
    {
        InitializeComponent();
    }

    public void Open(Arma3SetupViewModel setup)
    {
        // The model clears SteamPassword after an install, so the box is refilled when they differ.
        if (DataContext != setup)
            setup.PropertyChanged += (_, e) =>
            {
                if (DataContext == setup && e.PropertyName == nameof(setup.SteamPassword)
                    && SteamPassword.Password != setup.SteamPassword)
                    Sync(setup);
            };
        DataContext = setup;
        Sync(setup);
    }

    private void OnSteamPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_sync && DataContext is Arma3SetupViewModel setup && sender is System.Windows.Controls.PasswordBox box)
            setup.SteamPassword = box.Password;
    }

    private void OnAdminPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_sync && DataContext is Arma3SetupViewModel setup && sender is System.Windows.Controls.PasswordBox box)
            setup.AdminPassword = box.Password;
    }

    private void Sync(Arma3SetupViewModel setup)
    {
        _sync = true;
        SteamPassword.Password = setup.SteamPassword;
        AdminPassword.Password = setup.AdminPassword;
        _sync = false;
    }

    private void LogChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Keeps the log on its newest line after each text change.
        if (sender is System.Windows.Controls.TextBox tb) tb.ScrollToEnd();
    }
}
