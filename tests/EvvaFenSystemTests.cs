using System;
using System.IO;
using System.Text;
using System.Xml;
using evvaFen;
using Xunit;

namespace Tests
{
    [Collection("Env")]
    public class EvvaFenSystemTests
    {
        public EvvaFenSystemTests()
        {
            // the machine (policy, firmware, WMI) is laid before the library is first touched
            Directory.CreateDirectory(Casl.Dir);
        }

        /// <summary>
        /// One SMBIOS structure as hex: its formatted area, then its strings, each ending in 00, and the 00 closing the set.
        /// </summary>
        private static string Structure(string sFormatted, params string[] asStrings)
        {
            StringBuilder sb = new StringBuilder(sFormatted);
            foreach (byte b in Encoding.ASCII.GetBytes(String.Join("\0", asStrings) + "\0"))
            {
                sb.AppendFormat(" {0:X2}", b);
            }
            return sb.Append(" 00").ToString();
        }

        /// <summary>
        /// An SMBIOS table of types 0 to 3: bytes 0E-11 of type 0 (the upper characteristics), the type 2 product
        /// and the type 3 enclosure byte.
        /// </summary>
        private static void Smbios(string sCharacteristics2, string sProduct, string sEnclosure)
        {
            Casl.Wmi("<instance namespace=\"root\\WMI\" class=\"MSSMBios_RawSMBiosTables\"><property name=\"SMBiosData\" type=\"bytes\">"
                + Structure("00 18 00 00 01 02 00 F0 03 00 00 00 00 00 " + sCharacteristics2 + " 00 00 00 00 00 00", "Vendor", "F.01", "01/02/2020")
                + Structure("01 1B 01 00 01 02 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 06 03 04", "Maker", "Model 1", "SKU1", "Family 1")
                + Structure("02 08 02 00 01 02 03 00", "Maker", sProduct, "KBC 1.0")
                + Structure("03 09 03 00 01 " + sEnclosure + " 00 00 00", "Maker")
                + " 7F 04 04 00 00 00</property></instance>");
        }

        /// <summary>
        /// The capabilities or features listed, as Name=Value pairs.
        /// </summary>
        private static string Listed(XmlDocument xDoc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XmlNode xNode in xDoc.DocumentElement.ChildNodes)
            {
                sb.Append(" " + xNode["Name"].InnerText + "=" + xNode["Value"].InnerText);
            }
            return sb.ToString().Trim();
        }

        [Fact]
        public void GetCapabilities_ReadsSmbiosTypes0To3()
        {
            XmlDocument xDoc;
            // bit 19 of the upper characteristics: tablet; enclosure 0x8A: notebook (0x0A) with the lock bit
            Smbios("00 00 08 00", "8A1B", "8A");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetCapabilities(out xDoc));
            Assert.Equal("BIOSVersion=F.01 BIOSReleaseDate=01/02/2020 Tablet=true Manufacturer=Maker ModelName=Model 1 SKUNumber=SKU1"
                + " Family=Family 1 SystemID=8A1B KBCVersion=KBC 1.0 Portable=true", Listed(xDoc));

