using Interop.Ace;
using Interop.UIAutomation;

namespace GenericUIA
{
    // An area that the screen reader's UIA cursors walk: its cursor type and the element they stand on.
    public class Area : IAceArea, IAceTabOrderNavigableArea
    {
        private bool m_interimFocusChange;

        internal Area(IUIAutomationElement element, Ace_CursorTypes cursorType)
        {
            Position = element;
            CursorType = cursorType;
        }

        public Ace_CursorTypes CursorType { get; private set; }

        public IUIAutomationElement Position { get; private set; }

        public int? CaretPosition { get; set; }

        public bool IsInterimFocusChange()
        {
            return m_interimFocusChange;
        }

        public void ClearInterimFocusChange()
        {
            m_interimFocusChange = false;
        }

        public void UpdatePosition(IUIAutomationElement element)
        {
            Position = element;
        }
    }
}
