using evvaFen.Constants;
using GenericLog;

namespace evvaFen
{
    /// <summary>
    /// The library's log: entries at or above EMinLogLevel go to the log file through GenericLog.
    /// </summary>
    internal class CaslLog
    {
        private GenericLog.Log m_Log;

        public enLogLevels EMinLogLevel { get; set; }

        public CaslLog(string sLogFile)
        {
            m_Log = new GenericLog.Log(CASLConstants.HP_CASL_NAME, sLogFile, CASLConstants.MAX_LOG_FILE_SIZE);
            EMinLogLevel = enLogLevels.e_Info;
        }

        private void Write(enLogLevels eLevel, string sClass, string sMethod, string sMessage, enXmlEscape eXmlEscape)
        {
            if (eLevel >= EMinLogLevel)
            {
                m_Log.Write((enLogLevel)eLevel, sClass, sMethod, sMessage, eXmlEscape);
            }
        }

        public void TraceInMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_TraceIn, sClass, sMethod, sMessage, enXmlEscape.Ampersand);
        }

        public void TraceOutMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_TraceOut, sClass, sMethod, sMessage, enXmlEscape.Ampersand);
        }

        public void InformationMessage(string sMessage)
        {
            Write(enLogLevels.e_Info, null, null, sMessage, enXmlEscape.Ampersand);
        }

        public void InformationMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_Info, sClass, sMethod, sMessage, enXmlEscape.Ampersand);
        }

        public void WarningMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_Warning, sClass, sMethod, sMessage, enXmlEscape.Ampersand);
        }

        public void ErrorMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_Error, sClass, sMethod, sMessage, enXmlEscape.Ampersand);
        }

        /// <summary>
        /// The Format forms keep the message as it is, in a CDATA section.
        /// </summary>
        public void FormatWarningMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_Warning, sClass, sMethod, sMessage, enXmlEscape.CData);
        }

        public void FormatErrorMessage(string sClass, string sMethod, string sMessage)
        {
            Write(enLogLevels.e_Error, sClass, sMethod, sMessage, enXmlEscape.CData);
        }
    }
}
