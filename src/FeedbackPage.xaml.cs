/*
 * Turns the form's kind, name, email and message into a mailto link for the Inbox address, passes
 * it to ModUi.OpenUrl, and reports the result in Status. When the escaped link passes 1800
 * characters, the body goes to the clipboard and the link carries only a paste prompt. Status is
 * set before the open attempt, so an exception from opening replaces that text with a clipboard
 * fallback message.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>
/// The Help screen. A bug or a request goes to the inbox below. "Send"
/// opens the visitor's own email app pre filled to that address, and tells
/// them plainly to send it there.
/// </summary>
public partial class FeedbackPage : Page
{
    /// <summary>The inbox for every bug and request.</summary>
    public const string Inbox = "feedback@serverapp.example";

    public FeedbackPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Open the email app addressed to the inbox, with the note in the
    /// message. When the link would be longer than 1800 characters, or the
    /// app cannot be opened, the note is put on the clipboard instead.
    /// </summary>
    private void SendClick(object sender, RoutedEventArgs e)
    {
        // Trimming first means a message of only spaces or newlines counts as empty and stops here
        // without opening anything.
        var message = Message.Text.Trim();
        if (message.Length == 0)
        {
            Status.Text = "Write the bug or the request first.";
            return;
        }

        // The markup preselects index 0; with no selection the kind falls back to Note.
        var kind = (Kind.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Note";
        var name = FromName.Text.Trim();
        var email = FromEmail.Text.Trim();

        var body =
            $"Kind: {kind}{System.Environment.NewLine}" +
            $"Name: {name}{System.Environment.NewLine}" +
            $"Email: {email}{System.Environment.NewLine}" +
            $"{System.Environment.NewLine}{message}";

        var subject = "Solvirel: " + kind;
        var link = "mailto:" + Inbox +
                   "?subject=" + System.Uri.EscapeDataString(subject) +
                   "&body=" + System.Uri.EscapeDataString(body);

        // The limit is measured on the escaped link, so special characters count several times;
        // each Windows newline, for example, becomes %0D%0A, six characters.
        if (link.Length > 1800)
        {
            // Clipboard errors are swallowed so the shortened link still opens.
            try { System.Windows.Clipboard.SetText(body); } catch { }
            link = "mailto:" + Inbox +
                   "?subject=" + System.Uri.EscapeDataString(subject) +
                   "&body=" + System.Uri.EscapeDataString(
                       "The full note is on the clipboard. Paste it here.");
            Status.Text = "The note was too long for an email link, so it " +
                          "is on the clipboard. Your email app is open, " +
                          "addressed to " + Inbox + ". Paste, then send.";
        }
        else
        {
            Status.Text = "Your email app is open, addressed to " + Inbox +
                          ". Send the message from there.";
        }

        try
        {
            ModUi.OpenUrl(link);
        }
        catch (System.Exception ex)
        {
            // In the short path the body never reached the clipboard, so it is copied here.
            try { System.Windows.Clipboard.SetText(body); } catch { }
            Status.Text = "The email app did not open. The note is on the " +
                          "clipboard. Send it to " + Inbox + ". " + ex.Message;
        }
    }

    private void KofiClick(object sender, RoutedEventArgs e)
        => ModUi.OpenUrl("https://ko-fi.com/example-maker");
}
