/*
 * Wraps a raw window handle as a Windows Forms IWin32Window, so a WPF window can own Windows Forms
 * dialogs.
 */
using System.Windows.Forms;

namespace DorroZo;

/// <summary>Dialog owner built from an HWND, for the WPF window that has no winforms handle.</summary>
internal sealed class HwndOwner : IWin32Window
{
    public HwndOwner(nint handle) => Handle = handle;
    public nint Handle { get; }
}
