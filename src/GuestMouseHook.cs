/*
 * Tracks a set of guest window handles and installs a low-level mouse hook that checks every mouse
 * move against them. When the cursor crosses into a visible watched window's screen rectangle, the
 * hook posts EnterMessage to the registered form, passing that guest's handle. Leaving a guest
 * only clears the tracked state and posts nothing. Install must run first, and Remove undoes it.
 * Watch and Forget edit the shared set under a lock, because the hook callback reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace AI_BUDDY
{
    // Mouse-enter detection by a low-level mouse hook. Every mouse move is
    // checked against the watched guest windows, and the form is posted one
    // message per entry into a guest.
    internal static class GuestMouseHook
    {
        public const int EnterMessage = 0x802A; // WM_APP + 42; WParam = the entered guest window handle

        private const int WhMouseLl = 14;
        private const int MouseMove = 0x0200;

        private delegate nint HookProc(int code, nint wParam, nint lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseHookInfo
        {
            public int X;
            public int Y;
            public int MouseData;
            public int Flags;
            public int Time;
            public nint Extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(nint hook);

        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint windowHandle, int message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint windowHandle, out Rect rect);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint windowHandle);

        private static readonly object Gate = new();
        private static readonly HashSet<nint> Guests = new();
        /// <summary>
        /// Kept in a static field so the delegate handed to SetWindowsHookEx stays reachable and is
        /// not collected while native code still calls it.
        /// </summary>
        private static HookProc _proc;
        private static nint _hook;
        private static nint _form;
        private static nint _inside; // guest under the cursor right now

        public static void Install(nint formHandle)
        {
            // A second Install, or a zero form handle, does nothing; if SetWindowsHookEx fails,
            // _hook stays zero and Install can be tried again.
            if (_hook != IntPtr.Zero || formHandle == IntPtr.Zero) return;
            _form = formHandle;
            _proc = OnMouse;
            _hook = SetWindowsHookEx(WhMouseLl, _proc, IntPtr.Zero, 0);
        }

        public static void Remove()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            _proc = null;
            // With _inside cleared, the first move into a guest after a reinstall posts an enter
            // again.
            _inside = IntPtr.Zero;
        }

        public static void Watch(nint guestHandle)
        {
            if (guestHandle == IntPtr.Zero) return;
            lock (Gate) Guests.Add(guestHandle); // Guests is shared with the hook thread
        }

        public static void Forget(nint guestHandle)
        {
            lock (Gate) Guests.Remove(guestHandle);
            // Clearing this keeps the tracked state from naming a window that is no longer
            // watched.
            if (_inside == guestHandle) _inside = IntPtr.Zero;
        }

        // Posts to the form only on transitions into a guest.
        private static nint OnMouse(int code, nint wParam, nint lParam)
        {
            // Negative codes are passed straight on, and only WM_MOUSEMOVE is examined; button
            // messages are not inspected.
            if (code < 0 || _form == IntPtr.Zero || wParam.ToInt32() != MouseMove)
            {
                return CallNextHookEx(_hook, code, wParam, lParam);
            }
            var info = Marshal.PtrToStructure<MouseHookInfo>(lParam);
            var inside = GuestUnder(info.X, info.Y);
            // Desktop to guest A posts once for A, and further moves inside A post nothing. Moving
            // from A to B posts for B. Moving from A back to the desktop sets _inside to zero
            // silently.
            if (inside != _inside)
            {
                _inside = inside;
                if (inside != IntPtr.Zero)
                {
                    PostMessage(_form, EnterMessage, inside, IntPtr.Zero);
                }
            }
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        private static nint GuestUnder(int pixelX, int pixelY)
        {
            nint[] watched;
            // The set is copied under the lock so the window calls below run without holding it.
            // Where watched windows overlap, the first one in set order wins.
            lock (Gate) watched = Guests.ToArray();
            foreach (var handle in watched)
            {
                // Right and Bottom are exclusive: a rectangle from 100 to 200 covers x 100 through
                // 199. Hidden guests never match.
                if (IsWindowVisible(handle)
                    && GetWindowRect(handle, out var rect)
                    && pixelX >= rect.Left && pixelX < rect.Right
                    && pixelY >= rect.Top && pixelY < rect.Bottom)
                {
                    return handle;
                }
            }
            return IntPtr.Zero;
        }
    }
}
