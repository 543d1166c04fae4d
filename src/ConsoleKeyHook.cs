using System.Runtime.InteropServices;

namespace AI_BUDDY;

// A global low-level keyboard hook.
//
// The guest is an ordinary window that keeps keyboard focus for itself, so a
// form above it would not see its keys. While a watched guest holds focus,
// this hook forwards each key press to the form and swallows the key, except
// the few keys that belong to Windows.
internal static class ConsoleKeyHook
{
    // Posted to the form for each key caught over a guest; wParam carries the
    // virtual key and lParam the guest window.
    public const int ForwardMessage = 0x8029;

    private const int WhKeyboardLl = 13;
    private const int KeyDown = 0x0100;
    private const int KeyUp = 0x0101;
    private const int SysKeyDown = 0x0104;
    private const int SysKeyUp = 0x0105;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    // PostMessage, not SendMessage: the hook must return without waiting on
    // the form's GUI thread.
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint windowHandle, int message, nint wParam, nint lParam);

    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot collect it while
    /// native code still holds the hook callback.
    /// </summary>
    private static HookProc? _proc;
    private static nint _hook;
    private static nint _form;

    // Only this hook thread touches these. Windows' key state is stale here and misses the
    // modifiers this hook swallows, so Alt and Ctrl are followed from the hook's own keys.
    private static bool _alt;
    private static bool _control;
    private static readonly HashSet<int> Passed = new();

    public static void Install(nint formHandle)
    {
        // Install is idempotent, and a zero form handle is refused. If SetWindowsHookEx fails,
        // _hook stays zero, so a later call can try again.
        if (_hook != nint.Zero || formHandle == nint.Zero)
        {
            return;
        }

        _form = formHandle;
        _proc = OnKey;
        // A low-level hook with thread id 0 is global and runs on this thread's message loop. This
        // thread must keep pumping messages, or every keystroke in the system is delayed.
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, nint.Zero, 0);
    }

    public static void Remove()
    {
        if (_hook == nint.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        _proc = null;
    }

    /// <summary>
    /// Watch and Forget may run on threads other than the hook's, so the set is only touched under
    /// this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly HashSet<nint> Guests = new();

    public static void Watch(nint guestHandle)
    {
        if (guestHandle == nint.Zero)
        {
            return;
        }
        lock (Gate)
        {
            Guests.Add(guestHandle);
        }
    }

    public static void Forget(nint guestHandle)
    {
        lock (Gate)
        {
            Guests.Remove(guestHandle);
        }
    }

    // Runs on every keystroke in the system, so it answers from a static set
    // of known guests and never enumerates windows: that would call back into
    // user32 from inside the hook and hang the system while it did.
    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code < 0 || _form == nint.Zero)
        {
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        int message = wParam.ToInt32();
        bool down = message is KeyDown or SysKeyDown;
        bool up = message is KeyUp or SysKeyUp;
        if (!down && !up)
        {
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        // The first field of KBDLLHOOKSTRUCT is the virtual key code.
        int virtualKey = Marshal.ReadInt32(lParam);
        if (virtualKey is 0x12 or 0xA4 or 0xA5) _alt = down; // Alt, left and right
        if (virtualKey is 0x11 or 0xA2 or 0xA3) _control = down; // Ctrl, left and right
        bool upOfPassed = up && Passed.Remove(virtualKey);

        nint focused = FocusedWindow();
        bool ours;
        lock (Gate)
        {
            ours = Guests.Contains(focused);
        }
        if (!ours)
        {
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        // The guest's own keys go to it. The up of a passed down reaches it too,
        // even with the modifier already released, so it never gets a key-down
        // it never saw the end of.
        if (down ? PassThrough(virtualKey) : upOfPassed)
        {
            if (down) Passed.Add(virtualKey);
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        // One message per press; the matching key-up is swallowed as well.
        if (down)
        {
            PostMessage(_form, ForwardMessage, virtualKey, focused);
        }
        // A nonzero return stops the key from reaching the guest or any later hook.
        return 1;
    }

    // Alt+F4 and Ctrl+Tab are window management, owned by Windows rather than
    // by a terminal, so letting them through costs nothing.
    private static bool PassThrough(int virtualKey)
    {
        if (_alt && virtualKey == 0x73) return true; // F4
        if (_control && virtualKey == 0x09) return true; // Tab
        return false;
    }

    // The window holding keyboard focus in the foreground thread.
    private static nint FocusedWindow()
    {
        // cbSize must be set to the struct size, or GetGUIThreadInfo fails.
        GuiThreadInfo info = new() { Size = Marshal.SizeOf<GuiThreadInfo>() };
        if (!GetGUIThreadInfo(0, ref info))
        {
            // Zero matches no watched guest, since Watch never adds zero, so a failed query lets
            // the key through.
            return nint.Zero;
        }
        return info.Focus;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    private struct GuiThreadInfo
    {
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft;
        public int CaretTop;
        public int CaretRight;
        public int CaretBottom;
    }
}
