/*
 * Appends text to a queue owned by the caller, keeps only the newest 30 lines, and returns them
 * joined for display.
 */
using System;
using System.Collections.Generic;

namespace DorroZo;

/// <summary>Short rolling log for the installer card.</summary>
internal static class InstallLog
{
    public const int MaxLines = 30;

    /// <param name="lines">In-memory rolling buffer.</param>
    public static string Push(Queue<string> lines, string line)
    {
        // A null line adds nothing and blank parts are dropped; a two-line entry pushed onto 30
        // stored lines evicts the two oldest.
        foreach (var part in (line ?? string.Empty)
                     .Replace("\r\n", "\n")
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            lines.Enqueue(part);
            while (lines.Count > MaxLines)
                lines.Dequeue();
        }

        return lines.Count == 0 ? "" : string.Join(Environment.NewLine, lines);
    }
}
