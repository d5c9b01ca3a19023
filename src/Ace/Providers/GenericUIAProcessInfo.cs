using System;

using Interop.UIAutomation;
using Win32API;

namespace Ace.Providers
{
    static class GenericUIAProcessInfo
    {
        public static int ProcessID { get; set; }
        public static bool ProcessIsUnsupported { get; set; }

        internal static void ResetProcessInfo()
        {
            ProcessID = 0;
            ProcessIsUnsupported = false;
        }

        internal static bool UpdateProcessInfo(IUIAutomationElement element)
        {
            Int32 processID = element.CachedProcessId;
            if (processID == 0)
            {
                ResetProcessInfo();
                return false;
            }

            if (processID == ProcessID) // didn't switch processes so the info is still good
            {
                return true;
            }

            

            string processName = Win32.GetProcessName(processID);
            if (String.IsNullOrEmpty(processName))
            {
                ResetProcessInfo();
                return false;
            }

            ProcessID = processID;
            ProcessIsUnsupported = IsUnsupportedProcess(processName);
            return true;
        }


        private static Boolean IsUnsupportedProcess(String processName)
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
    }
}
