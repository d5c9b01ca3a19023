/*
 * Listens for UI Automation focus changes and menu-mode start and end events on a dedicated
 * background thread, and forwards them to the delegates given to Start. The static Start and Stop,
 * serialized by a lock, own at most one WorkerThread: Start creates and starts it, and Stop
 * signals it and drops the reference. The worker registers its own handlers with a cache request
 * built from GetPropertiesToCache, waits on a stop event, then removes the handlers. Both
 * registration and removal happen under a named system-wide mutex with a ten-second timeout. The
 * worker is itself the COM event handler, and it passes on only focus events whose element has
 * keyboard focus according to the cache.
 */
using System;
using System.Threading;

using Interop.UIAutomation;
using GenericUIA;
using UIAExtensions;
using FSLogging;
using Ace.Extensions;

namespace Ace.Listeners
{
    static class UIAListener
    {
        /// <summary>
        /// Guards m_workerThread, so concurrent Start and Stop calls cannot create two workers or
        /// stop one twice.
        /// </summary>
        private static readonly object m_lock = new object();
        /// <summary>
        /// Null means stopped. It is only changed under m_lock.
        /// </summary>
        private static WorkerThread m_workerThread = null;

        public static void Start(UIAEventDelegate onFocusChanged, UIAEventDelegate onMenuModeStart, UIAEventDelegate onMenuModeEnd)
        {
            lock (m_lock)
            {
                // A second Start is logged and ignored rather than thrown, unlike MSAAListener.
                if (m_workerThread != null)
                {
                    Logging.FSLogError(Logging.Base, "The UIA listener was already started. Only one caller can control the UIA listener.");
                    return;
                }

                m_workerThread = new WorkerThread(onFocusChanged, onMenuModeStart, onMenuModeEnd);
                m_workerThread.Start();
            }
        }

        public static void Stop()
        {
            lock (m_lock)
            {
                if (m_workerThread == null)
                {
                    Logging.FSLogError(Logging.Base, "The UIA listener was already stopped. Only one caller can control the UIA listener.");
                    return;
                }

                // Stop only sets the stop event and does not wait. The handlers are removed later
                // on the worker thread. A worker created by a new Start can overlap with that
                // removal, and the named mutex serializes the two.
                m_workerThread.Stop();
                m_workerThread = null;
            }
        }

        /// <summary>
        /// Implements both UIA handler interfaces, so the same instance is passed as the handler
        /// for focus events and for menu events.
        /// </summary>
        internal class WorkerThread : IUIAutomationFocusChangedEventHandler, IUIAutomationEventHandler
        {
            /// <summary>
            /// Wait in milliseconds: 10000 ms, or ten seconds, for the shared mutex before giving
            /// up on adding or removing handlers.
            /// </summary>
            private const int MutexWaitTimeout = 10000; // ms
            /// <summary>
            /// Private events hold the caller's delegates. Subscribing a null delegate leaves the
            /// event null, and each call site checks for that.
            /// </summary>
            private event UIAEventDelegate OnFocusChanged;
            private event UIAEventDelegate OnMenuModeStart;
            private event UIAEventDelegate OnMenuModeEnd;

            private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
            /// <summary>
            /// The static callback receives the instance through Thread.Start(object), as Start
            /// does below.
            /// </summary>
            private readonly Thread m_thread = new Thread(ThreadCallback);
            private readonly CUIAutomation m_UIA = new CUIAutomation();
            /// <summary>
            /// A named mutex is shared by every process that opens the same name. It is created
            /// unowned, so it is held only during the add and remove steps.
            /// </summary>
            private readonly Mutex m_addRemoveUIAEventMutex = new Mutex(false, "JAWSAddRemoveUIAEventMutex");

            public WorkerThread(UIAEventDelegate onFocusChanged, UIAEventDelegate onMenuModeStart, UIAEventDelegate onMenuModeEnd)
            {
                OnFocusChanged += onFocusChanged;
                OnMenuModeStart += onMenuModeStart;
                OnMenuModeEnd += onMenuModeEnd;
            }

            public void Start()
            {
                m_thread.SetApartmentState(ApartmentState.MTA);
                m_thread.IsBackground = true;
                // Passes this instance, which ThreadCallback casts back before calling ThreadWork.
                m_thread.Start(this);
            }

