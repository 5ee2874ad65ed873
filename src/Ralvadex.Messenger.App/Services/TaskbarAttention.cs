using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ralvadex.Messenger.App.Services;

/// <summary>Мигание кнопки окна на панели задач (FlashWindowEx), пока окно не станет активным.</summary>
public static class TaskbarAttention
{
    private const uint FlashStop = 0;
    private const uint FlashAll = 3;
    /// <summary>
    /// FlashAll flashes caption and taskbar button. FlashTimerNoForeground keeps flashing until the
    /// window comes to the foreground.
    /// </summary>
    private const uint FlashTimerNoForeground = 12;

    public static void FlashUntilForeground(Window w) => Flash(w, FlashAll | FlashTimerNoForeground);

    public static void Stop(Window w) => Flash(w, FlashStop);

    private static void Flash(Window w, uint flags)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // The handle is zero until the window has been shown once, and then there is nothing to
        // flash.
        if (hwnd == 0)
            return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Hwnd = hwnd,
            Flags = flags,
        };
        // Size must hold the struct size. Count and Timeout stay 0, so the system's default flash
        // rate is used.
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
