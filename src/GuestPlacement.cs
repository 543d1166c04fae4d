/*
 * Holds a window handle, its style values, and its position and size.
 */
using System;

namespace AI_BUDDY
{
    internal struct GuestPlacement
    {
        public IntPtr Handle;
        public IntPtr Style;
        public IntPtr ExStyle;
        public int Left;
        public int Top;
        public int Width;
        public int Height;
    }
}
