using System.Runtime.InteropServices;

namespace Interop.Ace
{
    // The area that the screen reader's cursors walk; AceHook.dll hands out the MSAA ones.
    [ComImport, Guid("6C1F3A52-2B7E-4D0A-9E63-5A4E1B7C9D20"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAceArea
    {
    }

    public enum Ace_CursorTypes
    {
        Ace_CursorVirtualUIA = 1,
        Ace_CursorJawsUIA,
        Ace_CursorInvisibleUIA,
    }
}
