/*
 * Reads server config files into SettingRow lists and writes edited rows back by line index, so
 * comments, blank lines and order stay where they were. Ini files are read as flat key=value
 * lines, while Lua sandbox files are nested tables tracked with a stack of section names. Each row
 * takes its description and its usual and popular values from ServerCatalog, and OffPopular asks
 * the catalog whether the current value differs from them. Writes must use rows read from the same
 * unchanged file, because the stored index is the only link back to the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorroZo;

public sealed class SettingRow
{
    /// <summary>
    /// A zero-based index into the file's lines, and the only thing the Write methods use to find
    /// where the row goes.
    /// </summary>
    public required int LineIndex { get; init; }
    public required string Section { get; init; }
    public required string Key { get; init; }
    /// <summary>
    /// Only Value can change after creation; it is what gets edited and what the Write methods put
    /// back.
    /// </summary>
    public required string Value { get; set; }
    public required string Description { get; init; }
    public string? Usual { get; init; }
    public string? Popular { get; init; }
    /// <summary>
    /// Ini rows have an empty section, so their label is the bare key; Lua rows read like
    /// "SandboxVars / Key".
    /// </summary>
    public string Label => Section.Length == 0 ? Key : Section + " / " + Key;
    public bool OffPopular => ServerCatalog.IsOffRecommended(Section, Key, Value, Usual, Popular);
}

internal static class ConfigText
{
    /// <summary>
    /// Every key=value line in an ini file, with the line it came from so
    /// the file can be written back without reordering the comments.
    /// </summary>
    public static List<SettingRow> ReadIni(string path)
    {
        string[] lines = File.ReadAllLines(path);
        List<SettingRow> rows = new List<SettingRow>();
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string trimmed = line.Trim();
            // Lines that begin with '#' or ';' are treated as comments.
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
            {
                continue;
            }
            // The first '=' splits the line, and the value keeps its own spacing and any further
            // '=' characters: "Name= a=b" gives the value " a=b".
            int eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            string key = line.Substring(0, eq).Trim();
            // Keys that contain a space are not read as settings.
            if (key.Length == 0 || key.Contains(' '))
            {
                continue;
            }
            rows.Add(new SettingRow
            {
                LineIndex = i,
                Section = "",
                Key = key,
                Value = line.Substring(eq + 1),
                Description = ServerCatalog.DescribeIni(key),
                Usual = ServerCatalog.UsualIni(key),
                Popular = ServerCatalog.PopularValue("", key)
            });
        }
        return rows;
    }

    public static void WriteIni(string path, IReadOnlyList<SettingRow> rows)
    {
        List<string> lines = File.ReadAllLines(path).ToList();
        foreach (SettingRow row in rows)
        {
            // Indexes outside the current file are skipped, so a file that has shrunk since it was
            // read is not extended.
            if (row.LineIndex < 0 || row.LineIndex >= lines.Count)
            {
                continue;
            }
            // The line is rebuilt as key=value with line breaks removed, which drops any spacing
            // the original had around '='.
            lines[row.LineIndex] = row.Key + "=" + row.Value.Replace("\r", "").Replace("\n", "");
        }
        File.WriteAllLines(path, lines);
    }

    public static string GetIniValue(string path, string key)
    {
        // The file must exist. The first match's trimmed value is returned, comparing keys without
        // case, or an empty string if the key is absent; comment lines are not skipped, so
        // "#Key=x" has the key "#Key" and does not match Key.
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            if (line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return line.Substring(eq + 1).Trim();
            }
        }
        return "";
    }

    public static void SetIniValue(string path, string key, string value)
    {
        List<string> lines = File.ReadAllLines(path).ToList();
        string clean = value.Replace("\r", "").Replace("\n", "");
        // The first matching line is replaced in place and written at once; if no line holds the
        // key, it is appended at the end of the file.
        for (int i = 0; i < lines.Count; i++)
        {
            int eq = lines[i].IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            if (lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The key is written with the caller's spelling, so its case may change.
                lines[i] = key + "=" + clean;
                File.WriteAllLines(path, lines);
                return;
            }
        }
        lines.Add(key + "=" + clean);
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// A sandbox lua file. The file holds nested tables,
    /// so the section is tracked rather than assumed from the line alone.
    /// </summary>
    public static List<SettingRow> ReadLua(string path)
    {
        string[] lines = File.ReadAllLines(path);
        List<SettingRow> rows = new List<SettingRow>();
        Stack<string> sections = new Stack<string>();
        // The root section, which rows outside any named table fall under.
        sections.Push("SandboxVars");
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith("--") || line.Length == 0)
            {
                continue;
            }
            int eq = line.IndexOf('=');
            // A line that opens a table without closing it, such as "Zombies = {", pushes the
            // table name; a one-line table such as "X = { a = 1 }" falls through and is read as a
            // row whose value keeps its braces.
            if (eq > 0 && line.Contains('{', StringComparison.Ordinal) && !line.Contains('}', StringComparison.Ordinal))
            {
                string name = line.Substring(0, eq).Trim();
                if (name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                {
                    sections.Push(name);
                }
                continue;
            }
            if (line.StartsWith('}'))
            {
                // The bottom entry is never popped, so an extra closing brace leaves later rows in
                // the root section.
                if (sections.Count > 1)
                {
                    sections.Pop();
                }
                continue;
            }
            eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            string key = line.Substring(0, eq).Trim();
            // Keys with any character other than a letter, digit or underscore are skipped.
            if (key.Length == 0 || key.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            {
                continue;
            }
            string value = line.Substring(eq + 1).Trim();
            // The trailing comma is stripped, but quotes stay part of the value.
            if (value.EndsWith(','))
            {
                value = value[..^1].Trim();
            }
            string section = sections.Count > 0 ? sections.Peek() : "SandboxVars";
            rows.Add(new SettingRow
            {
                LineIndex = i,
                Section = section,
                Key = key,
                Value = value,
                Description = ServerCatalog.DescribeLua(section, key),
                Usual = ServerCatalog.UsualLua(section, key),
                Popular = ServerCatalog.PopularValue(section, key)
            });
        }
        return rows;
    }

    public static void WriteLua(string path, IReadOnlyList<SettingRow> rows)
    {
        List<string> lines = File.ReadAllLines(path).ToList();
        foreach (SettingRow row in rows)
        {
            if (row.LineIndex < 0 || row.LineIndex >= lines.Count)
            {
                continue;
            }
            string original = lines[row.LineIndex];
            int eq = original.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            // The original's indentation and trailing comma are kept; the row is
            // written as key = value
            string value = row.Value.Trim().Replace("\r", "").Replace("\n", "");
            // The rebuilt line keeps the original indent and comma: "    Speed = 2," with the
            // value 3 becomes "    Speed = 3,".
            string comma = original.TrimEnd().EndsWith(',') ? "," : "";
            string indent = original[..(original.Length - original.TrimStart().Length)];
            lines[row.LineIndex] = indent + row.Key + " = " + value + comma;
        }
        File.WriteAllLines(path, lines);
    }
}
