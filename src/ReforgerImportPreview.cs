/*
 * Groups an import's warnings with its list of proposed setting changes.
 */
namespace DorroZo;

internal sealed class ReforgerImportPreview
{
    public List<string> Warnings { get; } = new();
    public List<ReforgerImportLine> Lines { get; } = new();
}
