/*
 * Callback shape for handlers that receive a UI Automation element.
 */
using Interop.UIAutomation;

namespace Ace.Listeners
{
	internal delegate void UIAEventDelegate(IUIAutomationElement element);
}
