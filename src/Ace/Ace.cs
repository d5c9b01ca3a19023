/*
 * Declares the callbacks a focus sub-broker raises and the identifiers that tell the sub-brokers
 * apart.
 */
using Interop.Ace;

namespace Ace
{
	public interface ISubBrokerEvents
	{
		void FocusInAceArea(IAceArea area, SubBrokerID ID);
		void FocusNotInAceArea(SubBrokerID ID);

		void UIAFocusEventsStarted();
		void UIAFocusEventsStopped();
	}

	public enum SubBrokerID
	{
		None = 0,
		UIA = 1,
		MSAA = 2,
	}
}
