/*
 * Reads and resets an area's interim-focus flag and moves its position element.
 */
using Interop.UIAutomation;

namespace GenericUIA
{
    interface IAceTabOrderNavigableArea
    {
        bool IsInterimFocusChange();
        void ClearInterimFocusChange();
        void UpdatePosition(IUIAutomationElement element);
    }
}
