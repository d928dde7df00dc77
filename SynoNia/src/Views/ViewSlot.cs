using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SynoNia.Views;

/// <summary>
/// A native child window inside the WPF layout, for a view WPF does not draw itself (the Discord
/// web view). It says when the window is made, is about to go, changes size and gets the focus.
/// </summary>
public sealed class ViewSlot : HwndHost
{
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;
    private const int WmSetFocus = 0x0007;

    /// <summary>The native window, or zero while there is none.</summary>
    public IntPtr Slot { get; private set; }

    public event Action<IntPtr>? SlotCreated;
    /// <summary>Raised before the native window is destroyed, while it still exists.</summary>
    public event Action? SlotDestroying;
    public event Action? SlotResized;
    public event Action? SlotFocused;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        Slot = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren, 0, 0,
            Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), hwndParent.Handle,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        SlotCreated?.Invoke(Slot);
        return new HandleRef(this, Slot);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        SlotDestroying?.Invoke();
        DestroyWindow(hwnd.Handle);
        Slot = IntPtr.Zero;
    }

    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        SlotResized?.Invoke();
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmSetFocus) SlotFocused?.Invoke();
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
