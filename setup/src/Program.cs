using System;
using System.Linq;
using System.Management;


using System.Windows.Forms;
using System.Diagnostics;


using System.IO;
using System.Security.Cryptography;

using Microsoft.Win32;

namespace setup
{
    static class Program
    {
        static bool isSilentMode = false; 
                

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try 
            {
                /*
                 * run the main install
                 */

                int retval = -1; 
                
                if (isSilent(args))  retval = runMainInstall("-s"); 
                else  retval = runMainInstall(""); 


                /*
                 * install Ceement on vista and above. 
                 */
                 

                int osver = Environment.OSVersion.Version.Major; 
                if (osver >= 6 )
                {
                    runCeementInstall();
                    setUUID(); 
                }

            
            }
            catch
            {

            }

        }//end Main

        /// <summary>
        /// Run the main install in a separate process.
        /// </summary>
        private static int runMainInstall(String args)
        {
            try
            {
                
                ProcessStartInfo psi = new ProcessStartInfo();
                Process proc = new Process();

                /*
                 * start the main install
                 */

                proc.StartInfo = psi;
                psi.FileName = Application.StartupPath + "\\BCInstall.exe";
                psi.WorkingDirectory = Application.StartupPath;

                psi.CreateNoWindow = true;
                psi.Arguments = args;
                proc.Start();

                /*
                 * wait for exit and get the return code.
                 */
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch
            {
                if (!isSilentMode) MessageBox.Show("Error: Installer cannot be found");
                return -1;
            }
        }//end runMainInstall

        static bool isSilent(String[] args)
        {
            if (args.Length > 0 && (args[0].ToLower() == "-s" || args[0].ToLower() == "/s")) 
            {
                isSilentMode = true;
                return true; 
            }
            else return false; 
        }//end isSilent

        /// <summary>
        /// Fires on Windows Vista and above. Runs the Ceement installer.  
        /// </summary>
        static void runCeementInstall()
        {

            try
            {
                if (!isCeementInstalled())
                {
                    Process p = new Process();
                    p.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("temp") + "\\Ceement";
                    p.StartInfo.FileName = Environment.GetEnvironmentVariable("temp") + "\\Ceement\\install.cmd";

                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    p.WaitForExit();
                }

            }
            catch
            {
                
            }

        }//end runCeementInstall 

        /// <summary>
        /// Check registry key to see if Ceement has been installed
        /// </summary>
        static bool isCeementInstalled()
        {
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\" + get64BitPath() + "MellaDor\\SDPApp");
                if (regkey == null) return false;
                string path = (string)regkey.GetValue("CeePath", "");

                if (path != "")
                {
                    Version ver = new Version(FileVersionInfo.GetVersionInfo(path).FileVersion);
                    if (ver.CompareTo(new Version("6.0.1.3")) <= 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }//end isCeementInstalled


        static internal string get64BitPath()
        {
            try
            {
                string _64bit = "";
                if (is64BitSystem())
                {
                    _64bit = @"Wow6432Node\";
                }
                return _64bit;
            }
            catch
            {
                return "";
            }
        }//end get64BitPath

        static internal bool is64BitSystem()
        {
            if (File.Exists(@"c:\windows\SysWOW64\rundll32.exe"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }//end is64BitSystem

        /// <summary>
        /// Saves the BIOS UUID to the registry under System Properties.
        /// </summary>
        internal static void setUUID()
        {
            string uid = getUUID(); 
            RegistryKey regkey = Registry.LocalMachine.CreateSubKey("Software\\" + get64BitPath() + "MellaDor\\System Properties");
            regkey.SetValue("UUID", uid);
        }

        static ManagementObjectCollection wmiCall(string nSpace, string query)
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"\\localhost\root\" + nSpace);
                ObjectQuery oq = new ObjectQuery(query);
                ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, oq);
                return mos.Get();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get the BIOS UUID through WMI
        /// </summary>
        static string getUUID()
        {
            string uid = "";

            try
            {
                ManagementObjectCollection moc = wmiCall("cimv2", "Select * from Win32_ComputerSystemProduct");

                foreach (ManagementObject mo in moc)
                {
                    uid = mo["UUID"].ToString();
                }
            }
            catch
            {

            }

            return uid;

        }//end getUUID
        
    }
}
