using Ace.Extensions;
using Ace.Listeners;
using Ace.Providers;
using Interop.Ace;
using Interop.UIAutomation;
using Marshal = System.Runtime.InteropServices.Marshal;
using System;
using System.Runtime.InteropServices;
using UIAConstants = UIAExtensions.UIAConstants;

namespace Ace.Brokers
{
	class UIA
	{
		private readonly ISubBrokerEvents m_subBrokerEvents;
		private readonly IUIAProvider[] m_UIAProviders = { new Providers.Edge(), new Providers.EdgeEdit(), new GenericUIAVirtual(), new GenericUIAJaws(), new GenericUIAInvisible()};
		private readonly CUIAutomation m_UIA = new CUIAutomation();
		private static readonly object m_lock = new object();
		private bool IsStarted { get; set; }
		private int m_menuCounter;
		private const string edgeClass = "Windows.UI.Core.";
		private static string[] m_classes;

		public Array lastRunTimeID;
		private bool m_enableOutOfProcCortanaEdgeEditSupport = false;

		public UIA(ISubBrokerEvents subBrokerEvents)
		{
			m_classes = new string[] { edgeClass };

			if (subBrokerEvents == null)
			{
				throw new Exception("Expected mainBroker not to be null");
			}

			m_subBrokerEvents = subBrokerEvents;
		}

		public void Enable()
		{
			try
			{
				MSAAListener.OnFocusChanged += OnMSAAFocusChanged;

				IUIAutomationElement focusedElement = m_UIA.GetFocusedElement();
				if (!IsElementGainingFocus(focusedElement))
				{
					Start();

					// need to reset the runtime id as it starting major change here
					lastRunTimeID = null;
					FakeFocusChange();
				}
			}
			catch (Exception exc)
			{
				exc.Write();
			}
		}

		public void Disable()
		{
			MSAAListener.OnFocusChanged -= OnMSAAFocusChanged;

			if (Stop())
			{
				m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
			}
		}

		public void ClassesForGenericUIA(string[] classes)
		{
			m_classes = classes;
		}

		private bool IsElementGainingFocus(IUIAutomationElement element)
		{
			if (element == null) // this happens if window is losing the focus
			{
				return false;
			}

			if (lastRunTimeID == null)
			{
				return true; // first element after resetting
			}

			// check if focus have changed since last time

			Array currentRuntimeID = element.GetRuntimeId();
			if (currentRuntimeID == null)
			{
				// shouldn't be the case since we've tested the element earlier
				throw new Exception("IsElementGainingFocus Expected currentRuntimeID not to be null for non-null element");
			}
			return m_UIA.CompareRuntimeIds(lastRunTimeID, currentRuntimeID) != 1;
		}

		private bool Start()
		{
			//check this first to see, if start was already done
			if (IsStarted)
			{
				return false;
			}

			IsStarted = true;

			if (m_subBrokerEvents != null)
			{
				m_subBrokerEvents.UIAFocusEventsStarted();
			}

			// Setup slots to handle UIA events
			m_menuCounter = 0;
			UIAListener.Start(OnFocusChanged, OnMenuModeStart, OnMenuModeEnd);

			return true;
		}

		public bool Stop()
		{
			if (!IsStarted)
			{
				return false;
			}

			IsStarted = false;

			if (m_subBrokerEvents != null)
			{
				m_subBrokerEvents.UIAFocusEventsStopped();
			}

			UIAListener.Stop();

			return true;
		}

		void OnMSAAFocusChanged(global::MSAA.MSAATriad triad)
		{
			try
			{
				OnMSAAFocusChangedInternal(triad);
			}
			catch (Exception exc)
			{
				exc.Write();
			}
		}

		private void OnMSAAFocusChangedInternal(global::MSAA.MSAATriad triad)
		{
			if (IsVirtualCursorApplicable(triad.window) || IsScanCursorApplicable(triad.window))
			{
				if (Start())
				{
					FakeFocusChange();
				}
			}
			else
			{
				if (Stop())
				{
					m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
				}
			}
		}

		private void FakeFocusChange()
		{
			// call into UIA properties using GetFocusedElement to see if 'Focus' property is changed
			IUIAutomationCacheRequest cacheRequest = m_UIA.CreateCacheRequest();
			if (cacheRequest == null)
			{
				throw new Exception("FakeFocusChange expected 'cacheRequest' not to be null");
			}
			CacheRequest.AddProperties(cacheRequest, UIAListener.GetPropertiesToCache());

			IUIAutomationElement element = m_UIA.GetFocusedElementBuildCache(cacheRequest);
			if (element == null)
			{
				throw new Exception("FakeFocusChange expected 'element' not to be null");
			}

			OnFocusChanged(element);

		}

