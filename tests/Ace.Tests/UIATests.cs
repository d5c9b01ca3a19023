/*
 * xUnit tests of the UIA side, each run through a Reader over a fresh Desktop script. They cover
 * the following: when UIA focus events start and stop, depending on the window class and the
 * process image; how one virtual area follows the focus and sets a caret position in edits; the
 * JAWS and invisible cursors for classes passed to ClassesForGenericUIA; menu mode; and restarting
 * the broker. Expect compares the calls as sorted lists, so their order is not checked, but their
 * number is.
 */
using System.Linq;
using Interop.Ace;
using Interop.UIAutomation;
using Utilities;
using Xunit;

namespace Ace.Tests
{
    public class UIATests
    {
        private const string CoreWindow = "Windows.UI.Core.CoreWindow";

        // a CoreWindow app with a button, and the focus on the button
        private static Reader StartInApp()
        {
            var reader = new Reader();
            reader.Start();
            // 50000 is the button's control type, the value the tests later read back from
            // Position.CachedControlType.
            reader.Run("window app " + CoreWindow + " App.exe", "element button app 50000", "focus button");
            reader.Expect("FocusNotInAceArea MSAA", "UIAFocusEventsStarted", "FocusInAceArea UIA");
            Assert.True(Reader.WaitFor(() => Desktop.Listening));
            return reader;
        }

        [Fact]
        public void VirtualAreaFollowsTheFocusInACoreWindowAndSetsTheCaretInEdits()
        {
            using (Reader reader = StartInApp())
            {
                GenericUIA.Area area = reader.GenericArea;
                Assert.Equal(Ace_CursorTypes.Ace_CursorVirtualUIA, area.CursorType);
                Assert.Equal(50000, area.Position.CachedControlType);
                Assert.Null(area.CaretPosition);

                reader.Run("element edit app 50004", "focus edit");
                reader.Expect("FocusInAceArea UIA", "FocusNotInAceArea MSAA");
                // The area is the same object as before, reported again with its Position moved
                // rather than replaced.
                Assert.Same(area, reader.Area);
                Assert.Equal(50004, area.Position.CachedControlType);
                // The caret position is the CRC32 of the runtime ID's integers joined with dots,
                // so an ID of 42 and 7 would give CRC32.Compute("42.7").
                Assert.Equal(CRC32.Compute(string.Join(".", area.Position.GetRuntimeId().Cast<int>())), area.CaretPosition);

                // A combo box marked as text also gets a caret position; only its presence is
                // checked.
                reader.Run("element combo app 50003 text", "focus combo");
                reader.Expect("FocusInAceArea UIA", "FocusNotInAceArea MSAA");
                Assert.NotNull(area.CaretPosition);

                reader.Run("focus button");
                reader.Expect("FocusInAceArea UIA", "FocusNotInAceArea MSAA");
                // Moving back to a non-edit control clears the caret position to null.
                Assert.Null(area.CaretPosition);

                // an offscreen pane keeps the focus where it was
                reader.Run("element pane app 50033 offscreen", "focus pane");
                // Only MSAA reports, and no UIA call comes for the offscreen pane.
                reader.Expect("FocusNotInAceArea MSAA");

                reader.Run("window notepad Notepad notepad.exe", "focus notepad");
                // Leaving the CoreWindow app for Notepad gives two FocusNotInAceArea UIA calls
                // along with UIAFocusEventsStopped, and the wait afterwards checks that the UIA
                // focus handler is gone.
                reader.Expect("FocusNotInAceArea UIA", "FocusNotInAceArea MSAA", "UIAFocusEventsStopped", "FocusNotInAceArea UIA");
                Assert.True(Reader.WaitFor(() => !Desktop.Listening));

                // neither the frame host's CoreWindow nor search's, without Cortana support, starts UIA
                reader.Run("window frame " + CoreWindow + " ApplicationFrameHost.exe", "focus frame");
                reader.Expect("FocusNotInAceArea MSAA");
                reader.Run("window search " + CoreWindow + " SearchHost.exe", "element box search 50004", "focus box");
                reader.Expect("FocusNotInAceArea MSAA");
                reader.Run("focus notepad");
                reader.Expect("FocusNotInAceArea MSAA");

                // With the support on, the same search box now starts UIA and gets a virtual area.
                reader.Broker.EnableOutOfProcCortanaEdgeEditSupport();
                reader.Run("focus box");
                reader.Expect("FocusNotInAceArea MSAA", "UIAFocusEventsStarted", "FocusInAceArea UIA");
                Assert.Equal(Ace_CursorTypes.Ace_CursorVirtualUIA, reader.GenericArea.CursorType);
            }
        }

