/*
 * Runs the same test as Edge with one more step: after the cursor-type check, only elements whose
 * cached control type is Edit (50004) go on to the case-insensitive match against the three
 * process names.
 */
using System;
using Interop.Ace;
using Interop.UIAutomation;
using UIAExtensions;
using Win32API;

namespace Ace.Providers
{
    // Edge-rendered edit boxes of Windows search, whose processes GenericUIAProcessInfo refuses to the generic providers.
    class EdgeEdit : GenericUIAVirtual
    {
        private static readonly string[] m_processes = { "searchui", "searchapp", "SearchHost" };

        public override bool SupportsArea(IUIAutomationElement element)
        {
            if ((CursorType != Ace_CursorTypes.Ace_CursorVirtualUIA) && (CursorType != default(Ace_CursorTypes)))
            {
                return false;
            }

            GenericUIAProcessInfo.UpdateProcessInfo(element);
            if ((UIAConstants.UIAControlType)element.CachedControlType != UIAConstants.UIAControlType.Edit)
            {
                return false;
            }

            // An empty name from a failed process lookup matches none of the three.
            string processName = Win32.GetProcessName(element.CachedProcessId);
            return Array.Exists(m_processes, s => s.Equals(processName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
