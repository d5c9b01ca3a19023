/*
 * Provider contracts for MSAA triads and UI Automation elements; each reports whether it handles
 * its target as an Ace area.
 */
using Interop.Ace;
using Interop.UIAutomation;

namespace Ace.Providers
{
	internal interface IMSAAProvider
	{
		bool SupportsArea(MSAA.MSAATriad triad);
		bool ShouldPreventFocusLeavingAceArea(MSAA.MSAATriad triad);
		string DllName { get; }
	}

	internal interface IUIAProvider
	{
		bool SupportsArea(IUIAutomationElement element);
		IAceArea GetAceArea(IUIAutomationElement element);
	}
}
