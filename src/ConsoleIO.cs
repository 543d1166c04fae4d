/*
 * Drives another process's console through kernel32. Each public operation walks the candidate
 * console processes for a window: it detaches this process from any console, attaches to the
 * candidate, opens CONIN$ or CONOUT$, acts, then closes the handles and detaches again. Keystrokes
 * are written as key-down and key-up input records. Clicks become a mouse move, press and release
 * in cell coordinates computed from the client pixel size and the visible window rectangle. Reads
 * copy the visible rows as text, and a candidate that fails to attach or open is skipped for the
 * next.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AI_BUDDY;

// Delivers keystrokes and clicks to the console child and puts click coordinates
// back into the terminal's real cell space.
internal static class ConsoleIO
{
    /// <summary>
    /// Access, share and creation values used to open the attached console's CONIN$ and CONOUT$
    /// devices.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 0x00000003;
    /// <summary>
    /// Event type tags for the native input record: KeyEvent selects the key fields of InputRecord,
    /// MouseEvent the mouse fields.
    /// </summary>
    private const ushort KeyEvent = 0x0001;
    private const ushort VirtualKeyReturn = 0x0D;
    private const ushort MouseEvent = 0x0002;
    /// <summary>
    /// Event flag that marks a mouse record as a movement rather than a button change.
    /// </summary>
    private const uint MouseMoved = 0x0001;

    /// <summary>
    /// Attaching fails while this process already has a console, which is why every attempt calls
    /// FreeConsole first.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WriteConsoleInput(nint inputHandle, InputRecord[] records, uint length, out uint written);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleScreenBufferInfo(nint outputHandle, out ScreenBufferInfo info);

    /// <summary>
    /// Copies up to length characters of one buffer row, starting at readCoord, into buffer;
    /// charsRead reports how many were copied.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ReadConsoleOutputCharacter(nint outputHandle, StringBuilder buffer, uint length, Coord readCoord, out uint charsRead);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint virtualKey, uint mapType);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);

    /// <summary>
    /// Translates a virtual key plus a 256-byte key state array into the characters it would type;
    /// a positive return is the number of characters written.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int ToUnicode(uint virtualKey, uint scanCode, byte[] keyboardState, StringBuilder buffer, int bufferSize, uint flags);

    // Typed text becomes one key-down and one key-up record per character.
    public static bool TypeText(nint consoleWindow, string text)
    {
        // Every line break style collapses to "\n" and then to " | ", so multi-line text is typed
        // as one line; "a\r\nb" becomes "a | b", five characters and ten records.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | ");
        if (normalized.Length == 0)
        {
            // Empty text succeeds without attaching to any console.
            return true;
        }

        List<InputRecord> records = new(normalized.Length * 2);
        foreach (char character in normalized)
        {
            // Virtual key and scan code stay 0, so the console receives only the Unicode
            // character.
            records.Add(MakeKey(character, 0, true));
            records.Add(MakeKey(character, 0, false));
        }

        return WithConsoleInput(consoleWindow, inputHandle => WriteRecords(inputHandle, records));
    }

    public static bool PressEnter(nint consoleWindow)
    {
        // Enter carries the Return virtual key as well as '\r', so a program that checks either
        // one sees Enter.
        List<InputRecord> records =
        [
            MakeKey('\r', VirtualKeyReturn, true),
            MakeKey('\r', VirtualKeyReturn, false)
        ];

        return WithConsoleInput(consoleWindow, inputHandle => WriteRecords(inputHandle, records));
    }

    // Sends one virtual key with the current modifier state.
    // A modifier key on its own returns false.
    public static bool PressVirtualKey(nint consoleWindow, ushort virtualKey)
    {
        if (virtualKey is 0x10 or 0x11 or 0x12)
        {
            // SHIFT, CONTROL, MENU
            return false;
        }

        // Map type 0 turns the virtual key into its scan code.
        ushort scanCode = (ushort)MapVirtualKey(virtualKey, 0);
        // The high bit of GetKeyState means the key is held; the three modifiers are sampled at
        // the moment of the call.
        bool shift = (GetKeyState(0x10) & 0x8000) != 0;
        bool control = (GetKeyState(0x11) & 0x8000) != 0;
        bool alt = (GetKeyState(0x12) & 0x8000) != 0;
        // The character is '\0' when the key types nothing, such as an arrow key.
        char character = CharacterFor(virtualKey, scanCode, shift, control, alt);

        uint controlState = 0;
        // These are the console's SHIFT_PRESSED, LEFT_CTRL_PRESSED and LEFT_ALT_PRESSED bits, so
        // Ctrl and Alt are always reported as the left-hand keys.
        if (shift) controlState |= 0x0010;
        if (control) controlState |= 0x0008;
        if (alt) controlState |= 0x0002;
        // Page Up through the arrow keys, plus Insert and Delete, get the enhanced-key bit 0x0100,
        // which marks them as the dedicated keys rather than their numeric keypad twins.
        if (virtualKey is >= 0x21 and <= 0x28 or 0x2D or 0x2E)
        {
            controlState |= 0x0100;
        }

        List<InputRecord> records =
        [
            MakeKey(character, virtualKey, true, scanCode, controlState),
            MakeKey(character, virtualKey, false, scanCode, controlState)
        ];

        return WithConsoleInput(consoleWindow, inputHandle => WriteRecords(inputHandle, records));
    }

    // The click becomes a mouse press aimed at the point in console cell space.
    public static bool ClickPixel(nint consoleWindow, int pixelX, int pixelY)
    {
        // Without the client size in pixels no cell can be computed, so no console is touched.
        if (!GuestWindow.TryGetClientPixels(consoleWindow, out int width, out int height))
        {
            return false;
        }
        foreach (int console in GuestWindow.ConsoleProcessCandidates(consoleWindow))
        {
            FreeConsole();
            if (!AttachConsole((uint)console))
            {
                continue;
            }

            nint output = nint.Zero;
            nint input = nint.Zero;
            try
            {
                output = CreateFile("CONOUT$", GenericRead | GenericWrite, FileShareRead | FileShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
                input = CreateFile("CONIN$", GenericRead | GenericWrite, FileShareRead | FileShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
                // CreateFile reports failure as -1 and zero is treated the same. If either handle
                // fails this candidate is skipped, and the finally block still closes whichever
                // one did open.
                if (output == nint.Zero || output == -1 || input == nint.Zero || input == -1)
                {
                    continue;
                }
                if (!GetConsoleScreenBufferInfo(output, out ScreenBufferInfo info))
                {
                    continue;
                }

                // The visible window is smaller than the buffer; map the pixel
                // into the window and correct by that window's own origin.
                int columns = info.Window.Right - info.Window.Left + 1;
                // Window edges are inclusive, hence the +1 on both spans.
                int rows = info.Window.Bottom - info.Window.Top + 1;
                if (columns < 1 || rows < 1)
                {
                    continue;
                }
                // Cell size is client pixels divided by visible cells, floored at 1 so a tiny
                // window never divides by zero. With 800 pixels over 100 columns each cell is 8
                // wide, and pixel 250 lands in column 31.
                int cellWidth = Math.Max(1, width / columns);
                int cellHeight = Math.Max(1, height / rows);
                // The clamp pulls a point beyond the last full cell, or a negative one, back into
                // the visible window; adding Window.Left and Top turns it into buffer coordinates.
                int destinationX = info.Window.Left + Math.Clamp(pixelX / cellWidth, 0, columns - 1);
                int destinationY = info.Window.Top + Math.Clamp(pixelY / cellHeight, 0, rows - 1);
                // First a move to the cell with no button held, then button state 1 (leftmost
                // button down), then state 0. The last two carry no move flag, so they read as
                // button changes.
                List<InputRecord> records =
                [
                    MakeMouse(destinationX, destinationY, 0, true),
                    MakeMouse(destinationX, destinationY, 1, false),
                    MakeMouse(destinationX, destinationY, 0, false)
                ];
                // The first candidate that reaches this point decides the result; the finally
                // block still closes the handles and detaches.
                return WriteRecords(input, records);
            }
            finally
            {
                if (output != nint.Zero && output != -1)
                {
                    CloseHandle(output);
                }
                if (input != nint.Zero && input != -1)
                {
                    CloseHandle(input);
                }
                FreeConsole();
            }
        }

        return false;
    }

    // The visible window cells as plain text, one line per row, right-trimmed.
    public static string? ReadVisibleText(nint consoleWindow)
    {
        // Stays null when no candidate could be attached and read, unlike the empty string
        // returned for a blank window.
        string? result = null;
        foreach (int candidate in GuestWindow.ConsoleProcessCandidates(consoleWindow))
        {
            FreeConsole();
            if (!AttachConsole((uint)candidate))
            {
                continue;
            }

            nint output = CreateFile("CONOUT$", GenericRead | GenericWrite, FileShareRead | FileShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
            try
            {
                if (output == nint.Zero || output == -1 ||
                    !GetConsoleScreenBufferInfo(output, out ScreenBufferInfo info))
                {
                    continue;
                }

                // Each row is read across the full buffer width from column 0, not just the
                // visible columns.
                int width = info.Size.X;
                List<string> lines = new();
                StringBuilder builder = new(width);
                for (short row = info.Window.Top; row <= info.Window.Bottom; row++)
                {
                    builder.Clear();
                    // The native call writes into the builder's capacity, so it must hold a whole
                    // row each time.
                    builder.EnsureCapacity(width);
                    Coord start = new() { X = 0, Y = row };
                    if (!ReadConsoleOutputCharacter(output, builder, (uint)width, start, out uint read))
                    {
                        // A failed read ends the loop but keeps the rows already collected.
                        break;
                    }
                    // Only the characters the call reports copying are kept, capped by what the
                    // builder holds, and trailing blanks are trimmed.
                    lines.Add(builder.ToString(0, (int)Math.Min(read, (uint)builder.Length)).TrimEnd());
                }
                // Blank rows at the bottom are dropped, while blank rows between lines of text
                // remain.
                while (lines.Count > 0 && lines[^1].Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }
                result = string.Join(Environment.NewLine, lines);
                // The first console read successfully supplies the result.
                break;
            }
            finally
            {
                if (output != nint.Zero && output != -1)
                {
                    CloseHandle(output);
                }
                FreeConsole();
            }
        }
        return result;
    }

    /// <summary>
    /// Shared attach, open, act and detach loop for the keyboard methods. The action's result is
    /// returned at once, so only the first candidate whose CONIN$ opens is used, and false means
    /// none did.
    /// </summary>
    private static bool WithConsoleInput(nint consoleWindow, Func<nint, bool> action)
    {
        foreach (int console in GuestWindow.ConsoleProcessCandidates(consoleWindow))
        {
            FreeConsole();
            if (!AttachConsole((uint)console))
            {
                continue;
            }

            nint input = CreateFile("CONIN$", GenericRead | GenericWrite, FileShareRead | FileShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
            try
            {
                if (input == nint.Zero || input == -1)
                {
                    continue;
                }

                return action(input);
            }
            finally
            {
                if (input != nint.Zero && input != -1)
                {
                    CloseHandle(input);
                }
                FreeConsole();
            }
        }

        return false;
    }

    /// <summary>
    /// Writes in chunks of at most 512 records and advances by the count the console reports
    /// accepted, so a partial write resends the rest. 1200 records go as 512, 512 and 176 when each
    /// chunk is accepted whole. A failed call or zero written returns false, which also keeps the
    /// loop from spinning.
    /// </summary>
    private static bool WriteRecords(nint inputHandle, List<InputRecord> records)
    {
        InputRecord[] array = records.ToArray();
        int offset = 0;
        while (offset < array.Length)
        {
            int count = Math.Min(512, array.Length - offset);
            InputRecord[] chunk = new InputRecord[count];
            Array.Copy(array, offset, chunk, 0, count);
            if (!WriteConsoleInput(inputHandle, chunk, (uint)count, out uint written) || written == 0)
            {
                return false;
            }
            offset += (int)written;
        }

        return true;
    }

    /// <summary>
    /// RepeatCount is always 1; scanCode and controlState default to 0 for typed text.
    /// </summary>
    private static InputRecord MakeKey(char character, ushort virtualKey, bool keyDown, ushort scanCode = 0, uint controlState = 0) => new()
    {
        EventType = KeyEvent,
        KeyDown = keyDown ? 1 : 0,
        RepeatCount = 1,
        VirtualKeyCode = virtualKey,
        VirtualScanCode = scanCode,
        UnicodeChar = character,
        ControlKeyState = controlState
    };

    /// <summary>
    /// button is the native button state, where 1 is the leftmost button and 0 means none held.
    /// </summary>
    private static InputRecord MakeMouse(int column, int row, uint button, bool moved) => new()
    {
        EventType = MouseEvent,
        MouseX = (short)column,
        MouseY = (short)row,
        MouseButton = button,
        MouseFlags = moved ? MouseMoved : 0
    };

    /// <summary>
    /// Builds a key state with only the held modifiers marked (high bit 0x80) and returns the first
    /// character ToUnicode produces, or '\0' when it produces none.
    /// </summary>
    private static char CharacterFor(ushort virtualKey, ushort scanCode, bool shift, bool control, bool alt)
    {
        byte[] keyboardState = new byte[256];
        if (shift)
        {
            keyboardState[0x10] = 0x80;
        }
        if (control)
        {
            keyboardState[0x11] = 0x80;
        }
        if (alt)
        {
            keyboardState[0x12] = 0x80;
        }

        StringBuilder buffer = new(4);
        return ToUnicode(virtualKey, scanCode, keyboardState, buffer, buffer.Capacity, 0) is > 0 ? buffer[0] : '\0';
    }

    /// <summary>
    /// Mirrors the native 20-byte INPUT_RECORD: an event type at offset 0, then at offset 4 a union
    /// where the key fields and mouse fields overlap; only the set matching EventType counts.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20, CharSet = CharSet.Unicode)]
    private struct InputRecord
    {
        [FieldOffset(0)] public ushort EventType;

        [FieldOffset(4)] public int KeyDown;
        [FieldOffset(8)] public ushort RepeatCount;
        [FieldOffset(10)] public ushort VirtualKeyCode;
        [FieldOffset(12)] public ushort VirtualScanCode;
        [FieldOffset(14)] public char UnicodeChar;
        [FieldOffset(16)] public uint ControlKeyState;

        /// <summary>
        /// The mouse position overlays KeyDown, MouseButton overlays RepeatCount and the virtual
        /// key, and MouseFlags shares offset 16 with ControlKeyState.
        /// </summary>
        [FieldOffset(4)] public short MouseX;

        [FieldOffset(6)] public short MouseY;
        [FieldOffset(8)] public uint MouseButton;
        [FieldOffset(16)] public uint MouseFlags;
    }

    /// <summary>
    /// Field order follows the native screen buffer info. Window is the visible rectangle in buffer
    /// coordinates and is inclusive on all sides.
    /// </summary>
    private struct ScreenBufferInfo
    {
        public Coord Size;
        public Coord CursorPosition;
        public ushort Attributes;
        public SmallRect Window;
        public Coord MaximumWindowSize;
    }

    private struct Coord
    {
        public short X;
        public short Y;
    }

    private struct SmallRect
    {
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
    }
}
