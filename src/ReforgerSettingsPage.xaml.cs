/*
 * Keeps the three password boxes and the settings view model in step, because PasswordBox.Password
 * cannot be data-bound: OnLoaded has the view model load its values and writes them into the
 * boxes, and each box's change handler copies its text back through Copy.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class ReforgerSettingsPage : Page
{
    /// <summary>
    /// True only while OnLoaded fills the boxes, so the change events those writes raise are
    /// ignored rather than written straight back into the view model.
    /// </summary>
    private bool _sync;

    public ReforgerSettingsPage()
    {
        InitializeComponent();
        DataContext = new ReforgerSettingsViewModel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReforgerSettingsViewModel editor)
        {
            return;
        }

        editor.Load();
        _sync = true;
        JoinPassword.Password = editor.JoinPassword;
        AdminPassword.Password = editor.AdminPassword;
        RconPassword.Password = editor.RconPassword;
        _sync = false;
    }

    private void OnJoinChanged(object sender, RoutedEventArgs e) => Copy(sender, (editor, box) => editor.JoinPassword = box.Password);

    private void OnAdminChanged(object sender, RoutedEventArgs e) => Copy(sender, (editor, box) => editor.AdminPassword = box.Password);

    private void OnRconChanged(object sender, RoutedEventArgs e) => Copy(sender, (editor, box) => editor.RconPassword = box.Password);

    private void Copy(object sender, Action<ReforgerSettingsViewModel, PasswordBox> write)
    {
        if (_sync || DataContext is not ReforgerSettingsViewModel editor || sender is not PasswordBox box)
        {
            return;
        }

        write(editor, box);
    }
}
