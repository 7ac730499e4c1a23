/*
 * Four click handlers for a page of link buttons, each passing one fixed web address to
 * ModUi.OpenUrl, with no shared state between them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class HardwarePage : Page
{
    /// <summary>
    /// InitializeComponent binds the Click attributes in the markup to these handlers.
    /// </summary>
    public HardwarePage()
    {
        InitializeComponent();
    }

    private void VultrClick(object sender, RoutedEventArgs e)
        => ModUi.OpenUrl("https://www.vultr.com/?ref=REFERRAL_ID");

    private void InterServerClick(object sender, RoutedEventArgs e)
        => ModUi.OpenUrl("https://www.interserver.net/r/REFERRAL_ID");

    private void KofiClick(object sender, RoutedEventArgs e)
        => ModUi.OpenUrl("https://ko-fi.com/example-maker");

    private void PatreonClick(object sender, RoutedEventArgs e)
        => ModUi.OpenUrl("https://www.patreon.com/example-maker");
}
