/*
 * Shows the phone's viewer window (scrcpy's) inside the main window: Attach makes it a child
 * window of ours, Place moves it over an element in device pixels, Dispose hands it back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OaPlatform.Desktop;

/// <summary>
/// Holds at most one adopted window at a time; Attach replaces the current one, and Dispose
/// restores it to its former parent and style.
/// </summary>
sealed class LiveScreenPreview : IDisposable
{
    const int GWL_STYLE = -16;
    const int WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000), WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;

    /// <summary>
    /// A child of zero means nothing is attached; previousParent and previousStyle are kept so
    /// Dispose can put the window back.
    /// </summary>
    nint child, previousParent;
    int previousStyle;

    public bool Attach(Window window, nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd)) return false;
        // Attaching the same handle again succeeds without changing anything; any other handle
        // first releases the current window.
        if (hwnd == child) return true;
        Dispose();
        var host = new WindowInteropHelper(window).Handle;
        // The host handle is zero until the WPF window has its native window, and in that case
        // nothing is adopted.
        if (host == 0) return false;
        previousStyle = GetWindowLong(hwnd, GWL_STYLE);
        // Adds the child style and removes the popup, caption and resize-frame styles, so the
        // window draws as a borderless child.
        SetWindowLong(hwnd, GWL_STYLE, (previousStyle | WS_CHILD) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME));
        previousParent = SetParent(hwnd, host);
        child = hwnd;
        return true;
    }

    public bool Place(Window window, FrameworkElement element)
    {
        // Converts the element's WPF position and size to device pixels. At 150% scaling a 200 by
        // 100 element becomes 300 by 150 pixels, measured from the window's top-left.
        if (child == 0 || !element.IsVisible || PresentationSource.FromVisual(window) is not { CompositionTarget: { } target }) return false;
        var toDevice = target.TransformToDevice;
        var topLeft = toDevice.Transform(element.TranslatePoint(new Point(0, 0), window));
        var size = toDevice.Transform(new Vector(element.ActualWidth, element.ActualHeight));
        return MoveWindow(child, (int)topLeft.X, (int)topLeft.Y, (int)size.X, (int)size.Y, true);
    }

    public void Dispose()
    {
        // Safe to call repeatedly. If the adopted window has already closed, only the record is
        // cleared.
        if (child == 0) return;
        if (IsWindow(child))
        {
            SetParent(child, previousParent);
            SetWindowLong(child, GWL_STYLE, previousStyle);
        }
        child = 0;
    }

    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] static extern bool MoveWindow(nint hwnd, int x, int y, int width, int height, bool repaint);
}
