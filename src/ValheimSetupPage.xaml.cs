/*
 * Keeps the two password boxes and the view model's Password in step, and keeps the log text box
 * scrolled to its end. Open must run first, because it sets the DataContext and copies the stored
 * password into both boxes.
 */
using System.Windows;
using System.Windows.Controls;
using DorroZo;

namespace DorroZo;

public partial class ValheimSetupPage : System.Windows.Controls.Page
{
    bool _sync;

    public ValheimSetupPage()
    {
        InitializeComponent();
    }

    public void Open(ValheimSetupViewModel setup)
    {
        DataContext = setup;
        Sync(setup);
    }

    void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_sync)
        {
            return;
        }

        if (DataContext is not ValheimSetupViewModel setup || sender is not PasswordBox box)
        {
            return;
        }

        // Setting Password on a PasswordBox raises PasswordChanged again, so this flag stops the
        // copies below from looping back into this handler.
        _sync = true;
        setup.Password = box.Password;
        if (sender != JoinPassword)
        {
            JoinPassword.Password = box.Password;
        }

        if (sender != DonePassword)
        {
            DonePassword.Password = box.Password;
        }

        _sync = false;
    }

    void Sync(ValheimSetupViewModel setup)
    {
        _sync = true;
        JoinPassword.Password = setup.Password;
        DonePassword.Password = setup.Password;
        _sync = false;
    }

    void LogChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box)
        {
            box.ScrollToEnd();
        }
    }
}