            public void Stop()
            {
                // Releases the m_stop.WaitOne in ThreadWork. Setting it before the thread reaches
                // that wait makes the wait return at once.
                m_stop.Set();
            }

            /// <summary>
            /// Catches everything, including an AbandonedMutexException from WaitOne, so no
            /// exception escapes the thread. Those exceptions are logged instead.
            /// </summary>
            private static void ThreadCallback(object parameter)
            {
                try
                {
                    ((WorkerThread)parameter).ThreadWork();
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logging.Base, "Exception: " + e);
                }
            }

            private void ThreadWork()
            {
                // The cache request is built before registration, so every focus event arrives
                // with the listed properties already cached.
                IUIAutomationCacheRequest cacheRequest = m_UIA.CreateCacheRequest();
                cacheRequest.AddProperties(GetPropertiesToCache());

                // The desktop root is the scope for menu events. With TreeScope_Subtree they are
                // received for every element under it.
                var root = m_UIA.GetRootElement();

                // WaitOne returns false after the timeout. The worker then exits without
                // registering anything, and a later Stop has no effect on it.
                if (!m_addRemoveUIAEventMutex.WaitOne(MutexWaitTimeout))
                {
                    Logging.FSLogError(Logging.Base, "Serialization timeout (add)");
                    return;
                }
                try
                {
                    m_UIA.AddFocusChangedEventHandler(cacheRequest, this);

                    // Don't add the MenuModeStart and MenuModeEnd event handlers until later. Note that this
                    // ordering doesn't guarantee that the remove_FocusChanged is called before the remove handlers.
                    if (root != null)
                    {
                        // The menu handlers are only added when a root element was obtained. The
                        // removal step below checks the same root.
                        m_UIA.AddAutomationEventHandler((int)UIAConstants.UIAEventID.MenuModeStart, root, TreeScope.TreeScope_Subtree, cacheRequest, this);
                        // MenuModeEnd is registered with a null cache request, so its element
                        // carries no cached properties.
                        m_UIA.AddAutomationEventHandler((int)UIAConstants.UIAEventID.MenuModeEnd, root, TreeScope.TreeScope_Subtree, null, this);
                    }
                }
                finally
                {
                    // The mutex is released in finally, so it is freed even if a registration call
                    // throws.
                    m_addRemoveUIAEventMutex.ReleaseMutex();
                }

                // The thread blocks here for its whole lifetime and handles no work itself. UIA
                // events arrive on other threads.
                m_stop.WaitOne();

                // The same timeout applies to removal. On a timeout the method returns before the
                // Remove calls.
                if (!m_addRemoveUIAEventMutex.WaitOne(MutexWaitTimeout))
                {
                    Logging.FSLogError(Logging.Base, "Serialization timeout (remove)");
                    return;
                }
                try
                {
                    m_UIA.RemoveFocusChangedEventHandler(this);
                    if (root != null)
                    {
                        m_UIA.RemoveAutomationEventHandler((int)UIAConstants.UIAEventID.MenuModeStart, root, this);
                        m_UIA.RemoveAutomationEventHandler((int)UIAConstants.UIAEventID.MenuModeEnd, root, this);
                    }
                }
                finally
                {
                    m_addRemoveUIAEventMutex.ReleaseMutex();
                }
            }

            public void HandleFocusChangedEvent(IUIAutomationElement sender)
            {
                try
                {
                    // The wrapper keeps exceptions from propagating back into the UI Automation
                    // caller. They are logged instead.
                    HandleFocusChangedEventInternal(sender);
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logging.Base, "Exception: " + e);
                }
            }

            private void HandleFocusChangedEventInternal(IUIAutomationElement element)
            {
                if (element == null)
                {
                    return;
                }

                // CachedHasKeyboardFocus is a COM BOOL, so 0 means false. An element reported
                // without keyboard focus is dropped.
                if (element.CachedHasKeyboardFocus == 0)
                {
                    return;
                }

                if (OnFocusChanged != null)
                {
                    OnFocusChanged(element);
                }
            }