		// this can get called by our listeners or can be called by us. Always called within the proper MTA thread
		private void OnFocusChanged(IUIAutomationElement element)
		{
			lock (m_lock)
			{
				try
				{
					if (m_menuCounter != 0)
					{
						m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
						return;
					}

					if (IsOffscreenPane(element))      // hack to stay focus on the editcontrol but still be able to receive the menu mode events.
					{
						return;
					}

					if (!IsElementGainingFocus(element))    // this prevents firing focus events as result of our own faking of focus events.
					{
						return;
					}

					lastRunTimeID = element.GetRuntimeId();

					IUIAProvider uiaProviderIfAvailable = GetProviderIfAvailable(element);

					if (uiaProviderIfAvailable == null)
					{
						m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
						return;
					}

					IAceArea area = uiaProviderIfAvailable.GetAceArea(element);
					if (area == null)
					{
						throw new Exception("Could not get provider in an Ace area");
					}

					if (area is GenericUIA.IAceTabOrderNavigableArea tabOrder)
					{
						// this is an interim focus change that we dont want to report; clear it.
						if (tabOrder.IsInterimFocusChange())
						{
							tabOrder.ClearInterimFocusChange();
							return;
						}

						tabOrder.UpdatePosition(element);

					}

					m_subBrokerEvents.FocusInAceArea(area, SubBrokerID.UIA);
				}
				catch (Exception exc)
				{
					m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
					exc.Write();
				}
			}
		}

		private void OnMenuModeStart(IUIAutomationElement element)
		{
			if (m_menuCounter == 0)
			{
				m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.UIA);
			}
			m_menuCounter++;
		}

		private void OnMenuModeEnd(IUIAutomationElement element)
		{
			if (m_menuCounter == 0)
			{
				return;
			}

			m_menuCounter--;
			if (m_menuCounter == 0)
			{
				lastRunTimeID = null;
				FakeFocusChange();
			}
		}

		private IUIAProvider GetProviderIfAvailable(IUIAutomationElement element)
		{
			foreach (IUIAProvider provider in m_UIAProviders)
			{
				if (provider.SupportsArea(element))
				{
					return provider;
				}
			}
			return null;
		}

		private bool IsOffscreenPane(IUIAutomationElement element)
		{
			if (element == null)
			{
				throw new Exception("IsOffscreenPane expected 'element' not to be null");
			}

			// Hack: Wordpad Ribbon has a non-offscreen element with propvalue of offscreen set to 1
			if (element.CachedIsOffscreen == 0)
			{
				return false;
			}

			return IsPane(element);
		}

		private bool IsPane(IUIAutomationElement element)
		{
			if (element == null)
			{
				throw new Exception("IsPane expected 'element' not to be null");
			}

			UIAConstants.UIAControlType controlType = (UIAConstants.UIAControlType)element.CachedControlType;
			return controlType == UIAConstants.UIAControlType.Custom || controlType == UIAConstants.UIAControlType.Pane || controlType == UIAConstants.UIAControlType.Window;
		}

		private bool IsSupportedClass(string currentClass)
		{
			if (currentClass == null || m_classes == null)
			{
				return false;
			}

			foreach (string supportedClass in m_classes)
			{
				if (currentClass.StartsWith(supportedClass, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			return false;
		}

		private bool IsVirtualUIACursorSupportAvailableForClass(string theClass)
		{
			return theClass.StartsWith(edgeClass, StringComparison.InvariantCultureIgnoreCase);
		}

		public void NotifyCursorTypeChanged()
		{
			// need to reset the runtime id as we're starting a new cursor area from scratch
			lastRunTimeID = null;
			if (IsStarted)
			{
				FakeFocusChange();
			}
		}

		public bool IsVirtualCursorApplicable(IntPtr wnd)
		{
			if (IsExcludedProcess(wnd))
			{
				return false;
			}

			return IsVirtualUIACursorSupportAvailableForClass(Win32API.Win32.GetWindowClassName(wnd));
		}

		public bool IsScanCursorApplicable(IntPtr wnd)
		{
			if (IsExcludedProcess(wnd))
			{
				return false;
			}

			return IsSupportedClass(Win32API.Win32.GetWindowClassName(wnd));
		}

		private bool IsExcludedProcess(IntPtr wnd)
		{
			string processName = Win32API.Win32.GetProcessName(wnd);
			return string.Compare(processName, "ApplicationFrameHost", StringComparison.InvariantCultureIgnoreCase) == 0 || (!m_enableOutOfProcCortanaEdgeEditSupport && string.Compare(processName, "SearchHost", StringComparison.InvariantCultureIgnoreCase) == 0);
		}

		public void EnableOutOfProcCortanaEdgeEditSupport()
		{
			m_enableOutOfProcCortanaEdgeEditSupport = true;
		}

		public void DisableOutOfProcCortanaEdgeEditSupport()
		{
			m_enableOutOfProcCortanaEdgeEditSupport = false;
		}
	}
}
