/*
 * Turns MSAA focus-change notifications into focus-in and focus-out reports for a sub-broker.
 * Start subscribes to MSAAListener's static focus event and starts that listener, and Stop
 * reverses both; IsStarted makes repeated calls do nothing. Each focus triad is offered to the
 * providers in array order. The first provider that supports it has its DLL name passed to a
 * native call that builds an IAceArea, and that area is reported through FocusInAceArea. If no
 * provider supports the triad, or any step throws, FocusNotInAceArea is reported instead, unless
 * some provider asks to keep focus inside the area.
 */
using System;
using System.Runtime.InteropServices;

using Interop.Ace;
using MSAA;
using Ace.Extensions;
using Ace.Listeners;
using Ace.Providers;

namespace Ace.Brokers
{
    class MSAA
    {
        private bool IsStarted { get; set; }
        /// <summary>
        /// Order matters because GetProviderIfAvailable returns the first provider that matches.
        /// The array holds a single provider, so every supported triad maps to it.
        /// </summary>
        private readonly IMSAAProvider[] m_providers = { new Kindle() };
        private readonly ISubBrokerEvents m_subBrokerEvents;

        /// <summary>
        /// Native lookup that fills area through the out parameter. It is only called through the
        /// private GetAceArea overload below, which turns failures into a null result.
        /// </summary>
        [DllImport("AceHook.dll")]
        private static extern void GetAceArea(IntPtr window, int objectID, int childID, [MarshalAs(UnmanagedType.LPWStr)]string dllName, out IAceArea area);
        [DllImport("AceProxy.dll")]
        private static extern void LoadProxyStub();

        public MSAA(ISubBrokerEvents subBrokerEvents)
        {
            // Rejected at construction because every focus callback reports through this sink.
            if (subBrokerEvents == null)
                throw new Exception("Expected mainBroker not to be null");

            m_subBrokerEvents = subBrokerEvents;
            try
            {
                // A failure to load the proxy stub is only logged, and construction still
                // completes.
                LoadProxyStub();
            }
            catch (Exception ex)
            {
                ex.Write();
            }
        }

        public void Start()
        {
            if (IsStarted)
                return;

            IsStarted = true;
            // The handler is attached before the listener thread starts, so the first focus events
            // already have a subscriber.
            MSAAListener.OnFocusChanged += OnMSAAFocusChanged;
            MSAAListener.Start();
        }

        public void Stop()
        {
            if (!IsStarted)
                return;

            IsStarted = false;
            // The listener is stopped before the handler is detached. A callback that is already
            // queued still rechecks for subscribers in MSAAListener.OnFocusChangedTask.
            MSAAListener.Stop();
            MSAAListener.OnFocusChanged -= OnMSAAFocusChanged;
        }

        private void OnMSAAFocusChanged(MSAATriad triad)
        {
            try
            {
                IMSAAProvider provider = GetProviderIfAvailable(triad);
                if (provider == null)
                {
                    // A provider can veto the focus-out report, for example when the focus has
                    // moved to a window it still treats as part of its area.
                    if (!ProviderShouldPreventFocusLeftAceArea(triad))
                    {
                        m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.MSAA);
                    }
                    return;
                }

                // Overload resolution picks the private wrapper, because it takes an MSAATriad and
                // not the raw native arguments.
                IAceArea aceArea = GetAceArea(triad, provider.DllName);
                // Null means the native call failed or threw. Throwing sends control to the catch
                // below, so this case shares the focus-out path.
                if (aceArea == null)
                    throw new Exception("Could not get provider in an Ace area");

                m_subBrokerEvents.FocusInAceArea(aceArea, SubBrokerID.MSAA);
            }
            catch (Exception e)
            {
                // Same veto rule as the no-provider branch, so a failure never reports focus-out
                // when a provider objects.
                if (!ProviderShouldPreventFocusLeftAceArea(triad))
                {
                    m_subBrokerEvents.FocusNotInAceArea(SubBrokerID.MSAA);
                }

                e.Write();
            }
        }

        private bool ProviderShouldPreventFocusLeftAceArea(MSAATriad triad)
        {
            // Returns true as soon as any provider asks to keep focus. With no providers the
            // result is false.
            foreach (IMSAAProvider provider in m_providers)
            {
                if (provider.ShouldPreventFocusLeavingAceArea(triad))
                {
                    return true;
                }
            }

            return false;
        }

        private IMSAAProvider GetProviderIfAvailable(MSAATriad triad)
        {
            foreach (IMSAAProvider provider in m_providers)
            {
                if (provider.SupportsArea(triad))
                {
                    return provider;
                }
            }

            return null;
        }

        private IAceArea GetAceArea(MSAATriad triad, string dllName)
        {
            IAceArea aceArea = null;
            try
            {
                GetAceArea(triad.window, triad.objectID, triad.childID, dllName, out aceArea);
            }
            catch (SEHException) // Ignore if the CLR thinks an unmanaged exception was thrown, even when none was.
            {
            }
            catch (Exception e)
            {
                e.Write();
            }
            // Stays null when the native call threw, and the caller treats that as failure.
            return aceArea;
        }
    }
}
