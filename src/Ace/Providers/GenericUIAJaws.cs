/*
 * Supplies the generic UIA area for the JAWS UIA cursor. SupportsArea requires the shared
 * CursorType to be the JAWS cursor and a window class matching the list from ClassesForGenericUIA.
 * GetAceArea keeps one Area between calls.
 */
using System;
using GenericUIA;
using Interop.UIAutomation;

namespace Ace.Providers
{
    partial class GenericUIAJaws : GenericUIAProvider
    {

        int m_ID = 0;

        // This provider can only be used in the Jaws process.
        private static string[] m_classes;

        public GenericUIAJaws() { }

        /// <summary>
        /// Until this is called the list is null, and IsSupportedClass then rejects every element.
        /// </summary>
        public static void ClassesForGenericUIA(string[] classes)
        {
            m_classes = classes;
        }

        public override Interop.Ace.IAceArea GetAceArea(IUIAutomationElement element)
        {
            int areaID = GetAreaID(element);

            // A new Area is built on first use, on a process switch or on a change of area ID.
            if (m_area == null || (GenericUIAProcessInfo.ProcessID != element.CachedProcessId) || (areaID != m_ID))
            {
                m_area = new GenericUIA.Area(element, Interop.Ace.Ace_CursorTypes.Ace_CursorJawsUIA);
                m_ID = areaID;
            }

            return m_area;

        }

        public override Boolean SupportsArea(IUIAutomationElement element)
        {
            if (CursorType != Interop.Ace.Ace_CursorTypes.Ace_CursorJawsUIA)
            {
                return false;
            }

            return SupportsArea(element, m_classes);
        }

    }
}
