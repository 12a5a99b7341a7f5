using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace JalraRio
{
    /// <summary>
    /// 本机输入：全局低级键鼠钩子（WH_KEYBOARD_LL / WH_MOUSE_LL）维护 State 的按键与鼠标键，
    /// 每次变化触发 InputChanged；每帧 PollKeyboardMouse 取光标位置，PollGamepad 读 XInput。
    /// 钩子装在 InputHub 自己的后台线程上（Dispatcher 消息循环），回调与 InputChanged 都在该线程，
    /// UI 线程忙时也不会拖到系统的钩子超时；按键集合每次变化换成新集合，每帧读它的线程不会撞上改写。
    /// </summary>
    public class InputHub
    {
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;
        const int WM_MOUSEWHEEL = 0x20A, WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C;

        public event Action InputChanged;
        public InputState State = new InputState();
        public bool LocalInput { get; set; } = true;

        IntPtr kbHook = IntPtr.Zero, msHook = IntPtr.Zero;
        Dispatcher hookLoop;
        // 委托必须一直被引用，钩子存在期间不能被 GC 回收
        Native.HookProc kbProc, msProc;
        double deadzone = 0.2;
        uint padIndex;
        bool xinputMissing;
        int padRetryAt;

        public void SetDeadzonePercent(int p) { deadzone = Math.Max(0, Math.Min(95, p)) / 100.0; }
        // 配置里的手柄号从 1 开始，XInput 槽位为 0..3
        public void SetGamepadId(int id) { padIndex = (uint)Math.Max(0, Math.Min(3, id - 1)); padRetryAt = 0; }

        public void Start()
        {
            if (hookLoop != null) return;
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                hookLoop = Dispatcher.CurrentDispatcher;
                IntPtr mod = Marshal.GetHINSTANCE(typeof(InputHub).Module);
                kbProc = KeyboardProc; msProc = MouseProc;
                kbHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, kbProc, mod, 0);
                msHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, msProc, mod, 0);
                if (kbHook == IntPtr.Zero || msHook == IntPtr.Zero) Log.W("全局钩子安装失败: " + Marshal.GetLastWin32Error());
                ready.Set();
                Dispatcher.Run();
                if (kbHook != IntPtr.Zero) Native.UnhookWindowsHookEx(kbHook);
                if (msHook != IntPtr.Zero) Native.UnhookWindowsHookEx(msHook);
                kbHook = msHook = IntPtr.Zero;
            }) { IsBackground = true, Name = "InputHook" };
            t.Start();
            ready.WaitOne();
        }

        // 结束钩子线程的消息循环，线程退出前卸钩子
        public void Stop()
        {
            Dispatcher d = hookLoop; hookLoop = null;
            if (d != null) d.InvokeShutdown();
        }

        // 左右 Shift/Ctrl/Alt 统一成通用键码（配置里用 16/17/18）
        static ushort Generic(int vk)
        {
            if (vk == 0xA0 || vk == 0xA1) return 0x10;
            if (vk == 0xA2 || vk == 0xA3) return 0x11;
            if (vk == 0xA4 || vk == 0xA5) return 0x12;
            return (ushort)vk;
        }

        IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                int msg = (int)wParam;
                ushort vk = Generic(Marshal.ReadInt32(lParam));   // KBDLLHOOKSTRUCT.vkCode
                var keys = new HashSet<ushort>(State.keysDown);
                bool changed = false;
                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) changed = keys.Add(vk);
                else if (msg == WM_KEYUP || msg == WM_SYSKEYUP) changed = keys.Remove(vk);
                if (changed) { State.keysDown = keys; Raise(); }
            }
            return Native.CallNextHookEx(kbHook, code, wParam, lParam);
        }

        IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                int msg = (int)wParam;
                // MSLLHOOKSTRUCT: pt.x, pt.y, mouseData（高 16 位为滚轮量或 X 键号）
                short hi = (short)(Marshal.ReadInt32(lParam, 8) >> 16);
                bool changed = true;
                if (msg == WM_LBUTTONDOWN) State.mouseLeft = true;
                else if (msg == WM_LBUTTONUP) State.mouseLeft = false;
                else if (msg == WM_RBUTTONDOWN) State.mouseRight = true;
                else if (msg == WM_RBUTTONUP) State.mouseRight = false;
                else if (msg == WM_XBUTTONDOWN) State.mouseSide = true;
                else if (msg == WM_XBUTTONUP) State.mouseSide = false;
                else if (msg == WM_MOUSEWHEEL) State.mouseWheelDelta = hi;
                else changed = false;
                if (changed) Raise();
            }
            return Native.CallNextHookEx(msHook, code, wParam, lParam);
        }

        void Raise()
        {
            Action h = InputChanged;
            if (h != null) { try { h(); } catch (Exception e) { Log.W("输入回调失败: " + e.Message); } }
        }

        public void PollKeyboardMouse()
        {
            Native.POINT p;
            if (Native.GetCursorPos(out p)) { State.mouseX = p.X; State.mouseY = p.Y; }
            // 安全桌面（Ctrl+Alt+Del、Win+L、UAC）上的松开不经过钩子：到钩子线程上（钩子回调之间，
            // 系统键状态已更新）把系统已不报按下的键与鼠标键放掉
            Dispatcher d = hookLoop;
            if (d != null && (State.keysDown.Count > 0 || State.mouseLeft || State.mouseRight || State.mouseSide))
                d.BeginInvoke(new Action(DropReleased));
        }

        static bool Down(int vk) { return (Native.GetAsyncKeyState(vk) & 0x8000) != 0; }

        void DropReleased()
        {
            // 通用码 16/17/18 查的正是左右任一 Shift/Ctrl/Alt
            var keys = new HashSet<ushort>(State.keysDown);
            bool changed = keys.RemoveWhere(k => !Down(k)) > 0;
            if (changed) State.keysDown = keys;
            // 系统键状态是物理键，左右互换时钩子报的是逻辑键：两键都松开才放掉左右键
            bool lr = Down(0x01) || Down(0x02);
            if (State.mouseLeft && !lr) { State.mouseLeft = false; changed = true; }
            if (State.mouseRight && !lr) { State.mouseRight = false; changed = true; }
            if (State.mouseSide && !Down(0x05) && !Down(0x06)) { State.mouseSide = false; changed = true; }
            if (changed) Raise();
        }

        public void PollGamepad()
        {
            // padRetryAt 为 0 表示没有待等的重试（TickCount 约 24.9 天后为负，不能只比大小）
            if (xinputMissing || (padRetryAt != 0 && Environment.TickCount - padRetryAt < 0)) return;
            Native.XINPUT_STATE xs = new Native.XINPUT_STATE();
            int r;
            try { r = Native.XInputGetState(padIndex, ref xs); }
            catch (Exception e) { xinputMissing = true; Log.W("XInput 不可用: " + e.Message); State.gamepadOn = false; return; }
            if (r != 0)
            {
                // 未连接时每秒重试一次（断开的槽位查询开销大）
                State.gamepadOn = false; State.gamepadButtons = 0;
                State.stickLX = State.stickLY = State.stickRX = State.stickRY = State.triggerL = State.triggerR = 0;
                padRetryAt = Environment.TickCount + 1000;
                return;
            }
            padRetryAt = 0;
            State.gamepadOn = true;
            State.gamepadButtons = xs.wButtons;
            ApplyDeadzone(xs.sThumbLX, xs.sThumbLY, deadzone, out State.stickLX, out State.stickLY);
            ApplyDeadzone(xs.sThumbRX, xs.sThumbRY, deadzone, out State.stickRX, out State.stickRY);
            State.triggerL = xs.bLeftTrigger / 255.0;
            State.triggerR = xs.bRightTrigger / 255.0;
        }

        /// <summary>
        /// 圆形死区：幅度不到 dz 归零，其余按 (幅度-dz)/(1-dz) 重新映射到 0..1，方向不变。
        /// 输出 y 向下为正（与画布坐标一致，XInput 原始值向上为正）。
        /// </summary>
        public static void ApplyDeadzone(short rx, short ry, double dz, out double x, out double y)
        {
            double fx = Math.Max(-1, rx / 32767.0), fy = Math.Max(-1, ry / 32767.0);
            double m = Math.Sqrt(fx * fx + fy * fy);
            if (m <= dz || m == 0) { x = 0; y = 0; return; }
            double k = Math.Min(1, (m - dz) / (1 - dz)) / m;
            x = fx * k; y = -fy * k;
        }
    }
}
