/*
 * Detects a short tap of right CTRL anywhere in the system with a low-level keyboard hook. Install
 * sets the hook on its own background thread and keeps a message loop running there, since
 * low-level hook calls reach the installing thread through its messages. HookProc tracks when
 * right CTRL went down and whether another key came during the hold. On release, if the key was
 * held no more than 300 ms with no other key, it posts the callback to the dispatcher captured in
 * Install. Uninstall removes the hook and ends that loop. All state is static and shared by these
 * methods.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Ramble;

public static class HotkeyManager
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 256;
    private const int WM_KEYUP = 257;
    private const int WM_QUIT = 18;
    private const int VK_RCONTROL = 0xA3;
    /// <summary>
    /// Inclusive: a hold of exactly 300 ms still counts as a tap.
    /// </summary>
    private const double TAP_MAX_MS = 300; // key must be down < this long to count as tap

    private static IntPtr _hook = IntPtr.Zero;
    /// <summary>
    /// Keeps the delegate referenced so the garbage collector cannot free it while native code
    /// still holds its pointer.
    /// </summary>
    private static LowLevelKeyboardProc? _proc;
    private static Action? _callback;
    private static System.Windows.Threading.Dispatcher? _uiDispatcher;
    /// <summary>
    /// Set on the hook thread, so Uninstall can post WM_QUIT to that thread's loop.
    /// </summary>
    private static uint _hookThreadId;
    /// <summary>
    /// Zero means right CTRL is not currently held.
    /// </summary>
    private static long _pressTime;      // stopwatch tick when ctrl went down
    private static bool _comboFired;     // true if another key was pressed while ctrl held

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, LowLevelKeyboardProc cb, IntPtr hMod, uint tid);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr h, int n, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG m, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Matches the native message layout; it only receives messages for the loop, and no field is
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam;
                         public IntPtr lParam; public uint time; public int x; public int y; }

    /// <summary>
    /// Must be called on the UI thread, because the dispatcher captured here is where every tap
    /// callback runs.
    /// </summary>
    public static void Install(Action callback)
    {
        _callback = callback;
        _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // Lets Install block until the hook thread has tried to set the hook and read its error
        // code.
        var ready = new ManualResetEventSlim(false);
        var hookError = 0;
        var t = new Thread(() =>
        {
            _hookThreadId = GetCurrentThreadId();
            _proc = HookProc;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, IntPtr.Zero, 0);
            // The last error belongs to this thread, so it is read here.
            hookError = Marshal.GetLastWin32Error();
            ready.Set();
            if (_hook == IntPtr.Zero) return;

            // GetMessage returns 0 on WM_QUIT and -1 on error, so the loop ends on either.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        })
        { IsBackground = true, Name = "ramble-hook" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Waits up to two seconds. If _hook is still zero by then, whether from failure or delay,
        // Install throws with the captured error code.
        ready.Wait(2000);
        if (_hook == IntPtr.Zero)
            throw new InvalidOperationException(
                $"SetWindowsHookEx failed (error {hookError})");
    }

    /// <summary>
    /// Unhooks before ending the loop, and skips each step whose field is still zero, so calling it
    /// when nothing was installed does nothing.
    /// </summary>
    public static void Uninstall()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
        if (_hookThreadId != 0)
            PostThreadMessage(_hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
    }

    private static nint HookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            // The key code is the first 32-bit field of the structure passed in lParam.
            int vk = Marshal.ReadInt32(lParam);

            if (wParam == WM_KEYDOWN)
            {
                if (vk == VK_RCONTROL)
                {
                    // Only record press time on the first keydown (not auto-repeat)
                    if (_pressTime == 0)
                    {
                        // Held keys send repeated key-down messages; because _pressTime is already
                        // non-zero, only the first one is timed.
                        _pressTime = System.Diagnostics.Stopwatch.GetTimestamp();
                        _comboFired = false;
                    }
                }
                else if (_pressTime != 0)
                {
                    // Another key pressed while right-CTRL is held — it's a combo, not a tap
                    _comboFired = true;
                }
            }
            else if (wParam == WM_KEYUP && vk == VK_RCONTROL)
            {
                if (_pressTime != 0)
                {
                    // Converts stopwatch ticks to milliseconds. Example: 2,000,000 ticks at a
                    // frequency of 10,000,000 gives 200 ms, which is a tap.
                    double heldMs = (System.Diagnostics.Stopwatch.GetTimestamp() - _pressTime)
                                    * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    bool fired = _comboFired;
                    // Cleared before dispatch, so the next press starts fresh whatever the
                    // callback does.
                    _pressTime = 0;
                    _comboFired = false;

                    if (heldMs <= TAP_MAX_MS && !fired)
                        _uiDispatcher!.BeginInvoke(_callback!);
                }
            }
        }
        // Every path ends here, so keys are passed on to other hooks and applications.
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
