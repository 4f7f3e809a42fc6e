/*
 * Exposes system queries and settings as enReturnCode-returning methods. These cover capability
 * and feature XML built from SMBIOS tables and BIOS reads, the baseboard system ID, this library's
 * file version, a forced power source held in two bits of a debug configuration block, per-type
 * panel brightness, panel brightness tables and ambient light sensor state. The constructor reads
 * a global emulation policy. When emulation is allowed, brightness get and set and the tables come
 * from files in the emulation folder instead of BIOS calls, and the tables file is seeded from an
 * embedded resource if it is missing. Each method chains its steps on the code still being e_OK,
 * so the first failure is returned and later steps are skipped.
 */
using System;
using System.Xml;
using System.Text;
using System.Xml.Schema;
using System.IO;
using evvaFen.Constants;
using evvaFen.Properties;
using evvaFen.SMBios;
using System.Reflection;
using System.Xml.XPath;
using System.Globalization;
using System.Diagnostics;

namespace evvaFen
{
    public class ChpCaslSystem : IhpCaslSystem
    {
        /// <summary>
        /// Set once in the constructor from policy and never changed; it chooses between the
        /// emulation-file path and the BIOS path in the brightness and table methods.
        /// </summary>
        private bool bEmulation;

        static ChpCaslSystem()
        {
            ChpCASL.InitializeCASL();
        }

        public ChpCaslSystem()
        {
            // The policy is read on every construction, so each instance follows the policy in
            // force when it was created.
            CaslPolicy caslPolicy = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Global, Resources.PolicyEmulation);
            bEmulation = caslPolicy.AllowEmulation;
            if (bEmulation)
            {
                // The file is only written when absent, so edits made to an existing emulation
                // file survive later constructions.
                if (!File.Exists(PanelBrightnessPowerTablesEmulationFile))
                {
                    XmlDocument xDocPanelBrightnessPowerTablesEmulation = new XmlDocument();
                    xDocPanelBrightnessPowerTablesEmulation.LoadXml(Resources.GetPanelBrightnessPowerTablesOutput);
                    xDocPanelBrightnessPowerTablesEmulation.Save(PanelBrightnessPowerTablesEmulationFile);
                }
            }
        }

        /// <summary>
        /// The folder constant is joined to the file name with no separator added, so the constant
        /// itself must supply the trailing separator.
        /// </summary>
        private string PanelBrightnessPowerTablesEmulationFile
        {
            get { return CASLConstants.EmulationFolder + "PanelBrightnessPowerTables.XML"; }
        }

        private string CurrentPanelBrightnessEmulationFile(uint uiType)
        {
            // One text file per brightness type; for example, type 2 maps to EmulationFolder +
            // "CurrentPanelBrightness2.txt".
            return CASLConstants.EmulationFolder + "CurrentPanelBrightness" + uiType + ".txt"; 
        }

