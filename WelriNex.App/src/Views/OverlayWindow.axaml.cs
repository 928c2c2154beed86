/*
 * Places a window in a chosen corner of the primary screen and, on Windows, makes it ignore mouse
 * input. The corner is kept in _corner, so once the window opens the Opened handler reapplies the
 * last requested corner and then sets the extended styles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace WelriNex.App.Views;

/// <summary>Overlay sempre no topo, click-through.</summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Starts at 0, so an overlay opened without a PlaceAtCorner call goes top-left.
    /// </summary>
    private int _corner;

    public OverlayWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            PlaceAtCorner(_corner);
            MakeClickThrough();
        };
    }

    /// <param name="corner">0 = TL, 1 = TR, 2 = BL, 3 = BR</param>
    public void PlaceAtCorner(int corner)
    {
        _corner = corner;
        var s = Screens.Primary;
        if (s is null) { return; }
        var area = s.WorkingArea;
        var scale = s.Scaling;
        // Bounds is in device-independent units, while WorkingArea and Position are pixels; for
        // example, width 300 at scaling 1.5 gives 450.
        var w = (int)(Bounds.Width * scale);
        var h = (int)(Bounds.Height * scale);
        var right = corner == 1 || corner == 3;
        var bottom = corner == 2 || corner == 3;
        // Margin of 16 pixels; for corner 3 with area.Right 1920 and w 450, x is 1454.
        var x = right ? area.Right - w - 16 : area.X + 16;
        var y = bottom ? area.Bottom - h - 16 : area.Y + 16;
        Position = new PixelPoint(x, y);
    }

    private void MakeClickThrough()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var handle = TryGetPlatformHandle()?.Handle;
        if (handle is not { } h)
        {
            return;
        }

        var ex = GetWindowLongPtr(h, GWL_EXSTYLE);
        // OR keeps the existing styles while adding click-through, no taskbar button and no
        // activation.
        SetWindowLongPtr(h, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    private const int GWL_EXSTYLE = -20;
    private const nint WS_EX_TRANSPARENT = 0x20;
    private const nint WS_EX_LAYERED = 0x80000;
    private const nint WS_EX_TOOLWINDOW = 0x80;
    private const nint WS_EX_NOACTIVATE = 0x08000000;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
}
