/*
 * Describes each setting of a dedicated game server as a static table of fields and maps each
 * field key to a property of a ValheimServer. The page reads a value through Read, which shows an
 * empty choice as Not set and turns numbers and flags into text. It writes the value back through
 * Write, which trims text, parses numbers with a fallback to the current value, and turns Not set
 * back into a blank. Validate then checks the whole server in a fixed order and returns the first
 * problem as a message, or null. ApplyLaunchLine resets the optional settings and rebuilds them
 * from a quoted, space-separated start line, using Write and the same dropdown lists for world
 * modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorroZo;

/// <summary>
/// The game's server settings, the panel that owns each one, and the help the
/// page shows next to it.
/// </summary>
static class ValheimSettings
{
    // Shown for a choice field that is not written to the world files.
    public const string NotSet = "Not set";

    /// <summary>The help text for a field; empty for an unknown key.</summary>
    public static string Describe(string key)
    {
        // A plain linear search; the 23 keys in Fields are all distinct, so at most one field can
        // match, and case is ignored, so "Port" finds the port help.
        foreach (ValheimField field in Fields)
        {
            if (field.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return field.Help;
            }
        }
        // A null key also lands here, because string.Equals with a null value returns false for
        // every field.
        return "";
    }

    /// <summary>
    /// The world-modifier presets offered in the dropdown. The first entry
    /// leaves the preset out.
    /// </summary>
    public static readonly string[] Presets =
        [ NotSet, "Normal", "Casual", "Easy", "Hard", "Hardcore", "Immersive", "Hammer"];

    /// <summary>
    /// The combat tokens offered in the dropdown. The first entry leaves the
    /// modifier out.
    /// </summary>
    public static readonly string[] CombatValues = [ NotSet, "veryeasy", "easy", "hard", "veryhard"];

    /// <summary>
    /// The death penalty tokens offered in the dropdown. The first entry leaves
    /// the modifier out.
    /// </summary>
    public static readonly string[] DeathValues = [ NotSet, "casual", "veryeasy", "easy", "hard", "hardcore"];

    /// <summary>
    /// The resource tokens offered in the dropdown. The first entry leaves the
    /// modifier out.
    /// </summary>
    public static readonly string[] ResourceValues = [ NotSet, "muchless", "less", "more", "muchmore", "most"];

    /// <summary>
    /// The raid tokens offered in the dropdown. The first entry leaves the
    /// modifier out.
    /// </summary>
    public static readonly string[] RaidValues = [ NotSet, "none", "muchless", "less", "more", "muchmore"];

    /// <summary>
    /// The portal tokens offered in the dropdown. The first entry leaves the
    /// modifier out.
    /// </summary>
    public static readonly string[] PortalValues = [ NotSet, "casual", "hard", "veryhard"];

    /// <summary>
    /// The page's settings in panel order: Server, then Saves, then World.
    /// The slider ranges match the checks in <see cref="Validate"/>.
    /// </summary>
    public static IReadOnlyList<ValheimField> Fields { get; } =
    [
        Field("Server", "name", "Server name", "Name shown in the server list. The guide's example is \"My server\". It does not publish a separate default. The password cannot be part of this name.",
            ValheimValueKind.Text, "My server"),
        Field("Server", "password", "Join password", "Required to join. The shipped start script says at least 5 characters, no spaces, and the password cannot be in the server name. It is saved with this server and left out when settings are read back for a copy.",
            ValheimValueKind.Text, ""),
        Field("Server", "world", "World name", "World to create or load. The guide's example is Dedicated. A name that does not exist creates a new world. Use no spaces.",
            ValheimValueKind.Text, "Dedicated"),
        Field("Server", "port", "Port", "The server uses this port and the next one. The guide's default is 2456. The slider stops at 65533 so the next two ports still fit. The shipped script also mentions a third port.",
            ValheimValueKind.Slider, "2456", min: 1, max: 65533),
        Field("Server", "public", "Listed in the browser", "On writes -public 1. Off writes -public 0, which hides the server. Hidden servers are joined with Join IP. The guide's default is listed.",
            ValheimValueKind.Bool, "true"),
        Field("Server", "crossplay", "Crossplay", "On writes -crossplay and uses the PlayFab relay. Friends do not need forwarded ports, and they cannot join with a LAN address or 127.0.0.1. Off leaves the argument out, so only Steam players can see the server.",
            ValheimValueKind.Bool, "false"),
        Field("Server", "savedir", "Save folder", "Worlds and the admin, ban, and permitted lists go here. The guide's Windows default is the IronGate Valheim folder under the user profile. This install uses its own saves folder.",
            ValheimValueKind.Text, ""),
        Field("Server", "logfile", "Log file", "Where to write the log. The guide's example is a path. Leave this blank to leave the argument out. No default file is named.",
            ValheimValueKind.Text, ""),
        Field("Server", "instanceid", "Instance id", "PlayFab id when several servers share one port and one MAC address. The guide's example is 1. Leave this blank to leave the argument out.",
            ValheimValueKind.Text, ""),

        Field("Saves", "saveinterval", "Save interval", "Seconds between world saves. Iron Gate publishes 1800 and no minimum or maximum. The slider runs from 60 to 86400.",
            ValheimValueKind.Slider, "1800", min: 60, max: 86400),
        Field("Saves", "backups", "Backups to keep", "How many automatic backups to keep. The first uses the short interval. The rest use the long interval. Iron Gate publishes 4 and no minimum or maximum. The slider runs from 1 to 20.",
            ValheimValueKind.Slider, "4", min: 1, max: 20),
        Field("Saves", "backupshort", "Short backup interval", "Seconds before the first automatic backup. Iron Gate publishes 7200 and no range. The slider runs from 60 to 86400.",
            ValheimValueKind.Slider, "7200", min: 60, max: 86400),
        Field("Saves", "backuplong", "Long backup interval", "Seconds between the later automatic backups. Iron Gate publishes 43200 and no range. The slider runs from 60 to 172800.",
            ValheimValueKind.Slider, "43200", min: 60, max: 172800),

        Field("World", "preset", "Preset", "World-modifier preset. Iron Gate lists Normal, Casual, Easy, Hard, Hardcore, Immersive, and Hammer, and does not say what each one changes. A preset replaces modifiers written before it. Modifiers chosen below are written after the preset. Not set leaves the argument out.",
            ValheimValueKind.Choice, NotSet, Presets),
        Field("World", "combat", "Combat", "How hard players hit, how hard enemies hit, and how often starred enemies appear. The community wiki describes those effects. Iron Gate only publishes the tokens. Not set leaves this modifier out. There is no normal token.",
            ValheimValueKind.Choice, NotSet, CombatValues),
        Field("World", "deathpenalty", "Death penalty", "What is dropped on death, and how much skills drop. Casual keeps equipped gear. Hardcore removes carried items and skills. The community wiki describes the steps between those. Not set leaves this modifier out.",
            ValheimValueKind.Choice, NotSet, DeathValues),
        Field("World", "resources", "Resources", "How much loot the world and enemies give. The token-to-amount map is not on Iron Gate's page. Not set leaves this modifier out.",
            ValheimValueKind.Choice, NotSet, ResourceValues),
        Field("World", "raids", "Raids", "How often base raids happen. The community wiki says night spawns still happen when this is none. Not set leaves this modifier out.",
            ValheimValueKind.Choice, NotSet, RaidValues),
        Field("World", "portals", "Portals", "Casual lets items through portals. Hard blocks portals while a boss is active. Very hard turns portals off. That is the community wiki's wording. Not set leaves this modifier out.",
            ValheimValueKind.Choice, NotSet, PortalValues),
        Field("World", "nobuildcost", "No build cost", "Build pieces cost no materials. Recipes still have to be unlocked. The community wiki is the source of that sentence. Off leaves this key out.",
            ValheimValueKind.Bool, "false"),
        Field("World", "playerevents", "Raids follow each player", "Raids follow each player's progress instead of bosses killed on the server. The community wiki is the source of that sentence. Off leaves this key out.",
            ValheimValueKind.Bool, "false"),
        Field("World", "passivemobs", "Passive enemies", "Enemies do not attack until provoked. The community wiki is the source of that sentence. Off leaves this key out.",
            ValheimValueKind.Bool, "false"),
        Field("World", "nomap", "No map", "No map and no minimap. The community wiki is the source of that sentence. Off leaves this key out.",
            ValheimValueKind.Bool, "false"),
    ];

    /// <summary>
    /// True for a preset from <see cref="Presets"/> other than <see cref="NotSet"/>.
    /// </summary>
    public static bool IsPreset(string value)
    {
        // Contains uses the default, case-sensitive comparison, so "Hard" passes while "hard"
        // fails. "Not set" is itself in Presets, so only the last test rejects it, and that test
        // ignores case.
        return value.Length > 0 && Presets.Contains(value) && !value.Equals(NotSet, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a token from <paramref name="name"/>'s dropdown other than
    /// <see cref="NotSet"/>.
    /// </summary>
    public static bool IsModifier(string name, string value)
    {
        // A blank value or Not set in any casing means the modifier is left out, so it is never a
        // modifier token.
        if (value.Length == 0 || value.Equals(NotSet, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The name must be one of the five dropdown keys, exactly and in lower case; any other
        // name, including a toggle key such as nomap, gives null and so false.
        string[]? allowed = name switch
        {
            "combat" => CombatValues,
            "deathpenalty" => DeathValues,
            "resources" => ResourceValues,
            "raids" => RaidValues,
            "portals" => PortalValues,
            _ => null,
        };

        // Contains is case-sensitive here too: for combat, "hard" passes and "Hard" fails. Each
        // list also holds NotSet, but that case has already returned false above.
        return allowed is not null && allowed.Contains(value);
    }

    /// <summary>The value stored for one key, formatted for the page.</summary>
    public static string Read(ValheimServer server, string key) => key switch
    {
        "name" => server.ServerName,
        "password" => server.Password,
        "world" => server.WorldName,
        "port" => $"{server.Port}",
        "public" => server.Public ? "true" : "false",
        "crossplay" => server.Crossplay ? "true" : "false",
        "savedir" => server.SaveDir,
        "logfile" => server.LogFile,
        "instanceid" => server.InstanceId,
        "saveinterval" => $"{server.SaveInterval}",
        "backups" => $"{server.Backups}",
        "backupshort" => $"{server.BackupShort}",
        "backuplong" => $"{server.BackupLong}",
        "preset" => Shown(server.Preset),
        "combat" => Shown(server.Combat),
        "deathpenalty" => Shown(server.DeathPenalty),
        "resources" => Shown(server.Resources),
        "raids" => Shown(server.Raids),
        "portals" => Shown(server.Portals),
        "nobuildcost" => server.NoBuildCost ? "true" : "false",
        "playerevents" => server.PlayerEvents ? "true" : "false",
        "passivemobs" => server.PassiveMobs ? "true" : "false",
        "nomap" => server.NoMap ? "true" : "false",
        _ => "",
    };

    /// <summary>Stores a field's value. A key that is not in the list above is dropped.</summary>
    public static void Write(ValheimServer server, string key, string value, bool flag)
    {
        // A key that matches no case is ignored. For Bool keys only flag is used and value is
        // ignored; for every other key flag is ignored.
        switch (key)
        {
            // Text values are trimmed, so " My server " is stored as "My server".
            case "name": server.ServerName = value.Trim(); break;
            // The password is not trimmed, so a stray space reaches Validate and is rejected there
            // instead of being dropped without a word.
            case "password": server.Password = value; break;
            case "world": server.WorldName = value.Trim(); break;
            // Whole keeps the current port when the text does not parse, so "abc" leaves it
            // unchanged. A number outside the slider range, such as 70000, is stored anyway and
            // left for Validate to reject.
            case "port": server.Port = Whole(value, server.Port); break;
            case "public": server.Public = flag; break;
            case "crossplay": server.Crossplay = flag; break;
            case "savedir": server.SaveDir = value.Trim(); break;
            case "logfile": server.LogFile = value.Trim(); break;
            case "instanceid": server.InstanceId = value.Trim(); break;
            case "saveinterval": server.SaveInterval = Whole(value, server.SaveInterval); break;
            case "backups": server.Backups = Whole(value, server.Backups); break;
            case "backupshort": server.BackupShort = Whole(value, server.BackupShort); break;
            case "backuplong": server.BackupLong = Whole(value, server.BackupLong); break;
            // Stored turns Not set into a blank and trims anything else. Write does not check the
            // value against its dropdown list; Validate does that.
            case "preset": server.Preset = Stored(value); break;
            case "combat": server.Combat = Stored(value); break;
            case "deathpenalty": server.DeathPenalty = Stored(value); break;
            case "resources": server.Resources = Stored(value); break;
            case "raids": server.Raids = Stored(value); break;
            case "portals": server.Portals = Stored(value); break;
            case "nobuildcost": server.NoBuildCost = flag; break;
            case "playerevents": server.PlayerEvents = flag; break;
            case "passivemobs": server.PassiveMobs = flag; break;
            case "nomap": server.NoMap = flag; break;
        }
    }

    /// <summary>The reason the server cannot be saved, or null when it can.</summary>
    public static string? Validate(ValheimServer server)
    {
        // Checks run in this order and only the first failure is reported. SafeLabel also rejects
        // an empty value, so a blank name fails here.
        if (!SafeLabel(server.ServerName))
        {
            return "Enter a server name. Leave out quotes and these characters: % & | < > ^";
        }

        // The world name follows the name rules and also allows no spaces, because the help text
        // asks for a name without them.
        if (!SafeLabel(server.WorldName) || server.WorldName.Contains(' '))
        {
            return "Enter a world name without spaces, quotes, or % & | < > ^.";
        }

        // The length test comes first, so any password that gets past this check is at least 5
        // characters long.
        if (server.Password.Length < 5 || !SafeLabel(server.Password) || server.Password.Contains(' '))
        {
            return "Use a password of at least 5 characters, with no spaces. The shipped start script says that is the minimum, and that the password cannot be in the server name.";
        }

        // This check only runs for a non-empty password. An empty one would be contained in every
        // name. Example: the name "MyHall12345" with the password "hall1" fails, because the match
        // ignores case.
        if (server.ServerName.Contains(server.Password, StringComparison.OrdinalIgnoreCase))
        {
            return "The shipped start script says the password cannot be in the server name.";
        }

        // These bounds are the same as the port slider's min and max in Fields. The two checks
        // must change together.
        if (server.Port is < 1 or > 65533)
        {
            return "The port needs a whole number from 1 to 65533.";
        }

        // This is the same 60 to 86400 range as the saveinterval slider.
        if (server.SaveInterval is < 60 or > 86_400)
        {
            return "Save interval needs a whole number of seconds from 60 to 86400. Iron Gate publishes 1800.";
        }

        // This is the same 1 to 20 range as the backups slider.
        if (server.Backups is < 1 or > 20)
        {
            return "Backups to keep needs a whole number from 1 to 20. Iron Gate publishes 4.";
        }

        // This is the same 60 to 86400 range as the backupshort slider.
        if (server.BackupShort is < 60 or > 86_400)
        {
            return "The short backup interval needs a whole number of seconds from 60 to 86400. Iron Gate publishes 7200.";
        }

        // The long interval allows up to 172800, twice the short interval's limit, matching its
        // slider.
        if (server.BackupLong is < 60 or > 172_800)
        {
            return "The long backup interval needs a whole number of seconds from 60 to 172800. Iron Gate publishes 43200.";
        }

        // SafePath allows an empty value and spaces, unlike SafeLabel, so a blank save folder
        // passes.
        if (!SafePath(server.SaveDir))
        {
            return "The save folder cannot include quotes or % & | < > ^.";
        }

        if (!SafePath(server.LogFile))
        {
            return "The log file cannot include quotes or % & | < > ^.";
        }

        // A blank instance id is allowed. A filled one must follow the label rules and contain no
        // spaces.
        if (server.InstanceId.Length > 0 && (!SafeLabel(server.InstanceId) || server.InstanceId.Contains(' ')))
        {
            return "The instance id cannot include spaces, quotes, or % & | < > ^.";
        }

        // A blank preset means none. Any other value must match a Presets entry exactly, including
        // its case.
        if (server.Preset.Length > 0 && !IsPreset(server.Preset))
        {
            return "Pick a preset from the list, or Not set.";
        }

        // ModifierOk lets a blank value through, so only a modifier that is filled in but not in
        // its own list fails.
        if (!ModifierOk("combat", server.Combat) || !ModifierOk("deathpenalty", server.DeathPenalty)
            || !ModifierOk("resources", server.Resources) || !ModifierOk("raids", server.Raids)
            || !ModifierOk("portals", server.Portals))
        {
            return "Pick each world modifier from its list, or Not set.";
        }

        // Null means every check passed and the server can be saved.
        return null;
    }

    /// <summary>
    /// Turns a start script back into the page's values. <c>-crossplay</c> and
    /// the <c>-setkey</c> keys <c>nobuildcost</c>, <c>playerevents</c>,
    /// <c>passivemobs</c>, and <c>nomap</c> turn their toggles on, and world
    /// modifiers go through the same checks the page uses when it saves.
    /// </summary>
    public static void ApplyLaunchLine(ValheimServer server, string text)
    {
        // Defaults first, so a setting the line leaves out does not keep
        // whatever was already there.
        server.SaveInterval = 1800;
        // The backup values repeat the defaults in Fields. The name, world, password, port, public
        // flag and save folder are not reset, so they keep their current values when the line
        // leaves them out.
        server.Backups = 4;
        server.BackupShort = 7200;
        server.BackupLong = 43200;
        server.LogFile = "";
        server.InstanceId = "";
        server.Crossplay = false;
        server.Preset = "";
        server.Combat = "";
        server.DeathPenalty = "";
        server.Resources = "";
        server.Raids = "";
        server.Portals = "";
        server.NoBuildCost = false;
        server.PlayerEvents = false;
        server.PassiveMobs = false;
        server.NoMap = false;

        // The tokens are collected into a list so that Next can index ahead of the current word.
        List<string> tokens = Tokens(text).ToList();
        for (int i = 0; i < tokens.Count; i++)
        {
            string word = tokens[i];
            // Next moves the shared loop index forward, so a value it reads is used up and is not
            // read again as a switch word.
            string Next()
            {
                // At the end of the line Next returns a blank and does not move the index. A
                // trailing "-port" then keeps the current port through Whole's fallback.
                if (i + 1 >= tokens.Count)
                {
                    return "";
                }
                return tokens[++i];
            }

            // Words must match exactly and with the same case. "-logFile" is spelt with a capital
            // F, so "-logfile" falls through. Unknown words are skipped.
            switch (word)
            {
                case "-name": server.ServerName = Next(); break;
                case "-world": server.WorldName = Next(); break;
                case "-password": server.Password = Next(); break;
                // The port falls back to the current value, while the intervals fall back to their
                // published defaults, which are the same as the reset values above.
                case "-port": server.Port = Whole(Next(), server.Port); break;
                // Any value other than "0" means listed, and that includes a missing value, which
                // reads as a blank.
                case "-public": server.Public = Next() != "0"; break;
                case "-savedir": server.SaveDir = Next(); break;
                case "-saveinterval": server.SaveInterval = Whole(Next(), 1800); break;
                case "-backups": server.Backups = Whole(Next(), 4); break;
                case "-backupshort": server.BackupShort = Whole(Next(), 7200); break;
                case "-backuplong": server.BackupLong = Whole(Next(), 43200); break;
                case "-logFile": server.LogFile = Next(); break;
                case "-instanceid": server.InstanceId = Next(); break;
                // -crossplay takes no value. Its presence alone turns the toggle on.
                case "-crossplay": server.Crossplay = true; break;
                // Stored drops Not set, but the preset is not checked against its list here.
                // Validate rejects an unknown preset later.
                case "-preset": server.Preset = Stored(Next()); break;
                case "-modifier":
                    {
                        // The modifier name and its value are read in that order, so two tokens
                        // are used up even when the pair is then rejected.
                        string name = Next();
                        string value = Next();
                        // Only a pair that passes the dropdown check is written. "-modifier combat
                        // hard" sets Combat to "hard", while "-modifier combat normal" leaves it
                        // blank because there is no normal token.
                        if (IsModifier(name, value))
                        {
                            // IsModifier passes only the five list keys, so Write is never reached
                            // with a toggle key here, and the false flag is ignored.
                            Write(server, name, value, false);
                        }
                        break;
                    }
                case "-setkey":
                    // The key after -setkey is always used up. A key that is not one of these four
                    // is ignored.
                    switch (Next())
                    {
                        case "nobuildcost": server.NoBuildCost = true; break;
                        case "playerevents": server.PlayerEvents = true; break;
                        case "passivemobs": server.PassiveMobs = true; break;
                        case "nomap": server.NoMap = true; break;
                    }
                    break;
            }
        }
    }

    /// <summary>True for the world modifiers and world toggles, which is every World key but the preset.</summary>
    public static bool ModifierKey(string key) => key switch
    {
        "combat" or "deathpenalty" or "playerevents" or "resources" or "raids" or "nomap"
            or "portals" or "nobuildcost" or "passivemobs" => true,
        _ => false,
    };

    /// <summary>
    /// A blank value stands for Not set and is allowed. Anything else must be in that modifier's
    /// list.
    /// </summary>
    private static bool ModifierOk(string name, string value) => value.Length == 0 || IsModifier(name, value);

    /// <summary>
    /// What the page shows for a saved value. A choice with nothing chosen
    /// shows <see cref="NotSet"/> rather than a blank dropdown; use
    /// <see cref="Stored"/> to put a shown value back into the settings file.
    /// </summary>
    private static string Shown(string value) => value.Length == 0 ? NotSet : value;

    /// <summary>What the settings file keeps for a value the page shows: "Not set" becomes blank.</summary>
    private static string Stored(string value) =>
        value.Length == 0 || value.Equals(NotSet, StringComparison.OrdinalIgnoreCase) ? "" : value.Trim();

    /// <summary>
    /// TryParse fails on a decimal or an empty string, so "1800.5" or "" returns the fallback.
    /// Surrounding whitespace and a leading sign are accepted.
    /// </summary>
    private static int Whole(string value, int fallback) =>
        int.TryParse(value, out int number) ? number : fallback;

    // None of these characters may appear, so a value cannot break the start
    // script's double quotes or be read as part of a command.
    private static bool SafeLabel(string value) =>
        value.Length > 0 && !value.Any(c => c is '"' or '%' or '&' or '|' or '<' or '>' or '^' or '\n' or '\r');

    /// <summary>
    /// This is the same forbidden set as SafeLabel, but an empty value passes, because a blank path
    /// leaves the argument out.
    /// </summary>
    private static bool SafePath(string value) =>
        !value.Any(c => c is '"' or '%' or '&' or '|' or '<' or '>' or '^' or '\n' or '\r');

    /// <summary>
    /// The launch line, one token at a time. A quoted part stays together
    /// even when it has spaces in it, and the quote marks are left out.
    /// </summary>
    private static IEnumerable<string> Tokens(string text)
    {
        // current collects the token being built and is cleared each time a token is yielded.
        StringBuilder current = new();
        // quote is true between an opening and a closing double quote.
        bool quote = false;

        foreach (char c in text)
        {
            // Quote marks never reach a token, and a quote left unclosed keeps the rest of the
            // line together. Example: -name "My server" -port 2456 gives -name, My server, -port
            // and 2456.
            if (c == '"')
            {
                quote = !quote;
                continue;
            }

            // Whitespace inside quotes is kept as part of the token. Outside quotes it ends the
            // token.
            if (!quote && char.IsWhiteSpace(c))
            {
                // Runs of spaces or line breaks produce no empty tokens, because only a non-empty
                // builder is yielded.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                continue;
            }

            current.Append(c);
        }

        // The last token has no whitespace after it, so it is yielded here once the loop ends.
        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>
    /// min and max default to 0 for fields that are not sliders, and choices stays null for every
    /// kind but Choice.
    /// </summary>
    private static ValheimField Field(string group, string key, string label, string help, ValheimValueKind kind,
        string fallback, string[]? choices = null, double min = 0, double max = 0) =>
        new(group, key, label, help, kind, fallback, choices, min, max);
}
