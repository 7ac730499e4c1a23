/*
 * Describes one launch setting: its tab group, key, labels, value kind, default, choices and
 * range.
 */
using System.Text.RegularExpressions;

namespace DorroZo;

internal sealed record ValheimField(
    string Group,
    string Key,
    string Label,
    string Help,
    ValheimValueKind Kind,
    string Default,
    string[]? Choices = null,
    double Min = 0,
    double Max = 0);
