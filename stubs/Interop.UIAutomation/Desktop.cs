// Stand-in for the Windows desktop, as UI Automation and the native stand-in (libwindows.so) show it:
// it plays the user and the applications, one script line at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Interop.UIAutomation
{
    public static class Desktop
    {
        internal const int FocusChanged = 20005;
        private const int MenuModeStart = 20018, MenuModeEnd = 20019, Window = 50032, Pane = 50033;
        private const uint EVENT_OBJECT_FOCUS = 0x8005;
        private const int OBJID_CLIENT = -4, CHILDID_SELF = 0, ROLE_SYSTEM_CLIENT = 10;

        internal static readonly object Lock = new object();
        private static readonly Dictionary<string, Element> s_named = new Dictionary<string, Element>();
        private static readonly List<KeyValuePair<int, object>> s_handlers = new List<KeyValuePair<int, object>>();
        internal static Element Root;
        internal static Element Focused;

        [DllImport("libwindows.so", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateStandInWindow(IntPtr parent, string className, string imageName, int role);
        [DllImport("libwindows.so")]
        private static extern void ResetStandInDesktop();
        [DllImport("libwindows.so")]
        private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("libwindows.so")]
        private static extern void NotifyWinEvent(uint eventId, IntPtr window, int objectID, int childID);
        [DllImport("libwindows.so")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processID);

        static Desktop()
        {
            Reset();
        }

        // true while a UI Automation focus handler is registered
        public static bool Listening
        {
            get
            {
                return Handlers(FocusChanged).Count > 0;
            }
        }

        public static void Reset()
        {
            lock (Lock)
            {
                ResetStandInDesktop();
                s_named.Clear();
                Root = new Element(null, 0, 0, Pane, false, false);
                Focused = Root;
            }
        }

        // window NAME CLASS IMAGE [ROLE] [PARENT] | element NAME PARENT CONTROLTYPE [offscreen] [text] | focus NAME | menu start|end
        public static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "window":
                    AddWindow(words[1], words[2], words[3], words.Length > 4 ? int.Parse(words[4]) : ROLE_SYSTEM_CLIENT, words.Length > 5 ? Named(words[5]) : Root);
                    break;
                case "element":
                    Element parent = Named(words[2]);
                    Add(words[1], new Element(parent, 0, parent.CachedProcessId, int.Parse(words[3]), words.Contains("offscreen"), words.Contains("text")));
                    break;
                case "focus":
                    Focus(Named(words[1]));
                    break;
                case "menu" when words[1] == "start":
                    RaiseMenuMode(MenuModeStart);
                    break;
                case "menu" when words[1] == "end":
                    RaiseMenuMode(MenuModeEnd);
                    break;
                default:
                    throw new ArgumentException("unknown line: " + line);
            }
        }

        internal static void AddHandler(int eventId, object handler)
        {
            lock (Lock)
            {
                s_handlers.Add(new KeyValuePair<int, object>(eventId, handler));
            }
        }

        internal static void RemoveHandler(int eventId, object handler)
        {
            lock (Lock)
            {
                s_handlers.Remove(new KeyValuePair<int, object>(eventId, handler));
            }
        }

        private static List<object> Handlers(int eventId)
        {
            lock (Lock)
            {
                return s_handlers.Where(h => h.Key == eventId).Select(h => h.Value).ToList();
            }
        }

        private static Element Named(string name)
        {
            Element element;
            if (!s_named.TryGetValue(name, out element))
            {
                throw new ArgumentException("unknown window or element: " + name);
            }
            return element;
        }

        private static void Add(string name, Element element)
        {
            lock (Lock)
            {
                element.Parent.Children.Add(element);
                s_named[name] = element;
            }
        }

        private static void AddWindow(string name, string className, string imageName, int role, Element parent)
        {
            IntPtr window = CreateStandInWindow(parent.CurrentNativeWindowHandle, className, imageName, role);
            uint processID;
            GetWindowThreadProcessId(window, out processID);
            Add(name, new Element(parent, (int)window, (int)processID, Window, false, false));
        }

        // the focus moves to the element: MSAA's focus event from its window, then UI Automation's
        private static void Focus(Element element)
        {
            Element window = element;
            while (window.CurrentNativeWindowHandle == IntPtr.Zero)
            {
                window = window.Parent;
            }

            Element topLevel = window;
            while (topLevel.Parent != Root)
            {
                topLevel = topLevel.Parent;
            }

            // the handlers registered when the focus moves hear of it
            List<object> handlers = Handlers(FocusChanged);
            Focused = element;
            SetForegroundWindow(topLevel.CurrentNativeWindowHandle);
            NotifyWinEvent(EVENT_OBJECT_FOCUS, window.CurrentNativeWindowHandle, OBJID_CLIENT, CHILDID_SELF);
            // The handlers are called here synchronously, on the thread that runs the script line,
            // whereas Windows UI Automation calls client event handlers on threads of its own.
            foreach (IUIAutomationFocusChangedEventHandler handler in handlers)
            {
                handler.HandleFocusChangedEvent(element);
            }
        }

        private static void RaiseMenuMode(int eventId)
        {
            foreach (IUIAutomationEventHandler handler in Handlers(eventId))
            {
                handler.HandleAutomationEvent(Focused, eventId);
            }
        }
    }
}
