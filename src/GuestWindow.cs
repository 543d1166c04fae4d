/*
 * Moves a console window between the desktop and a panel of this app through user32 and kernel32
 * calls. FindConsole locates the window by its title, and TryEmbed records its style, extended
 * style and screen bounds in a GuestPlacement, strips the frame and reparents it; ReleaseToDesktop
 * later replays that placement. The font is set in two ways: registry keys written before the
 * console opens, and SetConsolePointFont on a live console. That method attaches this process to
 * one candidate's console at a time and detaches again, so attaching calls must not overlap.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace AI_BUDDY;

// The Win32 side of embedding a console window in a tab: finding it by its title token, making
// it a borderless child and handing it back, sizing, showing, closing, and its font.
internal static class GuestWindow
{
    /// <summary>
    /// Win32 index and flag values. The style masks are long, not int, because bits such as
    /// 0x80000000 do not fit in a signed int, and they are combined with the ToInt64 of the current
    /// style.
    /// </summary>
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const long WsChild = 0x40000000;
    private const long WsPopup = 0x80000000;
    private const long WsCaption = 0x00C00000;
    private const long WsThickFrame = 0x00040000;
    private const long WsSysMenu = 0x00080000;
    private const long WsMinimizeBox = 0x00020000;
    private const long WsMaximizeBox = 0x00010000;
    private const long WsExAppWindow = 0x00040000;
    private const long WsExWindowEdge = 0x00000100;
    private const long WsExClientEdge = 0x00000200;
    private const int SwHide = 0;
    private const int SwShow = 5;
    private const int WmClose = 0x0010;
    /// <summary>
    /// CreateFile arguments that open the console's output buffer, CONOUT$, for reading and writing
    /// while other handles share it.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const int FontFamilyModern = 0x36;
    private const int FontWeightNormal = 400;
    private const string FontFace = "Consolas";

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetParent(nint child, nint newParent);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(nint window, int x, int y, int width, int height, bool repaint);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList(uint[] processIds, uint count);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCurrentConsoleFontEx(nint output, bool maximumWindow, ref ConsoleFontInfoEx font);

    /// <summary>The first top-level window whose title holds the token, or zero.</summary>
    public static nint FindConsole(Process host, string titleToken)
    {
        nint found = nint.Zero;
        StringBuilder title = new(512);
        // The callback returns false to stop at the first match and true to go on, and windows
        // with an empty title are skipped. Contains is a case-sensitive ordinal match, so the
        // token must appear in the title exactly as written.
        EnumWindows((window, _) =>
        {
            // The one buffer is reused for every window, so it is cleared before each read.
            title.Clear();
            if (GetWindowText(window, title, title.Capacity) > 0
                && title.ToString().Contains(titleToken))
            {
                found = window;
                return false;
            }
            return true;
        }, nint.Zero);
        return found;
    }

    /// <summary>
    /// Makes the guest a borderless child of the host panel. Its earlier style and bounds come
    /// back in the placement, for ReleaseToDesktop.
    /// </summary>
    public static bool TryEmbed(nint guest, nint parent, out GuestPlacement original)
    {
        original = default;
        if (!IsWindow(guest) || !GetWindowRect(guest, out Rect bounds))
        {
            return false;
        }

        // Width and height come from the screen rectangle, so the window can be put back at the
        // same size; for example Left 100 and Right 900 give Width 800.
        original = new GuestPlacement
        {
            Handle = guest,
            Style = GetWindowLongPtr(guest, GwlStyle),
            ExStyle = GetWindowLongPtr(guest, GwlExStyle),
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Right - bounds.Left,
            Height = bounds.Bottom - bounds.Top,
        };
        // Clears the popup, caption, sizing frame, system menu and minimize and maximize bits and
        // sets the child bit, so the console draws no frame inside the panel.
        long style = (original.Style.ToInt64() & ~(WsPopup | WsCaption | WsThickFrame | WsSysMenu | WsMinimizeBox | WsMaximizeBox)) | WsChild;
        // Also clears the app-window bit and both edge bits.
        long exStyle = original.ExStyle.ToInt64() & ~(WsExAppWindow | WsExWindowEdge | WsExClientEdge);
        SetWindowLongPtr(guest, GwlStyle, (nint)style);
        SetWindowLongPtr(guest, GwlExStyle, (nint)exStyle);
        // Styles are changed before reparenting. When SetParent fails they are put back, so the
        // window stays a normal framed top-level window.
        if (SetParent(guest, parent) == nint.Zero)
        {
            SetWindowLongPtr(guest, GwlStyle, original.Style);
            SetWindowLongPtr(guest, GwlExStyle, original.ExStyle);
            return false;
        }
        return true;
    }

    /// <summary>Puts the guest back on the desktop with its own frame, where it was.</summary>
    public static void ReleaseToDesktop(GuestPlacement original)
    {
        if (!IsAlive(original.Handle))
        {
            return;
        }
        // A zero parent makes the window top-level again. The saved styles come back after that,
        // then the saved screen bounds, and ShowWindow makes it visible in case SetVisible had
        // hidden it.
        SetParent(original.Handle, nint.Zero);
        SetWindowLongPtr(original.Handle, GwlStyle, original.Style);
        SetWindowLongPtr(original.Handle, GwlExStyle, original.ExStyle);
        MoveWindow(original.Handle, original.Left, original.Top, original.Width, original.Height, true);
        ShowWindow(original.Handle, SwShow);
    }

    /// <summary>Sizes the guest to the given area of its parent.</summary>
    public static void FitConsoleGrid(nint guest, int left, int top, int width, int height)
    {
        // Once embedded, coordinates are relative to the parent's client area. An empty or
        // negative size is ignored rather than shrinking the console to nothing.
        if (width > 0 && height > 0)
        {
            MoveWindow(guest, left, top, width, height, true);
        }
    }

    public static void SetVisible(nint guest, bool visible)
    {
        ShowWindow(guest, visible ? SwShow : SwHide);
    }

    public static bool IsAlive(nint guest) => guest != nint.Zero && IsWindow(guest);

    public static bool TryGetClientPixels(nint window, out int width, out int height)
    {
        width = 0;
        height = 0;
        // On failure both sizes stay zero. A window with an empty client area also reports false,
        // though its sizes are still set.
        if (window == nint.Zero || !GetClientRect(window, out Rect client))
        {
            return false;
        }
        width = client.Right - client.Left;
        height = client.Bottom - client.Top;
        return width > 0 && height > 0;
    }

    /// <summary>Asks the console to close and ends the host process with everything it started.</summary>
    public static void CloseAndKill(nint guest, Process host)
    {
        if (IsAlive(guest))
        {
            // WM_CLOSE is posted, not sent, so this does not wait for the console. The kill right
            // after it ends the host and its children whether or not the close was handled.
            PostMessage(guest, WmClose, nint.Zero, nint.Zero);
        }
        try
        {
            if (!host.HasExited)
            {
                host.Kill(entireProcessTree: true);
            }
        }
        catch (Exception)
        {
            // Already gone, or not ours to end.
        }
    }

    /// <summary>
    /// The console keeps its font in HKCU\Console, under a key named by the window title and one
    /// named by the executable path (backslashes as underscores). Both are written before the
    /// window with that title exists.
    /// </summary>
    public static void WriteConsoleFontProperties(string title, string executable, int fontPoints)
    {
        // Each call writes two keys. For example, C:\Windows\System32\cmd.exe gives the key
        // C:_Windows_System32_cmd.exe beside the title's key.
        foreach (string keyName in new[] { title, executable.Replace('\\', '_') })
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Console\" + keyName);
            key.SetValue("FaceName", FontFace, RegistryValueKind.String);
            key.SetValue("FontFamily", FontFamilyModern, RegistryValueKind.DWord);
            key.SetValue("FontWeight", FontWeightNormal, RegistryValueKind.DWord);
            // FontSize holds the pixel height in the high word, with zero in the low word. For
            // example, 16 points gives 16 * 96 / 72 = 21.33, rounded to 21, and is stored as 21 <<
            // 16 = 1376256. Points out of range are normalized first, so 0 also gives 21.
            key.SetValue("FontSize", PixelHeight(fontPoints) << 16, RegistryValueKind.DWord);
        }
    }

    /// <summary>The title's key is only needed while the window opens.</summary>
    public static void DeleteConsoleTitleProperties(string title)
    {
        try
        {
            // Passing false means a missing key raises no error; any other failure is swallowed
            // below.
            Registry.CurrentUser.DeleteSubKeyTree(@"Console\" + title, false);
        }
        catch (Exception)
        {
            // Nothing to delete, or no registry.
        }
    }

    /// <summary>Sets the font of the live console, through the first candidate that attaches.</summary>
    public static bool SetConsolePointFont(nint guest, int fontPoints)
    {
        // ConsoleProcessCandidates returns a finished list, so its own attach and detach are over
        // before this loop attaches again.
        foreach (int candidate in ConsoleProcessCandidates(guest))
        {
            // A process can be attached to only one console at a time, so any current one is freed
            // before AttachConsole.
            FreeConsole();
            if (!AttachConsole((uint)candidate))
            {
                continue;
            }
            // While this process is attached, CONOUT$ opens the active screen buffer of that
            // console.
            nint output = CreateFile("CONOUT$", GenericRead | GenericWrite, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
            try
            {
                // -1 is INVALID_HANDLE_VALUE. A continue here still runs the finally block, which
                // detaches before the next candidate.
                if (output == nint.Zero || output == -1)
                {
                    continue;
                }
                // Size must hold the structure's marshalled size, and FontIndex and FontWidth stay
                // zero. For example, 12 points gives a FontHeight of 12 * 96 / 72 = 16 pixels.
                ConsoleFontInfoEx font = new()
                {
                    Size = Marshal.SizeOf<ConsoleFontInfoEx>(),
                    FontHeight = (short)PixelHeight(fontPoints),
                    FontFamily = FontFamilyModern,
                    FontWeight = FontWeightNormal,
                    FaceName = FontFace,
                };
                // The result of the first candidate that attaches and opens CONOUT$ is returned; a
                // false from SetCurrentConsoleFontEx does not move on to the next candidate.
                return SetCurrentConsoleFontEx(output, false, ref font);
            }
            finally
            {
                // The handle is closed before FreeConsole, so nothing of the attached console
                // stays open in this process.
                if (output != nint.Zero && output != -1)
                {
                    CloseHandle(output);
                }
                FreeConsole();
            }
        }
        return false;
    }

    /// <summary>
    /// The process that owns the console window first, then the other processes attached to that
    /// console; never this process.
    /// </summary>
    public static IEnumerable<int> ConsoleProcessCandidates(nint consoleWindow)
    {
        List<int> candidates = [];
        if (consoleWindow == nint.Zero)
        {
            return candidates;
        }
        GetWindowThreadProcessId(consoleWindow, out uint owner);
        // When no owner id comes back, the list stays empty.
        if (owner == 0)
        {
            return candidates;
        }
        candidates.Add((int)owner);

        // Attaching to the owner's console only serves to list the processes that share it; the
        // process detaches again straight away.
        FreeConsole();
        if (AttachConsole(owner))
        {
            // There is room for 64 ids, and at most 64 are read whatever count reports.
            uint[] attached = new uint[64];
            uint count = GetConsoleProcessList(attached, (uint)attached.Length);
            FreeConsole();
            // This process was itself attached while the list was taken, so its id is left out,
            // along with the owner, which is already first.
            int self = Process.GetCurrentProcess().Id;
            foreach (uint id in attached.Take((int)Math.Min(count, (uint)attached.Length)))
            {
                if (id != owner && id != self)
                {
                    candidates.Add((int)id);
                }
            }
        }
        return candidates;
    }

    /// <summary>Console font sizes are pixel heights at 96 DPI.</summary>
    private static int PixelHeight(int fontPoints) =>
        (int)Math.Round(AppSettings.NormalizeFontPoints(fontPoints) * 96 / 72.0);

    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>CONSOLE_FONT_INFOEX, 84 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ConsoleFontInfoEx
    {
        /// <summary>
        /// FaceName is marshalled inline as 32 UTF-16 characters, which is 64 of the structure's
        /// bytes.
        /// </summary>
        public int Size;
        public int FontIndex;
        public short FontWidth;
        public short FontHeight;
        public int FontFamily;
        public int FontWeight;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }
}
