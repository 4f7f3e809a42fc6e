using System;
using System.Management;

namespace evvaFen
{
    /// <summary>
    /// Base of the library's event sources: Register creates and starts the source for one
    /// supported event ID, UnRegister stops and releases it.
    /// </summary>
    internal abstract class CaslEvent : IDisposable
    {
        public int EventID { get; private set; }

        protected abstract bool Supported { get; }
        protected abstract void Create(EventArrivedEventHandler onEvent);
        protected abstract void Start();
        protected abstract void Stop();
        public abstract void Dispose();

        /// <summary>
        /// Returns e_INVALID_PARAMETER for an ID this source does not support and
        /// e_GENERAL_EXCEPTION when the source can't be created or started.
        /// </summary>
        public enReturnCode Register(enEventType eEventType, int iEventID, EventArrivedEventHandler onEvent)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "Register", "Started [eEventType:" + eEventType + "] [iEventID:" + iEventID + "]");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            EventID = iEventID;

            if (!Supported)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                try
                {
                    Create(onEvent);
                    Start();
                }
                catch (Exception e)
                {
                    ChpCASL.Log.ErrorMessage(GetType().ToString(), "Register", e.Message);
                    eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "Register", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        public enReturnCode UnRegister()
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "UnRegister", "Started [EventID:" + EventID + "]");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            try
            {
                Dispose();
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), "UnRegister", e.Message);
                eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "UnRegister", "Completed with: " + eReturnCode);
            return eReturnCode;
        }
    }
}
