// Stand-in for ChpCASLOfficial, the client library of the notification process.
// Send appends the command it is given, as one line, to the file named by CASL_NOTIFICATION_LOG;
// with that variable unset there is no notification process to reach, and Send returns false.
using System;
using System.IO;

namespace ChpCASLOfficial
{
    public static class evvaFenNotification
    {
        public static bool Send(string sCommand)
        {
            string sLog = Environment.GetEnvironmentVariable("CASL_NOTIFICATION_LOG");
            if (String.IsNullOrEmpty(sLog))
            {
                return false;
            }
            File.AppendAllText(sLog, sCommand + Environment.NewLine);
            return true;
        }
    }
}
