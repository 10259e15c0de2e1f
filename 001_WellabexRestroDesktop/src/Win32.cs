using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Wellabex.Restro.Desktop;

/// <summary>The few Windows calls WPF does not make.</summary>
internal static class Win32
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string title);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int how);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo { public uint Size; public IntPtr Hwnd; public uint Flags; public uint Count; public uint Timeout; }

    /// <summary>The open window of that title comes to the front, restored if it was minimised. Runs before
    /// any WPF application exists.</summary>
    public static void BringForward(string windowTitle)
    {
        var hwnd = FindWindow(null, windowTitle);
        if (hwnd == IntPtr.Zero) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);   // SW_RESTORE
        SetForegroundWindow(hwnd);
    }

    /// <summary>The caption and the taskbar button flash until the window comes to the front.</summary>
    public static void Flash(IntPtr hwnd)
    {
        // FLASHW_ALL (3) | FLASHW_TIMERNOFG (12)
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Hwnd = hwnd, Flags = 3 | 12 };
        FlashWindowEx(ref info);
    }

    /// <summary>A link opened by whatever Windows opens it with; a failure is logged.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("not opened: " + url, e); }
    }
}
