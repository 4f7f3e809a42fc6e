/*
 * Reads three fixed 128-byte PMC records (calibration data, capabilities and PMC data) and turns
 * each into an XML document built from a resource template; it also packs a configuration XML into
 * an 8-byte buffer and writes it. Data comes from the BIOS through CCaslUtil.ReadBIOS/WriteBIOS
 * or, in emulation mode, from XML files in the emulation folder. The constructor reads the
 * emulation policy once into m_bEmulation, and every public method picks its path from that field.
 * An emulated read goes file, schema check, XmlToArray, then the public method's ArrayToXml, so
 * each pair of converters must agree on the byte layout. Every method chains enReturnCode values
 * and runs each step only while the code is still e_OK.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using evvaFen.Properties;
using System.Reflection;


namespace evvaFen
{
    public class ChpCaslPMC : IhpCaslPMC
    {
        #region Constants

        /// <summary>
        /// Buffer sizes: the three record reads request eSIZE_128, and the XmlToArray converters
        /// allocate this many bytes so the emulated buffer has the same shape as a BIOS buffer.
        /// </summary>
        private const Int32 m_nGetPMCCalibrationDataSize = 128;
        private const Int32 m_nGetPMCCapabilitiesSize = 128;
        private const Int32 m_nGetPMCDataSize = 128;
        /// <summary>
        /// The configuration buffer is 8 bytes, both when it is packed from XML and when it is
        /// passed to WriteBIOS as the write length.
        /// </summary>
        private const Int32 m_nSetPMCConfigurationSize = 8;

        #endregion
        #region Private Variables

        // Flag if we are in emulation mode.
        private bool m_bEmulation;

        #endregion

        #region Static Variables
        /// <summary>
        /// Bit tables handed to CXmlEdit.SetBool/GetBool in both directions; each entry pairs an
        /// XPath with two numbers, and the same array serves reading and writing so the mapping
        /// cannot drift between them.
        /// </summary>
        private static CXmlEdit.XmlNodeBool[] PMCCalibrationDataBool =
        {
                new CXmlEdit.XmlNodeBool("/GetPMCCalibrationDataOutput/Output/Data/F10BIOSStateEnabled", 2, 0, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCalibrationDataOutput/Output/Data/CalibrationStatus", 2, 1, true)
            };

        /// <summary>
        /// Capability flags use bytes 6, 8, 12 and 13, which stay clear of the MaximumACValue field
        /// packed by hand into bytes 4 and 5.
        /// </summary>
        private static CXmlEdit.XmlNodeBool[] PMCCapabilitiesBool =
        {
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/F10SettingAvailable", 6, 0, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/CalibrationSupport", 6, 1, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0DataCollectionSupport", 6, 2, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxDataCollectionSupport", 6, 3, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/ACDataCollectionSupport", 6, 4, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/BatteryDataCollectionSupport", 6, 5, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/AccumulatedDataCollectionSupport", 6, 6, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/InstantaneousDataCollectionSupport", 6, 7, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0Record/RateChangeSupport", 8, 2, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0Record/BatteryChargeSupport", 8, 3, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0Record/ACDCTransitionSupport", 8, 4, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0Record/TravelAdapterSupport", 8, 5, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/S0Record/ReadSupport", 8, 6, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/RateChangeSupport", 12, 2, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/BatteryChargeSupport", 12, 3, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/ACDCTransitionSupport", 12, 4, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/TravelAdapterSupport", 12, 5, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/LANWakeOnLANSupport", 12, 7, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/WLANWakeOnLANSupport", 13, 0, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/WWANWakeOnLANSupport", 13, 1, false),
                new CXmlEdit.XmlNodeBool("/GetPMCCapabilitiesOutput/Output/Data/SxRecord/AMTMESupport", 13, 2, false)
            };

        /// <summary>
        /// PMC data flags share bytes 12 and 23 with the two sample-rate bits (bits 0 and 1) and
        /// byte 24 with the power measurement type bit (bit 7), so these numbers must stay off the
        /// bits the converters pack themselves.
        /// </summary>
        private static CXmlEdit.XmlNodeBool[] PMCDataBool =
        {
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/F10BIOSSettingStateEnabled", 9, 0, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/CalibrationStatus", 9, 1, true),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/S0Record/SampleRateChanged", 12, 2, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/S0Record/BatteryChargeOccured", 12, 3, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/S0Record/ACDCTransitionOccured", 12, 4, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/S0Record/TravelAdapterAttached", 12, 5, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/S0Record/ReadStatus", 12, 6, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/SampleRateChanged", 23, 2, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/BatteryChargeOccured", 23, 3, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/ACDCTransitionOccured", 23, 4, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/TravelAdapterAttached", 23, 5, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/WiredNICWakeOnLANStatusEnabled", 23, 7, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/WLANWakeOnLANStatusEnabled", 24, 0, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/WWANWakeOnLANStatusEnabled", 24, 1, false),
                new CXmlEdit.XmlNodeBool("/GetPMCDataOutput/Output/Data/SxRecord/ATMMEStatus", 24, 2, false)
            };

        /// <summary>
        /// Byte table for the configuration input: major version into byte 0 and minor version into
        /// byte 1 of the 8-byte buffer.
        /// </summary>
        private static CXmlEdit.XmlNodeByte[] PMCConfiguration =
        {
                new CXmlEdit.XmlNodeByte("/SetPMCConfigurationInput/Input/Data/MajorVersion", 0),
                new CXmlEdit.XmlNodeByte("/SetPMCConfigurationInput/Input/Data/MinorVersion", 1)
            };
        #endregion

        #region Constructors
        /// <summary>
        /// Runs once, before the first instance or static member of this class is used, so CASL is
        /// initialised before any BIOS or policy call.
        /// </summary>
        static ChpCaslPMC()
        {
            ChpCASL.InitializeCASL();
        }

        // Initialize Common BIOS Service
        public ChpCaslPMC()
        {
            // See if we are running in emulation mode
            CaslPolicy PolicyEmulation = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Global, Resources.PolicyEmulation);
            // The emulation choice is fixed for the life of the instance; a policy change only
            // takes effect on a new ChpCaslPMC.
            m_bEmulation = PolicyEmulation.AllowEmulation;

            // If running in emulation mode and there is no emulation pmc block pmc calibration data File, 
            // copy the xml to the folder.
            if (m_bEmulation == true)
            {
                // Missing emulation files are seeded from the template resources, so a first
                // emulated read returns template values; an existing file is left as it is, which
                // lets edits to it and writes made by SetPMCConfiguration persist.
                if (!File.Exists(PMCCalibrationDataEmulationFile))
                {
                    XmlDocument xdoc = new XmlDocument();

                    xdoc.LoadXml(Resources.GetPMCCalibrationDataOutput);
                    xdoc.Save(PMCCalibrationDataEmulationFile);
                }

                if (!File.Exists(PMCCapabilitiesEmulationFile))
                {
                    XmlDocument xdoc = new XmlDocument();

                    xdoc.LoadXml(Resources.GetPMCCapabilitiesOutput);
                    xdoc.Save(PMCCapabilitiesEmulationFile);
                }

                if (!File.Exists(PMCDataEmulationFile))
                {
                    XmlDocument xdoc = new XmlDocument();

                    xdoc.LoadXml(Resources.GetPMCDataOutput);
                    xdoc.Save(PMCDataEmulationFile);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The paths are built by plain string concatenation, so EmulationFolder must already end
        /// with a path separator for the file to land inside that folder.
        /// </summary>
        private string PMCCalibrationDataEmulationFile
        {
            get
            {
                return (Constants.CASLConstants.EmulationFolder + "PMCCalibrationData.XML");
            }
        }

        private string PMCCapabilitiesEmulationFile
        {
            get
            {
                return (Constants.CASLConstants.EmulationFolder + "PMCCapabilities.XML");
            }
        }

        private string PMCDataEmulationFile
        {
            get
            {
                return (Constants.CASLConstants.EmulationFolder + "PMCData.XML");
            }
        }

        /// <summary>
        /// Builds the calibration XML from a raw buffer: gain and offset are computed from it and
        /// written as doubles, then the flag bits of byte 2 are copied through
        /// PMCCalibrationDataBool.
        /// </summary>
        private enReturnCode PMCCalibrationDataConvertArrayToXml(byte[] byPMCCalibrationData,
            out XmlDocument xdocPMCCalibrationData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCCalibrationData = null;

            // A null buffer yields e_INVALID_PARAMETER with a null document; no length check is
            // made, so a buffer shorter than 20 bytes would throw on indexing.
            if (byPMCCalibrationData == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                xdocPMCCalibrationData = new XmlDocument();
                double dGain = 0.0;
                double dOffset = 0.0;

                // The emulated buffer stores gain and offset directly, because
                // PMCCalibrationDataConvertXmlToArray writes them as two 8-byte doubles at offsets
                // 4 and 12; a BIOS buffer instead carries raw sample counts that have to be
                // combined.
                if (m_bEmulation == true)
                {
                    // BitConverter uses the machine's byte order, which matches the writer because
                    // both sides run in the same process.
                    dGain = BitConverter.ToDouble(byPMCCalibrationData, 4);
                    dOffset = BitConverter.ToDouble(byPMCCalibrationData, 12);
                }
                else
                {
                    // Eight 16-bit little-endian values fill bytes 4 to 19; for example bytes 4
                    // and 5 of 0x10 and 0x01 give 16 + 1 * 256 = 272 for dMV1000mSamples.
                    double dMV1000mSamples = byPMCCalibrationData[4] + (Convert.ToUInt16(byPMCCalibrationData[5]) * 256);
                    double dMV10mSamples = byPMCCalibrationData[6] + (Convert.ToUInt16(byPMCCalibrationData[7]) * 256);
                    double dMV1mSamples = byPMCCalibrationData[8] + (Convert.ToUInt16(byPMCCalibrationData[9]) * 256);
                    double dMA10mSamples = byPMCCalibrationData[10] + (Convert.ToUInt16(byPMCCalibrationData[11]) * 256);
                    double dMA1mSamples = byPMCCalibrationData[12] + (Convert.ToUInt16(byPMCCalibrationData[13]) * 256);
                    double dMA10mScale = byPMCCalibrationData[14] + (Convert.ToUInt16(byPMCCalibrationData[15]) * 256);
                    double dMA1mScale = byPMCCalibrationData[16] + (Convert.ToUInt16(byPMCCalibrationData[17]) * 256);
                    double dPowerSamples = byPMCCalibrationData[18] + (Convert.ToUInt16(byPMCCalibrationData[19]) * 256);

                    // Offset and gain come from two expressions, (dMV10mSamples * dMV1mSamples /
                    // dMA1mScale) and (dMA1mSamples * dMA10mScale / dPowerSamples), combined with
                    // the 1000m volt and 10m amp sample counts.
                    dOffset = ((dMA10mSamples * ((dMV10mSamples * dMV1mSamples) / dMA1mScale)) -
                        (dMV1000mSamples * ((dMA1mSamples * dMA10mScale) / dPowerSamples))) / (dMV1000mSamples - dMA10mSamples);
                    // Gain shares the difference (dMV1000mSamples - dMA10mSamples) with the offset
                    // but uses it as the numerator instead of the divisor.
                    dGain = (dMV1000mSamples - dMA10mSamples) /
                        ((dMV10mSamples * dMV1mSamples / dMA1mScale) - ((dMA1mSamples * dMA10mScale) / dPowerSamples));
                }

                // A zero divisor, such as equal dMV1000mSamples and dMA10mSamples, or a zero
                // dMA1mScale or dPowerSamples, gives NaN or Infinity; that case returns
                // e_VALUE_OUT_OF_RANGE with a null document instead of writing non-numeric values
                // into the XML.
                if ((Double.IsNaN(dOffset)) || (Double.IsInfinity(dOffset)) || Double.IsNaN(dGain) || Double.IsInfinity(dGain))
                {
                    xdocPMCCalibrationData = null;
                    ReturnCode = enReturnCode.e_VALUE_OUT_OF_RANGE;
                }
                else
                {
                    // The template resource supplies the full element structure, so the setters
                    // only replace values and the result keeps the shape the schema checks.
                    xdocPMCCalibrationData.LoadXml(Resources.GetPMCCalibrationDataOutput);

                    CXmlEdit xdocPMCCalibrationDataEdit = new CXmlEdit(xdocPMCCalibrationData);

                    xdocPMCCalibrationDataEdit.SetDouble("/GetPMCCalibrationDataOutput/Output/Data/Gain", dGain);
                    xdocPMCCalibrationDataEdit.SetDouble("/GetPMCCalibrationDataOutput/Output/Data/Offset", dOffset);

                    // SetBool runs after the doubles are set; its entries sit in byte 2, which
                    // neither formula reads.
                    xdocPMCCalibrationDataEdit.SetBool(PMCCalibrationDataBool, byPMCCalibrationData);

                    xdocPMCCalibrationData = xdocPMCCalibrationDataEdit.XmlDoc;
                }
            }
            return ReturnCode;
        }

        /// <summary>
        /// Reverse of the calibration conversion, used only on the emulation path: the flags go
        /// back through the same bit table, and gain and offset go back as raw doubles.
        /// </summary>
        private enReturnCode PMCCalibrationDataConvertXmlToArray(XmlDocument xdocPMCCalibrationData,
            out byte[] byPMCCalibrationData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            byPMCCalibrationData = null;

            if (xdocPMCCalibrationData == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                // A fresh zeroed array, so every byte that neither the table nor the code below
                // writes stays 0.
                byPMCCalibrationData = new Byte[m_nGetPMCCalibrationDataSize];

                CXmlEdit xdocPMCCalibrationDataEdit = new CXmlEdit(xdocPMCCalibrationData);

                double dGain = xdocPMCCalibrationDataEdit.GetDouble("/GetPMCCalibrationDataOutput/Output/Data/Gain");
                double dOffset = xdocPMCCalibrationDataEdit.GetDouble("/GetPMCCalibrationDataOutput/Output/Data/Offset");

                // The document's flag values go into byte 2 before the header is written; the two
                // touch different bytes, so the order does not matter.
                xdocPMCCalibrationDataEdit.GetBool(PMCCalibrationDataBool, ref byPMCCalibrationData);

                // Bytes 0 and 1 are set to 1 and 0 here and in every other XmlToArray converter in
                // this class.
                byPMCCalibrationData[0] = 1;
                byPMCCalibrationData[1] = 0;

                // If emulation, convert the doubles into byte arrays.
                if (m_bEmulation == true)
                {
                    // Without emulation the doubles are not written, and bytes 4 to 19 stay zero;
                    // the BIOS path never uses this converter, so that only matters if it is
                    // called from elsewhere.
                    byte[] byArray = BitConverter.GetBytes(dGain);
                    Array.Copy(byArray, 0, byPMCCalibrationData, 4, 8);
                    byArray = BitConverter.GetBytes(dOffset);
                    Array.Copy(byArray, 0, byPMCCalibrationData, 12, 8);
                }
            }

            return ReturnCode;
        }

        /// <summary>
        /// Emulated calibration read: the file is loaded, checked against the evvaFen schema, then
        /// packed to the same 128-byte form a BIOS read would give, so GetPMCCalibrationData can
        /// treat both sources alike.
        /// </summary>
        private enReturnCode PMCCalibrationDataGetEmulation(out byte[] byPMCCalibrationData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            XmlDocument xdocPMCCalibrationData = new XmlDocument();
            byPMCCalibrationData = null;

            //
            // Load and Validate Array againsts the stylesheet.
            //
            try
            {
                // Any load failure (missing file, unreadable file or malformed XML) is caught and
                // reported as e_INVALID_XML instead of being thrown to the caller.
                xdocPMCCalibrationData.Load(PMCCalibrationDataEmulationFile);
            }
            catch
            {
                ReturnCode = enReturnCode.e_INVALID_XML;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                // A document that fails the schema check stops here with the validator's code, and
                // no array is built from it.
                ReturnCode = xTools.Validate(xdocPMCCalibrationData.InnerXml, Resources.evvaFen);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                ReturnCode = PMCCalibrationDataConvertXmlToArray(xdocPMCCalibrationData, out byPMCCalibrationData);
            }

            return ReturnCode;
        }

        /// <summary>
        /// Reads the calibration record with a Read command, while the capabilities and data reads
        /// use PMCManagement; in both cases 128 bytes are asked for.
        /// </summary>
        private enReturnCode PMCCalibrationDataGetBIOS(out byte[] byPMCCalibrationData)
        {
            enReturnCode ReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetPMCCalibrationData,
                                                         enSizeOut.eSIZE_128, out byPMCCalibrationData);

            return (ReturnCode);
        }

        /// <summary>
        /// MaximumACValue is 12 bits wide: byte 4 is the low part and only the low nibble of byte 5
        /// is used. For example, bytes 0x34 and 0xF2 give 52 + 2 * 256 = 564, and the high nibble
        /// 0xF is dropped.
        /// </summary>
        private enReturnCode PMCCapabilitiesConvertArrayToXml(byte[] byPMCCapabilities,
            out XmlDocument xdocPMCCapabilities)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCCapabilities = null;

            if (byPMCCapabilities == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                xdocPMCCapabilities = new XmlDocument();

                UInt32 nMaximumValue = (UInt32)(byPMCCapabilities[4]
                    + ((byPMCCapabilities[5] & 0x0F) * 256));

                xdocPMCCapabilities.LoadXml(Resources.GetPMCCapabilitiesOutput);

                CXmlEdit xdocPMCCapabilitiesEdit = new CXmlEdit(xdocPMCCapabilities);

                xdocPMCCapabilitiesEdit.SetUInt32("/GetPMCCapabilitiesOutput/Output/Data/MaximumACValue", nMaximumValue);

                xdocPMCCapabilitiesEdit.SetBool(PMCCapabilitiesBool, byPMCCapabilities);

                xdocPMCCapabilities = xdocPMCCapabilitiesEdit.XmlDoc;
            }
            return ReturnCode;
        }

        /// <summary>
        /// Packs the capabilities XML back into 128 bytes; a MaximumACValue above 4095 loses its
        /// upper bits, so 4096 would pack as 0.
        /// </summary>
        private enReturnCode PMCCapabilitiesConvertXmlToArray(XmlDocument xdocPMCCapabilities,
            out byte[] byPMCCapabilities)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            byPMCCapabilities = null;

            if (xdocPMCCapabilities == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                byPMCCapabilities = new Byte[m_nGetPMCCapabilitiesSize];

                CXmlEdit xdocPMCCapabilitiesEdit = new CXmlEdit(xdocPMCCapabilities);

                UInt32 nMaximumValue = xdocPMCCapabilitiesEdit.GetUInt32("/GetPMCCapabilitiesOutput/Output/Data/MaximumACValue");

                byPMCCapabilities[0] = 1;
                byPMCCapabilities[1] = 0;
                // Splits the value back into the 12-bit form: 564 % 256 = 52 goes into byte 4 and
                // (564 / 256) & 0x0F = 2 goes into byte 5, the same bytes that
                // PMCCapabilitiesConvertArrayToXml reads.
                byPMCCapabilities[4] = (byte)(nMaximumValue % 256);
                byPMCCapabilities[5] = (byte)(((nMaximumValue/256) & 0x0F));

                // The flag bits go into bytes 6, 8, 12 and 13 after the maximum value is set; the
                // two never overlap.
                xdocPMCCapabilitiesEdit.GetBool(PMCCapabilitiesBool, ref byPMCCapabilities);
            }

            return ReturnCode;
        }

        /// <summary>
        /// Same load, validate and pack sequence as the calibration emulation read, applied to the
        /// capabilities file.
        /// </summary>
        private enReturnCode PMCCapabilitiesGetEmulation(out byte[] byPMCCapabilities)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            XmlDocument xdocPMCCapabilities = new XmlDocument();
            byPMCCapabilities = null;

            //
            // Load and Validate Array against the stylesheet.
            //
            try
            {
                xdocPMCCapabilities.Load(PMCCapabilitiesEmulationFile);
            }
            catch
            {
                ReturnCode = enReturnCode.e_INVALID_XML;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                ReturnCode = xTools.Validate(xdocPMCCapabilities.InnerXml, Resources.evvaFen);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                ReturnCode = PMCCapabilitiesConvertXmlToArray(xdocPMCCapabilities, out byPMCCapabilities);
            }

            return ReturnCode;
        }

        /// <summary>
        /// Only a code and a buffer are returned; the buffer is handed to
        /// PMCCapabilitiesConvertArrayToXml without a length check.
        /// </summary>
        private enReturnCode PMCCapabilitiesGetBIOS(out byte[] byPMCCapabilities)
        {
            enReturnCode ReturnCode = CCaslUtil.ReadBIOS(
                enBIOSCommands.PMCManagement,
                enPMCManagementCmdType.GetPMCCapabilities,
                enSizeOut.eSIZE_128,
                out byPMCCapabilities);

            return (ReturnCode);
        }

        /// <summary>
        /// Unpacks the PMC data record: a BCD timestamp in bytes 2 to 8, then an S0 block at bytes
        /// 12 to 22 and an Sx block at bytes 23 to 33, each holding a sample rate, measurement
        /// type, precision, power value and sample count.
        /// </summary>
        private enReturnCode PMCDataConvertArrayToXml(byte[] byPMCData,
            out XmlDocument xdocPMCData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCData = null;

            if (byPMCData == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                xdocPMCData = new XmlDocument();

                // The time fields are not in byte order: byte 2 is hours, 3 minutes, 4 seconds, 5
                // month, 6 day, and bytes 7 and 8 are the low and high parts of the year.
                uint nSeconds = CCaslUtil.ConvertFromBCD(byPMCData[4]);
                uint nMinutes = CCaslUtil.ConvertFromBCD(byPMCData[3]);
                uint nHours = CCaslUtil.ConvertFromBCD(byPMCData[2]);
                uint nMonths = CCaslUtil.ConvertFromBCD(byPMCData[5]);
                uint nDays = CCaslUtil.ConvertFromBCD(byPMCData[6]);
                // The year is the converted low byte plus 100 times the converted high byte, so
                // converted values of 5 (low) and 21 (high) give 2105.
                uint nYears = (uint)(CCaslUtil.ConvertFromBCD(byPMCData[7]) + (CCaslUtil.ConvertFromBCD(byPMCData[8]) * 100));

                uint nS0SampleRate = (uint)(byPMCData[12] & 0x03);
                // The 3-bit measurement type spans two bytes: its bit 0 is bit 7 of byte 13 and
                // its bits 1 and 2 are bits 0 and 1 of byte 14. For example, 0x80 and 0x02 give 1
                // | (2 << 1) = 5.
                uint nS0PowerMeasurementType = (uint)((byPMCData[13] & 0x80) >> 7) | (uint)((byPMCData[14] & 0x03) << 1);
                // Precision is the upper six bits of byte 14, in the range 0 to 63; with byte 14
                // at 0x02 it is 0.
                uint nS0PowerMeasurementPrecision = (uint)((byPMCData[14] & 0xFC) >> 2);
                // Power data and sample count are 32-bit values read in the machine's byte order,
                // at offsets 15 and 19 for S0 and at 26 and 30 for Sx.
                uint nS0PowerData = BitConverter.ToUInt32(byPMCData, 15);
                uint nS0SampleCount = BitConverter.ToUInt32(byPMCData, 19);

                uint nSxSampleRate = (uint)(byPMCData[23] & 0x03);
                uint nSxPowerMeasurementType = (uint)((byPMCData[24] & 0x80) >> 7) | (uint)((byPMCData[25] & 0x03) << 1);
                uint nSxPowerMeasurementPrecision = (uint)((byPMCData[25] & 0xFC) >> 2);
                uint nSxPowerData = BitConverter.ToUInt32(byPMCData, 26);
                uint nSxSampleCount = BitConverter.ToUInt32(byPMCData, 30);

                xdocPMCData.LoadXml(Resources.GetPMCDataOutput);

                CXmlEdit xdocPMCDataEdit = new CXmlEdit(xdocPMCData);

                // The timestamp is written as zero-padded year-month-day, "T", then
                // hours:minutes:seconds, the form DateTime.Parse reads back in
                // PMCDataConvertXmlToArray.
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/DateTime", nYears.ToString("D4") + "-" + nMonths.ToString("D2") + "-" + nDays.ToString("D2") + "T" + nHours.ToString("D2") + ":" + nMinutes.ToString("D2") + ":" + nSeconds.ToString("D2"));

                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/S0Record/SampleRate", nS0SampleRate);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/S0Record/PowerMeasurementType", nS0PowerMeasurementType);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/S0Record/PowerMeasurementPrecision", nS0PowerMeasurementPrecision);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/S0Record/PowerData", nS0PowerData);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/S0Record/SamplesCollected", nS0SampleCount);

                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/SxRecord/SampleRate", nSxSampleRate);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/SxRecord/PowerMeasurementType", nSxPowerMeasurementType);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/SxRecord/PowerMeasurementPrecision", nSxPowerMeasurementPrecision);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/SxRecord/PowerData", nSxPowerData);
                xdocPMCDataEdit.Set("/GetPMCDataOutput/Output/Data/SxRecord/SamplesCollected", nSxSampleCount);

                // The flags run last; they use bits 2 to 7 of bytes 12 and 23 and bits 0 to 2 of
                // byte 24, which the values unpacked above do not read.
                xdocPMCDataEdit.SetBool(PMCDataBool, byPMCData);

                xdocPMCData = xdocPMCDataEdit.XmlDoc;
            }

            return ReturnCode;
        }

        /// <summary>
        /// Reverse of PMCDataConvertArrayToXml, used both for emulated reads and by
        /// SetPMCConfigurationEmulation, so the two converters must round-trip every field.
        /// </summary>
        private enReturnCode PMCDataConvertXmlToArray(XmlDocument xdocPMCData,
            out byte[] byPMCData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            byPMCData = null;

            if (xdocPMCData == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                byPMCData = new Byte[m_nGetPMCDataSize];

                CXmlEdit xdocPMCDataEdit = new CXmlEdit(xdocPMCData);

                string sDateTime = xdocPMCDataEdit.GetString("/GetPMCDataOutput/Output/Data/DateTime");
                // DateTime.Parse throws on a string it cannot read, and nothing in this method or
                // its callers here catches that.
                DateTime dt = System.DateTime.Parse(sDateTime);

                uint nS0SampleRate = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/S0Record/SampleRate");
                uint nS0PowerMeasurementType
                    = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/S0Record/PowerMeasurementType");
                uint nS0PowerMeasurementPrecision
                    = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/S0Record/PowerMeasurementPrecision");
                // Power data is read as 64 bits but only four bytes are copied below, the low 32
                // bits on a little-endian machine.
                UInt64 nS0PowerData = xdocPMCDataEdit.GetUInt64("/GetPMCDataOutput/Output/Data/S0Record/PowerData");
                uint nS0SampleCount = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/S0Record/SamplesCollected");

                uint nSxSampleRate = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/SxRecord/SampleRate");
                uint nSxPowerMeasurementType
                    = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/SxRecord/PowerMeasurementType");
                uint nSxPowerMeasurementPrecision
                    = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/SxRecord/PowerMeasurementPrecision");
                UInt64 nSxPowerData = xdocPMCDataEdit.GetUInt64("/GetPMCDataOutput/Output/Data/SxRecord/PowerData");
                uint nSxSampleCount = xdocPMCDataEdit.GetUInt32("/GetPMCDataOutput/Output/Data/SxRecord/SamplesCollected");

                byPMCData[0] = 1;
                byPMCData[1] = 0;

                // Each time part is turned back to BCD at the same offsets
                // PMCDataConvertArrayToXml reads; the year is split into Year % 100 for byte 7 and
                // Year / 100 for byte 8.
                byPMCData[2] = CCaslUtil.ConvertToBCD((byte)dt.Hour);
                byPMCData[3] = CCaslUtil.ConvertToBCD((byte)dt.Minute);
                byPMCData[4] = CCaslUtil.ConvertToBCD((byte)dt.Second);
                byPMCData[5] = CCaslUtil.ConvertToBCD((byte)dt.Month);
                byPMCData[6] = CCaslUtil.ConvertToBCD((byte)dt.Day);
                byPMCData[7] = CCaslUtil.ConvertToBCD((byte)(dt.Year % 100));
                byPMCData[8] = CCaslUtil.ConvertToBCD((byte)(dt.Year / 100));

                // OR into the zeroed array so that the bit-packed fields sharing a byte keep each
                // other's bits; the masks trim any value too wide for its field, so a sample rate
                // of 6 is stored as 2.
                byPMCData[12] |= (byte)(nS0SampleRate & 0x03);
                // Type 5 puts (5 << 7) & 0x80 = 0x80 into byte 13 and (5 >> 1) & 0x03 = 2 into the
                // low bits of byte 14, which unpacks back to 5.
                byPMCData[13] |= (byte)((nS0PowerMeasurementType << 7) & 0x80);
                byPMCData[14] |= (byte)((nS0PowerMeasurementType >> 1) & 0x03);
                byPMCData[14] |= (byte)((nS0PowerMeasurementPrecision << 2) & 0xFC);

                // Only the first four bytes of the 8-byte form are copied, keeping the 32-bit slot
                // at offset 15 and leaving the sample count at 19 untouched.
                byte[] byData = BitConverter.GetBytes(nS0PowerData);
                Array.Copy(byData, 0, byPMCData, 15, 4);

                byData = BitConverter.GetBytes(nS0SampleCount);
                Array.Copy(byData, 0, byPMCData, 19, 4);

                byPMCData[23] |= (byte)(nSxSampleRate & 0x03);
                byPMCData[24] |= (byte)((nSxPowerMeasurementType << 7) & 0x80);
                byPMCData[25] |= (byte)((nSxPowerMeasurementType >> 1) & 0x03);
                byPMCData[25] |= (byte)((nSxPowerMeasurementPrecision << 2) & 0xFC);

                byData = BitConverter.GetBytes(nSxPowerData);
                Array.Copy(byData, 0, byPMCData, 26, 4);

                byData = BitConverter.GetBytes(nSxSampleCount);
                Array.Copy(byData, 0, byPMCData, 30, 4);

                // The flags go in last, into the bits left free by the fields packed above in
                // bytes 12, 23 and 24.
                xdocPMCDataEdit.GetBool(PMCDataBool, ref byPMCData);
            }

            return ReturnCode;
        }

        /// <summary>
        /// Same load, validate and pack sequence as the other emulation reads, applied to the PMC
        /// data file.
        /// </summary>
        private enReturnCode PMCDataGetEmulation(out byte[] byPMCData)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            XmlDocument xdocPMCData = new XmlDocument();
            byPMCData = null;

            //
            // Load and Validate Array against the stylesheet.
            //
            try
            {
                xdocPMCData.Load(PMCDataEmulationFile);
            }
            catch
            {
                ReturnCode = enReturnCode.e_INVALID_XML;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                ReturnCode = xTools.Validate(xdocPMCData.InnerXml, Resources.evvaFen);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                ReturnCode = PMCDataConvertXmlToArray(xdocPMCData, out byPMCData);
            }

            return ReturnCode;
        }

        /// <summary>
        /// The 128 bytes returned go straight to PMCDataConvertArrayToXml, which reads offsets up
        /// to 33.
        /// </summary>
        private enReturnCode PMCDataGetBIOS(out byte[] byPMCData)
        {
            enReturnCode ReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.PMCManagement,
                enPMCManagementCmdType.GetPMCData, enSizeOut.eSIZE_128, out byPMCData);

            return (ReturnCode);
        }

        /// <summary>
        /// Packs the configuration XML into 8 bytes: the sample rate goes into the low two bits of
        /// byte 4 and the version bytes go into bytes 0 and 1 through the PMCConfiguration table.
        /// </summary>
        private enReturnCode PMCConfigurationConvertXmlToArray(XmlDocument xdocPMCConfiguration,
            out byte[] byPMCConfiguration)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            byPMCConfiguration = null;

            if (xdocPMCConfiguration == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                byPMCConfiguration = new Byte[m_nSetPMCConfigurationSize];

                CXmlEdit xdocPMCConfigEdit = new CXmlEdit(xdocPMCConfiguration);

                uint nSampleRate = xdocPMCConfigEdit.GetUInt32("/SetPMCConfigurationInput/Input/Data/Configuration/SampleRate");
                // Only two bits are kept, so a requested rate of 6 is sent as 2.
                byPMCConfiguration[4] |= (Byte)(nSampleRate & 0x03);

                // Bytes 0 and 1 come from the table; bytes 2, 3 and 5 to 7 stay zero.
                xdocPMCConfigEdit.GetByte(PMCConfiguration, ref byPMCConfiguration);
            }

            return ReturnCode;
        }

        /// <summary>
        /// Emulated configuration write: the PMC data file is loaded and unpacked, its S0 and Sx
        /// sample rates are replaced by the configured one, and the result is repacked and saved,
        /// so a later GetPMCData shows the new rate.
        /// </summary>
        private enReturnCode SetPMCConfigurationEmulation(byte[] byPMCConfiguration)
        {
            enReturnCode ReturnCode = enReturnCode.e_OK;
            XmlDocument xdocPMCData = null;
            byte[] byPMCData = null;

            if (byPMCConfiguration == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                xdocPMCData = new XmlDocument();

                try
                {
                    // Unlike the emulation reads, this load is not followed by a schema check
                    // before conversion.
                    xdocPMCData.Load(PMCDataEmulationFile);
                }
                catch
                {
                    ReturnCode = enReturnCode.e_INVALID_XML;
                }
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                // The round trip rebuilds the whole file from the array, so any value that the
                // converters trim (power data wider than 32 bits, oversized bit fields) is saved
                // in its trimmed form.
                ReturnCode = PMCDataConvertXmlToArray(xdocPMCData, out byPMCData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                // Reads back the two bits that PMCConfigurationConvertXmlToArray placed in byte 4.
                uint nSampleRate = (UInt32)byPMCConfiguration[4] & 0x03;

                // Clear bits 0 and 1 before ORing, so the old rate is replaced rather than merged;
                // for example byte 12 at 0x1E with rate 1 becomes 0x1C | 1 = 0x1D, and the flag
                // bits above stay as they were.
                byPMCData[12] &= 0xFC;
                byPMCData[12] |= (Byte)(nSampleRate & 0x03);
                byPMCData[23] &= 0xFC;
                byPMCData[23] |= (Byte)(nSampleRate & 0x03);

                // The same rate goes into both the S0 byte 12 and the Sx byte 23.
                ReturnCode = PMCDataConvertArrayToXml(byPMCData, out xdocPMCData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                try
                {
                    // A save failure is reported as e_GENERAL_EXCEPTION; because the document is
                    // only saved at this last step, a failure earlier in the chain leaves the file
                    // unchanged.
                    xdocPMCData.Save(PMCDataEmulationFile);
                }
                catch
                {
                    ReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            return ReturnCode;
        }

        /// <summary>
        /// The packed 8-byte buffer is written with the SetPMCConfiguration command and
        /// m_nSetPMCConfigurationSize as its length.
        /// </summary>
        private enReturnCode SetPMCConfigurationBIOS(byte[] byPMCConfiguration)
        {
            enReturnCode ReturnCode = CCaslUtil.WriteBIOS(enBIOSCommands.PMCManagement,
                enPMCManagementCmdType.SetPMCConfiguration, m_nSetPMCConfigurationSize, byPMCConfiguration);

            return (ReturnCode);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the calibration record from the emulation file or the BIOS, then converts it to
        /// XML; trace messages bracket the call and log the final code.
        /// </summary>
        public enReturnCode GetPMCCalibrationData(out XmlDocument xdocPMCCalibrationData)
        {
            ChpCASL.Log.TraceInMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, " Started");

            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCCalibrationData = null;
            Byte[] byPMCCalibrationData = null;

            // Both sources yield a raw buffer in the same layout, so the conversion that follows
            // does not need to know where the data came from, except for the gain and offset
            // branch inside it.
            if (m_bEmulation == true)
            {
                ReturnCode = PMCCalibrationDataGetEmulation(out byPMCCalibrationData);
            }
            else
            {
                ReturnCode = PMCCalibrationDataGetBIOS(out byPMCCalibrationData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {

                // Runs only if the read succeeded; on any failure the out document stays null.
                ReturnCode = PMCCalibrationDataConvertArrayToXml(byPMCCalibrationData, out xdocPMCCalibrationData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                xTools.Validate(xdocPMCCalibrationData.InnerXml, Resources.evvaFen);
            }
            ChpCASL.Log.TraceOutMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, "Completed with: " + ReturnCode);

            return ReturnCode;
        }

        /// <summary>
        /// Same flow as GetPMCCalibrationData: read from file or BIOS, convert the array to XML,
        /// then check the document against the schema.
        /// </summary>
        public enReturnCode GetPMCCapabilities(out XmlDocument xdocPMCCapabilities)
        {
            ChpCASL.Log.TraceInMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, " Started");

            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCCapabilities = null;
            Byte[] byPMCCapabilities = null;

            if (m_bEmulation == true)
            {
                ReturnCode = PMCCapabilitiesGetEmulation(out byPMCCapabilities);
            }
            else
            {
                ReturnCode = PMCCapabilitiesGetBIOS(out byPMCCapabilities);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {

                ReturnCode = PMCCapabilitiesConvertArrayToXml(byPMCCapabilities, out xdocPMCCapabilities);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                xTools.Validate(xdocPMCCapabilities.InnerXml, Resources.evvaFen);
            }

            ChpCASL.Log.TraceOutMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, "Completed with: " + ReturnCode);

            return ReturnCode;
        }

        /// <summary>
        /// Same flow for the PMC data record; on the emulation path the file is validated, packed
        /// and then unpacked again, so the returned XML is normalised through the byte layout.
        /// </summary>
        public enReturnCode GetPMCData(out XmlDocument xdocPMCData)
        {
            ChpCASL.Log.TraceInMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, " Started");

            enReturnCode ReturnCode = enReturnCode.e_OK;
            xdocPMCData = null;
            Byte[] byPMCData = null;

            // See if we are running in emulation mode
            if (m_bEmulation == true)
            {
                ReturnCode = PMCDataGetEmulation(out byPMCData);
            }
            else
            {
                ReturnCode = PMCDataGetBIOS(out byPMCData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                ReturnCode = PMCDataConvertArrayToXml(byPMCData, out xdocPMCData);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                xTools.Validate(xdocPMCData.InnerXml, Resources.evvaFen);
            }
            ChpCASL.Log.TraceOutMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, "Completed with: " + ReturnCode);

            return ReturnCode;
        }

        /// <summary>
        /// Validates the input against the evvaFen schema, packs it into 8 bytes, then writes it to
        /// the BIOS or merges its sample rate into the emulated PMC data file.
        /// </summary>
        public enReturnCode SetPMCConfiguration(XmlDocument xdocPMCConfiguration)
        {
            ChpCASL.Log.TraceInMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, " Started");

            enReturnCode ReturnCode = enReturnCode.e_OK;
            Byte[] byPMCConfiguration = null;

            if (xdocPMCConfiguration == null)
            {
                ReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                CXmlTools xTools = new CXmlTools();
                // Validation comes before packing, so a document that fails the schema never
                // reaches the conversion.
                ReturnCode = xTools.Validate(xdocPMCConfiguration.InnerXml, Resources.evvaFen);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                ReturnCode = PMCConfigurationConvertXmlToArray(xdocPMCConfiguration, out byPMCConfiguration);
            }

            if (ReturnCode == enReturnCode.e_OK)
            {
                // The same packed buffer feeds both paths; the emulation path takes only the
                // sample rate from it and ignores the version bytes.
                if (m_bEmulation == true)
                {
                    ReturnCode = SetPMCConfigurationEmulation(byPMCConfiguration);
                }
                else
                {
                    ReturnCode = SetPMCConfigurationBIOS(byPMCConfiguration);
                }
            }
            ChpCASL.Log.TraceOutMessage(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, "Completed with: " + ReturnCode);

            return ReturnCode;
        }
        #endregion
    }
}
