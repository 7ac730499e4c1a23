/*
 * Stand-in for WPF-UI's page provider contract (not the real library).
 */
namespace Wpf.Ui.Abstractions;

public interface INavigationViewPageProvider
{
    object? GetPage(Type pageType);
}
