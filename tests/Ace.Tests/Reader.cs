using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Interop.Ace;
using Interop.UIAutomation;
using Xunit;

namespace Ace.Tests
{
    // Plays the screen reader over a new Desktop: records each call of the sub-brokers, which arrive on other threads.
    class Reader : ISubBrokerEvents, IDisposable
    {
        private readonly List<string> m_calls = new List<string>();
        public readonly Broker Broker;
        public IAceArea Area;

        public Reader()
        {
            // Desktop is static and shared by all tests, so each reader starts from an empty
            // desktop.
            Desktop.Reset();
            Broker = new Broker(this);
            // These settings are static in the providers, so they are set again in case an earlier
            // test changed them.
            Broker.CursorType = default(Ace_CursorTypes);
            Broker.AllowVirtualUIA = true;
        }

        public GenericUIA.Area GenericArea
        {
            get
            {
                return (GenericUIA.Area)Area;
            }
        }

        public void FocusInAceArea(IAceArea area, SubBrokerID ID)
        {
            // Area is set before the call is recorded, so a test that waits for the call can read
            // the area.
            Area = area;
            Add("FocusInAceArea " + ID);
        }

        public void FocusNotInAceArea(SubBrokerID ID)
        {
            Add("FocusNotInAceArea " + ID);
        }

        public void UIAFocusEventsStarted()
        {
            Add("UIAFocusEventsStarted");
        }

        public void UIAFocusEventsStopped()
        {
            Add("UIAFocusEventsStopped");
        }

        private void Add(string call)
        {
            lock (m_calls)
            {
                m_calls.Add(call);
            }
        }

        public void Start()
        {
            Broker.Start();
            Run("window start Shell_TrayWnd explorer.exe", "window book Qt5QWindowIcon Kindle.exe 15");
            // The hook is set on the listener's own thread, so Broker.Start can return before it
            // hears anything.
            HearMSAA("start");

            // a Kindle document last: when its area comes, every focus before it has been judged
            Run("focus book");
            Assert.True(WaitFor(() => Calls().Contains("FocusInAceArea MSAA")));
            // Calls up to here are dropped, so each test's Expect sees only its own.
            Clear();
        }

        // Focuses the element until the MSAA listener, whose hook is set on a thread of its own, hears it.
        public void HearMSAA(string name)
        {
            do
            {
                Run("focus " + name);
            }
            while (!WaitFor(() => Calls().Contains("FocusNotInAceArea MSAA"), 500));
        }

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Desktop.Run(line);
            }
        }

        // Waits until the calls since the last Expect are these, in any order, and forgets them.
        public void Expect(params string[] calls)
        {
            // The calls are compared as sorted lists, so duplicates count: two "FocusNotInAceArea
            // UIA" calls must both arrive.
            bool seen = WaitFor(() => Calls().OrderBy(c => c).SequenceEqual(calls.OrderBy(c => c)));
            // The seen calls are copied before Clear, so the failure message still lists them.
            string seenCalls = string.Join(", ", Calls());
            Clear();
            Assert.True(seen, "expected: " + string.Join(", ", calls) + "; seen: " + seenCalls);
        }

        private void Clear()
        {
            lock (m_calls)
            {
                m_calls.Clear();
            }
        }

        private List<string> Calls()
        {
            lock (m_calls)
            {
                return new List<string>(m_calls);
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            // The condition is tried once even when the time is zero, then polled every 10 ms.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            Broker.Stop();
            // Desktop.Reset leaves registered handlers in place, so without this wait the next
            // test would find this broker still listening.
            WaitFor(() => !Desktop.Listening);
            // The class lists are static in the generic providers, so they would outlive this
            // reader.
            Broker.ClassesForGenericUIA(null);
        }
    }
}
