/*
 * MSAA provider that claims Kindle document areas only while no cursor type has been set.
 * SupportsArea checks that the window belongs to a process named Kindle and that its accessible
 * object has the document role. ShouldPreventFocusLeavingAceArea keeps focus in the area when,
 * inside that process, focus lands on an application, border or window object.
 */
using System;

using Win32API;
using MSAA;
using Interop.Ace;

namespace Ace.Providers
{
    class Kindle : IMSAAProvider
    {
        public string DllName 
        { 
            get
            {
                return "kindle.dll";
            }
        }

        public bool SupportsArea(MSAATriad triad)
        {
            // CursorType is static and shared, so setting any non-default value turns this
            // provider off for every instance.
            if (m_cursorType != default(Ace_CursorTypes))
            {
                return false;
            }

            return IsKindleDocument(triad);
        }

        bool IsKindleDocument(MSAATriad triad)
        {
            if (!IsKindleProcess(triad.window))
                return false;

            return IsDocument(triad);
        }

        bool IsKindleProcess(IntPtr window)
        {
            if (window == IntPtr.Zero)
                return false;

            // String.Compare here is case-sensitive, so the process name must be exactly Kindle.
            return 0 == String.Compare(Win32.GetProcessName(window), "Kindle");
        }

        bool IsDocument(MSAATriad triad)
        {
            var acc = new Accessible(triad);
            // If the Accessible wrapper tests false, the triad is not treated as a document.
            if (!acc)
                return false;

            return (int)Role.ROLE_SYSTEM_DOCUMENT == acc.Role;
        }

        public bool ShouldPreventFocusLeavingAceArea(MSAATriad triad)
        {
            if (!IsKindleProcess(triad.window))
            {
                return false;
            }

            Accessible accessible = new Accessible(triad);
            Int32 role = accessible.Role;
            // These container roles are where focus would leave the document, so they are held
            // back.
            if (role == (Int32)Role.ROLE_SYSTEM_APPLICATION || 
                role == (Int32)Role.ROLE_SYSTEM_BORDER ||
                role == (Int32)Role.ROLE_SYSTEM_WINDOW)
            {
                return true;
            }

            return false;
        }

        static Ace_CursorTypes m_cursorType;
        public static Ace_CursorTypes CursorType 
        { 
            set 
            { 
                m_cursorType = value; 
            } 
        }
    }
}