        [Fact]
        public void EdgeAndSearchEditsGetVirtualAreasThatTheGenericProvidersRefuse()
        {
            using (var reader = new Reader())
            {
                reader.Start();
                reader.Run("window edge " + CoreWindow + " MicrosoftEdgeCP.exe", "element page edge 50030", "focus page");
                reader.Expect("FocusNotInAceArea MSAA", "UIAFocusEventsStarted", "FocusInAceArea UIA");
                // The Edge page, control type 50030 in MicrosoftEdgeCP.exe, gets a virtual area.
                Assert.Equal(Ace_CursorTypes.Ace_CursorVirtualUIA, reader.GenericArea.CursorType);

                reader.Run("window search " + CoreWindow + " searchapp.exe", "element box search 50004", "focus box");
                // UIA events are already running from Edge, so no second UIAFocusEventsStarted
                // comes, and the area moves to the search edit.
                reader.Expect("FocusNotInAceArea MSAA", "FocusInAceArea UIA");
                Assert.Equal(50004, reader.GenericArea.Position.CachedControlType);
            }
        }

        [Fact]
        public void GenericCursorsGiveAreasInTheirClassesAndFollowTheCursorType()
        {
            using (var reader = new Reader())
            {
                reader.Start();
                // Notepad gives no UIA area by default, as the first test shows; listing its class
                // makes it start UIA with the JAWS cursor.
                reader.Broker.ClassesForGenericUIA(new[] { "Notepad" });
                reader.Broker.CursorType = Ace_CursorTypes.Ace_CursorJawsUIA;
                reader.Run("window notepad Notepad notepad.exe", "focus notepad");
                reader.Expect("FocusNotInAceArea MSAA", "UIAFocusEventsStarted", "FocusInAceArea UIA");
                Assert.Equal(Ace_CursorTypes.Ace_CursorJawsUIA, reader.GenericArea.CursorType);

                reader.Broker.CursorType = Ace_CursorTypes.Ace_CursorInvisibleUIA;
                // Changing only the cursor type, with no focus line, makes UIA report the area
                // again under the new type.
                reader.Expect("FocusInAceArea UIA");
                Assert.Equal(Ace_CursorTypes.Ace_CursorInvisibleUIA, reader.GenericArea.CursorType);
            }
        }

        [Fact]
        public void MenuModeHidesTheAreaUntilTheLastMenuCloses()
        {
            using (Reader reader = StartInApp())
            {
                // Menu modes nest: two starts and one end still hide the area, and it comes back
                // only after the second end.
                reader.Run("menu start", "menu start", "menu end");
                reader.Expect("FocusNotInAceArea UIA");

                reader.Run("menu end");
                reader.Expect("FocusInAceArea UIA");
            }
        }

        [Fact]
        public void StartAfterStopReportsTheUnchangedFocusAgain()
        {
            using (Reader reader = StartInApp())
            {
                reader.Broker.Stop();
                // Stopping reports that UIA focus events stopped and that the focus has left the
                // area.
                reader.Expect("UIAFocusEventsStopped", "FocusNotInAceArea UIA");

                reader.Broker.Start();
                // Restarting reports the area again although the focus never moved.
                reader.Expect("UIAFocusEventsStarted", "FocusInAceArea UIA");
                // This also checks that the restarted MSAA listener hears focus changes again.
                reader.HearMSAA("button");
            }
        }

        [Fact]
        public void NoVirtualAreaWhenVirtualUIAIsNotAllowed()
        {
            using (var reader = new Reader())
            {
                // The setting is changed before Start, so the CoreWindow app still starts UIA
                // focus events but gets no area.
                reader.Broker.AllowVirtualUIA = false;
                reader.Start();
                reader.Run("window app " + CoreWindow + " App.exe", "focus app");
                reader.Expect("FocusNotInAceArea MSAA", "UIAFocusEventsStarted", "FocusNotInAceArea UIA");
            }
        }
    }
}
