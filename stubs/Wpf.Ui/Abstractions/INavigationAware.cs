/*
 * Stand-in for WPF-UI's navigation contracts (not the real library); DorroZo imports this
 * namespace and implements none of it yet.
 */
namespace Wpf.Ui.Abstractions.Controls;

public interface INavigationAware
{
    void OnNavigatedTo();
}
