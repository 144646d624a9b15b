/*
 * Declares the Win32 constants, marshalled structs and P/Invoke signatures from user32, gdi32,
 * kernel32, winmm and shell32 that the rest of the program calls. The structs use sequential
 * layout so that their fields line up with the native structures passed by reference. The class
 * holds no state, and each method is a direct native call.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartHome
{
    /// <summary>
    /// Win32 calls and constants used by the window and by App.
    /// </summary>
    static class Natives
    {
        /// <summary>
        /// Message id for passing a CopyDataStruct to another window through the ref overload of
        /// SendMessage.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// Taskbar commands for SHAppBarMessage: get returns the state bits, and set takes them in
        /// APPBARDATA.lParam.
        /// </summary>
        public const int ABM_GETSTATE = 0x00000004;
        public const int ABM_SETSTATE = 0x0000000A;
        /// <summary>
        /// These are bit flags that combine, e.g. 1 | 2 gives 3 for auto-hide plus always on top.
        /// </summary>
        public const int ABS_AUTOHIDE = 0x0000001;
        public const int ABS_ALWAYSONTOP = 0x0000002;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public int hwnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public int lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            /// <summary>
            /// Marshalled as an ANSI null-terminated string, and cbData gives the byte count the
            /// receiver reads.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Same FindWindow entry point, declared so callers can pass IntPtr.Zero as the class and
        /// match on the caption alone.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, int bRepaint);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Each DC from GetDC must go back to ReleaseDC with the same window handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// The ref overload marshals CopyDataStruct for WM_COPYDATA, and SendMessage returns only
        /// after the receiving window has handled it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenEvent(int dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// dwVolume packs the left channel in the low word and the right in the high word, each
        /// from 0 to 0xFFFF.
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern int waveOutSetVolume(int hwo, uint dwVolume);

        [DllImport("shell32.dll")]
        public static extern int SHAppBarMessage(int dwMessage, ref APPBARDATA pData);
    }
}
