/*
 * Supplies the generic UIA area for the virtual UIA cursor on windows whose class starts with
 * Windows.UI.Core.CoreWindow, unless AllowVirtualUIA has been set to false. GetAceArea keeps one
 * Area per area ID and process and moves it on interim focus changes. It also sets the caret
 * position to a CRC32 of the element's runtime ID when the element counts as an edit, and clears
 * it otherwise.
 */
using System;
using Interop.UIAutomation;
using Utilities;
using UIAExtensions;
using GenericUIA;
using System.Runtime.CompilerServices; 

namespace Ace.Providers
{
    partial class GenericUIAVirtual : GenericUIAProvider
    {

        /// <summary>
        /// Starts true, so virtual areas are offered until a caller switches them off.
        /// </summary>
        static Boolean m_AllowVirtualUIA = true;
        static string[] m_classes = new string[] {
            "Windows.UI.Core.CoreWindow"
        };

        int m_ID = 0;

        public GenericUIAVirtual() { }

        public static Boolean AllowVirtualUIA
        {
            set
            {
                m_AllowVirtualUIA = value;
            }
        }

        public static void ClassesForGenericUIA(string[] classes)
        {
        }

        public override Interop.Ace.IAceArea GetAceArea(IUIAutomationElement element)
        {
            if (m_AllowVirtualUIA == false)
            {
                return null;
            }

            int areaID = GetAreaID(element);

            // The same area object is kept while process and area ID stay the same, so its state
            // carries over between calls.
            if (m_area == null || (GenericUIAProcessInfo.ProcessID != element.CachedProcessId) || (areaID != m_ID))
            {
                m_area = new GenericUIA.Area(element, Interop.Ace.Ace_CursorTypes.Ace_CursorVirtualUIA);
                m_ID = areaID;
            }

            // An interim focus change only moves the existing area instead of rebuilding it.
            if (m_area.IsInterimFocusChange())
            {
                m_area.UpdatePosition(element);
            }

            if (ShouldUseEdgeEdit(element))
            {
                m_area.CaretPosition = GetEditPosition(element);
            }
            else
            {
                m_area.CaretPosition = null;
            }

            return m_area;
        }

        public override bool SupportsArea(IUIAutomationElement element)
        {
            if (m_AllowVirtualUIA == false)
            {
                return false;
            }
            // Besides the virtual cursor, the default cursor type is also accepted, so this
            // provider can claim an element before any cursor type has been chosen.
            if ((CursorType != Interop.Ace.Ace_CursorTypes.Ace_CursorVirtualUIA) && 
                (CursorType != default(Interop.Ace.Ace_CursorTypes)))
            {
                return false;
            }

            return SupportsArea(element, m_classes);
        }

        // Determine when using EdgeEdit is appropriate:
        private bool ShouldUseEdgeEdit(IUIAutomationElement element)
        {
            if (element == null)
            {
                return false;
            }

            // The invisible and JAWS cursors never get an edit caret position from this provider.
            if ((CursorType == Interop.Ace.Ace_CursorTypes.Ace_CursorInvisibleUIA) ||
                (CursorType == Interop.Ace.Ace_CursorTypes.Ace_CursorJawsUIA))
            {
                return false;
            }

            var controlType = (UIAConstants.UIAControlType)element.CachedControlType;

            if (controlType == UIAConstants.UIAControlType.Edit)
            {
                return true;
            }
            
            if (controlType == UIAConstants.UIAControlType.ComboBox)
            {
                // A combo box counts as an edit only when it exposes the text pattern.
                return (bool)element.GetCurrentPropertyValue((int)UIAConstants.UIAPropertyID.IsTextPatternAvailable);
            }

            return false;
        }



        private static int? GetEditPosition(IUIAutomationElement element)
        {
            return GetUniqueID(element);
        }

        private static int GetUniqueID(IUIAutomationElement element)
        {
            if (element == null)
                throw new Exception("GetUniqueID expected 'element' not to be null");
            // The same runtime ID string always hashes to the same value, so the caret position
            // stays stable for one element.
            return CRC32.Compute(element.GetRuntimeIDAsString());
        }
    }
}
