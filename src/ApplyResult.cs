/*
 * Carries a path together with a flag telling whether it was freshly created.
 */
namespace DorroZo;
internal readonly record struct ApplyResult(string Path, bool CreatedFresh);
