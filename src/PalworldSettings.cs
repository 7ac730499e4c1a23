/*
 * Loads a world settings ini and rewrites it while keeping its byte-order mark and its single
 * OptionSettings=(...) list. Load copies the server's default ini over the working file when that
 * file is missing or has no parsed options, and detects the encoding. Save takes the Text and
 * Encoding returned by Load, splices updated raw values into the list and writes the bytes back.
 * Format, TryCheck and Display turn edited rows into raw values and back. PalModRow holds mod
 * details and refreshes its Summary text when Enabled changes or ShowExtra is called.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

internal static class PalworldSettingsFile
{
    /// <summary>
    /// Throws if the server is not installed, and creates the ini folder first so the copy below
    /// has a target.
    /// </summary>
    public static PalworldIniDocument Load(PalworldServer server)
    {
        if (!PalworldInstaller.IsInstalled(server))
            throw new FileNotFoundException("Install the Palworld server first.", Path.Combine(server.ServerDir, "PalServer.exe"));

        Directory.CreateDirectory(Path.GetDirectoryName(server.IniPath)!);
        // An existing file whose option list parses to no keys is also replaced, with overwrite
        // on, so hand edits outside OptionSettings in such a file are lost.
        if (!File.Exists(server.IniPath) || !HasOptions(Read(server.IniPath).Text))
        {
            if (!File.Exists(server.DefaultIniPath))
                throw new FileNotFoundException(
                    "DefaultPalWorldSettings.ini was not found. Install the dedicated server, then open Server settings again.",
                    server.DefaultIniPath);
            File.Copy(server.DefaultIniPath, server.IniPath, true);
        }

        // The file is read again so the returned text reflects a freshly copied default.
        var (text, encoding) = Read(server.IniPath);
        return new PalworldIniDocument
        {
            Text = text,
            Encoding = encoding,
            Values = ReadValues(text)
        };
    }

    public static void Save(
        PalworldServer server,
        string original,
        PalworldTextEncoding encoding,
        IReadOnlyDictionary<string, string> updates)
    {
        string output = Apply(original, updates);
        if (output.Contains('\n') && output.Contains("OptionSettings=") && OptionLineBroken(output))
            throw new InvalidOperationException("PalWorldSettings.ini must keep OptionSettings on one line.");
        Write(server.IniPath, output, encoding);
    }

    /// <summary>
    /// Line endings are normalized to '\n' and the first line containing OptionSettings= is used.
    /// If there is none, an empty list is appended, with the section header added only when it is
    /// absent anywhere in the text. A list split over lines is merged before rewriting, and the
    /// result is rejoined with CRLF, trailing blank lines trimmed and exactly one final CRLF.
    /// </summary>
    public static string Apply(string text, IReadOnlyDictionary<string, string> updates)
    {
        string normal = text.Replace("\r\n", "\n").Replace('\r', '\n');
        List<string> lines = normal.Split('\n').ToList();
        int at = -1;
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].Contains("OptionSettings=", StringComparison.Ordinal)) { at = i; break; }
        if (at < 0)
        {
            if (!normal.Contains("[/Script/Pal.PalGameWorldSettings]", StringComparison.Ordinal))
                lines.Add("[/Script/Pal.PalGameWorldSettings]");
            lines.Add("OptionSettings=()");
            at = lines.Count - 1;
        }

        string line = lines[at];
        int end = at;
        // Continuation lines are trimmed and glued on until parentheses balance. For example,
        // "OptionSettings=(A=1," followed by "B=2)" becomes "OptionSettings=(A=1,B=2)".
        // ParenthesesClosed needs a ')' to be present, so an unclosed list absorbs every later
        // line.
        while (end + 1 < lines.Count && !ParenthesesClosed(line))
            line += lines[++end].Trim();

        string changed = Rewrite(line, updates);
        lines[at] = changed;
        // Removing from the bottom up keeps the smaller indexes valid while the merged lines are
        // deleted.
        for (int i = end; i > at; i--)
            lines.RemoveAt(i);
        return string.Join("\r\n", lines).TrimEnd() + "\r\n";
    }

    /// <summary>
    /// Keys are case-sensitive, a repeated key keeps its last value, and raw values keep their
    /// quotes or parentheses.
    /// </summary>
    public static Dictionary<string, string> ReadValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string? line = OptionLine(text);
        if (line == null) return values;
        foreach (var token in Scan(line))
            values[token.Key] = token.Raw;
        return values;
    }

    private static bool HasOptions(string text) => ReadValues(text).Count > 0;

    private static bool OptionLineBroken(string text)
    {
        string? line = OptionLine(text);
        return line != null && line.Contains('\n');
    }

    /// <summary>
    /// Text before OptionSettings= on its line is dropped. If the list does not close on that line,
    /// everything after it is joined with newlines removed, including any later lines.
    /// </summary>
    private static string? OptionLine(string text)
    {
        string normal = text.Replace("\r\n", "\n").Replace('\r', '\n');
        int start = normal.IndexOf("OptionSettings=", StringComparison.Ordinal);
        if (start < 0) return null;
        string rest = normal[start..];
        int end = rest.IndexOf('\n');
        if (end >= 0 && ParenthesesClosed(rest[..end])) return rest[..end];
        if (end >= 0) return rest.Replace("\n", "");
        return rest;
    }

    /// <summary>
    /// ValueStart is the index just after '=' and any whitespace following it in the scanned line,
    /// so Rewrite can splice a new value over the old one.
    /// </summary>
    private readonly struct Token
    {
        public Token(string key, int valueStart, int valueLength, string raw)
        {
            Key = key;
            ValueStart = valueStart;
            ValueLength = valueLength;
            Raw = raw;
        }

        public string Key { get; }
        public int ValueStart { get; }
        public int ValueLength { get; }
        public string Raw { get; }
    }

    /// <summary>
    /// A prefix of only whitespace and ';' is stripped, so a line such as "; OptionSettings=(...)"
    /// is written back without it.
    /// </summary>
    private static string Rewrite(string line, IReadOnlyDictionary<string, string> updates)
    {
        int head = line.IndexOf("OptionSettings=", StringComparison.Ordinal);
        if (head > 0 && line[..head].Trim().Trim(';').Trim().Length == 0)
            line = line[head..];

        var found = Scan(line);
        var sb = new StringBuilder(line);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Splicing from the last token backwards keeps each earlier token's ValueStart correct
        // after a replacement changes the length. Every occurrence of a repeated key is replaced.
        for (int i = found.Count - 1; i >= 0; i--)
        {
            var token = found[i];
            if (!updates.TryGetValue(token.Key, out string? value)) continue;
            sb.Remove(token.ValueStart, token.ValueLength);
            sb.Insert(token.ValueStart, value);
            seen.Add(token.Key);
        }

        var added = new StringBuilder();
        foreach (var update in updates)
        {
            if (seen.Contains(update.Key)) continue;
            if (added.Length > 0) added.Append(',');
            added.Append(update.Key).Append('=').Append(update.Value);
        }
        if (added.Length == 0) return sb.ToString();

        // Keys that were not found are inserted before the last ')'. For "OptionSettings=()" with
        // A=1 the ')' is at index 16 and preceded by '(', so no comma is added and the result is
        // "OptionSettings=(A=1)".
        int close = sb.ToString().LastIndexOf(')');
        if (close < 0) return sb + "," + added;
        bool comma = close > 0 && sb[close - 1] != '(';
        sb.Insert(close, (comma ? "," : "") + added);
        return sb.ToString();
    }

    /// <summary>
    /// Walks the text after the first '(' that follows OptionSettings=. It skips commas and
    /// whitespace, stops at ')', reads the key up to '=' and hands the value to ReadRaw. Entries
    /// with an empty key are skipped.
    /// </summary>
    private static List<Token> Scan(string line)
    {
        var found = new List<Token>();
        int open = line.IndexOf("OptionSettings=", StringComparison.Ordinal);
        if (open < 0) return found;
        int i = open + "OptionSettings=".Length;
        while (i < line.Length && line[i] != '(')
            i++;
        if (i >= line.Length) return found;
        i++;

        while (i < line.Length)
        {
            while (i < line.Length && (line[i] == ',' || char.IsWhiteSpace(line[i])))
                i++;
            if (i >= line.Length || line[i] == ')') break;

            int start = i;
            while (i < line.Length && line[i] != '=')
                i++;
            if (i >= line.Length) break;
            string key = line[start..i].Trim();
            i++;
            while (i < line.Length && char.IsWhiteSpace(line[i]))
                i++;
            int valueStart = i;
            string raw = ReadRaw(line, ref i);
            if (key.Length > 0)
                found.Add(new Token(key, valueStart, raw.Length, raw));
        }

        return found;
    }

    /// <summary>
    /// Reads one of three value forms. A quoted value runs to the next '"' with no escapes, so
    /// ServerName="A,B" keeps its comma. A parenthesized group tracks nesting depth. A bare value
    /// ends at ',' or ')' and is trimmed. An unterminated quote or group runs to the end of the
    /// line.
    /// </summary>
    private static string ReadRaw(string line, ref int i)
    {
        int begin = i;
        if (i < line.Length && line[i] == '"')
        {
            i++;
            while (i < line.Length && line[i] != '"')
                i++;
            if (i < line.Length) i++;
            return line[begin..i];
        }

        if (i < line.Length && line[i] == '(')
        {
            int depth = 0;
            do
            {
                if (line[i] == '(') depth++;
                else if (line[i] == ')') depth--;
                i++;
            } while (i < line.Length && depth > 0);
            return line[begin..i];
        }

        while (i < line.Length && line[i] != ',' && line[i] != ')')
            i++;
        return line[begin..i].Trim();
    }

    /// <summary>
    /// Quotes turn off paren counting, so "(A=\"(\")" counts as closed.
    /// </summary>
    private static bool ParenthesesClosed(string text)
    {
        int depth = 0;
        bool quote = false;
        foreach (char ch in text)
        {
            if (ch == '"') quote = !quote;
            else if (!quote && ch == '(') depth++;
            else if (!quote && ch == ')') depth--;
        }
        return depth <= 0 && text.Contains(')');
    }

    /// <summary>
    /// Checks the UTF-16 LE (FF FE), UTF-16 BE (FE FF) and UTF-8 (EF BB BF) byte-order marks. The
    /// mark is stripped from the text and remembered so that Write can put it back. Anything else
    /// is decoded as UTF-8 without a mark.
    /// </summary>
    private static (string Text, PalworldTextEncoding Encoding) Read(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        if (data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe)
            return (Encoding.Unicode.GetString(data, 2, data.Length - 2), PalworldTextEncoding.Utf16Le);
        if (data.Length >= 2 && data[0] == 0xfe && data[1] == 0xff)
            return (Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2), PalworldTextEncoding.Utf16Be);
        if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf)
            return (Encoding.UTF8.GetString(data, 3, data.Length - 3), PalworldTextEncoding.Utf8Bom);
        return (Encoding.UTF8.GetString(data), PalworldTextEncoding.Utf8);
    }

    private static void Write(string path, string text, PalworldTextEncoding encoding)
    {
        byte[] data = encoding switch
        {
            PalworldTextEncoding.Utf16Le =>
                Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray(),
            PalworldTextEncoding.Utf16Be =>
                Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray(),
            PalworldTextEncoding.Utf8Bom =>
                Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray(),
            _ => new UTF8Encoding(false).GetBytes(text)
        };
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Bool values become True or False. Line breaks are removed because the list must stay on one
    /// line. Inner double quotes become single quotes because ReadRaw ends a quoted value at the
    /// next '"', so a"b is written as "a'b". List values gain any missing parentheses, and an empty
    /// list becomes "()".
    /// </summary>
    public static string Format(PalSettingRow row)
    {
        if (row.Kind == PalValueKind.Bool)
            return row.Flag ? "True" : "False";

        string value = (row.Text ?? "").Replace("\r", "").Replace("\n", "").Trim();
        if (row.Kind == PalValueKind.Text)
            return "\"" + value.Replace("\"", "'") + "\"";
        if (row.Kind == PalValueKind.List)
        {
            if (value.Length == 0) return "()";
            if (!value.StartsWith('(')) value = "(" + value;
            if (!value.EndsWith(')')) value += ")";
            return value;
        }
        return value;
    }

    /// <summary>
    /// Bool, Text and List values always pass. A Choice value must match an entry in Choices after
    /// trimming. Numbers are parsed with the invariant culture and without thousands separators, so
    /// "1,5" fails. Min and Max are inclusive. error stays empty on success.
    /// </summary>
    public static bool TryCheck(PalSettingRow row, out string error)
    {
        error = "";
        if (row.Kind is PalValueKind.Bool or PalValueKind.Text or PalValueKind.List) return true;
        string text = (row.Text ?? "").Trim();
        if (row.Kind == PalValueKind.Choice)
        {
            if (row.Choices.Contains(text)) return true;
            error = row.Label + " must be one of: " + string.Join(", ", row.Choices) + ".";
            return false;
        }
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number))
        {
            error = row.Label + " needs a number.";
            return false;
        }
        // A tolerance of 0.0001 lets 3.00005 pass as a whole number while 3.1 fails.
        if (row.Kind == PalValueKind.Int && Math.Abs(number - Math.Round(number)) > 0.0001)
        {
            error = row.Label + " needs a whole number.";
            return false;
        }
        if (row.Min is double low && number < low)
        {
            error = row.Label + " must be at least " + low.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
            return false;
        }
        if (row.Max is double high && number > high)
        {
            error = row.Label + " must be at most " + high.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
            return false;
        }
        return true;
    }

    /// <summary>
    /// This reverses the quoting done by Format for Text values, so "\"Hi\"" displays as Hi. Other
    /// kinds are returned unchanged.
    /// </summary>
    public static string Display(PalValueKind kind, string raw)
    {
        if (kind == PalValueKind.Text && raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
            return raw[1..^1];
        return raw;
    }

}

public partial class PalModRow : ObservableObject
{
    /// <summary>
    /// The generated Enabled property calls OnEnabledChanged, which refreshes Summary, so the
    /// On/Off text follows toggles.
    /// </summary>
    [ObservableProperty] private bool _enabled;
    public required string Title { get; init; }
    public string PackageName { get; init; } = "";
    public string WorkshopId { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Note { get; init; } = "";
    public bool ServerReady { get; init; } = true;
    public bool CanToggle { get; init; }
    /// <summary>
    /// Setting Extra raises no notification; ShowExtra must be called afterwards for bound Summary
    /// text to update.
    /// </summary>
    public string Extra { get; set; } = "";
    /// <summary>
    /// Toggleable rows start with On or Off, and other rows start with their Kind. Parts are
    /// separated by three spaces, so an enabled row titled X reads "On   X". Empty fields are left
    /// out.
    /// </summary>
    public string Summary =>
        (CanToggle ? (Enabled ? "On" : "Off") : Kind) + "   " + Title +
        (PackageName.Length == 0 ? "" : "   " + PackageName) +
        (ServerReady ? "" : "   not marked for servers") +
        (Extra.Length == 0 ? "" : "   " + Extra);
    public void ShowExtra() => OnPropertyChanged(nameof(Summary));

    partial void OnEnabledChanged(bool value) => OnPropertyChanged(nameof(Summary));

    /// <summary>
    /// Builds a multi-line description that skips empty fields. The dedicated-server warning
    /// appears only for rows that can be toggled.
    /// </summary>
    public string Describe()
    {
        var lines = new List<string> { Title };
        if (Kind.Length > 0) lines.Add(Kind);
        if (PackageName.Length > 0) lines.Add("PackageName: " + PackageName);
        if (WorkshopId.Length > 0) lines.Add("Workshop id: " + WorkshopId);
        if (Folder.Length > 0) lines.Add(Folder);
        if (Note.Length > 0) lines.Add(Note);
        if (Extra.Length > 0) lines.Add(Extra);
        if (CanToggle && !ServerReady)
            lines.Add("Info.json does not mark this mod for a dedicated server. It may not load.");
        return string.Join(Environment.NewLine, lines);
    }
}
