namespace DorroZo;

/// <summary>
/// One console command of a game: Template is the line sent, with {user} and {count} standing for
/// the player and the number that NeedsUser and NeedsCount ask for, and {item} filled from the picker.
/// </summary>
public sealed class ConsoleCommand
{
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Syntax { get; init; } = "";
    public string Template { get; init; } = "";
    public CommandPicker Picker { get; init; }
    public bool NeedsUser { get; init; }
    public bool NeedsCount { get; init; }
}

/// <summary>One item or vehicle script the command picker offers: Id is Module.Name, Label its display name.</summary>
public sealed class ScriptChoice
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";

    public override string ToString() => Label;
}
