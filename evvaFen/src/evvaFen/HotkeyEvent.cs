using System;
using System.Threading;
using System.Management;

namespace evvaFen
{
    //------------------------------------------------------------------------
    // Hotkey
    //------------------------------------------------------------------------
    internal class HotkeyEvent : CaslEvent, IDisposable
    {
        // The event IDs for the supported hotkeys (305 thru 621)
        private const int eventMin = 305;
        private const int eventMax = 621;

        // Named wait handle signaled when the hotkey event occurs
        private EventWaitHandle hotkeyWaitHandle = null;

        // Each event type (ID) gets a thread
        private Thread hotkeyThread = null;
        private volatile bool stopHotkeyThread = false;

        // The eventing callback
        private EventArrivedEventHandler eventHandler = null;

        private bool bDisposed = false;

        // This destructor will run only if the Dispose method 
        // does not get called.
        ~HotkeyEvent()
        {
            if (!bDisposed)
                Dispose();
        }

        //------------------------------------------------------------------------
        // Hot Key Thread
        //------------------------------------------------------------------------
        private void HotkeyEventThread()
        {
            const string sModule = "HotkeyEventThread";

            ChpCASL.Log.TraceInMessage(GetType().ToString(), sModule, "Started [enEventID:" + EventID.ToString() + "]");

            try
            {
                do
                {
                    // The handle must be reset or once triggered it will remain set forever
                    hotkeyWaitHandle.Reset();
                    //
                    // Wait forever for a global event to be triggered, unless a stop request
                    // came before the Reset and so lost its signal!
                    //
                    if (!stopHotkeyThread)
                    {
                        hotkeyWaitHandle.WaitOne();
                    }

                    // Check if thread woken and we need to terminate
                    if (!stopHotkeyThread)
                    {
                        String msg = "Hotkey signaled: " + EventID.ToString();
                        ChpCASL.Log.InformationMessage(GetType().ToString(), sModule, msg);

                        // Notify the subscriber that the event has triggered
                        eventHandler(null, null);
                    }
                }
                while (!stopHotkeyThread);
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), sModule, e.Message);
            }

            ChpCASL.Log.TraceOutMessage(GetType().ToString(), sModule, "Completed");
        }

        //------------------------------------------------------------------------
        // Supported
        //------------------------------------------------------------------------
        protected override Boolean Supported
        {
            get
            {
                Boolean bRetVal = false;

                if (EventID >= eventMin && EventID <= eventMax)
                    bRetVal = true;

                return bRetVal;
            }
        }

        //------------------------------------------------------------------------
        // Create
        //------------------------------------------------------------------------
        protected override void Create(EventArrivedEventHandler onEvent)
        {
            try
            {
                String waitHandleName = "{3569DBE5-FA4F-4E7E-96EC-540202073739}-" + EventID.ToString("X4");

                hotkeyWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, waitHandleName);

                // Attach the callback to the hotkey event
                eventHandler = new EventArrivedEventHandler(onEvent);
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), "Create", e.Message);
                throw;
            }
        }

        //------------------------------------------------------------------------
        // Start
        //------------------------------------------------------------------------
        protected override void Start()
        {
            // Start a manager thread for the hotkey event
            if (hotkeyThread == null)
            {
                stopHotkeyThread = false;
                hotkeyThread = new Thread(new ThreadStart(HotkeyEventThread));
                hotkeyThread.IsBackground = true;
                hotkeyThread.Start();
            }
        }

        //------------------------------------------------------------------------
        // Stop
        //------------------------------------------------------------------------
        protected override void Stop()
        {
            // Shutdown the event manager thread
            if (hotkeyWaitHandle != null)
            {
                // Wake the thread with instruction to terminate
                stopHotkeyThread = true;
                hotkeyWaitHandle.Set();
            }

            // Wait for manager thread to terminate
            if (hotkeyThread != null)
            {
                hotkeyThread.Join();
                hotkeyThread = null;
            }

            // The handle is closed only once the thread no longer uses it
            if (hotkeyWaitHandle != null)
            {
                hotkeyWaitHandle.Close();
                hotkeyWaitHandle = null;
            }
        }

        //------------------------------------------------------------------------
        // Dispose
        //------------------------------------------------------------------------
        public override void Dispose()
        {
            if (!bDisposed)
            {
                Stop();
                eventHandler = null;
                bDisposed = true;
            }
        }
    }
}
