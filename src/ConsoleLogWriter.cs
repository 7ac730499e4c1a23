/*
 * Writes a console change into a TextBox: either it replaces all the text, or it appends the new
 * text and trims lines from the front. It then scrolls to the end.
 */
using System;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>
/// Applies a console change to a log box: a negative drop count rewrites the whole text, otherwise
/// the text is appended and the given number of lines is dropped from the front.
/// </summary>
internal static class ConsoleLogWriter
{
	public static void Apply(TextBox box, string text, int dropLines)
	{
		// Zero appends without trimming; an empty text with a positive count only trims.
		if (dropLines < 0)
			box.Text = text;
		else if (text.Length > 0)
			box.AppendText(text);

		if (dropLines > 0)
			DropFront(box, dropLines);

		box.ScrollToEnd();
	}

	private static void DropFront(TextBox box, int lines)
	{
		// Find the start of line (lines+1) and delete everything before it.
		var doc = box.Text;
		// For "a\nb\nc" and 2 lines, start moves to 2, then to 4, so "a\nb\n" is deleted. Asking
		// for more lines than there are clears everything.
		var start = 0;
		for (var i = 0; i < lines && start < doc.Length; i++)
		{
			var nl = doc.IndexOf('\n', start);
			if (nl < 0)
			{
				start = doc.Length;
				break;
			}
			start = nl + 1;
		}
		if (start <= 0)
			return;
		box.Select(0, Math.Min(start, box.Text.Length));
		box.SelectedText = "";
	}
}
