/*
 * Runs a Win32 message pump on the calling thread, translating and dispatching each message until
 * the loop ends.
 */
using System;
using Win32API;

namespace Ace.Listeners
{
    static class EventLoop
    {
        public static void Run()
        {
            Win32.MSG msg;
            // GetMessage returns 0 for WM_QUIT and -1 on error, so either stops the loop.
            while (Win32.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
            {
                if (msg.Message == (uint)MessageType.WM_QUIT)
                    break;

                Win32.TranslateMessage(ref msg);
                Win32.DispatchMessage(ref msg);
            }
        }

    }
}
