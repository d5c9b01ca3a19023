/*
 * SupportsArea accepts an element only while CursorType is the virtual UIA cursor or the default
 * 0, and only when the element's process image name matches MicrosoftEdge or MicrosoftEdgeCP,
 * ignoring case.
 */
using System;
using Interop.Ace;
using Interop.UIAutomation;
using Win32API;

namespace Ace.Providers
{
    // The legacy Edge browser, whose processes GenericUIAProcessInfo refuses to the generic providers.
    class Edge : GenericUIAVirtual
    {
        private static readonly string[] m_processes = { "MicrosoftEdge", "MicrosoftEdgeCP" };

        public override bool SupportsArea(IUIAutomationElement element)
        {
            if ((CursorType != Ace_CursorTypes.Ace_CursorVirtualUIA) && (CursorType != default(Ace_CursorTypes)))
            {
                return false;
            }

            GenericUIAProcessInfo.UpdateProcessInfo(element);
            // A process that can't be opened or queried gives "", which matches neither name.
            string processName = Win32.GetProcessName(element.CachedProcessId);
            return Array.Exists(m_processes, s => s.Equals(processName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
