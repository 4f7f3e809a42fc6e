using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        private const string Uuid = "4C4C4544-0042-3510-8052-B4C04F4A4E31";

        // Runs the built setup.exe as it is started, in a folder of its own holding its %temp% (with Ceement's
        // install.cmd stand-in), WMI repository, Mono registry and the stand-ins' logs; gives that folder back.
        private static string RunSetup(string arg, string ceePath = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "SetupTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Ceement"));
            File.Copy(FindUp(Path.Combine("stubs", "Ceement", "install.cmd")), Path.Combine(dir, "Ceement", "install.cmd"));
            File.WriteAllText(Path.Combine(dir, "wmi.xml"), "<repository><instance namespace=\"root\\cimv2\" class=\"Win32_ComputerSystemProduct\">"
                + "<property name=\"UUID\">" + Uuid + "</property></instance></repository>");
            if (ceePath != null)
            {
                // Mono's registry keeps each key as a folder (lower case) with its values in values.xml
                string key = Path.Combine(dir, "registry", "LocalMachine", "software", "mellador", "sdpapp");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"CeePath\" type=\"string\">" + ceePath + "</value></values>");
            }

            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe") + "\" " + arg);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["temp"] = dir;
            psi.EnvironmentVariables["WMI_REPOSITORY"] = Path.Combine(dir, "wmi.xml");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            psi.EnvironmentVariables["BCINSTALL_LOG"] = Path.Combine(dir, "bcinstall.log");
            psi.EnvironmentVariables["CEEMENT_LOG"] = Path.Combine(dir, "ceement.log");
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000));
            }
            return dir;
        }

        private static string FindUp(string relative)
        {
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, relative))) return Path.Combine(d.FullName, relative);
            }
            throw new FileNotFoundException(relative);
        }

        [Theory]
        [InlineData("-s", "-s")]
        [InlineData("/S", "-s")]
        [InlineData("", "")]
        public void Main_StartsInstallerSilentOnlyWhenAsked(string arg, string installerArgs)
        {
            string dir = RunSetup(arg);
            Assert.Equal(new[] { installerArgs }, File.ReadAllLines(Path.Combine(dir, "bcinstall.log")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Main_RunsCeementInstallerOnlyWhenNotInstalled(bool installed)
        {
            // isCeementInstalled takes Ceement as installed when CeePath names a file of version 6.0.1.3 or lower;
            // setup.exe carries file version 0.0.0.0
            string dir = RunSetup("-s", installed ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe") : null);
            Assert.Equal(!installed, File.Exists(Path.Combine(dir, "ceement.log")));
        }

        [Fact]
        public void Main_StoresBiosUuid()
        {
            string dir = RunSetup("-s");
            XmlDocument values = new XmlDocument();
            values.Load(Path.Combine(dir, "registry", "LocalMachine", "software", "mellador", "system properties", "values.xml"));
            Assert.Equal(Uuid, values.SelectSingleNode("/values/value[@name='UUID']").InnerText);
        }
    }
}
