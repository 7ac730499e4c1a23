namespace DorroZo;

/// <summary>One mod found on this PC for the game client: its folder, title, workshop id and where it came from.</summary>
public sealed class ClientModHit
{
    public string Path { get; init; } = "";
    public string Title { get; init; } = "";
    public string WorkshopId { get; init; } = "";
    public string Source { get; init; } = "";
}

/// <summary>One package the Valheim mod store lists.</summary>
public sealed class StoreHit
{
    public string Name { get; init; } = "";
    public string Namespace { get; init; } = "";
    public string Description { get; init; } = "";
    public long Downloads { get; init; }
    public Uri? Page { get; init; }
}

/// <summary>One scenario the Reforger pickers offer.</summary>
public sealed class ReforgerScenarioChoice
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";

    public override string ToString() => Label;
}
