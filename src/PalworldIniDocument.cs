/*
 * Holds a loaded server settings file's raw text, its text encoding and the key-to-value pairs
 * parsed from it.
 */
using System.Text;

namespace DorroZo;

// A loaded PalWorldSettings.ini: its raw text, its encoding and its parsed values.
sealed class PalworldIniDocument
{
    public required string Text { get; init; }
    public required PalworldTextEncoding Encoding { get; init; }
    public required Dictionary<string, string> Values { get; init; }
}
