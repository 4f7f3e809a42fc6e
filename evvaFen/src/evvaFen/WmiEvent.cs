/*
 * Listens for WMI events of class hpqBEvnt in the root\WMI namespace that match one EventID,
 * wiring a caller's handler to a ManagementEventWatcher. Create has to run before Start or Stop
 * does anything, because both skip when the watcher is null, and after Dispose both do nothing.
 * Dispose stops the watcher and detaches the handler, and the finalizer calls it if that has not
 * happened yet.
 */
using System;
using System.Management;


namespace evvaFen
{
    class WmiEvent : CaslEvent, IDisposable
    {
        private const int eventMin = 1;
        private const int eventMax = 6;
        private ManagementEventWatcher eventWatcher;
        private EventArrivedEventHandler eventHandler;
        private bool disposed;

        // support 1-6
        protected override bool Supported
        {
            get
            {
                bool supported = false;

                // The bounds are inclusive, so IDs 1 through 6 pass while 0 and 7 do not.
                if ((EventID >= eventMin) && (EventID <= eventMax))
                {
                    supported = true;
                }

                return supported;
            }
        }

        protected override void Create(EventArrivedEventHandler onEvent)
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\WMI");
                // The D format writes EventID as plain decimal digits, so 3 gives "EventID = 3".
                string sQuery = string.Format(@"SELECT * FROM hpqBEvnt WHERE EventID = {0:D}", EventID);
                WqlEventQuery query = new WqlEventQuery(sQuery);
                eventWatcher = new ManagementEventWatcher(scope, query);
                // The delegate is kept in a field so that Dispose can detach this same handler.
                eventHandler = new EventArrivedEventHandler(onEvent);
                eventWatcher.EventArrived += eventHandler;
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        protected override void Start()
        {
            if (!disposed)
            {
                if (eventWatcher != null)
                {
                    eventWatcher.Start();
                }
            }
        }

        protected override void Stop()
        {
            if (!disposed)
            {
                if (eventWatcher != null)
                {
                    eventWatcher.Stop();
                }
            }
        }

        public override void Dispose()
        {
            if (!disposed)
            {
                if (eventWatcher != null)
                {
                    eventWatcher.Stop();
                    eventWatcher.EventArrived -= eventHandler;
                    eventWatcher = null;
                }

                disposed = true;
            }
        }

        ~WmiEvent()
        {
            if (!disposed)
            {
                Dispose();
            }
        }
    }
}