            public void HandleAutomationEvent(IUIAutomationElement element, int eventId)
            {
                try
                {
                    HandleAutomationEventInternal(element, eventId);
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logging.Base, "Exception: " + e);
                }
            }

            private void HandleAutomationEventInternal(IUIAutomationElement element, int eventId)
            {
                // The raw event ID is cast to the enum. IDs other than the two menu events fall
                // through to default and are ignored.
                var eventType = (UIAConstants.UIAEventID)eventId;

                switch (eventType)
                {
                    case UIAConstants.UIAEventID.MenuModeStart:
                        MenuOpened(element);
                        break;
                    case UIAConstants.UIAEventID.MenuModeEnd:
                        MenuClosed(element);
                        break;
                    default:
                        break;
                }
            }

            private void MenuOpened(IUIAutomationElement element)
            {
                // The null-conditional call does nothing when Start was given a null delegate.
                OnMenuModeStart?.Invoke(element);
            }

            private void MenuClosed(IUIAutomationElement element)
            {
                OnMenuModeEnd?.Invoke(element);
            }
        }

        /// <summary>
        /// Defines the properties fetched into every focus event's cache. HasKeyboardFocus must
        /// stay in this list because HandleFocusChangedEventInternal reads its cached value, and
        /// reading a cached property that was not requested fails in UI Automation.
        /// </summary>
        public static UIAConstants.UIAPropertyID[] GetPropertiesToCache()
        {
            return new UIAConstants.UIAPropertyID[] {
                UIAConstants.UIAPropertyID.AriaProperties,
                UIAConstants.UIAPropertyID.AutomationId,
                UIAConstants.UIAPropertyID.BoundingRectangle,
                UIAConstants.UIAPropertyID.ClassName,
                UIAConstants.UIAPropertyID.ClickablePoint,
                UIAConstants.UIAPropertyID.ControlType,
                UIAConstants.UIAPropertyID.FrameworkId,
                UIAConstants.UIAPropertyID.GridColumnCount,
                UIAConstants.UIAPropertyID.GridRowCount,
                UIAConstants.UIAPropertyID.GridItemColumn,
                UIAConstants.UIAPropertyID.GridItemColumnSpan,
                UIAConstants.UIAPropertyID.GridItemRow,
                UIAConstants.UIAPropertyID.GridItemRowSpan,
                UIAConstants.UIAPropertyID.HasKeyboardFocus,
                UIAConstants.UIAPropertyID.HeadingLevel,
                UIAConstants.UIAPropertyID.HelpText,
                UIAConstants.UIAPropertyID.IsContentElement,
                UIAConstants.UIAPropertyID.IsControlElement,
                UIAConstants.UIAPropertyID.IsEnabled,
                UIAConstants.UIAPropertyID.IsInvokePatternAvailable,
                UIAConstants.UIAPropertyID.IsKeyboardFocusable,
                UIAConstants.UIAPropertyID.IsOffscreen,
                UIAConstants.UIAPropertyID.IsPassword,
                UIAConstants.UIAPropertyID.IsScrollItemPatternAvailable,
                UIAConstants.UIAPropertyID.IsSelectionItemPatternAvailable,
                UIAConstants.UIAPropertyID.IsSelectionPatternAvailable,
                UIAConstants.UIAPropertyID.IsTextChildPatternAvailable,
                UIAConstants.UIAPropertyID.IsTextEditPatternAvailable,
                UIAConstants.UIAPropertyID.IsTextPatternAvailable,
                UIAConstants.UIAPropertyID.IsTextPattern2Available,
                UIAConstants.UIAPropertyID.IsTogglePatternAvailable,
                UIAConstants.UIAPropertyID.IsValuePatternAvailable,
                UIAConstants.UIAPropertyID.LandmarkType,
                UIAConstants.UIAPropertyID.Level,
                UIAConstants.UIAPropertyID.LocalizedControlType,
                UIAConstants.UIAPropertyID.LocalizedLandmarkType,
                UIAConstants.UIAPropertyID.Name,
                UIAConstants.UIAPropertyID.NativeWindowHandle,
                UIAConstants.UIAPropertyID.PositionInSet,
                UIAConstants.UIAPropertyID.ProcessId,
                UIAConstants.UIAPropertyID.ProviderDescription,
                UIAConstants.UIAPropertyID.SelectionItemIsSelected,
                UIAConstants.UIAPropertyID.SizeOfSet,
                UIAConstants.UIAPropertyID.ToggleToggleState,
                UIAConstants.UIAPropertyID.ValueValue};
        }
    }
}
