/*
 * Runs a background MTA thread that installs an out-of-context WinEvent hook for
 * EVENT_OBJECT_FOCUS events from other processes, then calls EventLoop.Run. The hook is removed
 * once Run returns. Each focus event whose window is the foreground window, or a child of it,
 * becomes an MSAATriad. That triad goes to OnFocusChanged subscribers on a thread-pool task, and a
 * semaphore lets only one task run at a time. The running state is the native thread ID: nonzero
 * means listening. Stop posts WM_QUIT to that thread. Start and Stop throw when called in the
 * wrong state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;


using Ace.Extensions;
using Win32API;
using MSAA;

namespace Ace.Listeners
{
    static class MSAAListener
    {
        public delegate void FocusChangedDelegate(MSAATriad triad);

        public static event FocusChangedDelegate OnFocusChanged;
        /// <summary>
        /// The count of one lets only one focus callback run subscriber code at a time, so events
        /// are delivered in order.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Zero means not listening. The listener thread sets it itself, and Stop uses it as the
        /// target for WM_QUIT.
        /// </summary>
        private static uint m_threadID = 0;

        [DllImport("AceProxy.dll")]
        private static extern void LoadProxyStub();

        public static void Start()
        {
            if (IsListening())
                throw new Exception(
                    "MSAA listener is already started. Only one caller can control a listener.");

            StartListenerThread();
        }

        public static void Stop()
        {
            if (!IsListening())
                throw new Exception(
                    "MSAA listener is already stopped. Only one caller can control a listener.");

            // The ID is cleared right after posting, without waiting for the thread to unhook and
            // exit.
            Win32.PostThreadMessage(m_threadID, (uint)MessageType.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
            m_threadID = 0;
        }

        private static Boolean IsListening()
        {
            return m_threadID != 0;
        }

        private static void StartListenerThread()
        {
            // Start() does not allow for this case, but protecting against future code changes:
            if (IsListening())
                throw new Exception("");

            var thread = new System.Threading.Thread(() =>
            {
                DoThread();
            });

            // The thread is MTA, so COM calls made on it do not need a single-threaded apartment.
            thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            // A background thread does not keep the process alive at shutdown.
            thread.IsBackground = true;
            thread.Start();
        }

        private static void DoThread()
        {
            // Recorded on the hook thread itself, because PostThreadMessage in Stop must reach
            // this thread's message queue.
            m_threadID = Win32.GetCurrentThreadId();

            LoadProxyStub();

            // The delegate is held in a local and passed to native code. GC.KeepAlive at the end
            // keeps it from being collected while the hook can still call it.
            var Proc = new GlobalHooksDispatcher.NativeGlobalHooksDispatcher.WinEventProc(WinEventProc);
            IntPtr hHook = SubscribeToWindowEvents(Proc);

            if (hHook == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            EventLoop.Run();

            // Runs only after EventLoop.Run returns, so the hook stays installed for the whole
            // loop.
            GlobalHooksDispatcher.NativeGlobalHooksDispatcher.FSUnhookWinEvent(hHook);
            // Prevent Proc from being GC'd:
            GC.KeepAlive(Proc);
        }

        private static IntPtr SubscribeToWindowEvents(GlobalHooksDispatcher.NativeGlobalHooksDispatcher.WinEventProc proc)
        {
            // The minimum and maximum event are both EVENT_OBJECT_FOCUS, so only focus events are
            // hooked. Process and thread 0 mean every process and thread. WINEVENT_SKIPOWNPROCESS
            // drops events raised by this process.
            return GlobalHooksDispatcher.NativeGlobalHooksDispatcher.FSSetWinEventHook(
                                (Int32)EventConstants.EVENT_OBJECT_FOCUS, (Int32)EventConstants.EVENT_OBJECT_FOCUS,
                                IntPtr.Zero,
                                proc,
                                0, 0, (Int32)(GlobalHooksDispatcher.NativeGlobalHooksDispatcher.SubscribeFlag.WINEVENT_OUTOFCONTEXT | GlobalHooksDispatcher.NativeGlobalHooksDispatcher.SubscribeFlag.WINEVENT_SKIPOWNPROCESS));
        }

        private static bool IsWindowInForeground(IntPtr window)
        {
            if (window == IntPtr.Zero)
                return false;

            IntPtr foregroundWindow = Win32.GetForegroundWindow();

            // Focus inside a child of the foreground window counts as foreground. Focus in a
            // background window is dropped.
            return window == foregroundWindow || Win32.IsChild(foregroundWindow, window);
        }

        private static Boolean ShouldIgnoreFocusEvent(IntPtr eventWindow)
        {
            return !IsWindowInForeground(eventWindow);
        }

        /// <summary>
        /// This is async void, so the native callback returns at the first await. Ordering is kept
        /// by the semaphore, not by the hook.
        /// </summary>
        private static async void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // Skips all work, including the semaphore, when no one is subscribed.
            if (OnFocusChanged == null) 
                return;

            if (ShouldIgnoreFocusEvent(hwnd))
            {
                return;
            }

            var triad = new MSAATriad
            {
                window = hwnd,
                objectID = idObject,
                childID = idChild,
            };

            // The callbacks that create MSAAEvents need to be serialized
            // in order to produce correct up down behavior.
     
            await semaphore.WaitAsync();

            // Subscriber code runs on the thread pool. The task is awaited before the release, so
            // the next event waits until this one is finished.
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                OnFocusChangedTask(triad);
            });

            // OnFocusChangedTask catches subscriber exceptions, so the awaited task completes
            // normally and this release is always reached.
            semaphore.Release();
        }

        private static void OnFocusChangedTask(MSAATriad triad)
        {
            // Checked again because a subscriber may have detached between the check in
            // WinEventProc and the moment this task runs.
            if (OnFocusChanged == null) 
                return;

            try
            {
                OnFocusChanged(triad);
            }
            catch (System.Exception e)
            {
                e.Write();
            }
        }
    }
}
