using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BatteryTest behind its signature check: RunTest, called as Main calls it, on the WMI and
    /// firmware stand-ins. Its report lands in Mono's CommonApplicationData (/usr/share).
    /// </summary>
    [Collection("Env")]
    public class BatteryTestTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Type Program = Type.GetType("BatteryTest.Program, BatteryTest", true);
        static readonly string Report = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", "HP Support Framework", "Resources", "Temp", "Battery.xml");
        static readonly string Work = Path.Combine(Casl.Dir, "battery");
        static readonly string[] Strings = { "Manufacturer", "SerialNumber", "CTLabel" };
        static readonly string[] Values = { "RemainingCapacity", "CellVoltage1", "CellVoltage2", "CellVoltage3", "CellVoltage4", "Current", "CycleCount", "DesignCapacity", "DesignVoltage", "LastFullChargeCapacity", "MaxError", "StatusWord", "Temperature", "Voltage" };
        // 3000 of 4000 left (75%), health 4000 of 5000 (76 after scaling), cells at 3900, 100 charging
        static readonly ushort[] Good = { 3000, 3900, 3900, 3900, 0, 100, 12, 5000, 11100, 4000, 1, 0, 30, 11700 };

        public BatteryTestTests()
        {
            Directory.CreateDirectory(Work);
            // no adapter status block: the read fails, and BatteryTest takes the adapter as fine
            Casl.Bios("1-15", null);
        }

        static ushort[] With(int iIndex, ushort uValue, ushort[] auBase = null)
        {
            ushort[] au = (ushort[])(auBase ?? Good).Clone();
            au[iIndex] = uValue;
            return au;
        }

        static string[] Texts(string sMaker)
        {
            return new[] { sMaker, "SN-" + sMaker, "CT-" + sMaker };
        }

        static string BatteryXml(string sMaker, ushort[] au)
        {
            string[] asText = Texts(sMaker);
            return "<Battery>" + String.Concat(Strings.Select((s, i) => "<" + s + ">" + asText[i] + "</" + s + ">"))
                + String.Concat(Values.Select((s, i) => "<" + s + ">" + au[i] + "</" + s + ">")) + "</Battery>";
        }

        // The firmware's 128-byte Battery.Info block: three 16-byte strings, then 16-bit values
        static string BatteryHex(string sMaker, ushort[] au)
        {
            byte[] aby = new byte[128];
            string[] asText = Texts(sMaker);
            for (int i = 0; i < 3; i++)
            {
                Encoding.ASCII.GetBytes(asText[i]).CopyTo(aby, i * 16);
            }
            for (int i = 0; i < au.Length; i++)
            {
                BitConverter.GetBytes(au[i]).CopyTo(aby, 48 + i * 2);
            }
            return BitConverter.ToString(aby).Replace('-', ' ');
        }

        static string InputFile(bool bChargeControl, params string[] asBatteries)
        {
            string sFile = Path.Combine(Work, "Input.xml");
            File.WriteAllText(sFile, "<BatteryTestInput><ACStatus>True</ACStatus><ChargeControl>" + bChargeControl + "</ChargeControl>"
                + String.Concat(asBatteries.Select((s, i) => "<device instance=\"" + (i + 1) + "\">" + s + "</device>")) + "</BatteryTestInput>");
            return "-test=" + sFile;
        }

        static void Machine(int iSlots)
        {
            Casl.Wmi("<instance namespace=\"root\\cimv2\" class=\"Win32_BaseBoard\"><property name=\"Product\">84A6</property></instance>"
                + String.Concat(Enumerable.Range(0, iSlots).Select(i => "<instance namespace=\"root\\cimv2\" class=\"Win32_PnPEntity\"><property name=\"DeviceID\">ACPI\\PNP0C0A\\" + i + "</property></instance>")));
        }

        /// <summary>
        /// Runs the test as Main does after the signature check; hands back the report it wrote, or null.
        /// </summary>
        static XmlDocument Run(int iSlots, params string[] asArgs)
        {
            Machine(iSlots);
            File.Delete(Report);
            object p = Activator.CreateInstance(Program, true);
            Program.GetMethod("ParseCommandLineOptions", Any).Invoke(p, new object[] { asArgs });
            object sSystemID = Program.GetMethod("GetSystemID", Any).Invoke(p, null);
            object iExit = Program.GetMethod("RunTest", Any).Invoke(null, new object[] { p, asArgs, new XmlDocument[2],
                Array.CreateInstance(Program.GetNestedType("BatteryData", Any), 2), Array.CreateInstance(Program.GetNestedType("BatteryInfo", Any), 2), DateTime.Now, sSystemID });
            Assert.Equal(0, iExit);
            if (!File.Exists(Report))
            {
                return null;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Report);
            return xDoc;
        }

        // The report's value: kind r (result), p (battery readings) or v (test variables), number i, of a slot
        static string V(XmlDocument xDoc, int iSlot, string sKind, int i)
        {
            XmlNode xn = xDoc.SelectSingleNode("/BatteryTest/result[@instance='" + iSlot + "']/" + sKind + "[@i='" + i + "']");
            return xn == null ? null : xn.InnerText;
        }

        [Fact]
        public void StateTest_OneBatteryFromInputFile_PassesWithWarrantyAndChargeTest()
        {
            string sTable = Path.Combine(Work, "bwc.txt");
            File.WriteAllText(sTable, "SMP 84A6 24 1\n");
            Environment.SetEnvironmentVariable("HP_BWC_TABLE", sTable);
            try
            {
                XmlDocument xDoc = Run(1, InputFile(false, BatteryXml("SMP", Good)));
                Assert.Equal(new[] { "0", "1", "1" }, new[] { V(xDoc, 0, "r", 6), V(xDoc, 0, "r", 3), V(xDoc, 0, "r", 4) });
                Assert.Equal(new[] { "5000", "4000", "3000", "SN-SMP", "SMP", "CT-SMP" }, new[] { 1, 2, 3, 15, 16, 17 }.Select(i => V(xDoc, 0, "p", i)));
                // warranty and calibration from the table; charge control as the input file says; charge test, health 76
                Assert.Equal(new[] { "24", "1", "False", "True", "76", "False", "True" }, new[] { 2, 3, 6, 10, 11, 13, 16 }.Select(i => V(xDoc, 0, "v", i)));

                // a worn-out pack with no full-charge capacity: reported with low health, not charge tested
                xDoc = Run(1, InputFile(false, BatteryXml("SMP", With(9, 0))));
                Assert.Equal(new[] { "2", "False", "0", "False" }, new[] { V(xDoc, 0, "r", 6), V(xDoc, 0, "v", 10), V(xDoc, 0, "v", 11), V(xDoc, 0, "v", 14) });
            }
            finally
            {
                Environment.SetEnvironmentVariable("HP_BWC_TABLE", null);
            }
        }

        [Fact]
        public void StateTest_TwoBatteriesFromInputFile_ChargeControlOrCurrentAllowsCharging()
        {
            // the second battery draws no current and has a deep-discharged cell
            string[] asBatteries = { BatteryXml("SMP", Good), BatteryXml("LGC", With(5, 0, With(2, 2900))) };

            XmlDocument xDoc = Run(2, InputFile(true, asBatteries));
            Assert.Equal(new[] { "True", "True", "True" }, new[] { V(xDoc, 1, "v", 6), V(xDoc, 0, "v", 9), V(xDoc, 1, "v", 9) });

            xDoc = Run(2, InputFile(false, asBatteries));
            Assert.Equal(new[] { "2", "False", "True", "True" }, new[] { V(xDoc, 0, "r", 4), V(xDoc, 0, "v", 6), V(xDoc, 0, "v", 9), V(xDoc, 0, "v", 10) });
            Assert.Equal(new[] { "0", "1", "False", "False", "True" }, new[] { V(xDoc, 0, "r", 6), V(xDoc, 1, "r", 6), V(xDoc, 1, "v", 9), V(xDoc, 1, "v", 10), V(xDoc, 1, "v", 13) });
        }

        [Fact]
        public void StateTest_SlotWithoutUsableBattery_Marked0x90AfterRetries()
        {
            // an unknown design voltage: the slot is not counted and keeps no readings
            XmlDocument xDoc = Run(2, InputFile(false, BatteryXml("SMP", Good), BatteryXml("LGC", With(8, 12000))));
            Assert.Equal(new[] { "0", "144", "1" }, new[] { V(xDoc, 0, "r", 6), V(xDoc, 1, "r", 6), V(xDoc, 1, "r", 4) });
            Assert.Null(V(xDoc, 1, "p", 1));
        }

        [Fact]
        public void StateTest_ThroughFirmware_TwoBatteriesWithChargeControl()
        {
            Casl.Bios("1-15", "02 00 00 00");
            Casl.Bios("1-31", "01 01 00 00");
            Casl.Bios("2-31", "FF FF FF FF");
            Casl.Bios("1-7-0", BatteryHex("SMP", Good));
            Casl.Bios("1-7-1", BatteryHex("LGC", With(0, 1000)));
            XmlDocument xDoc = Run(2);
            Assert.Equal(new[] { "0", "2", "True", "False" }, new[] { V(xDoc, 1, "r", 6), V(xDoc, 1, "r", 4), V(xDoc, 1, "v", 6), V(xDoc, 1, "v", 16) });
            Assert.Equal(new[] { "1000", "SN-LGC", "LGC", "CT-LGC", "11700" }, new[] { 3, 15, 16, 17, 7 }.Select(i => V(xDoc, 1, "p", i)));
            // a non-smart adapter stops the charge test; the last write put battery 1 back to normal
            Assert.Equal("False", V(xDoc, 1, "v", 10));
            Assert.Equal("01 00 00 00", Casl.ReadBios("2-31").Trim());
        }

        [Fact]
        public void CdmMode_ThroughFirmware_LogsFirmwareNoBatteryCode()
        {
            string sLog = Path.Combine(Work, "cdm.log");
            File.Delete(sLog);
            Environment.SetEnvironmentVariable("HP_CDM_LOG", sLog);
            Casl.Bios("1-31", null);
            Casl.Bios("1-7-0", BatteryHex("SMP", Good));
            Casl.Rc("1-7-1", "6");
            try
            {
                Assert.Null(Run(2, "-cdm"));
                string[] asLog = File.ReadAllLines(sLog);
                Assert.Equal(new[] { "OPTIONS -cdm SUBTEST=", "RESULT 0x0000", "RESULT 0x0060", "STRING <BatteryTest>" }, asLog.Take(4));
                Assert.Contains("STRING <r i=\"6\">96</r>", asLog);
                Assert.Contains("STRING <p i=\"16\">SMP</p>", asLog);
                Assert.Equal(new[] { "STRING </BatteryTest>", "END 0" }, asLog.Skip(asLog.Length - 2));
            }
            finally
            {
                Casl.Rc("1-7-1", null);
                Environment.SetEnvironmentVariable("HP_CDM_LOG", null);
            }
        }

        [Fact]
        public void ChargeTest_ForcesEachBatteryOnlyWithChargeControl_AndWritesNoReport()
        {
            Casl.Bios("1-31", "01 01 00 00");
            Casl.Bios("2-31", "FF FF FF FF");
            Casl.Bios("1-7-0", BatteryHex("SMP", Good));
            Casl.Bios("1-7-1", BatteryHex("LGC", Good));
            Assert.Null(Run(2, "-subtest=chargetest"));
            Assert.Equal("01 00 00 00", Casl.ReadBios("2-31").Trim());

            // no charge-control block: the charge test is refused before any write
            Casl.Bios("1-31", null);
            Casl.Bios("2-31", "FF FF FF FF");
            Assert.Null(Run(2, "-subtest=chargetest"));
            Assert.Equal("FF FF FF FF", Casl.ReadBios("2-31"));
        }

        [Fact]
        public void Program_RefusedBySignatureCheck()
        {
            Machine(1);
            File.Delete(Report);
            string sLog = Path.Combine(Work, "refused.log");
            File.Delete(sLog);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "BatteryTest.exe -debug -cdm");
            psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["HP_CDM_LOG"] = sLog;
            using (Process proc = Process.Start(psi))
            {
                string sOut = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(1, proc.ExitCode);
                Assert.EndsWith("One or more support DLL is not signed.", sOut.Trim());
            }
            // the unsigned CDM library was never called
            Assert.False(File.Exists(sLog));
            Assert.False(File.Exists(Report));
        }
    }
}