            // a SystemID of other than 4 characters is left out; a desktop is not portable
            Smbios("00 00 00 00", "8A1B9", "03");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetCapabilities(out xDoc));
            Assert.Equal("BIOSVersion=F.01 BIOSReleaseDate=01/02/2020 Tablet=false Manufacturer=Maker ModelName=Model 1 SKUNumber=SKU1"
                + " Family=Family 1 KBCVersion=KBC 1.0 Portable=false", Listed(xDoc));
        }

        [Fact]
        public void GetSystemID_IsTheBaseboardProduct_AndFailsWithoutSmbios()
        {
            string sSystemID;
            Smbios("00 00 00 00", "8A1B9", "03");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetSystemID(out sSystemID));
            Assert.Equal("8A1B9", sSystemID);

            Casl.Wmi("");
            XmlDocument xDoc;
            Assert.Equal(enReturnCode.e_GENERAL_EXCEPTION, new ChpCaslSystem().GetSystemID(out sSystemID));
            Assert.Equal(enReturnCode.e_GENERAL_EXCEPTION, new ChpCaslSystem().GetCapabilities(out xDoc));
            Assert.Null(xDoc);
        }

        [Fact]
        public void GetFeatures_ReadsFirmwareAndSmbios_FallingBackToTheSecondSecurityQuery()
        {
            XmlDocument xDoc;
            Smbios("01 00 00 00", "8A1B", "0A");
            Casl.Bios("1-11", "0C");
            Casl.Bios("131072-3", "20");
            Casl.Bios("131072-30", "88 04");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetFeatures(out xDoc));
            Assert.Equal("QuickLook2Supported=true QuickLook3Supported=true Wireless4Supported=true UUKSupported=false FVESupported=true"
                + " HPSpareKeySupported=false", Listed(xDoc));

            // the first security query unsupported: FVE, UUK and the spare key come from the second
            Casl.Bios("131072-3", null);
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetFeatures(out xDoc));
            Assert.DoesNotContain("=false", Listed(xDoc));
        }

        [Fact]
        public void GetFeatures_FailsOnlyWhenTheFirmwareInterfaceIsMissing()
        {
            XmlDocument xDoc;
            Smbios("00 00 00 00", "8A1B", "0A");
            Casl.Bios("1-11", null);
            Casl.Bios("131072-3", null);
            Casl.Bios("131072-30", null);
            // blocks the firmware does not support (0x04) leave every feature false
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetFeatures(out xDoc));
            Assert.DoesNotContain("=true", Listed(xDoc));

            // no firmware call interface (the COM class is not registered): the shim's e_MISSING_COMPONENT
            string sBiosDir = Environment.GetEnvironmentVariable("HPQ_BIOS_DIR");
            Environment.SetEnvironmentVariable("HPQ_BIOS_DIR", null);
            try
            {
                Assert.Equal(enReturnCode.e_MISSING_COMPONENT, new ChpCaslSystem().GetFeatures(out xDoc));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HPQ_BIOS_DIR", sBiosDir);
            }
        }

        [Fact]
        public void GetCaslVersion_IsTheLibraryFileVersion()
        {
            string sVersion;
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetCaslVersion(out sVersion));
            Assert.Equal(typeof(ChpCaslSystem).Assembly.GetName().Version.ToString(), sVersion);
        }

        [Fact]
        public void PowerSource_ReadsAndSetsBits3And4OfTheDebugConfiguration()
        {
            string sSource;
            Casl.Bios("1-24", "AA 18 55");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetPowerSource(out sSource));
            Assert.Equal("Forced_DC", sSource);
            Casl.Bios("1-24", "AA 10 55");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetPowerSource(out sSource));
            Assert.Equal("Normal", sSource);

            Casl.Bios("2-24", "");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().SetPowerSource("Forced_AC"));
            // the whole 128-byte configuration goes back, only bits 3 and 4 of byte 1 changed
            Assert.StartsWith("AA 08 55 00", Casl.ReadBios("2-24"));
            Assert.Equal(128 * 3 - 1, Casl.ReadBios("2-24").Trim().Length);
        }

        [Fact]
        public void PanelBrightness_Firmware_SendsTheTypeAndTheValueLowByteFirst()
        {
            uint uiValue;
            Casl.Bios("1-33-2", "2C 01 00 00");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetPanelBrightness(2, out uiValue));
            Assert.Equal(300u, uiValue);

            Casl.Bios("2-33", "");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().SetPanelBrightness(1, 300));
            Assert.Equal("01 2C 01 00", Casl.ReadBios("2-33").Trim());
        }

        [Fact]
        public void PanelBrightness_Emulation_KeepsValuesAndTablesInFiles()
        {
            Casl.Policy("AllowEmulation", 1);
            try
            {
                ChpCaslSystem system = new ChpCaslSystem();
                uint uiValue;
                Assert.Equal(enReturnCode.e_OK, system.SetPanelBrightness(2, 70));
                Assert.Equal(enReturnCode.e_OK, system.GetPanelBrightness(2, out uiValue));
                Assert.Equal(70u, uiValue);

                XmlDocument xDoc;
                Assert.Equal(enReturnCode.e_OK, system.GetPanelBrightnessTables(out xDoc));
                // the tables file is seeded from the library's own tables
                Assert.Equal("5", xDoc.GetElementsByTagName("Value", "bellavio.casl")[0].InnerText);
                Assert.Equal("-0.01", xDoc.GetElementsByTagName("Gain", "bellavio.casl")[0].InnerText);
            }
            finally
            {
                Casl.Policy("AllowEmulation", null);
            }
        }

        [Fact]
        public void GetPanelBrightnessTables_Firmware_ParsesPercentNitsAndPowerTables()
        {
            XmlDocument xDoc;
            // 3 tables from byte 2: percent 5, 50, 100; nits 12, 200; power gain 0x8064 (-0.01), offset 125 (12.5)
            Casl.Bios("1-34", "03 00  00 03 05 00 32 00 64 00  01 02 0C 00 C8 00  02 02 64 80 7D 00");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetPanelBrightnessTables(out xDoc));
            Assert.Equal("<PercentBrightnessTable><Value>5</Value><Value>50</Value><Value>100</Value></PercentBrightnessTable>"
                + "<NitsTable><Value>12</Value><Value>200</Value></NitsTable><PowerTable><Gain>-0.01</Gain><Offset>12.5</Offset></PowerTable>",
                xDoc.DocumentElement["Output"]["Data"].InnerXml.Replace(" xmlns=\"bellavio.casl\"", ""));
        }

        [Fact]
        public void GetPanelBrightnessTables_Firmware_RefusesMalformedTables()
        {
            XmlDocument xDoc;
            // an unknown type in the second table fails the whole call
            Casl.Bios("1-34", "02 00  00 01 05 00  03 00");
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, new ChpCaslSystem().GetPanelBrightnessTables(out xDoc));
            Assert.Null(xDoc);
            // entries running past the 128-byte block
            Casl.Bios("1-34", "01 00  01 40");
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, new ChpCaslSystem().GetPanelBrightnessTables(out xDoc));
            // a power table of other than two entries
            Casl.Bios("1-34", "01 00  02 01 64 80");
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, new ChpCaslSystem().GetPanelBrightnessTables(out xDoc));
        }

        [Fact]
        public void ALSState_ReadsAndWritesByte0()
        {
            uint uiState;
            Casl.Bios("1-3", "01 00 00 00");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().GetALSState(out uiState));
            Assert.Equal(1u, uiState);

            Casl.Bios("2-3", "");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslSystem().SetALSState(1));
            Assert.Equal("01 00 00 00", Casl.ReadBios("2-3").Trim());
        }

        [Fact]
        public void OutOfRangeTypesAndValues_AreRefusedBeforeTheFirmwareIsCalled()
        {
            ChpCaslSystem system = new ChpCaslSystem();
            uint uiValue;
            Casl.Bios("2-33", "EE");
            Casl.Bios("2-3", "EE");
            Casl.Bios("2-24", "EE");
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, system.GetPanelBrightness(4, out uiValue));
            Assert.Equal(255u, uiValue);
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, system.SetPanelBrightness(4, 50));
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, system.SetALSState(2));
            Assert.Equal(enReturnCode.e_INVALID_PARAMETER, system.SetPowerSource("forced_dc"));
            Assert.Equal("EE EE EE", Casl.ReadBios("2-33") + " " + Casl.ReadBios("2-3") + " " + Casl.ReadBios("2-24"));
        }
    }
}
