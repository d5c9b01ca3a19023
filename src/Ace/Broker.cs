/*
 * Bundles the MSAA and UIA sub-brokers behind one object, both reporting to the single
 * ISubBrokerEvents the caller passes in. Start starts MSAA and then enables UIA, and Stop undoes
 * them in the reverse order. The cursor type, AllowVirtualUIA and the class list are stored in
 * static members of the provider classes, so every Broker in the process shares them, and the
 * cursor type and the class list also go to the UIA sub-broker.
 */
using Interop.Ace;
using Ace.Providers;

namespace Ace
{
    // The screen reader creates it with its own ISubBrokerEvents and hands on its settings.
    public class Broker
    {
        private readonly Brokers.MSAA m_MSAA;
        private readonly Brokers.UIA m_UIA;

        public Broker(ISubBrokerEvents mainBroker)
        {
            m_MSAA = new Brokers.MSAA(mainBroker);
            m_UIA = new Brokers.UIA(mainBroker);
        }

        public void Start()
        {
            m_MSAA.Start();
            m_UIA.Enable();
        }

        public void Stop()
        {
            m_UIA.Disable();
            m_MSAA.Stop();
        }

        public Ace_CursorTypes CursorType
        {
            set
            {
                GenericUIAProvider.CursorType = value;
                Kindle.CursorType = value;
                // This runs after both provider statics hold the new value, so the area that UIA
                // reports again afterwards (a fresh FocusInAceArea UIA in UIATests) already
                // carries the new type.
                m_UIA.NotifyCursorTypeChanged();
            }
        }

        public bool AllowVirtualUIA
        {
            set
            {
                GenericUIAVirtual.AllowVirtualUIA = value;
            }
        }

        public void ClassesForGenericUIA(string[] classes)
        {
            m_UIA.ClassesForGenericUIA(classes);
            // A null array, as Reader.Dispose passes, goes to all four receivers alike.
            GenericUIAJaws.ClassesForGenericUIA(classes);
            GenericUIAInvisible.ClassesForGenericUIA(classes);
            GenericUIAVirtual.ClassesForGenericUIA(classes);
        }

        public void EnableOutOfProcCortanaEdgeEditSupport()
        {
            m_UIA.EnableOutOfProcCortanaEdgeEditSupport();
        }

        public void DisableOutOfProcCortanaEdgeEditSupport()
        {
            m_UIA.DisableOutOfProcCortanaEdgeEditSupport();
        }
    }
}
