/*
 * Declares the Win32 and XInput entry points other code calls through these static members:
 * low-level keyboard and mouse hooks, cursor position, asynchronous key state, and gamepad
 * polling.
 */
using System;
using System.Runtime.InteropServices;

namespace JalraRio
{
public static class Native
{
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;

    /// <summary>
    /// Any delegate passed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed, or the garbage collector can reclaim it while Windows still calls it.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    public static extern IntPtr SetWindowsHookEx(int id, HookProc cb, IntPtr hMod, uint tid);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern IntPtr SetWindowsHookExW(int id, HookProc cb, IntPtr hMod, uint tid);

    // ---- XInput 手柄 ----
    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public ushort wButtons;
        public byte bLeftTrigger, bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    /// <summary>
    /// A return of zero means the controller at that index is connected and the state was filled.
    /// </summary>
    [DllImport("XInput9_1_0.dll")]
    public static extern int XInputGetState(uint index, ref XINPUT_STATE state);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);
}
}