        /// <summary>
        /// Writes the whole 128-byte block back; SetPowerSource pairs it with
        /// GetDebugTabConfiguration as a read-modify-write so the other bits are preserved.
        /// </summary>
        private enReturnCode SetDebugTabConfiguration(Byte[] byDebugTabConfiguration)
        {
            return CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.SetDebugTabConfiguration, (UInt32)enSizeIn.eSIZE_128, byDebugTabConfiguration);
        }

        private enReturnCode GetDebugTabConfiguration(out Byte[] byDebugTabConfiguration)
        {
            return CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetDebugTabConfiguration, enSizeOut.eSIZE_128, out byDebugTabConfiguration);
        }

        /// <summary>
        /// Values are escaped, so text holding '&lt;' or '&amp;' stays text for the later LoadXml.
        /// </summary>
        private void AddCapabilityToString(ref string sCapabilities, string sName, string sValue, string sType)
        {
            sCapabilities = sCapabilities +
                    "<Capability>" +
                    "<Name>" + sName + "</Name>" +
                    "<Value>" + System.Security.SecurityElement.Escape(sValue) + "</Value>" +
                    "<Type>" + sType + "</Type>" +
                    "</Capability>";
        }

        /// <summary>
        /// The value is inserted without escaping; every caller passes either "true" or "false".
        /// </summary>
        private void AddFeatureToString(ref string sFeatures, string sName, string sValue)
        {
            sFeatures = sFeatures +
                    "<Feature>" +
                    "<Name>" + sName + "</Name>" +
                    "<Value>" + sValue + "</Value>" +
                    "</Feature>";
        }

        /// <summary>
        /// Sends a 4-byte buffer; SetALSState puts the state in byte 0 and leaves the other bytes
        /// zero.
        /// </summary>
        private enReturnCode SetAmbientLightSensor(byte[] byAmbientLightSensor)
        {
            return CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.SetAmbientLightSensor, (UInt32)enSizeIn.eSIZE_4, byAmbientLightSensor);
        }

        /// <summary>
        /// Reads a 4-byte block, of which GetALSState uses only byte 0.
        /// </summary>
        private enReturnCode GetAmbientLightSensor(out byte[] byAmbientLightSensor)
        {
            return CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.AmbientLightSensorState, enSizeOut.eSIZE_4, out byAmbientLightSensor);
        }

        /// <summary>
        /// Types above 3 are rejected. Otherwise the value is written as one decimal line into that
        /// type's file, replacing any earlier content, and any I/O exception becomes
        /// e_GENERAL_EXCEPTION.
        /// </summary>
        private enReturnCode SetPanelBrightnessEmulation(UInt32 uiType, UInt32 uiValue)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                try
                {
                    // StreamWriter with a path creates the file or truncates an existing one.
                    TextWriter writer = new StreamWriter(CurrentPanelBrightnessEmulationFile(uiType));
                    if (writer != null)
                    {
                        writer.WriteLine(uiValue);
                        writer.Close();
                    }
                }
                catch
                {
                    eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            return eReturnCode;
        }

        /// <summary>
        /// Packs the request as [type, low byte, high byte, 0]; for example, value 300 gives byte1
        /// = 300 % 256 = 44 and byte2 = 300 / 256 = 1. Only 16 bits fit, because the byte cast on
        /// byte2 keeps just the low 8 bits of uiValue / 256.
        /// </summary>
        public enReturnCode SetPanelBrightnessBIOS(UInt32 uiType, UInt32 uiValue)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            byte[] byData = new byte[(int)enSizeIn.eSIZE_4];
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                byData[0] = (byte)uiType;
                byData[1] = (byte)(uiValue % 256);
                byData[2] = (byte)(uiValue / 256);
                eReturnCode = CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.SetCurrentPanelBrightness, (UInt32)enSizeIn.eSIZE_4, byData);
            }
            return eReturnCode;
        }

        /// <summary>
        /// A missing or unreadable file yields 0 with e_OK. A first line that is not an unsigned
        /// number also leaves 0, because TryParse sets its out value to 0 when it fails.
        /// </summary>
        private enReturnCode GetPanelBrightnessEmulation(UInt32 uiType, out UInt32 uiValue)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            uiValue = 0;
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                try
                {
                    TextReader reader = new StreamReader(CurrentPanelBrightnessEmulationFile(uiType));
                    if (reader != null)
                    {
                        UInt32.TryParse(reader.ReadLine(), out uiValue);
                        reader.Close();
                    }

                }
                catch
                {
                    uiValue = 0;
                }
            }
            return eReturnCode;
        }

        /// <summary>
        /// uiValue stays 255 when the type is invalid or the read fails. The type goes in byte 0 of
        /// a 4-byte input, and the value is the first two returned bytes; on a little-endian
        /// machine, bytes 44 and 1 decode to 300. A null buffer returned with e_OK is reported as
        /// e_GENERAL_EXCEPTION.
        /// </summary>
        private enReturnCode GetPanelBrightnessBIOS(UInt32 uiType, out UInt32 uiValue)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            uiValue = 255;
            byte[] byData = new byte[(int)enSizeIn.eSIZE_4];
            byte[] byBrightness = null;
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                byData[0] = (byte)uiType;
                eReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetCurrentPanelBrightness, (UInt32)enSizeIn.eSIZE_4, byData, enSizeOut.eSIZE_4, out byBrightness);
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (byBrightness != null)
                {
                    uiValue = BitConverter.ToUInt16(byBrightness, 0);
                }
                else
                {
                    eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            return eReturnCode;
        }

        /// <summary>
        /// Decodes one table starting at nTableIndex, laid out as a type byte, an entry-count byte,
        /// then count 16-bit values, and returns it as an XML fragment. On any error sTable is null
        /// and e_INVALID_PARAMETER is returned.
        /// </summary>
        private enReturnCode ProcessPanelBrightnessTable(byte[] byPanelBrightnessTables, int nTableIndex, out string sTable)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            sTable = null;
            int nTableEntries = 0;
            int nTableEntryIndex;
            // A type byte above 2 is rejected before the switch; the switch's default arm also
            // rejects any value that matches none of the enum cases.
            if (byPanelBrightnessTables[nTableIndex] > 2)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                nTableEntries = byPanelBrightnessTables[nTableIndex+1];
                // The last value occupies bytes index+2n and index+2n+1, so requiring index+1+2n ≤
                // 127 keeps every read inside the 128-byte buffer. For example, index 2 with 10
                // entries gives 23 and passes, while 63 entries at index 2 gives 129 and is
                // rejected.
                if (nTableIndex + 1 + (nTableEntries * 2) > (int)enSizeIn.eSIZE_128 - 1)
                {
                    eReturnCode = enReturnCode.e_INVALID_PARAMETER;
                }
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                switch (byPanelBrightnessTables[nTableIndex])
                {
                    case (int)enPanelBrightnessTableType.Percent:
                        sTable = "<PercentBrightnessTable>";
                        for (nTableEntryIndex = 0; nTableEntryIndex < nTableEntries; nTableEntryIndex++)
                        {
                            sTable += "<Value>";
                            sTable += BitConverter.ToUInt16(byPanelBrightnessTables, nTableIndex + 2 + (nTableEntryIndex * 2));
                            sTable += "</Value>";
                        }
                        sTable += "</PercentBrightnessTable>";
                        break;
                    case (int)enPanelBrightnessTableType.NITS:
                        sTable = "<NitsTable>";
                        for (nTableEntryIndex = 0; nTableEntryIndex < nTableEntries; nTableEntryIndex++)
                        {
                            sTable += "<Value>";
                            sTable += BitConverter.ToUInt16(byPanelBrightnessTables, nTableIndex + 2 + (nTableEntryIndex * 2));
                            sTable += "</Value>";
                        }
                        sTable += "</NitsTable>";
                        break;
                    // This table must have exactly two entries: a gain in sign-magnitude
                    // ten-thousandths and an unsigned offset in tenths. For example, gain word
                    // 0x85DC has sign bit set and magnitude 1500, giving -0.15, and offset 125
                    // gives 12.5.
                    case (int)enPanelBrightnessTableType.ALSPower:
                        sTable = "<PowerTable>";
                        if (nTableEntries == 2)
                        {
                            UInt16 ui16Temp = BitConverter.ToUInt16(byPanelBrightnessTables, nTableIndex + 2);
                            Double dGainTemp = (ui16Temp & 0x7fff) / 10000.0;
                            if ((ui16Temp & 0x8000) != 0) // Check sign of value
                            {
                                dGainTemp = -dGainTemp;
                            }
                            sTable += "<Gain>";
                            // Invariant culture keeps '.' as the decimal separator whatever the
                            // machine locale is.
                            sTable += dGainTemp.ToString(CultureInfo.InvariantCulture.NumberFormat);
                            sTable += "</Gain>";
                            UInt16 ui16Offset = BitConverter.ToUInt16(byPanelBrightnessTables, nTableIndex + 4);
                            Double dOffsetTemp = ui16Offset / 10.0;
                            sTable += "<Offset>";
                            sTable += dOffsetTemp.ToString(CultureInfo.InvariantCulture.NumberFormat);
                            sTable += "</Offset>";
                        }
                        else
                        {
                            eReturnCode = enReturnCode.e_INVALID_PARAMETER;
                        }
                        // The closing tag is still appended on the wrong-count path, but the check
                        // after the switch then discards sTable.
                        sTable += "</PowerTable>";
                        break;
                    default:
                        eReturnCode = enReturnCode.e_INVALID_PARAMETER;
                        break;
                }
            }
            if (eReturnCode != enReturnCode.e_OK)
            {
                sTable = null;
            }
            return eReturnCode;
        }

        /// <summary>
        /// The BIOS buffer holds the table count in byte 0 and the first table at byte 2; byte 1 is
        /// never read. The tables are wrapped in a fixed XML envelope and parsed into xDocTables,
        /// which stays null on any failure.
        /// </summary>
        private enReturnCode GetPanelBrightnessTableBIOS(out XmlDocument xDocTables)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            StringBuilder sTables = null;
            byte[] byPanelBrightnessTables = null;
            xDocTables = null;
            if (eReturnCode == enReturnCode.e_OK)
            {
                eReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetPanelBrightnessTables, enSizeOut.eSIZE_128, out byPanelBrightnessTables);
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                int nTableIndex;
                int nCurrentTable = 0;
                // A count of 0 skips the loop and produces an empty Data element.
                int nNumberOfPanelBrightnessTables = byPanelBrightnessTables[0];
                string sTable = null;
                sTables = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><GetPanelBrightnessPowerTablesOutput xmlns=\"bellavio.casl\"><Output><Data>");
                // Tables are walked in order until count tables have been decoded. The first
                // invalid one stops the walk, and its code skips the XML parse.
                for (nTableIndex = 2; nCurrentTable < nNumberOfPanelBrightnessTables; nCurrentTable++)
                {
                    eReturnCode = ProcessPanelBrightnessTable(byPanelBrightnessTables, nTableIndex, out sTable);
                    if (eReturnCode != enReturnCode.e_OK)
                    {
                        break;
                    }
                    sTables.Append(sTable);
                    // Advances past the type byte, the count byte and 2 bytes per entry; for
                    // example, a table at offset 2 with 3 entries puts the next table at 2 + 6 + 2
                    // = 10.
                    nTableIndex = nTableIndex + byPanelBrightnessTables[nTableIndex + 1] * 2 + 2;
                }
                sTables.Append("</Data></Output></GetPanelBrightnessPowerTablesOutput>");
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                try
                {
                    xDocTables = new XmlDocument();
                    // A parse failure is logged and returned as e_INVALID_XML with a null
                    // document.
                    xDocTables.LoadXml(sTables.ToString());
                }
                catch (Exception e)
                {
                    ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetPanelBrightnessTableBIOS", e.Message);
                    xDocTables = null;
                    eReturnCode = enReturnCode.e_INVALID_XML;
                }
            }
            return eReturnCode;
        }

        /// <summary>
        /// Loads the file seeded by the constructor and checks it against the schema held in
        /// Resources.evvaFen; a load failure gives e_INVALID_XML, and either failure leaves
        /// xDocTables null.
        /// </summary>
        private enReturnCode GetPanelBrightnessTableEmulation(out XmlDocument xDocTables)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            xDocTables = new XmlDocument();
            try
            {
                xDocTables.Load(PanelBrightnessPowerTablesEmulationFile);
            }
            catch
            {
                eReturnCode = enReturnCode.e_INVALID_XML;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                CXmlTools caslXMLTools = new CXmlTools();
                eReturnCode = caslXMLTools.Validate(xDocTables.InnerXml, Resources.evvaFen);
            }
            if (eReturnCode != enReturnCode.e_OK)
            {
                xDocTables = null;
            }
            return eReturnCode;
        }

        /// <summary>
        /// If the SMBIOS object cannot be created, the method returns e_GENERAL_EXCEPTION with a
        /// null document. Otherwise it reads SMBIOS types 0 to 3, appends one Capability per
        /// available value, parses the string and returns the schema validation result.
        /// </summary>
        public enReturnCode GetCapabilities(out XmlDocument xdocCapabilities)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetCapabilities", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            xdocCapabilities = null;
            CSMBios smbios = null;
            try
            {
                smbios = new CSMBios();
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetCapabilities", e.Message);
                eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                string sCapabilities = "<?xml version=\"1.0\" encoding=\"utf-8\"?><GetSystemCapabilitiesOutput xmlns=\"bellavio.casl\">";
                evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0 hpBIOSInfo_Table0 = new evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0();

                smbios.GetBIOSInfo(ref hpBIOSInfo_Table0);

                // String fields that are null are omitted rather than written as empty
                // capabilities.
                if (hpBIOSInfo_Table0.sBIOSVersion != null) AddCapabilityToString(ref sCapabilities, "BIOSVersion", hpBIOSInfo_Table0.sBIOSVersion, "string");
                if (hpBIOSInfo_Table0.sReleaseDate != null) AddCapabilityToString(ref sCapabilities, "BIOSReleaseDate", hpBIOSInfo_Table0.sReleaseDate, "string");
                // Tablet is "true" when bit 19 (mask 0x00080000) of the second characteristics
                // word is set.
                string sTabletTemp = (hpBIOSInfo_Table0.uiCharacteristics2 & 0x00080000) == 0 ? "false" : "true";
                AddCapabilityToString(ref sCapabilities, "Tablet", sTabletTemp, "boolean");

                evvaFen.SMBios.CSMBios.SYSTEMINFO_TYPE_1 hpSystemInfo_Table1 = new evvaFen.SMBios.CSMBios.SYSTEMINFO_TYPE_1();

                smbios.GetSystemInfo(ref hpSystemInfo_Table1);
                if (hpSystemInfo_Table1.sManufacturer != null) AddCapabilityToString(ref sCapabilities, "Manufacturer", hpSystemInfo_Table1.sManufacturer, "string");
                if (hpSystemInfo_Table1.sProductName != null) AddCapabilityToString(ref sCapabilities, "ModelName", hpSystemInfo_Table1.sProductName, "string");
                if (hpSystemInfo_Table1.sSKUNumber != null) AddCapabilityToString(ref sCapabilities, "SKUNumber", hpSystemInfo_Table1.sSKUNumber, "string");
                if (hpSystemInfo_Table1.sFamily != null) AddCapabilityToString(ref sCapabilities, "Family", hpSystemInfo_Table1.sFamily, "string");

                evvaFen.SMBios.CSMBios.BASEBOARDINFO_TYPE_2 hpBaseBoardInfo_Table2 = new evvaFen.SMBios.CSMBios.BASEBOARDINFO_TYPE_2();
                smbios.GetBaseBoardInfo(ref hpBaseBoardInfo_Table2);
                if (hpBaseBoardInfo_Table2.sProduct != null)
                {
                    // SystemID is added only when the product string is exactly 4 characters,
                    // typed HexBinary and written unescaped; any other length is logged and the
                    // capability is left out.
                    if (hpBaseBoardInfo_Table2.sProduct.Length == 4)
                    {
                        sCapabilities += "<Capability>" +
                                        "<Name>SystemID</Name>" +
                                        "<Value>" + hpBaseBoardInfo_Table2.sProduct + "</Value>" +
                                        "<Type>HexBinary</Type>" +
                                        "</Capability>";
                    }
                    else
                    {
                        ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetCapabilities", "Invalid SystemId Length: [" + hpBaseBoardInfo_Table2.sProduct + "]");
                    }
                }
                if (hpBaseBoardInfo_Table2.sVersion != null) AddCapabilityToString(ref sCapabilities, "KBCVersion", hpBaseBoardInfo_Table2.sVersion, "string");

                evvaFen.SMBios.CSMBios.SYSTEMENCLOSUREINFO_TYPE_3 hpSystemEnclosureInfo_Table3 = new evvaFen.SMBios.CSMBios.SYSTEMENCLOSUREINFO_TYPE_3();

                smbios.GetSystemEnclosureInfo(ref hpSystemEnclosureInfo_Table3);

                // Portable is "true" only when the enclosure type equals 10.
                string sValueTemp = hpSystemEnclosureInfo_Table3.eEnclosureType == 10 ? "true" : "false";
                AddCapabilityToString(ref sCapabilities, "Portable", sValueTemp, "boolean");

                sCapabilities += "</GetSystemCapabilitiesOutput>";

                try
                {
                    xdocCapabilities = new XmlDocument();
                    // A malformed string reaches this catch and becomes e_GENERAL_EXCEPTION, so
                    // the validation step below is skipped.
                    xdocCapabilities.LoadXml(sCapabilities);
                }
                catch (Exception e)
                {
                    ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetCapabilities", e.Message);
                    eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                CXmlTools caslXMLTools = new CXmlTools();
                eReturnCode = caslXMLTools.Validate(xdocCapabilities.InnerXml, Resources.evvaFen);
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetCapabilities", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Each flag defaults to false and is set only by a read that succeeds, so most read
        /// failures simply leave flags false. The exceptions are e_MISSING_COMPONENT from the
        /// features read or from the last security read, which is returned instead of building the
        /// XML; an SMBIOS failure only leaves Wireless4 false.
        /// </summary>
        public enReturnCode GetFeatures(out XmlDocument xDocFeatures)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetFeatures", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            xDocFeatures = null;
            if (eReturnCode == enReturnCode.e_OK)
            {
                xDocFeatures = new XmlDocument();
                bool bQuickLook2 = false;
                bool bQuickLook3 = false;
                bool bWireless4 = false;
                bool bUUK = false;
                bool bFVE = false;
                bool bHPSpareKey = false;

                enReturnCode eReturnCodeTemp = enReturnCode.e_OK;
                byte[] byFeaturesReporting = null;
                // The two QuickLook flags are bits 2 and 3 of byte 0 of the 128-byte features
                // block.
                eReturnCodeTemp = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.FeaturesReporting, enSizeOut.eSIZE_128, out byFeaturesReporting);
                if (eReturnCodeTemp == enReturnCode.e_OK)
                {
                    bQuickLook2 = CCaslUtil.GetBit(byFeaturesReporting[0], 2);
                    bQuickLook3 = CCaslUtil.GetBit(byFeaturesReporting[0], 3);
                }

                CSMBios smbios = null;
                enReturnCode eReturnCodeSMBIOS = enReturnCode.e_OK;
                try
                {
                    smbios = new CSMBios();
                }
                catch (Exception e)
                {
                    ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetFeatures", e.Message);
                    eReturnCodeSMBIOS = enReturnCode.e_GENERAL_EXCEPTION;
                }
                if (eReturnCodeSMBIOS == enReturnCode.e_OK)
                {
                    evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0 hpBIOSInfo_Table0 = new evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0();
                    smbios.GetBIOSInfo(ref hpBIOSInfo_Table0);
                    // Wireless4 is bit 0 of the second BIOS characteristics word.
                    bWireless4 = (hpBIOSInfo_Table0.uiCharacteristics2 & 0x00000001) != 0 ? true : false;
                }
                // At this point eReturnCodeTemp still holds the features-read result, so
                // e_MISSING_COMPONENT there skips both security reads.
                if (eReturnCodeTemp != enReturnCode.e_MISSING_COMPONENT)
                {
                    byte[] byData = null;
                    // The first security query supplies only FVE, from bit 5 of byte 0; the second
                    // query below runs only when this one fails.
                    eReturnCodeTemp = CCaslUtil.ReadBIOS(enBIOSCommands.Security, enSecurityCmdType.GetBIOSSecuritySupportCapability, enSizeOut.eSIZE_4, out byData);
                    if (eReturnCodeTemp == enReturnCode.e_OK)
                    {
                        bFVE = CCaslUtil.GetBit(byData[0], 5);
                    }
                    else
                    {
                        byte[] byDataWinSup = null;
                        // Fallback block: FVE is bit 7 and the spare-key flag bit 3 of byte 0, and
                        // UUK is bit 2 of byte 1.
                        eReturnCodeTemp = CCaslUtil.ReadBIOS(enBIOSCommands.Security, enSecurityCmdType.GetAuthNextSystemCapabilities, enSizeOut.eSIZE_128, out byDataWinSup);
                        if (eReturnCodeTemp == enReturnCode.e_OK)
                        {
                            bFVE = CCaslUtil.GetBit(byDataWinSup[0], 7);
                            bUUK = CCaslUtil.GetBit(byDataWinSup[1], 2);
                            bHPSpareKey = CCaslUtil.GetBit(byDataWinSup[0], 3);
                        }
                    }
                }
                // This now tests the code left by the last read made, either the features read or
                // the final security query.
                if (eReturnCodeTemp != enReturnCode.e_MISSING_COMPONENT)
                {
                    string sFeatures = "<?xml version=\"1.0\" encoding=\"utf-8\"?><GetFeaturesOutput xmlns=\"bellavio.casl\">";
                    AddFeatureToString(ref sFeatures, "QuickLook2Supported", bQuickLook2 ? "true" : "false");
                    AddFeatureToString(ref sFeatures, "QuickLook3Supported", bQuickLook3 ? "true" : "false");
                    AddFeatureToString(ref sFeatures, "Wireless4Supported", bWireless4 ? "true" : "false");
                    AddFeatureToString(ref sFeatures, "UUKSupported", bUUK ? "true" : "false");
                    AddFeatureToString(ref sFeatures, "FVESupported", bFVE ? "true" : "false");
                    AddFeatureToString(ref sFeatures, "HPSpareKeySupported", bHPSpareKey ? "true" : "false");
                    sFeatures += "</GetFeaturesOutput>";
                    try
                    {
                        xDocFeatures = new XmlDocument();
                        xDocFeatures.LoadXml(sFeatures);
                    }
                    catch (Exception e)
                    {
                        ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetFeatures", e.Message);
                        eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                    }
                }
                else
                {
                    // On this path xDocFeatures is the empty document created at the top, not
                    // null, and validation is skipped.
                    eReturnCode = eReturnCodeTemp;
                }
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                CXmlTools caslXMLTools = new CXmlTools();
                eReturnCode = caslXMLTools.Validate(xDocFeatures.InnerXml, Resources.evvaFen);
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetFeatures", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Returns the baseboard product string without the 4-character check that GetCapabilities
        /// applies; it stays null if SMBIOS creation fails or the field is absent.
        /// </summary>
        public enReturnCode GetSystemID(out string sSystemID)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetSystemID", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            sSystemID = null;
            CSMBios smbios = null;
            try
            {
                smbios = new CSMBios();
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), "GetSystemID", e.Message);
                eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                evvaFen.SMBios.CSMBios.BASEBOARDINFO_TYPE_2 hpBaseBoardInfo_Table2 = new evvaFen.SMBios.CSMBios.BASEBOARDINFO_TYPE_2();
                smbios.GetBaseBoardInfo(ref hpBaseBoardInfo_Table2);
                sSystemID = hpBaseBoardInfo_Table2.sProduct;
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetSystemID", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Takes the file version of the executing assembly's file on disk; this method always
        /// returns e_OK.
        /// </summary>
        public enReturnCode GetCaslVersion(out string sCaslVersion)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetCaslVersion", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            sCaslVersion = null;
            sCaslVersion = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location).FileVersion;
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetCaslVersion", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Bit 3 of byte 1 marks a forced source, and bit 4 then selects DC when set or AC when
        /// clear. When bit 3 is clear the result is "Normal" whatever bit 4 holds, and sDataSource
        /// stays null if the read fails.
        /// </summary>
        public enReturnCode GetPowerSource(out string sDataSource)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetPowerSource", "Started");
            sDataSource = null;
            enReturnCode eReturnCode = enReturnCode.e_OK;
            byte[] byDebugTabConfiguration = null;
            eReturnCode = GetDebugTabConfiguration(out byDebugTabConfiguration);
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (CCaslUtil.GetBit(byDebugTabConfiguration[1], 3) == true)
                {
                    if (CCaslUtil.GetBit(byDebugTabConfiguration[1], 4) == true)
                    {
                        sDataSource = "Forced_DC";
                    }
                    else
                    {
                        sDataSource = "Forced_AC";
                    }
                }
                else
                {
                    sDataSource = "Normal";
                }
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetPowerSource", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Accepts exactly "Normal", "Forced_DC" or "Forced_AC", compared case-sensitively. The
        /// block is read, only bits 3 and 4 of byte 1 are changed, and it is written back, so every
        /// other byte keeps its value.
        /// </summary>
        public enReturnCode SetPowerSource(string sDataSource)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "SetPowerSource", "Started sDataSource:(" + sDataSource + ")");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            Byte[] byDebugTabConfiguration = null;
            if ((sDataSource != "Normal") && (sDataSource != "Forced_DC") && (sDataSource != "Forced_AC"))
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                eReturnCode = GetDebugTabConfiguration(out byDebugTabConfiguration);
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (sDataSource == "Normal")
                {
                    // Normal Power Source
                    CCaslUtil.SetBit(ref byDebugTabConfiguration[1], 3, false);
                    CCaslUtil.SetBit(ref byDebugTabConfiguration[1], 4, false);
                }
                else
                {
                    // Forced Power Source
                    CCaslUtil.SetBit(ref byDebugTabConfiguration[1], 3, true);
                    CCaslUtil.SetBit(ref byDebugTabConfiguration[1], 4, sDataSource == "Forced_DC" ? true : false);
                }
                eReturnCode = SetDebugTabConfiguration(byDebugTabConfiguration);
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "SetPowerSource", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Types above 3 return e_INVALID_PARAMETER with uiValue left at 255; otherwise the
        /// emulation flag picks the file or BIOS helper, each of which checks the type again.
        /// </summary>
        public enReturnCode GetPanelBrightness(UInt32 uiType, out UInt32 uiValue)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetPanelBrightness", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            uiValue = 255;
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (bEmulation)
                {
                    eReturnCode = GetPanelBrightnessEmulation(uiType, out uiValue);
                }
                else
                {
                    eReturnCode = GetPanelBrightnessBIOS(uiType, out uiValue);
                }
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetPanelBrightness", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Uses the same type check and emulation dispatch as GetPanelBrightness, but for writing.
        /// </summary>
        public enReturnCode SetPanelBrightness(UInt32 uiType, UInt32 uiValue)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "SetPanelBrightness", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            if (uiType > 3)
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (bEmulation)
                {
                    eReturnCode = SetPanelBrightnessEmulation(uiType, uiValue);
                }
                else
                {
                    eReturnCode = SetPanelBrightnessBIOS(uiType, uiValue);
                }
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "SetPanelBrightness", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// In emulation mode the tables come from the seeded XML file; otherwise they are decoded
        /// from the BIOS buffer. In both cases xDocTables is null unless the returned code is e_OK.
        /// </summary>
        public enReturnCode GetPanelBrightnessTables(out XmlDocument xDocTables)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetPanelBrightnessTables", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            xDocTables = null;
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (bEmulation)
                {
                    eReturnCode = GetPanelBrightnessTableEmulation(out xDocTables);
                }
                else
                {
                    eReturnCode = GetPanelBrightnessTableBIOS(out xDocTables);
                }
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                CXmlTools caslXMLTools = new CXmlTools();
                caslXMLTools.Validate(xDocTables.InnerXml, Resources.evvaFen);
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetPanelBrightnessTables", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// The state is byte 0 of the sensor block, so it is always within 0 to 255; it stays 255
        /// when the read fails, and a null buffer with e_OK becomes e_GENERAL_EXCEPTION.
        /// </summary>
        public enReturnCode GetALSState(out UInt32 uiState)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "GetALSState", "Started");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            uiState = 255;
            byte[] byAmbientLightSensor = null;
            eReturnCode = GetAmbientLightSensor(out byAmbientLightSensor);
            if (eReturnCode == enReturnCode.e_OK)
            {
                if (byAmbientLightSensor != null)
                {
                    uiState = byAmbientLightSensor[0];
                }
                else
                {
                    eReturnCode = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "GetALSState", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        /// <summary>
        /// Only 0 and 1 are accepted; anything else returns e_INVALID_PARAMETER before any BIOS
        /// write.
        /// </summary>
        public enReturnCode SetALSState(UInt32 uiState)
        {
            ChpCASL.Log.TraceInMessage(GetType().ToString(), "SetALSState", "Started uiState:(" + uiState + ")");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            byte[] byData = new byte[(int)enSizeIn.eSIZE_4];
            if ((uiState != 0) &&
                (uiState != 1))
            {
                eReturnCode = enReturnCode.e_INVALID_PARAMETER;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                byData[0] = (Byte)uiState;
                eReturnCode = SetAmbientLightSensor(byData);
            }
            ChpCASL.Log.TraceOutMessage(GetType().ToString(), "SetALSState", "Completed with: " + eReturnCode);
            return eReturnCode;
        }
    }
}
