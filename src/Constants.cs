/*
 * Holds the app's display name and a three-value command picker enum.
 */
namespace DorroZo;

static class App
{
    public const string Name = "Solvirel - Steam CMD Server Manager";
}

public enum CommandPicker
{
    None,
    Item,
    Vehicle
}
