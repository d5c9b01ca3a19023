/*
 * Supplies the generic UIA area for the invisible UIA cursor. SupportsArea accepts an element only
 * while the shared CursorType is the invisible cursor and the element's nearest window class
 * starts with an entry from ClassesForGenericUIA. GetAceArea reuses one cached Area until
 * something changes.
 */
using System;
using GenericUIA;
using Utilities;
using UIAExtensions;
using Interop.UIAutomation;

namespace Ace.Providers
{
    partial class GenericUIAInvisible : GenericUIAProvider
    {

        int m_ID = 0;

        // This provider can only be used in the Jaws process.
        private static string[] m_classes; 

        public GenericUIAInvisible() { }

        public static void ClassesForGenericUIA(string[] classes)
        {
            m_classes = classes;
        }

        public override Interop.Ace.IAceArea GetAceArea(IUIAutomationElement element)
        {
            int areaID = GetAreaID(element);

            // Rebuilt when no area exists yet, when the process recorded during SupportsArea
            // differs from the element's, or when GetAreaID returns a different window handle.
            if (m_area == null || (GenericUIAProcessInfo.ProcessID != element.CachedProcessId) || (areaID != m_ID))
            {
                m_area = new GenericUIA.Area(element, Interop.Ace.Ace_CursorTypes.Ace_CursorInvisibleUIA);
                m_ID = areaID;
            }

            return m_area;

        }

        public override Boolean SupportsArea(IUIAutomationElement element)
        {
            if (CursorType != Interop.Ace.Ace_CursorTypes.Ace_CursorInvisibleUIA)
            {
                return false;
            }

            return SupportsArea(element, m_classes);
        }

    }
}
