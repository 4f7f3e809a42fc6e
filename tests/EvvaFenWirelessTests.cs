using System.IO;
using System.Xml;
using evvaFen;
using Xunit;

namespace Tests
{
    [Collection("Env")]
    public class EvvaFenWirelessTests
    {
        /// <summary>
        /// An SMBIOS table of a type 0 structure (length 0x12, no strings) whose bytes 0x0E..0x11
        /// are the upper BIOS characteristics, then the end structure (type 127), in the WMI repository.
        /// </summary>
        static void Smbios(string sCharacteristics2)
        {
            Casl.Wmi("<instance namespace=\"root\\WMI\" class=\"MSSMBios_RawSMBiosTables\"><property name=\"SMBiosData\" type=\"bytes\">"
                + "00 12 00 00 00 00 00 00 00 00 00 00 00 00 " + sCharacteristics2 + " 00 00 7F 04 00 00 00 00</property></instance>");
        }

        static XmlDocument State(string sPowerSource, string sRequestedState)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml("<SetWirelessStateInput xmlns=\"bellavio.casl\"><Input><Data><PowerSource>" + sPowerSource
                + "</PowerSource><RequestedState>" + sRequestedState + "</RequestedState></Data></Input></SetWirelessStateInput>");
            return xDoc;
        }

        /// <summary>
        /// The text at a path of the device info, e.g. "Devices/Device[2]/CurrentState".
        /// </summary>
        static string Info(XmlDocument xDoc, string sPath)
        {
            XmlNamespaceManager xNames = new XmlNamespaceManager(xDoc.NameTable);
            xNames.AddNamespace("c", "schemas-hp-com.casl");
            return xDoc.SelectSingleNode("/c:GetWirelessDeviceInfoOutput/c:Output/c:Data/c:" + sPath.Replace("/", "/c:"), xNames).InnerText;
        }

        static string Device(XmlDocument xDoc, int nDevice, string sPath)
        {
            return Info(xDoc, "Devices/Device[" + nDevice + "]/" + sPath);
        }

        [Fact]
        public void Emulation_StateThatIsSetIsReadBack()
        {
            string sFile = Path.Combine(Casl.Dir, "allusers", "Velvito-Packard", "HP CASL", "Emulation", "WirelessDeviceInfo.XML");
            Casl.Policy("AllowEmulation", 1);
            try
            {
                // a new instance seeds the missing file
                File.Delete(sFile);
                ChpCaslWireless rWireless = new ChpCaslWireless();
                XmlDocument xInfo;
                Assert.Equal(enReturnCode.e_OK, rWireless.GetDeviceInfo(out xInfo));
                Assert.Equal("WWAN", Device(xInfo, 3, "TechnologyType"));
                Assert.Equal("off", Device(xInfo, 3, "CurrentState"));

                Assert.Equal(enReturnCode.e_OK, rWireless.SetDeviceState(State("2", "true")));
                Assert.Equal(enReturnCode.e_OK, new ChpCaslWireless().GetDeviceInfo(out xInfo));
                Assert.Equal("on", Device(xInfo, 3, "CurrentState"));
                Assert.Equal("on", Device(xInfo, 1, "CurrentState"));

                // 255 switches every radio
                Assert.Equal(enReturnCode.e_OK, rWireless.SetDeviceState(State("255", "false")));
                Assert.Equal(enReturnCode.e_OK, rWireless.GetDeviceInfo(out xInfo));
                Assert.Equal("off", Device(xInfo, 1, "CurrentState"));
                Assert.Equal("off", Device(xInfo, 2, "CurrentState"));
                Assert.Equal("off", Device(xInfo, 3, "CurrentState"));
                Assert.Equal("8086", Device(xInfo, 1, "VendorID"));

                // a file the schema refuses
                File.WriteAllText(sFile, "<GetWirelessDeviceInfoOutput xmlns=\"schemas-hp-com.casl\" />");
                Assert.Equal(enReturnCode.e_INVALID_XML, rWireless.GetDeviceInfo(out xInfo));
            }
            finally
            {
                Casl.Policy("AllowEmulation", null);
                File.Delete(sFile);
            }
        }

