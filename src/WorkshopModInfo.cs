/*
 * Reports mod support for one spec: server mods on, client mods off, notes from the spec, and a
 * workshop app id that is 0 when the text does not parse.
 */
namespace DorroZo;

/// workshop backed games have no client mod section
internal sealed class WorkshopModInfo : IModSupport
{
    private readonly WorkshopSpec _spec;

    public WorkshopModInfo(WorkshopSpec spec) => _spec = spec;

    /// Steam app that hosts the workshop items, 0 if none
    public int WorkshopAppId => int.TryParse(_spec.WorkshopAppId, out var id) ? id : 0;
    public bool ServerMods => true;
    public bool ClientMods => false;
    public string Notes => _spec.ModNote;
}
