using System.Management;
using System.Threading;
using evvaFen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ChpCaslEvents and CBiosWmi on hpqBEvnt events of the WMI repository, and hotkeys on their named wait handles.
    /// </summary>
    [Collection("Env")]
    public class EvvaFenEventsTests
    {
        private readonly ManualResetEvent m_called = new ManualResetEvent(false);
        private EventArrivedEventArgs m_args;

        private void OnEvent(object sender, EventArrivedEventArgs e)
        {
            m_args = e;
            m_called.Set();
        }

        private static string Event(int iEventID)
        {
            return "<event namespace=\"root\\WMI\" class=\"hpqBEvnt\"><property name=\"EventID\" type=\"uint32\">" + iEventID
                + "</property><property name=\"EventData\">1</property></event>";
        }

        [Fact]
        public void Register_CallsHandlerOnMatchingEvent()
        {
            Casl.Wmi(Event(4) + Event(5));
            ChpCaslEvents events = new ChpCaslEvents();
            Assert.Equal(enReturnCode.e_OK, events.Register(enEventType.Default, enEventID.WirelessEvent, OnEvent));
            try
            {
                Assert.True(m_called.WaitOne(5000));
                Assert.Equal(5u, m_args.NewEvent["EventID"]);
                Assert.Equal(enReturnCode.e_EVENT_ALREADY_REGISTERED, events.Register(enEventType.Default, enEventID.WirelessEvent, OnEvent));
            }
            finally
            {
                Assert.Equal(enReturnCode.e_OK, events.UnRegister(enEventID.WirelessEvent));
            }
            Assert.Equal(enReturnCode.e_EVENT_NOT_REGISTERED, events.UnRegister(enEventID.WirelessEvent));
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, events.Register(enEventType.Default, (enEventID)7, OnEvent));
        }

        [Fact]
        public void Register_HotkeyCallsHandlerWhenItsHandleIsSignaled()
        {
            Casl.Wmi("");
            ChpCaslEvents events = new ChpCaslEvents();
            Assert.Equal(enReturnCode.e_OK, events.Register(enEventType.Default, (enEventID)305, OnEvent));
            try
            {
                using (EventWaitHandle hotkey = EventWaitHandle.OpenExisting("{3569DBE5-FA4F-4E7E-96EC-540202073739}-0131"))
                {
                    // the hotkey thread resets the handle before it waits, so a signal may come too early
                    for (int i = 0; i < 50 && !m_called.WaitOne(100); i++)
                    {
                        hotkey.Set();
                    }
                }
                Assert.True(m_called.WaitOne(0));
            }
            finally
            {
                Assert.Equal(enReturnCode.e_OK, events.UnRegister((enEventID)305));
            }
        }

        [Fact]
        public void SetupWMIEvent_CallsHandlerUntilStopWMIEvent()
        {
            Casl.Wmi(Event(5));
            CBiosWmi bios = new CBiosWmi();
            EventArrivedEventHandler handler = OnEvent;
            Assert.Equal(0, bios.SetupWMIEvent(enEventID.WirelessEvent, handler));
            Assert.True(m_called.WaitOne(5000));
            bios.StopWMIEvent(handler);
            m_called.Reset();
            Casl.Wmi(Event(5) + Event(5));
            Assert.False(m_called.WaitOne(500));
        }
    }
}
