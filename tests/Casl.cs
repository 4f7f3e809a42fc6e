using System;
using System.IO;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// The machine that evvaFen's tests run on: Mono's registry, the firmware blocks (HPQ_BIOS_DIR)
    /// and the WMI repository (WMI_REPOSITORY) in a folder of this test run, with the machine
    /// policy allowing unsigned callers set before the library is first touched.
    /// </summary>
    public static class Casl
    {
        public const string PolicyKey = @"Software\Policies\Velvito-Packard\HP Common Access Service Library";
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "CaslTests", Guid.NewGuid().ToString("N"));
        public static string BiosDir { get { return Path.Combine(Dir, "bios"); } }
        public static string WmiFile { get { return Path.Combine(Dir, "wmi.xml"); } }

        static Casl()
        {
            Directory.CreateDirectory(BiosDir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Environment.SetEnvironmentVariable("HPQ_BIOS_DIR", BiosDir);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", WmiFile);
            Environment.SetEnvironmentVariable("appdata", Path.Combine(Dir, "appdata"));
            Environment.SetEnvironmentVariable("AllUsersProfile", Path.Combine(Dir, "allusers"));
            Policy("AllowUnsignedAssemblies", 1);
        }

        /// <summary>
        /// Sets a machine policy (HKLM); null removes it.
        /// </summary>
        public static void Policy(string sName, int? iValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                if (iValue == null)
                {
                    key.DeleteValue(sName, false);
                }
                else
                {
                    key.SetValue(sName, iValue.Value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Lays a firmware data block, `command-type[-first input byte].hex`; null removes it.
        /// </summary>
        public static void Bios(string sBlock, string sHex)
        {
            Lay(sBlock + ".hex", sHex);
        }

        /// <summary>
        /// Makes the firmware answer a return code for a block (`.rc`); null removes it.
        /// </summary>
        public static void Rc(string sBlock, string sCode)
        {
            Lay(sBlock + ".rc", sCode);
        }

        private static void Lay(string sName, string sText)
        {
            string sFile = Path.Combine(BiosDir, sName);
            if (sText == null)
            {
                File.Delete(sFile);
            }
            else
            {
                File.WriteAllText(sFile, sText);
            }
        }

        public static string ReadBios(string sBlock)
        {
            return File.ReadAllText(Path.Combine(BiosDir, sBlock + ".hex"));
        }

        public static void Wmi(string sEntries)
        {
            File.WriteAllText(WmiFile, "<repository>" + sEntries + "</repository>");
        }
    }
}
