/*
 * Gives names to the integer ids that pass between this program and UI Automation. Code casts them
 * to int for property lookups, conditions and event registration, and casts returned ints back, as
 * EdgeEdit does with CachedControlType. Each number must equal UI Automation's own, or lookups and
 * comparisons silently miss.
 */
namespace UIAExtensions
{
    // UI Automation's ids, at the Windows SDK's numbers (UIAutomationClient.h).
    public static class UIAConstants
    {
        /// <summary>
        /// Lists only the properties the program uses; gaps in the numbering are ids it leaves
        /// unnamed.
        /// </summary>
        public enum UIAPropertyID
        {
            BoundingRectangle = 30001,
            ProcessId = 30002,
            ControlType = 30003,
            LocalizedControlType = 30004,
            Name = 30005,
            HasKeyboardFocus = 30008,
            IsKeyboardFocusable = 30009,
            IsEnabled = 30010,
            AutomationId = 30011,
            ClassName = 30012,
            HelpText = 30013,
            ClickablePoint = 30014,
            IsControlElement = 30016,
            IsContentElement = 30017,
            IsPassword = 30019,
            NativeWindowHandle = 30020,
            IsOffscreen = 30022,
            FrameworkId = 30024,
            IsInvokePatternAvailable = 30031,
            IsScrollItemPatternAvailable = 30035,
            IsSelectionItemPatternAvailable = 30036,
            IsSelectionPatternAvailable = 30037,
            IsTextPatternAvailable = 30040,
            IsTogglePatternAvailable = 30041,
            IsValuePatternAvailable = 30043,
            ValueValue = 30045,
            GridRowCount = 30062,
            GridColumnCount = 30063,
            GridItemRow = 30064,
            GridItemColumn = 30065,
            GridItemRowSpan = 30066,
            GridItemColumnSpan = 30067,
            SelectionItemIsSelected = 30079,
            ToggleToggleState = 30086,
            AriaProperties = 30102,
            ProviderDescription = 30107,
            IsTextPattern2Available = 30119,
            IsTextChildPatternAvailable = 30136,
            IsTextEditPatternAvailable = 30149,
            PositionInSet = 30152,
            SizeOfSet = 30153,
            Level = 30154,
            LandmarkType = 30157,
            LocalizedLandmarkType = 30158,
            HeadingLevel = 30173,
        }

        /// <summary>
        /// Casting an unlisted control type id still works, but it gives an unnamed value that
        /// equals none of these.
        /// </summary>
        public enum UIAControlType
        {
            ComboBox = 50003,
            Edit = 50004,
            Custom = 50025,
            Window = 50032,
            Pane = 50033,
        }

        /// <summary>
        /// Event ids for AddAutomationEventHandler, marking the start and end of menu mode.
        /// </summary>
        public enum UIAEventID
        {
            MenuModeStart = 20018,
            MenuModeEnd = 20019,
        }
    }
}
