// Stand-in for BCInstall.exe, the product's main installer that setup.exe starts.
// Appends the arguments it was started with, as one line, to the file named by BCINSTALL_LOG, and exits 0.
using System;
using System.IO;

namespace BCInstall
{
    static class Program
    {
        static int Main(string[] args)
        {
            string sLog = Environment.GetEnvironmentVariable("BCINSTALL_LOG");
            if (!string.IsNullOrEmpty(sLog))
            {
                File.AppendAllText(sLog, string.Join(" ", args) + Environment.NewLine);
            }
            return 0;
        }
    }
}
