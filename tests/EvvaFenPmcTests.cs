using System;
using System.IO;
using System.Xml;
using evvaFen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ChpCaslPMC and ChpCaslDiagnostics on the firmware stand-in (blocks in Casl.BiosDir) and, for
    /// PMC, in emulation (files seeded under AllUsersProfile); the firmware codes that pass through
    /// CCaslUtil.ReadBIOS and WriteBIOS.
    /// </summary>
    [Collection("Env")]
    public class EvvaFenPmcTests
    {
        private const string PmcConfiguration = "<SetPMCConfigurationInput xmlns=\"bellavio.casl\"><Input><Data><MajorVersion>{0}</MajorVersion>"
            + "<MinorVersion>2</MinorVersion><Configuration><SampleRate>3</SampleRate></Configuration></Data></Input></SetPMCConfigurationInput>";
        private const string DiagsData = "<SetDiagsDataInput xmlns=\"bellavio.casl\"><Input><Data>{0}</Data></Input></SetDiagsDataInput>";

        private static string Value(XmlDocument xDoc, string sPath)
        {
            XmlNode xNode = xDoc.SelectSingleNode("/*/*/*/*[local-name()='" + sPath.Replace("/", "']/*[local-name()='") + "']");
            return (xNode == null) ? null : xNode.InnerText;
        }

        private static XmlDocument Doc(string sFormat, string sValue)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(String.Format(sFormat, sValue));
            return xDoc;
        }

        [Fact]
        public void GetPMCCalibrationData_ComputesGainAndOffsetFromTheCounts()
        {
            // counts at 4..19: MV1000 262, MV10 4, MV1 2, MA10 6, MA1 3, MA10Scale 2, MA1Scale 1, Power 2;
            // offset (6*8 - 262*3) / 256, gain 256 / (8 - 3); byte 2 bit 1 set reads as CalibrationStatus false
            Casl.Bios("1-35", "01 00 03 00 06 01 04 00 02 00 06 00 03 00 02 00 01 00 02 00");
            XmlDocument xDoc;
            Assert.Equal(enReturnCode.e_OK, new ChpCaslPMC().GetPMCCalibrationData(out xDoc));
            Assert.Equal("51.2", Value(xDoc, "Gain"));
            Assert.Equal("-2.8828125", Value(xDoc, "Offset"));
            Assert.Equal("true", Value(xDoc, "F10BIOSStateEnabled"));
            Assert.Equal("false", Value(xDoc, "CalibrationStatus"));

            // MV1000 equal to MA10 makes the shared denominator zero
            Casl.Bios("1-35", "01 00 00 00 06 00 04 00 02 00 06 00 03 00 02 00 01 00 02 00");
            Assert.Equal(enReturnCode.e_VALUE_OUT_OF_RANGE, new ChpCaslPMC().GetPMCCalibrationData(out xDoc));
            Assert.Null(xDoc);
        }

        [Fact]
        public void GetPMCCapabilities_ReadsMaximumAndFlags()
        {
            Casl.Bios("131075-0", "01 00 00 00 FF 3A 7F 00 5C 00 00 00 BC 01");
            XmlDocument xDoc;
            Assert.Equal(enReturnCode.e_OK, new ChpCaslPMC().GetPMCCapabilities(out xDoc));
            Assert.Equal("2815", Value(xDoc, "MaximumACValue"));
            Assert.Equal("true", Value(xDoc, "AccumulatedDataCollectionSupport"));
            Assert.Equal("false", Value(xDoc, "InstantaneousDataCollectionSupport"));
            Assert.Equal("false", Value(xDoc, "S0Record/TravelAdapterSupport"));
            Assert.Equal("true", Value(xDoc, "S0Record/ReadSupport"));
            Assert.Equal("true", Value(xDoc, "SxRecord/LANWakeOnLANSupport"));
            Assert.Equal("true", Value(xDoc, "SxRecord/WLANWakeOnLANSupport"));
            Assert.Equal("false", Value(xDoc, "SxRecord/WWANWakeOnLANSupport"));
        }

        [Fact]
        public void GetPMCData_ReadsBcdDateAndBothRecords()
        {
            Casl.Bios("131075-1", "01 00 09 30 15 05 17 24 20 02 00 00 1A 80 0D 7E 3B 00 00 E0 01 00 00 82 00 05 66 03 00 00 60 00 00 00");
            XmlDocument xDoc;
            Assert.Equal(enReturnCode.e_OK, new ChpCaslPMC().GetPMCData(out xDoc));
            Assert.Equal("2024-05-17T09:30:15", Value(xDoc, "DateTime"));
            Assert.Equal("false", Value(xDoc, "CalibrationStatus"));
            Assert.Equal("2 3 3 15230 480 true", String.Join(" ", Value(xDoc, "S0Record/SampleRate"), Value(xDoc, "S0Record/PowerMeasurementType"),
                Value(xDoc, "S0Record/PowerMeasurementPrecision"), Value(xDoc, "S0Record/PowerData"), Value(xDoc, "S0Record/SamplesCollected"),
                Value(xDoc, "S0Record/BatteryChargeOccured")));
            Assert.Equal("2 2 1 870 96 true", String.Join(" ", Value(xDoc, "SxRecord/SampleRate"), Value(xDoc, "SxRecord/PowerMeasurementType"),
                Value(xDoc, "SxRecord/PowerMeasurementPrecision"), Value(xDoc, "SxRecord/PowerData"), Value(xDoc, "SxRecord/SamplesCollected"),
                Value(xDoc, "SxRecord/WiredNICWakeOnLANStatusEnabled")));
        }

        [Fact]
        public void SetPMCConfiguration_WritesVersionAndRate()
        {
            Casl.Bios("131075-2", "");
            Assert.Equal(enReturnCode.e_OK, new ChpCaslPMC().SetPMCConfiguration(Doc(PmcConfiguration, "1")));
            Assert.Equal("01 02 00 00 03 00 00 00", Casl.ReadBios("131075-2").Trim());
        }

        [Fact]
        public void Emulation_ReadsTheSeedsAndReadsBackASetRate()
        {
            foreach (string sFile in new string[] { "PMCCalibrationData.XML", "PMCCapabilities.XML", "PMCData.XML" })
            {
                File.Delete(Path.Combine(Casl.Dir, "allusers", "Velvito-Packard", "HP CASL", "Emulation", sFile));
            }
            Casl.Bios("131075-2", null);
            Casl.Policy("AllowEmulation", 1);
            try
            {
                ChpCaslPMC pmc = new ChpCaslPMC();
                XmlDocument xDoc;
                Assert.Equal(enReturnCode.e_OK, pmc.GetPMCCalibrationData(out xDoc));
                Assert.Equal("1.0125 -3.5 true", Value(xDoc, "Gain") + " " + Value(xDoc, "Offset") + " " + Value(xDoc, "CalibrationStatus"));
                Assert.Equal(enReturnCode.e_OK, pmc.GetPMCCapabilities(out xDoc));
                Assert.Equal("2815", Value(xDoc, "MaximumACValue"));
                Assert.Equal(enReturnCode.e_OK, pmc.GetPMCData(out xDoc));
                Assert.Equal("1 2", Value(xDoc, "S0Record/SampleRate") + " " + Value(xDoc, "SxRecord/SampleRate"));

                Assert.Equal(enReturnCode.e_OK, pmc.SetPMCConfiguration(Doc(PmcConfiguration, "1")));
                Assert.Equal(enReturnCode.e_OK, pmc.GetPMCData(out xDoc));
                Assert.Equal("3 3 15230", Value(xDoc, "S0Record/SampleRate") + " " + Value(xDoc, "SxRecord/SampleRate") + " " + Value(xDoc, "S0Record/PowerData"));
            }
            finally
            {
                Casl.Policy("AllowEmulation", null);
            }
        }

        [Fact]
        public void DiagnosticsGet_ReadsWarrantyCommandsAndPresentBatteries()
        {
            Casl.Bios("1-16", "20 24 05 17 00 01 FF");
            Casl.Bios("1-29", "05 00 00 00");
            Casl.Bios("1-30", "02 01 00 00");
            Casl.Bios("1-31", "01 FF 00 00");
            XmlDocument xDoc;
            Assert.Equal(enReturnCode.e_OK, new ChpCaslDiagnostics().Get(out xDoc));
            Assert.Equal("202405170001", Value(xDoc, "Warranty"));
            Assert.Equal("5", Value(xDoc, "DiagsLaunchCommandStatus"));
            Assert.Equal("258", Value(xDoc, "BIOSUpdateStatus"));
            // battery 1 reads 0xFF: not present
            Assert.EndsWith("<BatteryChargeControl><Battery><Id>0</Id><State>1</State></Battery></BatteryChargeControl></Data></Output></GetDiagsDataOutput>", xDoc.OuterXml);
        }

        [Fact]
        public void DiagnosticsSet_WritesEachGivenSetting()
        {
            foreach (string sBlock in new string[] { "2-16", "2-29", "2-30", "2-31" })
            {
                Casl.Bios(sBlock, "");
            }
            Assert.Equal(enReturnCode.e_OK, new ChpCaslDiagnostics().Set(Doc(DiagsData, "<Warranty>202406010203</Warranty>"
                + "<DiagsLaunchCommandStatus>7</DiagsLaunchCommandStatus><BIOSUpdateStatus>258</BIOSUpdateStatus>"
                + "<BatteryChargeControl><Battery><Id>1</Id><State>2</State></Battery></BatteryChargeControl>")));
            Assert.Equal("20 24 06 01 02 03", Casl.ReadBios("2-16").Trim());
            Assert.Equal("07 00 00 00", Casl.ReadBios("2-29").Trim());
            Assert.Equal("02 01 00 00", Casl.ReadBios("2-30").Trim());
            Assert.Equal("01 02 00 00", Casl.ReadBios("2-31").Trim());
        }

        [Fact]
        public void DiagnosticsSet_RefusesShortWarrantyAndSkipsPeripheralBattery()
        {
            Casl.Bios("2-16", "");
            Casl.Bios("2-31", "");
            ChpCaslDiagnostics diags = new ChpCaslDiagnostics();
            Assert.Equal(enReturnCode.e_INVALID_COMMAND, diags.Set(Doc(DiagsData, "<Warranty>20240601</Warranty>")));
            Assert.Equal(enReturnCode.e_OK, diags.Set(Doc(DiagsData, "<BatteryChargeControl><Battery><Id>2</Id><State>1</State></Battery></BatteryChargeControl>")));
            Assert.Equal("", Casl.ReadBios("2-16") + Casl.ReadBios("2-31"));
        }

        [Fact]
        public void InvalidDocuments_RejectedBySchemaBeforeAnyWrite()
        {
            Casl.Bios("131075-2", "");
            Casl.Bios("2-16", "");
            Assert.Equal(enReturnCode.e_INVALID_XML, new ChpCaslPMC().SetPMCConfiguration(Doc(PmcConfiguration, "300")));
            Assert.Equal(enReturnCode.e_INVALID_XML, new ChpCaslDiagnostics().Set(Doc(DiagsData, "<Warranty>XYZ</Warranty>")));
            Assert.Equal("", Casl.ReadBios("131075-2") + Casl.ReadBios("2-16"));
        }

        [Fact]
        public void FirmwareCodes_PassThroughReadAndWriteUnchanged()
        {
            XmlDocument xDoc;
            Casl.Bios("131075-2", null);
            Casl.Rc("1-35", "0x36");
            Casl.Rc("1-16", "0x37");
            try
            {
                Assert.Equal(enReturnCode.rcBusy, new ChpCaslPMC().GetPMCCalibrationData(out xDoc));
                // no block for the write: the firmware's 0x04, which the library names nowhere
                Assert.Equal((enReturnCode)0x04, new ChpCaslPMC().SetPMCConfiguration(Doc(PmcConfiguration, "1")));
                // the warranty read's code is Get's result; a later read that fails only drops its element
                Assert.Equal(enReturnCode.rcRetry, new ChpCaslDiagnostics().Get(out xDoc));
                Assert.Null(xDoc);
                Casl.Rc("1-16", null);
                Casl.Bios("1-16", "20 24 05 17 00 01");
                Casl.Bios("1-29", null);
                Assert.Equal(enReturnCode.e_OK, new ChpCaslDiagnostics().Get(out xDoc));
                Assert.Null(Value(xDoc, "DiagsLaunchCommandStatus"));
                Assert.NotNull(Value(xDoc, "Warranty"));
            }
            finally
            {
                Casl.Rc("1-35", null);
                Casl.Rc("1-16", null);
            }
        }
    }
}
