/*
 * Declares the user32 and kernel32 calls the program needs for a thread message loop, window
 * checks and naming a process. GetProcessName goes from a window to its process id and opens the
 * process with limited query access. It then reads the full image path and returns the file name
 * without extension, so ...\SearchHost.exe gives "SearchHost". Any failure gives "", and once the
 * process is opened its handle is closed on every path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32API
{
    /// <summary>
    /// Posted with PostThreadMessage, WM_QUIT makes GetMessage return 0, which ends a message loop.
    /// </summary>
    public enum MessageType : uint
    {
        WM_QUIT = 0x0012,
    }

    public enum EventConstants : uint
    {
        EVENT_OBJECT_FOCUS = 0x8005,
    }

    static class Win32
    {
        /// <summary>
        /// This is the least access right that QueryFullProcessImageNameW needs.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Field order and types mirror the native MSG so that GetMessage can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public uint Message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }

        /// <summary>
        /// Returns -1 on error, 0 on WM_QUIT and a positive value otherwise, so a loop must stop on
        /// anything not above 0.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMessageW")]
        public static extern int GetMessage(out MSG msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref MSG msg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
        public static extern IntPtr DispatchMessage(ref MSG msg);

        [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
        public static extern bool PostThreadMessage(uint threadId, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// 256 characters is the longest window class name; a failed call leaves the builder empty
        /// and gives "".
        /// </summary>
        public static string GetWindowClassName(IntPtr window)
        {
            var className = new StringBuilder(256);
            GetClassNameW(window, className, className.Capacity);
            return className.ToString();
        }

        public static string GetProcessName(IntPtr window)
        {
            uint processID;
            GetWindowThreadProcessId(window, out processID);
            return GetProcessName((int)processID);
        }

        public static string GetProcessName(int processID)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processID);
            if (process == IntPtr.Zero)
                return "";

            try
            {
                // size goes in as the buffer's capacity in characters and comes back as the length
                // written; a path longer than 1024 makes the call fail and gives "".
                var imageName = new StringBuilder(1024);
                int size = imageName.Capacity;
                if (!QueryFullProcessImageNameW(process, 0, imageName, ref size))
                    return "";

                return Path.GetFileNameWithoutExtension(imageName.ToString());
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
