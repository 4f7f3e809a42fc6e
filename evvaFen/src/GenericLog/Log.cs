using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace GenericLog
{
    /// <summary>
    /// Appends XML log entries, one LogEntry element per message, to a log file; a file grown past
    /// its maximum size is started anew.
    /// </summary>
    public class Log
    {
        private static readonly object m_oLock = new object();

        public string LogFile { get; private set; }
        public string ApplicationName { get; private set; }
        public long MaxLogFileSize { get; private set; }

        public Log(string sApplicationName, string sLogFile, long lMaxLogFileSize)
        {
            ApplicationName = sApplicationName;
            LogFile = sLogFile;
            MaxLogFileSize = lMaxLogFileSize;
        }

        /// <summary>
        /// Writes one entry; logging never throws to its caller.
        /// </summary>
        public void Write(enLogLevel eLogLevel, string sIdentity, string sSubIdentity, string sMessage, enXmlEscape eXmlEscape)
        {
            try
            {
                string sEntry = "<" + enNodeLogName.LogEntry + ">" +
                    Node(enNodeLogName.ApplicationName, ApplicationName, enXmlEscape.Ampersand) +
                    Node(enNodeLogName.Identity, sIdentity, enXmlEscape.Ampersand) +
                    Node(enNodeLogName.SubIdentity, sSubIdentity, enXmlEscape.Ampersand) +
                    Node(enNodeLogName.TimeStamp, DateTime.Now.ToString("o"), enXmlEscape.None) +
                    Node(enNodeLogName.Process, Process.GetCurrentProcess().ProcessName, enXmlEscape.Ampersand) +
                    Node(enNodeLogName.User, Environment.UserName, enXmlEscape.Ampersand) +
                    Node(enNodeLogName.ThreadId, Thread.CurrentThread.ManagedThreadId.ToString(), enXmlEscape.None) +
                    Node(enNodeLogName.LogLevel, eLogLevel.ToString(), enXmlEscape.None) +
                    Node(enNodeLogName.Message, sMessage, eXmlEscape) +
                    "</" + enNodeLogName.LogEntry + ">" + Environment.NewLine;

                lock (m_oLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    if (File.Exists(LogFile) && new FileInfo(LogFile).Length + sEntry.Length > MaxLogFileSize)
                    {
                        File.Delete(LogFile);
                    }
                    File.AppendAllText(LogFile, sEntry);
                }
            }
            catch
            {
            }
        }

        private static string Node(enNodeLogName eName, string sValue, enXmlEscape eXmlEscape)
        {
            if (sValue == null)
            {
                sValue = "";
            }
            if (eXmlEscape == enXmlEscape.CData)
            {
                sValue = "<![CDATA[" + sValue.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
            }
            else if (eXmlEscape == enXmlEscape.Ampersand)
            {
                sValue = SecurityElement.Escape(sValue);
            }
            return "<" + eName + ">" + sValue + "</" + eName + ">";
        }

        /// <summary>
        /// Writes to the Application event log under the library's emergency source; a log that
        /// can't be written is passed over.
        /// </summary>
        public static void LogToEventLog(string sMessage, EventLogEntryType eType, int iEventId)
        {
            try
            {
                if (!EventLog.SourceExists(evvaFen.Constants.CASLConstants.EMERGENCYEVENTLOGSOURCE))
                {
                    EventLog.CreateEventSource(evvaFen.Constants.CASLConstants.EMERGENCYEVENTLOGSOURCE, evvaFen.Constants.CASLConstants.EMERGENCYEVENTLOG);
                }
                EventLog.WriteEntry(evvaFen.Constants.CASLConstants.EMERGENCYEVENTLOGSOURCE, sMessage, eType, iEventId);
            }
            catch
            {
            }
        }
    }
}
