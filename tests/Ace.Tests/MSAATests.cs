/*
 * xUnit tests of the MSAA side and the native hook dispatcher. They check that a Kindle document
 * window gives an MSAA area and how that report follows the focus, the cursor type, and a stop and
 * restart of the broker, and that a hook handle can be unhooked only once.
 */
using System;
using System.Reflection;
using Ace.Listeners;
using GlobalHooksDispatcher;
using Interop.Ace;
using Win32API;
using Xunit;

namespace Ace.Tests
{
    public class MSAATests
    {
        [Fact]
        public void KindleDocumentIsAnAceAreaForThePlainCursorOnly()
        {
            using (var reader = new Reader())
            {
                reader.Start();
                // The application window has role 14, and the document is its child with role 15,
                // the same role as Reader.Start's book window, which already gives an area.
                reader.Run("window kindleapp Qt5QWindowIcon Kindle.exe 14", "window kindle Qt5QWindowIcon Kindle.exe 15 kindleapp", "focus kindle");
                reader.Expect("FocusInAceArea MSAA");
                Assert.NotNull(reader.Area);

                // Kindle's application window keeps the area; leaving Kindle leaves it
                reader.Run("focus kindleapp");
                reader.Run("focus kindle");
                reader.Expect("FocusInAceArea MSAA");
                reader.Run("focus start");
                reader.Expect("FocusNotInAceArea MSAA");

                // an ordinary message to the listener's thread leaves its loop running
                var threadID = (uint)typeof(MSAAListener).GetField("m_threadID", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The thread ID is read by reflection from MSAAListener's private static field.
                // The post succeeds only while that thread has a message queue, and the focus
                // lines after it show that the thread still reports.
                Assert.True(Win32.PostThreadMessage(threadID, 0x0400, UIntPtr.Zero, IntPtr.Zero));
                // The same Kindle document gives no area under the JAWS cursor, only under the
                // default value 0, which has no named member.
                reader.Broker.CursorType = Ace_CursorTypes.Ace_CursorJawsUIA;
                reader.Run("focus kindle");
                reader.Expect("FocusNotInAceArea MSAA");

                // a stopped listener hears nothing more: after a new start each focus is heard once
                reader.Broker.CursorType = default(Ace_CursorTypes);
                // Expect waits for exactly one call, so a listener left over from the first start
                // that also reported would make the test fail.
                reader.Broker.Stop();
                reader.Start();
                reader.Run("focus kindle");
                reader.Expect("FocusInAceArea MSAA");
            }
        }

        [Fact]
        public void WindowsHookIsRemovedOnce()
        {
            IntPtr hook = NativeGlobalHooksDispatcher.FSSetWindowsHookEx(13, (code, wParam, lParam) => IntPtr.Zero, IntPtr.Zero, 0);

            Assert.NotEqual(IntPtr.Zero, hook);
            Assert.True(NativeGlobalHooksDispatcher.FSUnhookWindowsHookEx(hook));
            // A second unhook of the same handle returns false.
            Assert.False(NativeGlobalHooksDispatcher.FSUnhookWindowsHookEx(hook));
        }
    }
}
