/*
 * Lists the fixed text sizes on offer and snaps any scale to the nearest one.
 */
using System;
using System.Collections.Generic;

namespace DorroZo;

/// <summary>One text size the user can pick, with the scale it stands for.</summary>
public sealed class FontChoice
{
    private FontChoice(string label, double scale)
    {
        Label = label;
        Scale = scale;
    }

    public string Label { get; }
    public double Scale { get; }

    /// <summary>The sizes on offer, smallest first.</summary>
    public static IReadOnlyList<FontChoice> All { get; } = new[]
    {
        new FontChoice("Normal", 1.0),
        new FontChoice("Large (125%)", 1.25),
        new FontChoice("Larger (150%)", 1.5),
        new FontChoice("Largest (200%)", 2.0),
    };

    /// <summary>The size whose scale lies nearest the one asked for.</summary>
    public static FontChoice Closest(double scale)
    {
        // The gap must be strictly smaller to win, so ties keep the earlier, smaller size. For
        // example, 1.125 gives Normal, 1.3 gives 125% and 3.0 gives 200%. A NaN scale never beats
        // the starting gap, so it gives Normal.
        var best = All[0];
        var bestGap = double.MaxValue;
        foreach (var choice in All)
        {
            var gap = Math.Abs(choice.Scale - scale);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = choice;
            }
        }
        return best;
    }
}
