using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using evvaFen.Validate;

namespace evvaFen
{
    /// <summary>
    /// Class for general helper methods.
    /// </summary>
    static public class ChpCASL
    {
        // log file full path
        static public string LogFile
        {
            get
            {
                string sProcessName = null;
                string sFullPath = null;

                try
                {
                    sProcessName = Process.GetCurrentProcess().ProcessName;
                }
                catch
                {
                    sProcessName = null;
                }

                if (sProcessName == null)
                {
                    // Falls back to one shared file name when the process name cannot be read.
                    sFullPath = Environment.ExpandEnvironmentVariables(@"%appdata%\hpqlog\casllogs.xml");
                }
                else
                {
                    // Each process gets its own log, e.g. a process named Tool writes
                    // casllogs_Tool.xml under %appdata%\hpqlog.
                    sFullPath = Environment.ExpandEnvironmentVariables(@"%appdata%\hpqlog\casllogs_" + Process.GetCurrentProcess().ProcessName + ".xml");
                }

                return sFullPath;
            }
        }

        // default to false
        private static bool AllowUnsignedAssembliesLogged = false;

        // define CASL log class
        static internal CaslLog Log = new CaslLog(LogFile);

        /// <summary>
        /// Runs once, on first use of this class; an exception here fails the type initializer, so
        /// any later use of ChpCASL throws TypeInitializationException.
        /// </summary>
        static ChpCASL()
        {
            // Log is initialized before this constructor runs, so these steps can already write to
            // it.
            GetInformation();               // get some informational messages, i.e. Version
            CheckforValidSignature();       // check for valid signature
        }

        /// <summary>
        /// Empty function to call to instantiate this class.
        /// </summary>
        internal static void InitializeCASL()
        {
        }

        /// <summary>
        /// Get some version information for writing to the log.
        /// </summary>
        static private void GetInformation()
        {
            string msg = null;

            // log the Common Access Library version
            msg = "CASL Version: " + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            Log.InformationMessage(MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "GetInformation", msg);

            // get CASL Policy information
            CaslPolicy policy = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Global, evvaFen.Properties.Resources.PolicyEmulation);
            msg = "Emulation: " + policy.AllowEmulation;
            Log.InformationMessage(MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "GetInformation", msg);
        }

        /// <summary>
        /// Check if a valid signature was applied to the calling module.
        /// </summary>
        static private void CheckforValidSignature()
        {
            CaslPolicy policy = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Global, evvaFen.Properties.Resources.PolicySigning);
            string sPath = null;
            
            // get the file path to the calling module

            try
            {
                sPath = Process.GetCurrentProcess().MainModule.FileName;
            }
            catch                   // path could not be read
            {
                // An unreadable path is still checked as "(Unknown)", so whether loading goes on
                // depends on the validator's result and the unsigned policy.
                sPath = "(Unknown)";
            }

            if (!CCaslValidate.IsValidSignature(sPath))  // check if digitally signed
            {
                if (policy.AllowUnsignedAssemblies)
                {
                    // dont spam log with this message
                    if (!AllowUnsignedAssembliesLogged)
                    {
                        string sMessage = "HP Common Access Library has been accessed by an unsigned process: " + sPath;
                        Log.FormatWarningMessage(MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "GetInformation", sMessage);
                        GenericLog.Log.LogToEventLog(sMessage, EventLogEntryType.Warning, 4101);
                        // set flag 
                        AllowUnsignedAssembliesLogged = true;
                    }
                }
                else
                {
                    // the calling process is not signed
                    string outputMessage = "Calling process " + sPath + " does not have a valid signature. HP CASL loading aborted";
                    Log.FormatErrorMessage(MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "GetInformation", outputMessage);
                    // Throwing here is what stops the library from loading for an unsigned caller
                    // when policy does not allow it.
                    throw new Exception(outputMessage);
                }
            }
        }
    }
}
