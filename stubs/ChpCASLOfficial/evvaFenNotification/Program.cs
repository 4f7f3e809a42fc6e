// Stand-in for evvaFenNotification.exe, the notification helper that evvaFen's toaster starts.
// Appends the command line it was started with, as one line, to the file named by CASL_NOTIFICATION_LOG, and exits 0.
using System;
using System.IO;

namespace evvaFenNotification
{
    static class Program
    {
        static int Main(string[] args)
        {
            string sLog = Environment.GetEnvironmentVariable("CASL_NOTIFICATION_LOG");
            if (!string.IsNullOrEmpty(sLog))
            {
                File.AppendAllText(sLog, string.Join(" ", args) + Environment.NewLine);
            }
            return 0;
        }
    }
}
