using System;

using Interop.Ace;
using GenericUIA;
using Win32API;
using Interop.UIAutomation;
using Ace.Extensions;
using Utilities;
using UIAExtensions;

namespace Ace.Providers
{
    abstract class GenericUIAProvider : IUIAProvider
    {

        private readonly CUIAutomation m_UIA = new CUIAutomation();
        protected GenericUIA.Area m_area;

        /// <summary>
        /// This is static, so one cursor type is shared by all provider subclasses. Each subclass's
        /// SupportsArea compares it against its own type.
        /// </summary>
        public static Ace_CursorTypes CursorType
        {
            get
            {
                return m_currentCursorType;
            }
            set
            {
                m_currentCursorType = value;
            }
        }

        static Ace_CursorTypes m_currentCursorType;

        protected GenericUIAProvider()
        {
            // this should never happen (as indicated), but if it did then it should not have to be piped anywhere.
            if (m_UIA == null)
                throw new Exception("GenericUIAProvider expected 'm_UIA' not to be null");
        }

        public abstract Boolean SupportsArea(IUIAutomationElement element);

        protected Boolean SupportsArea(IUIAutomationElement element, String[] classes)
        {

            if (element == null)
            {
                return false;
            }

            // Generic UIA areas should not be created if the current window is running a different process:
            GenericUIAProcessInfo.UpdateProcessInfo(element);
            // This flag reads state set by UpdateProcessInfo, so the update must come first.
            if (GenericUIAProcessInfo.ProcessIsUnsupported)
            {
                return false;
            }

            String nearestWindowClass = FindNearestWindowClass(element);
            return IsSupportedClass(nearestWindowClass, classes);
        }

        public abstract Interop.Ace.IAceArea GetAceArea(IUIAutomationElement element);

        /// <summary>
        /// Returns the element's own window handle when it is nonzero. Otherwise it returns the
        /// handle of the first element under the desktop root that has a nonzero handle and the
        /// same process ID. Returns 0 when no such element is found.
        /// </summary>
        protected int GetAreaID(IUIAutomationElement element)
        {
            if (element == null)
                throw new Exception("GetAreaID expected 'element' not to be null");

            int hWnd = (int)element.CurrentNativeWindowHandle;

            if (0 != hWnd)
                return hWnd;

            var condition = m_UIA.CreatePropertyCondition((int)UIAConstants.UIAPropertyID.NativeWindowHandle, 0);
            condition = m_UIA.CreateNotCondition(condition);
            condition = m_UIA.CreateAndCondition(condition, m_UIA.CreatePropertyCondition((int)UIAConstants.UIAPropertyID.ProcessId, element.CachedProcessId));
            // A condition is constructed above that searches for the top level Windows owned by the process to which the element, for which we are looking for a handle, belongs.
            if (condition == null)
                throw new Exception("GetAreaID expected 'condition' not to be null");

            // A subtree search from the root walks the whole desktop tree until the first match.
            var handle = m_UIA.GetRootElement().FindFirst(TreeScope.TreeScope_Subtree, condition);

            if (null == handle)
                return 0;

            return (int)(handle.CurrentNativeWindowHandle);
        }

        private Boolean IsUnsupportedProcess(String processName)
        {
            if (String.IsNullOrEmpty(processName))
            {
                return false;
            }

            // For some unfortunate cases, the windows class name isn't unique enough to weed out possible processes, 
            // in which case the process name needs to be inspected to decide if an area should be created:
            String[] invalidProcesses = {
                "onenoteim",
                "searchui",
                "searchapp",
                "StartMenuExperienceHost",
                "kindle",
                "MicrosoftEdge",
                "MicrosoftEdgeCP", // Win2016
                "MicrosoftPdfReader.exe"
                };
            var processNameLower = processName.ToLower();
            return Array.Exists(invalidProcesses, s => s.ToLower().Equals(processNameLower));
        }

        /// <summary>
        /// The match is a case-insensitive prefix test. For example, "Windows.UI" accepts
        /// "Windows.UI.Core.CoreWindow". An empty entry accepts every class, and a null class or
        /// list accepts none.
        /// </summary>
        protected Boolean IsSupportedClass(String currentClass, String[] classes)
        {
            if (currentClass == null || classes == null)
            {
                return false;
            }

            foreach (String supportedClass in classes)
            {
                // The class name is expected to either match or be a parent class to the actual window.
                if (currentClass.StartsWith(supportedClass, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // May be able to find a better way to do this later in UIA, as of now this is the best answer that doesn't need special handeling on individual apps.
        private String FindNearestWindowClass(IUIAutomationElement element)
        {
            // A null element yields an empty string, not null.
            if (element == null)
            {
                return "";
            }

            String windowClass = Win32.GetWindowClassName(element.CurrentNativeWindowHandle);
            // Walks up the raw view until an ancestor has a nonempty window class. It returns the
            // empty class if the walk passes the root.
            while (windowClass.IsEmpty() && element != null)
            {
                element = m_UIA.RawViewWalker.GetParentElement(element);
                if (element != null)
                {
                    windowClass = Win32.GetWindowClassName(element.CurrentNativeWindowHandle);
                }
            }

            return windowClass;
        }
    }
}
