/*
 * Turns the window, object id and child id that an MSAA WinEvent reports into an IAccessible
 * through oleacc's AccessibleObjectFromEvent. Role then reads that object's role as an int, for
 * comparison with the Role values. A failed lookup does not throw: it leaves the wrapped object
 * null, and both operator ! and Role check for that.
 */
using System;
using System.Runtime.InteropServices;

namespace MSAA
{
    public struct MSAATriad
    {
        public IntPtr window;
        public int objectID;
        public int childID;
    }

    public enum Role
    {
        ROLE_SYSTEM_WINDOW = 0x9,
        ROLE_SYSTEM_APPLICATION = 0xE,
        ROLE_SYSTEM_DOCUMENT = 0xF,
        ROLE_SYSTEM_BORDER = 0x13,
    }

    // oleacc's IAccessible, in vtable order up to the one member called.
    [ComImport, Guid("618736E0-3C3D-11CF-810C-00AA00389B71"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IAccessible
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object get_accParent();
        int get_accChildCount();
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object get_accChild([MarshalAs(UnmanagedType.Struct)] object varChild);
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_accName([MarshalAs(UnmanagedType.Struct)] object varChild);
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_accValue([MarshalAs(UnmanagedType.Struct)] object varChild);
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_accDescription([MarshalAs(UnmanagedType.Struct)] object varChild);
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_accRole([MarshalAs(UnmanagedType.Struct)] object varChild);
    }

    class Accessible
    {
        private readonly IAccessible m_accessible;
        private readonly object m_child;

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromEvent(IntPtr window, int objectID, int childID, out IAccessible accessible, [MarshalAs(UnmanagedType.Struct)] out object child);

        public Accessible(MSAATriad triad)
        {
            // Any nonzero result counts as failure, and m_accessible is reset to null so that !
            // and Role see it.
            if (AccessibleObjectFromEvent(triad.window, triad.objectID, triad.childID, out m_accessible, out m_child) != 0)
                m_accessible = null;
        }

        /// <summary>
        /// Lets callers write if (!acc) to catch both a null reference and a failed lookup.
        /// </summary>
        public static bool operator !(Accessible accessible)
        {
            return accessible == null || accessible.m_accessible == null;
        }

        public Int32 Role
        {
            get
            {
                if (m_accessible == null)
                    return 0;

                // m_child is the child VARIANT returned by the lookup, so the role is the child's;
                // a role that comes back as a non-int, such as a string, gives 0.
                object role = m_accessible.get_accRole(m_child);
                return role is int ? (int)role : 0;
            }
        }
    }
}
