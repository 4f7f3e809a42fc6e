using System.Management;
using System.Security.Cryptography;
namespace evvaFen
{
    public class CBiosWmi
    {
        private ManagementEventWatcher m_watcherBEvent;
        private ManagementScope m_scopeBEvent;
        private WqlEventQuery m_queryBEvent;
        private bool m_bSupportedSystem;
        private static byte[] m_abySign = new byte[4] { 83, 69, 67, 85 };

        private ManagementObject m_moBIntM;
        private ManagementClass m_mcBDataIn;

        public CBiosWmi()
        {
            // Construction queries WMI but never throws on unsupported machines; it only clears
            // the support flag.
            Init();
        }
        private void Init()
        {
            m_bSupportedSystem = InitMgmtClassObjects();
        }
        public bool InitMgmtClassObjects()
        {
            // Check if it is a supported system
            m_bSupportedSystem = IsSystemSupported();

            try
            {
                //Gain access to only supported computers
                if (m_bSupportedSystem)
                {
                    // Create a ManagementClass object for the hpqBintM class
                    ManagementPath mphpqBintM = new ManagementPath();
                    mphpqBintM.ClassName = "hpqBIntM";
                    mphpqBintM.NamespacePath = "root\\wmi";
                    ManagementClass mchpqBintM = new ManagementClass(mphpqBintM);

                    ManagementObjectCollection hpqBintMInstances = mchpqBintM.GetInstances();
                    // We are to only ever have a single instance of this object
                    // Hence the line below should only ever go through just once
                    foreach (ManagementObject instance in hpqBintMInstances)
                    {
                        // If several instances are returned, the last one wins. Get() loads its
                        // properties.
                        m_moBIntM = instance;
                        m_moBIntM.Get();
                    }

                     // Create the ManagementObject that point to the hpqBDataIn WMI class                    
                    {
                        ManagementPath mphpqBDataIn = new ManagementPath();
                        mphpqBDataIn.ClassName = "hpqBDataIn";
                        mphpqBDataIn.NamespacePath = "root\\wmi";
                        m_mcBDataIn = new ManagementClass(mphpqBDataIn);
                    }
                 }
            }
            catch (ManagementException mex)
            {
                mex.ErrorInformation.ToString();
                // If you get an error here, then this is not a supported commercial notebook.
                m_bSupportedSystem = false;
            }
            // When false, m_moBIntM and m_mcBDataIn may stay null.
            return m_bSupportedSystem;
        }

        /// <summary>
        /// Just checks if this is a WMI BIOS supported system.
        /// </summary>
        /// <returns>True if yes.</returns>
        private bool IsSystemSupported()
        {
            bool isSupported = false;
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\WMI");
                ObjectQuery query = new ObjectQuery("SELECT * FROM hpqBIntM");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection hpqBintMInstances = searcher.Get();
                // Only for supported commercial notebooks will there be atleast 1 instance
                if (hpqBintMInstances.Count > 0)
                {
                    isSupported = true;
                }

            }
            catch (ManagementException )
            {
                isSupported = false;
            }

            return isSupported;
        }

        public int SetupWMIEvent(enEventID eEventID, EventArrivedEventHandler onWmiEvent)
        {
            int ret = 255;
            try
            {
                m_scopeBEvent = new ManagementScope(@"\\.\root\WMI");
                // The D format writes the enum as its integer value, so the WQL filter compares
                // EventID numerically.
                string sQuery = string.Format("SELECT * FROM hpqBEvnt WHERE EventID = {0:D}", eEventID);
                m_queryBEvent = new WqlEventQuery(sQuery);
                m_watcherBEvent = new ManagementEventWatcher(m_scopeBEvent, m_queryBEvent);
                // Unsubscribing with onWmiEvent.Invoke later still matches, because delegates with
                // the same target and method compare equal.
                m_watcherBEvent.EventArrived += onWmiEvent.Invoke;
                m_watcherBEvent.Start();
                ret = 0;
            }
            catch (ManagementException )
            {
                // Only WMI failures map to 4097; any other exception propagates to the caller.
                ret = 4097;
            }
            return ret;
        }

        public void StopWMIEvent(EventArrivedEventHandler onWmiEvent)
        {
            // Call only after a successful SetupWMIEvent; the watcher is null before that and
            // again after this method.
            m_watcherBEvent.Stop();
            m_watcherBEvent.EventArrived -= onWmiEvent.Invoke;
            m_watcherBEvent = null;
            m_queryBEvent = null;
            m_scopeBEvent = null;
        }

        public EventArrivedEventHandler OnWmiEvent;

    }
}
