using System;
using System.IO;
using System.Threading;
using System.Xml;
using evvaFen;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ChpCaslToaster on the legacy toaster (HPQ_TOASTER_LOG) and on the notification helper, which stands at
    /// %ProgramFiles(x86)%\MellaDor\Shared\evvaFenNotification.exe (CASL_NOTIFICATION_LOG).
    /// </summary>
    [Collection("Env")]
    public class EvvaFenToasterTests
    {
        private static readonly string s_sDir = Path.Combine(Casl.Dir, "toaster");
        private readonly string m_sIcon = Path.Combine(s_sDir, "icon.png");
        private readonly string m_sToasterLog = Path.Combine(s_sDir, "toaster.log");
        private readonly string m_sHelperLog = Path.Combine(s_sDir, "helper.log");

        public EvvaFenToasterTests()
        {
            Directory.CreateDirectory(s_sDir);
            File.WriteAllText(m_sIcon, "");
            File.Delete(m_sToasterLog);
            File.Delete(m_sHelperLog);
            Environment.SetEnvironmentVariable("HPQ_TOASTER_LOG", m_sToasterLog);
            Environment.SetEnvironmentVariable("CASL_NOTIFICATION_LOG", m_sHelperLog);
            // no helper: the legacy toaster is used
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(s_sDir, "nohelper"));
        }

        private static XmlDocument Doc(string sRoot, string sData)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml("<" + sRoot + " xmlns=\"bellavio.casl\"><Input><Data>" + sData + "</Data></Input></" + sRoot + ">");
            return xDoc;
        }

        private XmlDocument Toast(string sMore)
        {
            return Doc("SendWindowNotificationInput", "<Title>Hi &amp; bye</Title><Text>Text</Text><Icon>" + m_sIcon + "</Icon>" + sMore);
        }

        private XmlDocument Icons(int nIcons)
        {
            string sIcons = "";
            for (int i = 0; i < nIcons; i++)
            {
                sIcons += "<Icon>" + m_sIcon + "</Icon>";
            }
            return Doc("SendMultiIconInput", sIcons);
        }

        private static string[] Lines(string sLog)
        {
            return File.Exists(sLog) ? File.ReadAllLines(sLog) : new string[0];
        }

        [Fact]
        public void LegacyToaster_ShowsToastProgressBarAndMultiIcon()
        {
            ChpCaslToaster toaster = new ChpCaslToaster();
            uint uiToast = 0, uiBar = 0, uiIcons = 0;
            Assert.Equal(enReturnCode.e_OK, toaster.SendDesktopNotification(ref uiToast, Toast("<Path>" + m_sIcon + "</Path><Parameters>-x</Parameters>")));
            Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiBar, Doc("SendProgressBarInput", "<Percentage>42</Percentage><Icon>" + m_sIcon + "</Icon>")));
            Assert.Equal(enReturnCode.e_OK, toaster.SendMultiIcon(ref uiIcons, Icons(3)));
            Assert.Equal(string.Join("\n", new[] {
                "Toaster|3000|Hi & bye|Text|\"" + m_sIcon + "\" -x|" + m_sIcon + "|\"" + m_sIcon + "\" -x|0|0|0",
                "ProgressBar|42|" + m_sIcon + "|",
                "MultipleIcon|3000|" + m_sIcon + "||" + m_sIcon + "||" + m_sIcon + "||1" }), string.Join("\n", Lines(m_sToasterLog)));
            Assert.NotEqual(0u, uiToast);
            Assert.NotEqual(uiToast, uiBar);
        }

        [Fact]
        public void LegacyToaster_RefusesMissingFiles()
        {
            ChpCaslToaster toaster = new ChpCaslToaster();
            uint uiIdentity = 0;
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, toaster.SendMultiIcon(ref uiIdentity, Icons(2)));
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, toaster.SendDesktopNotification(ref uiIdentity, Toast("<Path>" + Path.Combine(s_sDir, "missing") + "</Path>")));
            Assert.Empty(Lines(m_sToasterLog));
        }

        [Fact]
        public void NotificationHelper_ShowsToastProgressBarAndMultiIcon()
        {
            string sProgramFiles = Path.Combine(s_sDir, "programfiles");
            string sShared = Path.Combine(sProgramFiles, "MellaDor", "Shared");
            Directory.CreateDirectory(sShared);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evvaFenNotification.exe"), Path.Combine(sShared, "evvaFenNotification.exe"), true);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", sProgramFiles);
            ChpCaslToaster toaster = new ChpCaslToaster();
            uint uiToast = 0, uiBar = 0, uiIcons = 7;
            Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiBar, Doc("SendProgressBarInput", "<Percentage>42</Percentage><Icon>" + m_sIcon + "</Icon><Icon>&lt;r&gt;</Icon>")));
            Assert.Equal(enReturnCode.e_OK, toaster.SendMultiIcon(ref uiIcons, Icons(1)));
            Assert.Equal(enReturnCode.e_OK, toaster.SendDesktopNotification(ref uiToast, Toast("")));
            Assert.NotEqual(0u, uiToast);
            for (int i = 0; i < 100 && Lines(m_sHelperLog).Length < 3; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(string.Join("\n", new[] {
                "<hpNotification><ProgressBar><Percentage>42</Percentage><LeftIconPath>" + m_sIcon + "</LeftIconPath><RightIconPath>&lt;r&gt;</RightIconPath></ProgressBar></hpNotification>",
                "<hpNotification><MultiIcon><ID>7</ID><LeftIconPath>" + m_sIcon + "</LeftIconPath></MultiIcon></hpNotification>",
                "<hpNotification><Toast><Title>Hi &amp; bye</Title><Text>Text</Text><IconPath>" + m_sIcon + "</IconPath><ID>" + uiToast + "</ID></Toast></hpNotification>" }), string.Join("\n", Lines(m_sHelperLog)));
            Assert.Empty(Lines(m_sToasterLog));

            // the machine policy ToasterNotificationType 1 keeps the legacy toaster
            Casl.Policy("ToasterNotificationType", 1);
            try
            {
                Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiBar, Doc("SendProgressBarInput", "<Percentage>1</Percentage>")));
                Assert.Equal(new[] { "ProgressBar|1||" }, Lines(m_sToasterLog));
            }
            finally
            {
                Casl.Policy("ToasterNotificationType", null);
            }
        }

        [Fact]
        public void NotificationsOff_ShowNothing()
        {
            ChpCaslToaster toaster = new ChpCaslToaster();
            uint uiIdentity = 0;
            XmlDocument xDoc = Doc("SendProgressBarInput", "<Percentage>5</Percentage>");
            Casl.Policy("AllowToasterNotification", 0);
            try
            {
                Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiIdentity, xDoc));
            }
            finally
            {
                Casl.Policy("AllowToasterNotification", null);
            }
            // Mono keeps HKCU under ~/.mono/registry, whatever MONO_REGISTRY_PATH says
            // (key, value, the key removed afterwards)
            string[][] aSwitches = { new[] { Casl.PolicyKey, "AllowToasterNotification", @"Software\Policies" },
                new[] { @"Software\MellaDor\HPQToaster", "ToasterState", @"Software\MellaDor" } };
            foreach (string[] aSwitch in aSwitches)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(aSwitch[0]))
                {
                    key.SetValue(aSwitch[1], 0, RegistryValueKind.DWord);
                }
                try
                {
                    Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiIdentity, xDoc));
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(aSwitch[2]);
                }
            }
            Assert.Empty(Lines(m_sToasterLog));
            Assert.Equal(enReturnCode.e_OK, toaster.SendProgressBar(ref uiIdentity, xDoc));
            Assert.Single(Lines(m_sToasterLog));
        }

        [Fact]
        public void BadInput_Refused()
        {
            ChpCaslToaster toaster = new ChpCaslToaster();
            uint uiIdentity = 0;
            Assert.Equal(enReturnCode.e_INVALID_COMMAND, toaster.SendDesktopNotification(ref uiIdentity, null));
            Assert.Equal(enReturnCode.e_INVALID_XML, toaster.SendProgressBar(ref uiIdentity, Doc("SendProgressBarInput", "<Percentage>101</Percentage>")));
            Assert.Empty(Lines(m_sToasterLog));
        }
    }
}
