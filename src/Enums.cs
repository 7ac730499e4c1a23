/*
 * Declares the value sets the app works with, each numbered explicitly from zero. ScreenId is the
 * key for screens in IGameFeature and IOptionalScreens.
 */
namespace DorroZo;

internal enum ConsoleTransportKind
{
    Stdin = 0,
    Rcon = 1,
    InGame = 2,
}

/// <summary>
/// PalValueKind and ValheimValueKind give the same names different numbers, so their integer values
/// cannot be swapped between them.
/// </summary>
public enum PalValueKind
{
    Bool = 0,
    Int = 1,
    Float = 2,
    Text = 3,
    Choice = 4,
    List = 5,
}

internal enum PalworldTextEncoding
{
    Utf8 = 0,
    Utf8Bom = 1,
    Utf16Le = 2,
    Utf16Be = 3,
}

public enum ScreenId
{
    Home = 0,
    Install = 1,
    Uninstall = 2,
    ServerSettings = 3,
    Mods = 4,
    ClientMods = 5,
    Installers = 6,
    Spawns = 7,
    Commands = 8,
    Address = 9,
    Hardware = 10,
    Feedback = 11,
    Theme = 12,
    Settings = 13,
}

public enum ValheimValueKind
{
    Text = 0,
    Bool = 1,
    Choice = 2,
    Slider = 3,
}

internal enum WorkshopKind
{
    Ark = 0,
    Srcds = 1,
    Dst = 2,
    Unturned = 3,
    Conan = 4,
    SpaceEngineers = 5,
    Sandstorm = 6,
    Squad = 7,
    Barotrauma = 8,
    Soulmask = 9,
    Abiotic = 10,
}
