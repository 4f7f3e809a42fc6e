/*
 * Keeps this instance's list of registered CaslEvent objects, with at most one per event ID, and
 * lets callers attach a handler to an ID or detach it again. Register and UnRegister first take a
 * named system-wide mutex, so overlapping calls from any thread or process that opens the same
 * name run one after another. While holding the mutex they search the list and pass the actual
 * subscribe or unsubscribe work to the chosen CaslEvent subclass. The list itself is per instance,
 * so two instances keep separate registrations even though they share the lock. The static
 * constructor calls ChpCASL.InitializeCASL once before the type is first used.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading;
using evvaFen.Constants;

namespace evvaFen
{
    public class ChpCaslEvents : IhpCaslEvents
    {
        /// <summary>
        /// Named mutex, so every process that opens this name gets the same operating-system mutex,
        /// not a private one.
        /// </summary>
        private const string m_sGlobalMutex = "evvaFenEvents.GlobalMutex";
        /// <summary>
        /// Register refuses an ID that is already present, so this list never holds two entries for
        /// one event ID.
        /// </summary>
        private List<CaslEvent> caslEventList = new List<CaslEvent>();

        static ChpCaslEvents()
        {
            ChpCASL.InitializeCASL();
        }

        public ChpCaslEvents()
        {
        }

        /// <summary>
        /// Linear search that returns the first entry whose EventID equals the enum cast to int, or
        /// null when there is none; both callers run it while holding the mutex.
        /// </summary>
        private CaslEvent CaslEventGet(enEventID eventID)
        {
            CaslEvent caslEventRetrieved = null;
            foreach (CaslEvent caslEvent in caslEventList)
            {
                if (caslEvent.EventID == (int)eventID)
                {
                    caslEventRetrieved = caslEvent;
                    break;
                }
            }
            return caslEventRetrieved;
        }

        private bool CaslEventRemove(CaslEvent caslEvent)
        {
            return caslEventList.Remove(caslEvent);
        }

        /// <summary>
        /// Returns e_INVALID_PARAMETER for a null handler and e_EVENT_ALREADY_REGISTERED for an ID
        /// already held; the entry is added to the list only when the registration succeeds.
        /// </summary>
        public enReturnCode Register(enEventType eEventType, enEventID eEventID, EventArrivedEventHandler onEventHandler)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "Register", "Started [eEventType:" + eEventType + "] [enEventID:" + eEventID + "]");
            // Created with initiallyOwned false, so ownership is only gained by the WaitOne below,
            // which blocks until no other holder remains.
            Mutex m = new Mutex(false, m_sGlobalMutex);
            m.WaitOne();
            enReturnCode eReturnCode = enReturnCode.e_OK;
            try
            {
                // The checks are chained on eReturnCode still being e_OK, so the first failure is
                // the code returned and the later steps are skipped.
                if (onEventHandler == null)
                {
                    eReturnCode = enReturnCode.e_INVALID_PARAMETER;
                }
                if (eReturnCode == enReturnCode.e_OK)
                {
                    if (CaslEventGet(eEventID) != null)
                    {
                        eReturnCode = enReturnCode.e_EVENT_ALREADY_REGISTERED;
                    }
                }
                if (eReturnCode == enReturnCode.e_OK)
                {
                    // Hotkey IDs (305 to 621) are signaled through named wait handles, the others through WMI
                    CaslEvent caslEvent = ((int)eEventID >= 305 && (int)eEventID <= 621) ? (CaslEvent)new HotkeyEvent() : new WmiEvent();
                    // The subclass receives the numeric ID and does the real subscription; its
                    // return code becomes this method's result.
                    eReturnCode = caslEvent.Register(eEventType, (int)eEventID, onEventHandler);
                    if (eReturnCode == enReturnCode.e_OK)
                    {
                        // Adding only after success means a failed Register leaves nothing behind
                        // for UnRegister to find.
                        caslEventList.Add(caslEvent);
                    }
                }
            }
            finally
            {
                // Every path, an exception included, releases and closes the mutex.
                m.ReleaseMutex();
                m.Close();
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "Register", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Returns e_EVENT_NOT_REGISTERED when no entry holds the ID; otherwise it returns whatever
        /// the entry's own UnRegister reports.
        /// </summary>
        public enReturnCode UnRegister(enEventID eEventID)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "UnRegister", "Started [enEventID:" + eEventID + "]");

            Mutex m = new Mutex(false, m_sGlobalMutex);
            m.WaitOne();
            enReturnCode eReturnCode = enReturnCode.e_OK;
            try
            {
                CaslEvent caslEvent = CaslEventGet(eEventID);
                if (caslEvent == null)
                {
                    eReturnCode = enReturnCode.e_EVENT_NOT_REGISTERED;
                }
                if (eReturnCode == enReturnCode.e_OK)
                {
                    // The entry leaves the list before its UnRegister runs, so the ID is free for
                    // a new Register even when that call reports a failure.
                    caslEventList.Remove(caslEvent);
                    eReturnCode = caslEvent.UnRegister();
                    caslEvent = null;
                }
            }
            finally
            {
                m.ReleaseMutex();
                m.Close();
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "UnRegister", "Completed with: " + eReturnCode);
            return eReturnCode;
        }
    }
}