        [Fact]
        public void Firmware2009_DeviceInfoAndState()
        {
            Smbios("01 00 00 00");
            // header: WWAN antenna and GPS, 1 power source, 1 record; record: WWAN on USB 1199:6812, power
            // source 2, current on, WMI on, F10 off, button on, SIM access with operator setting 5
            Casl.Bios("1-27", "00 00 03 00 00 00 01 01 00 00 00 00 00 00 00 00 02 01 99 11 12 68 00 00 00 00 02 0B 0B");
            Casl.Bios("2-27", "");
            ChpCaslWireless rWireless = new ChpCaslWireless();
            XmlDocument xInfo;
            Assert.Equal(enReturnCode.e_OK, rWireless.GetDeviceInfo(out xInfo));
            Assert.Equal("true", Info(xInfo, "Capabilities/GlobalFeatures/GPSIncluded"));
            Assert.Equal("WWAN", Device(xInfo, 1, "TechnologyType"));
            Assert.Equal("USB", Device(xInfo, 1, "BusType"));
            Assert.Equal("1199", Device(xInfo, 1, "VendorID"));
            Assert.Equal("6812", Device(xInfo, 1, "DeviceID"));
            Assert.Equal("on", Device(xInfo, 1, "CurrentState"));
            Assert.Equal("off", Device(xInfo, 1, "LastRequestedState/F10"));
            Assert.Equal("5", Device(xInfo, 1, "WWANFeatures/PreferredMobileOperatorSetting"));

            Assert.Equal(enReturnCode.e_OK, rWireless.SetDeviceState(State("2", "true")));
            Assert.Equal("01 00 02 01", Casl.ReadBios("2-27").Trim());
        }

        [Fact]
        public void FirmwareLegacy_DeviceInfoAndState()
        {
            Smbios("00 00 00 00");
            // state: WLAN and WWAN present, WWAN antenna; WLAN current on, WWAN WMI on, SIM access with setting 5
            Casl.Bios("1-5", "45 01 00 B2");
            // a PCI WLAN record 8086:4232 sub 8086:1211, a USB WWAN record 1199:6812, the terminator
            Casl.Bios("1-12", "01 01 86 80 32 42 86 80 11 12 02 03 99 11 12 68 00");
            Casl.Bios("2-5", "");
            ChpCaslWireless rWireless = new ChpCaslWireless();
            XmlDocument xInfo;
            Assert.Equal(enReturnCode.e_OK, rWireless.GetDeviceInfo(out xInfo));
            Assert.Equal("2", Info(xInfo, "Capabilities/NumberOfPowerSources"));
            Assert.Equal("true", Info(xInfo, "Capabilities/GlobalFeatures/WWANAntenna"));
            Assert.Equal(2, xInfo.GetElementsByTagName("Device").Count);
            Assert.Equal("WLAN", Device(xInfo, 1, "TechnologyType"));
            Assert.Equal("1211", Device(xInfo, 1, "SubSystemID"));
            Assert.Equal("on", Device(xInfo, 1, "CurrentState"));
            Assert.Equal("WWAN", Device(xInfo, 2, "TechnologyType"));
            Assert.Equal("0000", Device(xInfo, 2, "SubVendorID"));
            Assert.Equal("off", Device(xInfo, 2, "CurrentState"));
            Assert.Equal("on", Device(xInfo, 2, "LastRequestedState/WMI"));
            Assert.Equal("5", Device(xInfo, 2, "WWANFeatures/PreferredMobileOperatorSetting"));

            // byte 0 the state bit, byte 1 the bit of the radio to switch
            Assert.Equal(enReturnCode.e_OK, rWireless.SetDeviceState(State("2", "true")));
            Assert.Equal("04 04 00 00", Casl.ReadBios("2-5").Trim());
        }

        [Fact]
        public void Rules_BadInputAndFirmwareErrors()
        {
            Casl.Bios("2-5", "");
            Casl.Bios("2-27", "");
            Smbios("00 00 00 00");
            ChpCaslWireless rLegacy = new ChpCaslWireless();
            // schema rejection, before any layout is chosen
            Assert.Equal(enReturnCode.e_INVALID_XML, rLegacy.SetDeviceState(State("x", "true")));
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, rLegacy.SetDeviceState(null));
            // legacy: a power source other than 0 to 2, 254 or 255 is refused before the firmware is called
            Assert.Equal(enReturnCode.e_INVALID_COMMAND, rLegacy.SetDeviceState(State("3", "true")));
            Assert.Equal("", Casl.ReadBios("2-5"));
            // firmware codes pass through: an unsupported legacy device ID block
            Casl.Bios("1-5", "01 00 00 00");
            Casl.Bios("1-12", null);
            XmlDocument xInfo;
            Assert.Equal((enReturnCode)0x04, rLegacy.GetDeviceInfo(out xInfo));
            Assert.Null(xInfo);

            // no SMBIOS table: the legacy layout is kept
            Casl.Wmi("");
            Casl.Bios("1-12", "00");
            Casl.Bios("1-27", "00 00 00 00 00 00 00 01");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslWireless().GetDeviceInfo(out xInfo));
            Assert.Equal("1", Info(xInfo, "Capabilities/NumberOfPowerSources"));
        }
    }
}
