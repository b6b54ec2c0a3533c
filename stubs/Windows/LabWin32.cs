using System;
using System.Text;

namespace Buddies.Lab
{
    /// <summary>
    /// Stand-in for the Win32 window calls (user32 / kernel32) the lab makes to embed the PC preview
    /// in its own window (LabEmbed). Those belong to the Windows desktop, which this machine does not
    /// have: here there is no window to find, make or move, no cursor and no key down, so every
    /// call gives that plain answer and the UI LAYOUT station says the lab's window was not found.
    /// </summary>
    internal static class LabWin32
    {
        internal delegate bool EnumProc(nint hwnd, nint lParam);

        internal struct POINT { public int X, Y; }

        internal static nint CreateWindowEx(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h,
            nint parent, nint menu, nint instance, nint param) { return IntPtr.Zero; }
        internal static bool DestroyWindow(nint hwnd) { return false; }
        internal static bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags) { return false; }
        internal static bool ShowWindow(nint hwnd, int cmd) { return false; }
        internal static bool EnumWindows(EnumProc proc, nint lParam) { return true; }
        internal static bool EnumChildWindows(nint parent, EnumProc proc, nint lParam) { return true; }
        internal static uint GetWindowThreadProcessId(nint hwnd, out uint pid) { pid = 0; return 0; }
        internal static int GetClassName(nint hwnd, StringBuilder into, int max) { return 0; }
        internal static bool IsWindow(nint hwnd) { return false; }
        internal static bool IsWindowVisible(nint hwnd) { return false; }
        internal static nint GetParent(nint hwnd) { return IntPtr.Zero; }
        internal static nint GetWindowLongPtr(nint hwnd, int index) { return IntPtr.Zero; }
        internal static nint GetModuleHandle(string name) { return IntPtr.Zero; }
        internal static nint GetFocus() { return IntPtr.Zero; }
        internal static nint SetFocus(nint hwnd) { return IntPtr.Zero; }
        internal static short GetAsyncKeyState(int key) { return 0; }
        internal static bool GetCursorPos(out POINT p) { p = default(POINT); return false; }
        internal static bool ScreenToClient(nint hwnd, ref POINT p) { return false; }
    }
}
