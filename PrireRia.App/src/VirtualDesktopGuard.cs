/*
 * Start creates one background thread that installs a low-level keyboard hook and then pumps
 * messages, which the hook needs in order to be called. Stop posts WM_QUIT to that thread, ending
 * its GetMessage loop so that it unhooks itself. Enabled only flips a volatile flag that OnKey
 * reads, so locking and unlocking never touch the hook. Gate serializes Start and Stop, and a
 * second Start while the thread exists does nothing.
 */
using System.Runtime.InteropServices;

namespace PrireRia.App;

/// <summary>
/// Keeps a locked pupil on the desktop the shutter covers: while Enabled, a low-level keyboard hook
/// swallows the virtual-desktop keys (Win+Tab, Win+Ctrl+Left/Right/D/F4). Start installs the hook
/// on its own thread; Stop removes it.
/// </summary>
public static class VirtualDesktopGuard
{
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_QUIT = 0x0012;
    private const int VK_TAB = 0x09, VK_CONTROL = 0x11, VK_LEFT = 0x25, VK_RIGHT = 0x27, VK_D = 0x44, VK_F4 = 0x73, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")] private static extern nint SetWindowsHookEx(int idHook, HookProc fn, nint hMod, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern int GetMessage(out Msg msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; }

    private static readonly HookProc Proc = OnKey; // kept alive for the hook's lifetime
    private static readonly object Gate = new();
    private static Thread? _thread;
    private static uint _threadId;
    private static volatile bool _enabled;

    public static bool Enabled { set => _enabled = value; }

    public static void Start()
    {
        lock (Gate)
        {
            if (_thread != null) return;
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                // Read on the hook thread itself so that Stop can post WM_QUIT to it.
                _threadId = GetCurrentThreadId();
                // Thread id 0 hooks input for the whole desktop, not just this process.
                var hook = SetWindowsHookEx(WH_KEYBOARD_LL, Proc, GetModuleHandle(null), 0);
                ready.Set();
                // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the loop;
                // the hook callbacks run inside this call.
                while (GetMessage(out _, 0, 0, 0) > 0) { }
                if (hook != 0) UnhookWindowsHookEx(hook);
            }) { IsBackground = true, Name = "VirtualDesktopGuard" };
            _thread.Start();
            // Waits at most two seconds for the hook to be set; Start returns even if the thread
            // has not got that far.
            ready.Wait(TimeSpan.FromSeconds(2));
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            // Cleared first, so Stop always leaves keys unblocked, even when no thread was
            // started.
            _enabled = false;
            if (_thread == null) return;
            PostThreadMessage(_threadId, WM_QUIT, 0, 0);
            // Join waits at most two seconds, and _thread is cleared either way, so a later Start
            // makes a new thread.
            _thread.Join(TimeSpan.FromSeconds(2));
            _thread = null;
        }
    }

    private static nint OnKey(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must be passed on untouched; only key-down messages are examined, so
        // key-ups always pass.
        if (nCode >= 0 && _enabled && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            // The first field of the KBDLLHOOKSTRUCT at lParam is the virtual-key code.
            var vk = Marshal.ReadInt32(lParam);
            // The high bit of GetAsyncKeyState is set while the key is down, which makes the short
            // negative.
            var win = GetAsyncKeyState(VK_LWIN) < 0 || GetAsyncKeyState(VK_RWIN) < 0;
            var ctrl = GetAsyncKeyState(VK_CONTROL) < 0;
            // Win+Tab is blocked with or without Ctrl, but Left, Right, D and F4 only with both
            // Win and Ctrl held, so Ctrl+D or Win+D alone still pass. Returning nonzero keeps the
            // key from reaching later hooks and the focused window.
            if (win && (vk == VK_TAB || ctrl && vk is VK_LEFT or VK_RIGHT or VK_D or VK_F4)) return 1;
        }
        // CallNextHookEx ignores its hook handle argument, so 0 is enough.
        return CallNextHookEx(0, nCode, wParam, lParam);
    }
}
