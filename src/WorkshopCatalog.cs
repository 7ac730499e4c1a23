/*
 * Holds a fixed, in-memory table of dedicated server games that other code looks up by string id.
 * Each entry is a WorkshopSpec built with an object initializer, so every required property must
 * be given, while optional ones fall back to their defaults. All is created once during static
 * initialization. Find walks it in order to resolve an id, and Profiles wraps each entry in a
 * WorkshopProfile in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorroZo;

/// <summary>
/// One extra Steam Workshop dedicated server. The screens read this to know
/// the app ids, files, port, and how to tell the server was ready.
/// </summary>
internal sealed class WorkshopSpec
{
    /// <summary>
    /// Matched exactly by Find; every entry in the table also uses the same text for ThemeId.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ThemeId { get; init; }
    /// <summary>
    /// Kept as digit strings, not numbers; in every entry the server id differs from the workshop
    /// id.
    /// </summary>
    public required string ServerAppId { get; init; }
    public required string WorkshopAppId { get; init; }
    /// <summary>
    /// Kinds can be shared: gmod and l4d2 both use WorkshopKind.Srcds, while each other entry has a
    /// kind of its own.
    /// </summary>
    public required WorkshopKind Kind { get; init; }
    /// <summary>
    /// Relative paths, and more than one may be listed; dst, unturned and soulmask each give two,
    /// for example a bin64 and a bin build for dst.
    /// </summary>
    public required string[] StartFiles { get; init; }
    /// <summary>
    /// The same number appears for several games, for example 7777 for arkse, conan and abiotic.
    /// </summary>
    public required int Port { get; init; }
    /// <summary>
    /// Not required, so it stays 0 for entries that leave it out, such as gmod, dst and barotrauma.
    /// </summary>
    public int QueryPort { get; init; }
    /// <summary>
    /// Every entry uses "UDP" here; TCP ports appear only in ExtraPorts.
    /// </summary>
    public required string Protocol { get; init; }
    /// <summary>
    /// Shared text is possible: barotrauma and abiotic both use "Server started", and gmod and l4d2
    /// both use "VAC secure mode".
    /// </summary>
    public required string ReadyLine { get; init; }
    public required string SaveFolder { get; init; }
    public required string ModNote { get; init; }
    /// <summary>
    /// Empty unless set; only gmod, l4d2 and sandstorm name a map.
    /// </summary>
    public string Map { get; init; } = "";
    /// <summary>
    /// Defaults to "quit"; arkse, dst and soulmask override it, for example soulmask with "quit
    /// 180".
    /// </summary>
    public string QuitLine { get; init; } = "quit";
    /// <summary>
    /// Empty by default; only arkse (SaveWorld) and dst (c_save()) set one.
    /// </summary>
    public string SaveLine { get; init; } = "";
    /// <summary>
    /// Empty by default; set only for gmod and l4d2 (status) and unturned (players).
    /// </summary>
    public string PlayersLine { get; init; } = "";
    /// <summary>
    /// Additional ports as (label, protocol, number) tuples. It defaults to an empty array, so a
    /// spec without extras gives an empty list rather than null. A number can repeat the main port
    /// under another protocol, as gmod's TCP entry repeats 27015.
    /// </summary>
    public (string Field, string Protocol, int Port)[] ExtraPorts { get; init; } = System.Array.Empty<(string, string, int)>();
}

internal static class WorkshopCatalog
{
    /// <summary>
    /// Returns the first entry whose Id equals id under C#'s ordinal, case-sensitive string
    /// equality, so "GMOD" gives null while "gmod" gives the Garry's Mod spec.
    /// </summary>
    public static WorkshopSpec? Find(string id)
    {
        // Null, empty or whitespace-only ids return null without scanning the list.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        foreach (var spec in All)
        {
            if (spec.Id == id)
            {
                return spec;
            }
        }

        // An id that matches no entry also yields null, so callers must handle a missing spec.
        return null;
    }

    /// <summary>
    /// The entry order here sets the order of Profiles. The ids in the table are all distinct; if
    /// two shared an id, Find would only ever return the earlier one.
    /// </summary>
    public static IReadOnlyList<WorkshopSpec> All { get; } = new[]
    {
        new WorkshopSpec
        {
            // This entry shows that QueryPort and ExtraPorts can overlap: 27015 is the QueryPort
            // and is listed again as the "Query" extra port.
            Id = "arkse",
            Name = "ARK: Survival Evolved",
            ThemeId = "arkse",
            Kind = WorkshopKind.Ark,
            ServerAppId = "376030",
            WorkshopAppId = "346110",
            StartFiles = new[] { @"ShooterGame\Binaries\Win64\ShooterGameServer.exe" },
            Port = 7777,
            QueryPort = 27015,
            Protocol = "UDP",
            ReadyLine = "Listening on UDP",
            SaveFolder = @"ShooterGame\Saved",
            QuitLine = "DoExit",
            SaveLine = "SaveWorld",
            ModNote = "ActiveMods in GameUserSettings.ini, and -mods= on the server exe.",
            ExtraPorts = new[] { ("Raw UDP", "UDP", 7778), ("Query", "UDP", 27015) }
        },
        new WorkshopSpec
        {
            Id = "gmod",
            Name = "Garry's Mod",
            ThemeId = "gmod",
            Kind = WorkshopKind.Srcds,
            ServerAppId = "4020",
            WorkshopAppId = "4000",
            StartFiles = new[] { "srcds.exe" },
            Map = "gm_construct",
            Port = 27015,
            Protocol = "UDP",
            ReadyLine = "VAC secure mode",
            SaveFolder = "garrysmod",
            PlayersLine = "status",
            ModNote = "The first workshop id is started as +host_workshop_collection. Put the other mods in that collection.",
            ExtraPorts = new[] { ("Server TCP", "TCP", 27015) }
        },
        new WorkshopSpec
        {
            Id = "l4d2",
            Name = "Left 4 Dead 2",
            ThemeId = "l4d2",
            Kind = WorkshopKind.Srcds,
            ServerAppId = "222860",
            WorkshopAppId = "550",
            StartFiles = new[] { "srcds.exe" },
            Map = "c1m1_hotel",
            Port = 27015,
            Protocol = "UDP",
            ReadyLine = "VAC secure mode",
            SaveFolder = "left4dead2",
            PlayersLine = "status",
            ModNote = "The first workshop id is started as +host_workshop_collection.",
            ExtraPorts = new[] { ("Server TCP", "TCP", 27015) }
        },
        new WorkshopSpec
        {
            Id = "dst",
            Name = "Don't Starve Together",
            ThemeId = "dst",
            Kind = WorkshopKind.Dst,
            ServerAppId = "343050",
            WorkshopAppId = "322330",
            StartFiles = new[]
            {
                @"bin64\dontstarve_dedicated_server_nullrenderer.exe",
                @"bin\dontstarve_dedicated_server_nullrenderer.exe"
            },
            Port = 10999,
            Protocol = "UDP",
            ReadyLine = "World generated",
            SaveFolder = "cluster",
            QuitLine = "c_shutdown()",
            SaveLine = "c_save()",
            ModNote = @"Ids are written to mods\dedicated_server_mods_setup.lua as ServerModSetup calls."
        },
        new WorkshopSpec
        {
            Id = "unturned",
            Name = "Unturned",
            ThemeId = "unturned",
            Kind = WorkshopKind.Unturned,
            ServerAppId = "1110390",
            WorkshopAppId = "304930",
            StartFiles = new[] { @"U3DS.exe", "Unturned.exe" },
            Port = 27015,
            Protocol = "UDP",
            ReadyLine = "Loading level",
            SaveFolder = "Servers",
            PlayersLine = "players",
            ModNote = "Ids are written to Servers\\<name>\\WorkshopDownloadConfig.json."
        },
        new WorkshopSpec
        {
            Id = "squad",
            Name = "Squad",
            ThemeId = "squad",
            Kind = WorkshopKind.Squad,
            ServerAppId = "403240",
            WorkshopAppId = "393380",
            StartFiles = new[] { @"SquadGame\Binaries\Win64\SquadGameServer.exe" },
            Port = 7787,
            QueryPort = 27165,
            Protocol = "UDP",
            ReadyLine = "LogSquad: Server tick rate",
            SaveFolder = @"SquadGame\Saved",
            ModNote = "Workshop ids are saved in solvirel-workshop.txt. Squad still needs a license token from Offworld before the server is public. The file Squad reads for those ids is UNVERIFIED.",
            ExtraPorts = new[] { ("Query", "UDP", 27165) }
        },
        new WorkshopSpec
        {
            Id = "sandstorm",
            Name = "Insurgency: Sandstorm",
            ThemeId = "sandstorm",
            Kind = WorkshopKind.Sandstorm,
            ServerAppId = "581330",
            WorkshopAppId = "581320",
            StartFiles = new[] { @"Insurgency\Binaries\Win64\InsurgencyServer-Win64-Shipping.exe" },
            Map = "Ministry",
            Port = 27102,
            QueryPort = 27131,
            Protocol = "UDP",
            ReadyLine = "LogNet: Join succeeded",
            SaveFolder = @"Insurgency\Saved",
            ModNote = "Workshop ids are passed as -ModList= and also saved in solvirel-workshop.txt. The exact Sandstorm mod switch is UNVERIFIED.",
            ExtraPorts = new[] { ("Query", "UDP", 27131) }
        },
        new WorkshopSpec
        {
            Id = "barotrauma",
            Name = "Barotrauma",
            ThemeId = "barotrauma",
            Kind = WorkshopKind.Barotrauma,
            ServerAppId = "1026340",
            WorkshopAppId = "602960",
            StartFiles = new[] { "DedicatedServer.exe" },
            Port = 27015,
            Protocol = "UDP",
            ReadyLine = "Server started",
            SaveFolder = "Data",
            ModNote = "Workshop ids are saved in solvirel-workshop.txt. Barotrauma's server settings file for those packages is UNVERIFIED."
        },
        new WorkshopSpec
        {
            Id = "soulmask",
            Name = "Soulmask",
            ThemeId = "soulmask",
            Kind = WorkshopKind.Soulmask,
            ServerAppId = "3017310",
            WorkshopAppId = "2646460",
            StartFiles = new[] { "WSServer.exe", @"WS\Binaries\Win64\WSServer-Win64-Shipping.exe" },
            Port = 8777,
            QueryPort = 27015,
            Protocol = "UDP",
            ReadyLine = "Server is now running",
            SaveFolder = @"WS\Saved",
            QuitLine = "quit 180",
            ModNote = "Workshop ids are saved in solvirel-workshop.txt. The Soulmask mod load file is UNVERIFIED. Windows uses Steam app 3017310. 3017300 is the Linux server.",
            ExtraPorts = new[] { ("Query", "UDP", 27015), ("Telnet", "TCP", 18888) }
        },
        new WorkshopSpec
        {
            Id = "conan",
            Name = "Conan Exiles",
            ThemeId = "conan",
            Kind = WorkshopKind.Conan,
            ServerAppId = "443030",
            WorkshopAppId = "440900",
            StartFiles = new[] { @"ConanSandbox\Binaries\Win64\ConanSandboxServer-Win64-Shipping.exe" },
            Port = 7777,
            QueryPort = 27015,
            Protocol = "UDP",
            ReadyLine = "LogServer",
            SaveFolder = @"ConanSandbox\Saved",
            ModNote = @"Ids are written to ConanSandbox\Mods\modlist.txt, one per line.",
            ExtraPorts = new[] { ("Query", "UDP", 27015) }
        },
        new WorkshopSpec
        {
            Id = "spaceengineers",
            Name = "Space Engineers",
            ThemeId = "spaceengineers",
            Kind = WorkshopKind.SpaceEngineers,
            ServerAppId = "298740",
            WorkshopAppId = "244850",
            StartFiles = new[] { @"DedicatedServer64\SpaceEngineersDedicated.exe" },
            Port = 27016,
            Protocol = "UDP",
            ReadyLine = "Server successfully started",
            SaveFolder = @"se-data\Saves",
            ModNote = "The server starts a Star System world from the installed custom world. Workshop ids stay in solvirel-workshop.txt. The Dedicated.cfg mod list is UNVERIFIED, so it is not rewritten."
        },
        new WorkshopSpec
        {
            Id = "abiotic",
            Name = "Abiotic Factor",
            ThemeId = "abiotic",
            Kind = WorkshopKind.Abiotic,
            ServerAppId = "2857200",
            WorkshopAppId = "427410",
            StartFiles = new[] { @"AbioticFactor\Binaries\Win64\AbioticFactorServer-Win64-Shipping.exe" },
            Port = 7777,
            QueryPort = 27015,
            Protocol = "UDP",
            ReadyLine = "Server started",
            SaveFolder = @"AbioticFactor\Saved",
            ModNote = "Workshop ids are saved in solvirel-workshop.txt. The Abiotic Factor mod load file is UNVERIFIED.",
            ExtraPorts = new[] { ("Query", "UDP", 27015) }
        }
    };

    /// <summary>
    /// Static initializers run in declaration order, so All is already filled when this runs;
    /// moving Profiles above All would make Select run on null and fail type initialization. ToList
    /// builds the list once, so each spec gets a single profile object.
    /// </summary>
    public static IReadOnlyList<WorkshopProfile> Profiles { get; } = All.Select(spec => new WorkshopProfile(spec)).ToList();
}
