// Stand-in for Windows UI Automation's client interop: only the members that Ace calls, over the Desktop's
// element tree (Desktop.cs). A cache request is taken as it is: cached values are the current ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Interop.UIAutomation
{
    public enum TreeScope
    {
        TreeScope_Subtree = 7,
    }

    public interface IUIAutomationElement
    {
        int CachedControlType { get; }
        int CachedHasKeyboardFocus { get; }
        int CachedIsOffscreen { get; }
        int CachedProcessId { get; }
        IntPtr CurrentNativeWindowHandle { get; }
        Array GetRuntimeId();
        object GetCurrentPropertyValue(int propertyId);
        IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition);
    }

    public interface IUIAutomationCondition
    {
    }

    public interface IUIAutomationCacheRequest
    {
        void AddProperty(int propertyId);
    }

    public interface IUIAutomationTreeWalker
    {
        IUIAutomationElement GetParentElement(IUIAutomationElement element);
    }

    public interface IUIAutomationFocusChangedEventHandler
    {
        void HandleFocusChangedEvent(IUIAutomationElement sender);
    }

    public interface IUIAutomationEventHandler
    {
        void HandleAutomationEvent(IUIAutomationElement sender, int eventId);
    }

    public class CUIAutomation
    {
        public IUIAutomationTreeWalker RawViewWalker
        {
            get
            {
                return new TreeWalker();
            }
        }

        public IUIAutomationElement GetRootElement()
        {
            return Desktop.Root;
        }

        public IUIAutomationElement GetFocusedElement()
        {
            return Desktop.Focused;
        }

        public IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest)
        {
            return Desktop.Focused;
        }

        public IUIAutomationCacheRequest CreateCacheRequest()
        {
            return new CacheRequest();
        }

        public int CompareRuntimeIds(Array runtimeId1, Array runtimeId2)
        {
            return runtimeId1.Cast<int>().SequenceEqual(runtimeId2.Cast<int>()) ? 1 : 0;
        }

        public void AddFocusChangedEventHandler(IUIAutomationCacheRequest cacheRequest, IUIAutomationFocusChangedEventHandler handler)
        {
            Desktop.AddHandler(Desktop.FocusChanged, handler);
        }

        public void RemoveFocusChangedEventHandler(IUIAutomationFocusChangedEventHandler handler)
        {
            Desktop.RemoveHandler(Desktop.FocusChanged, handler);
        }

        /// <summary>
        /// The element and scope are ignored: the handler is registered on Desktop for every event
        /// with this id. UI Automation, by contrast, raises only the events from that element
        /// within the given scope.
        /// </summary>
        public void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationEventHandler handler)
        {
            Desktop.AddHandler(eventId, handler);
        }

        /// <summary>
        /// element is ignored here too; removal goes by event id and handler alone.
        /// </summary>
        public void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler)
        {
            Desktop.RemoveHandler(eventId, handler);
        }

        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value)
        {
            return new Condition(element => Equals(element.GetCurrentPropertyValue(propertyId), value));
        }

        public IUIAutomationCondition CreateNotCondition(IUIAutomationCondition condition)
        {
            return new Condition(element => !((Condition)condition).Matches(element));
        }

        public IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2)
        {
            return new Condition(element => ((Condition)condition1).Matches(element) && ((Condition)condition2).Matches(element));
        }
    }

    class Condition : IUIAutomationCondition
    {
        public readonly Func<IUIAutomationElement, bool> Matches;

        public Condition(Func<IUIAutomationElement, bool> matches)
        {
            Matches = matches;
        }
    }

    class CacheRequest : IUIAutomationCacheRequest
    {
        public void AddProperty(int propertyId)
        {
        }
    }

    class TreeWalker : IUIAutomationTreeWalker
    {
        public IUIAutomationElement GetParentElement(IUIAutomationElement element)
        {
            return ((Element)element).Parent;
        }
    }

    class Element : IUIAutomationElement
    {
        public const int ProcessId = 30002, ControlType = 30003, HasKeyboardFocus = 30008, NativeWindowHandle = 30020,
            IsOffscreen = 30022, IsTextPatternAvailable = 30040;

        private static int s_lastID;
        private readonly int[] m_runtimeID = { 42, ++s_lastID };
        private readonly Dictionary<int, object> m_properties;
        public readonly Element Parent;
        public readonly List<Element> Children = new List<Element>();

        public Element(Element parent, int window, int processID, int controlType, bool offscreen, bool text)
        {
            Parent = parent;
            m_properties = new Dictionary<int, object> {
                { NativeWindowHandle, window },
                { ProcessId, processID },
                { ControlType, controlType },
                { IsOffscreen, offscreen },
                { IsTextPatternAvailable, text } };
        }

        public int CachedControlType
        {
            get
            {
                return (int)GetCurrentPropertyValue(ControlType);
            }
        }

        public int CachedHasKeyboardFocus
        {
            get
            {
                return (bool)GetCurrentPropertyValue(HasKeyboardFocus) ? 1 : 0;
            }
        }

        public int CachedIsOffscreen
        {
            get
            {
                return (bool)GetCurrentPropertyValue(IsOffscreen) ? 1 : 0;
            }
        }

        public int CachedProcessId
        {
            get
            {
                return (int)GetCurrentPropertyValue(ProcessId);
            }
        }

        public IntPtr CurrentNativeWindowHandle
        {
            get
            {
                return new IntPtr((int)GetCurrentPropertyValue(NativeWindowHandle));
            }
        }

        public Array GetRuntimeId()
        {
            return (int[])m_runtimeID.Clone();
        }

        public object GetCurrentPropertyValue(int propertyId)
        {
            if (propertyId == HasKeyboardFocus)
            {
                return Desktop.Focused == this;
            }

            object value;
            m_properties.TryGetValue(propertyId, out value);
            return value;
        }

        /// <summary>
        /// scope is ignored, and the search always covers this element and its whole subtree, which
        /// UI Automation does only for TreeScope_Subtree.
        /// </summary>
        public IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition)
        {
            lock (Desktop.Lock)
            {
                return Find((Condition)condition);
            }
        }

        // this element, then its descendants, depth first
        private Element Find(Condition condition)
        {
            if (condition.Matches(this))
            {
                return this;
            }

            foreach (Element child in Children)
            {
                Element found = child.Find(condition);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
