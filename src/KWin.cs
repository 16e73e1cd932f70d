using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// Window chrome of the Windows player (user32). Does nothing where there is no such window.
public static class KWin
{
    [DllImport("user32")] static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32")] static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32")] static extern bool ReleaseCapture();
    [DllImport("user32")] static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32")] static extern int GetSystemMetrics(int i);

    const int GWL_STYLE = -16, FRAME = 0x00C00000 | 0x00040000;   // WS_CAPTION | WS_THICKFRAME
    const uint NOSIZE = 1, NOMOVE = 2, NOZORDER = 4, FRAMECHANGED = 0x20;
    // The resolution switch lands a few frames later, so the "Later" calls wait before touching the window.
    const int LATER_MS = 300;

    /// The player's main window; zero where there is none (not Windows, or no window).
    static IntPtr Win => OperatingSystem.IsWindows() ? Process.GetCurrentProcess().MainWindowHandle : IntPtr.Zero;

    public static void SetBorderless(bool on)
    {
        var h = Win; if (h == IntPtr.Zero) return;
        int st = GetWindowLong(h, GWL_STYLE);
        SetWindowLong(h, GWL_STYLE, on ? st & ~FRAME : st | FRAME);
        SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, NOSIZE | NOMOVE | NOZORDER | FRAMECHANGED);
    }

    public static void BorderlessLater() { if (Win != IntPtr.Zero) Task.Delay(LATER_MS).ContinueWith(_ => SetBorderless(true)); }

    public static void CenterLater(int w, int h)
    {
        if (Win == IntPtr.Zero) return;
        Task.Delay(LATER_MS).ContinueWith(_ =>
        {
            var hw = Win; if (hw == IntPtr.Zero) return;
            // SM_CXSCREEN / SM_CYSCREEN: the primary screen.
            SetWindowPos(hw, IntPtr.Zero, (GetSystemMetrics(0) - w) / 2, (GetSystemMetrics(1) - h) / 2, 0, 0, NOSIZE | NOZORDER);
        });
    }

    /// Brings the other running copy of the program to the front.
    public static void FocusOther()
    {
        if (!OperatingSystem.IsWindows()) return;
        var me = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(me.ProcessName))
            if (p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero)
            { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); return; }   // SW_RESTORE
    }

    public static void Minimize() { var h = Win; if (h != IntPtr.Zero) ShowWindow(h, 6); }   // SW_MINIMIZE

    /// Hands the press to Windows as a caption drag (WM_NCLBUTTONDOWN, HTCAPTION).
    public static void Drag()
    {
        var h = Win; if (h == IntPtr.Zero) return;
        ReleaseCapture();
        SendMessage(h, 0xA1, (IntPtr)2, IntPtr.Zero);
    }
}
