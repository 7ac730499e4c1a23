/*
 * Copies a setup model's two passwords into the boxes when Open is called, and writes each box's
 * later edits back to its matching model property.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class ReforgerSetupPage : Page
{
    /// <summary>
    /// True only during Sync, so the change handlers ignore the page's own assignments.
    /// </summary>
    private bool _sync;

    public ReforgerSetupPage()
    {
        InitializeComponent();
    }

    public void Open(ReforgerSetupViewModel setup)
    {
        DataContext = setup;
        Sync(setup);
    }

    private void OnJoinChanged(object sender, RoutedEventArgs e)
    {
        // Edits made before Open sets the DataContext are dropped.
        if (_sync || DataContext is not ReforgerSetupViewModel setup || sender is not PasswordBox box) return;
        setup.JoinPassword = box.Password;
    }

    private void OnAdminChanged(object sender, RoutedEventArgs e)
    {
        if (_sync || DataContext is not ReforgerSetupViewModel setup || sender is not PasswordBox box) return;
        setup.AdminPassword = box.Password;
    }

    private void Sync(ReforgerSetupViewModel setup)
    {
        // Assigning Password raises PasswordChanged at once, so the flag must be set first.
        _sync = true;
        JoinPassword.Password = setup.JoinPassword;
        AdminPassword.Password = setup.AdminPassword;
        _sync = false;
    }
}
