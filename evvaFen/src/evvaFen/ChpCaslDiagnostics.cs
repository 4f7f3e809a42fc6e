/*
 * Reads and writes a small set of diagnostic settings held in the BIOS: the warranty start date,
 * the diagnostics launch command status, the BIOS update status and per-battery charge control.
 * Get reads each value through CCaslUtil.ReadBIOS and builds a GetDiagsDataOutput XML document
 * from them. Set validates an incoming XML document against a schema, then writes each optional
 * value through CCaslUtil.WriteBIOS in a fixed order and stops at the first failure. The private
 * helpers convert between raw BIOS byte buffers and the string or integer forms used in the XML.
 */
using System;
using System.Xml;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using evvaFen.Properties;

namespace evvaFen
{
#region CASL Diagnostics API Implementation
//------------------------------------
// IMPLEMENTATION Diagnostics
//------------------------------------
public class ChpCaslDiagnostics : IhpCaslDiagnostics
{
    /// <summary>
    /// Runs once, before the class is first used, so the CASL layer is initialized before any BIOS
    /// read or write.
    /// </summary>
    static ChpCaslDiagnostics()
    {
        ChpCASL.InitializeCASL();
    }

    //--------------------------------------
    // Private Supporting functions
    //--------------------------------------
    
    private enReturnCode GetWarranty(out string sWarranty)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        sWarranty = null;
        byte[] byWarrantyStartDate = null;

        // The BIOS returns a 128-byte buffer for this command, but only its first six bytes are
        // used as the warranty value.
        eRetVal = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.WarrantyStartDate, enSizeOut.eSIZE_128, out byWarrantyStartDate);
        if (eRetVal == enReturnCode.e_OK)
        {
            // Each byte becomes two uppercase hex digits, so six bytes give a 12-character string.
            // For example, bytes 0A FF 10 ... produce "0AFF10...". Appending to the initial null
            // works because C# string concatenation treats null as empty.
            for (int nBufferIndex = 0; nBufferIndex < 6; nBufferIndex++)
                sWarranty += byWarrantyStartDate[nBufferIndex].ToString("X2");
        }

        return eRetVal;
    }

    private enReturnCode GetDiagsLaunchCommandStatus(out uint nDiagsLaunchCommand)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        byte[] byDiagsLaunchCommand = null;
        nDiagsLaunchCommand = 0;

        eRetVal = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetSystemDiagnosticLaunchCommand, enSizeOut.eSIZE_4, out byDiagsLaunchCommand);
        if (eRetVal == enReturnCode.e_OK)
        {
            // The four bytes are decoded in the machine's byte order; on a little-endian machine,
            // bytes 01 00 00 00 give 1.
            nDiagsLaunchCommand = BitConverter.ToUInt32(byDiagsLaunchCommand, 0);
        }

        return eRetVal;
    }

    private enReturnCode GetBIOSUpdateStatusCommand(out uint nGetBIOSUpdateStatusCommand)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        byte[] byBIOSUpdateStatusCommand = null;
        nGetBIOSUpdateStatusCommand = 0;

        // The buffer is decoded the same way as the diagnostics launch command: four bytes read
        // into a uint.
        eRetVal = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.GetBIOSUpdateStatusCommand, enSizeOut.eSIZE_4, out byBIOSUpdateStatusCommand);
        if (eRetVal == enReturnCode.e_OK)
            nGetBIOSUpdateStatusCommand = BitConverter.ToUInt32(byBIOSUpdateStatusCommand, 0);

        return eRetVal;
    }

    internal enReturnCode GetBatteryChargeControl(out byte[] byBatteryChargeControl)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        // The raw four-byte buffer is passed back as is. Get reads byte 0 and byte 1 as the states
        // of batteries 0 and 1.
        eRetVal = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.BatteryChargeControl, enSizeOut.eSIZE_4, out byBatteryChargeControl);

        return eRetVal;
    }

    private enReturnCode SetWarranty(string sWarranty)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        byte[] byWarrantyStartDate = new byte[6];  // Array to hold warranty start date data

        SoapHexBinary hex = null;
        try
        {
            // SoapHexBinary.Parse takes a hex string, so the input must hold exactly 12 hex digits
            // to yield six bytes. Text that is not hex makes Parse throw, which the catch turns
            // into e_INVALID_COMMAND.
            hex = SoapHexBinary.Parse(sWarranty);

            // Only 6-byte warranty start date is supported
            if (hex.Value.Length != 6)
                eRetVal = enReturnCode.e_INVALID_COMMAND;
        }
        catch
        {
            eRetVal = enReturnCode.e_INVALID_COMMAND;
        }

        if (eRetVal == enReturnCode.e_OK)
        {
            // The parsed bytes are copied into a fixed six-byte buffer, which is the length passed
            // to WriteBIOS.
            for (int i = 0; i < 6; i++)
                byWarrantyStartDate[i] = hex.Value[i];

            eRetVal = CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.WarrantyStartDate, 6, byWarrantyStartDate);
        }

        return eRetVal;
    }

    private enReturnCode SetDiagsLaunchCommandStatus(uint nSetDiagsLaunchCommandStatus)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        byte[] byDiagsLaunchCommand = null;

        try
        {
            // The uint is encoded in the machine's byte order, which mirrors how
            // GetDiagsLaunchCommandStatus decodes it, so a value written here reads back
            // unchanged.
            byDiagsLaunchCommand = BitConverter.GetBytes(nSetDiagsLaunchCommandStatus);
            // Only 4-byte Diag Launch Command is supported
            if (byDiagsLaunchCommand.Length != 4)
                eRetVal = enReturnCode.e_INVALID_COMMAND;
        }
        catch
        {
            eRetVal = enReturnCode.e_INVALID_COMMAND;
        }

        if (eRetVal == enReturnCode.e_OK)
        {
            eRetVal = CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.SetSystemDiagnosticLaunchCommand, (UInt32)enSizeIn.eSIZE_4, byDiagsLaunchCommand);
        }

        return eRetVal;
    }

    private enReturnCode SetBIOSUpdateStatusCommand(uint nSetBIOSUpdateStatusCommand)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;
        byte[] byBIOSUpdateStatusCommand = null;

        try
        {
            // The value is encoded the same way as the diagnostics launch command, mirroring
            // GetBIOSUpdateStatusCommand.
            byBIOSUpdateStatusCommand = BitConverter.GetBytes(nSetBIOSUpdateStatusCommand);
            // Only 4-byte BIOS update status is supported
            if (byBIOSUpdateStatusCommand.Length != 4)
                eRetVal = enReturnCode.e_INVALID_COMMAND;
        }
        catch
        {
            eRetVal = enReturnCode.e_INVALID_COMMAND;
        }

        if (eRetVal == enReturnCode.e_OK)
        {
            eRetVal = CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.SetBIOSUpdateStatusCommand, (UInt32)enSizeIn.eSIZE_4, byBIOSUpdateStatusCommand);
        }

        return eRetVal;
    }

    internal enReturnCode SetBatteryChargeControl(byte[] bySetBatteryChargeControl)
    {
        enReturnCode eRetVal = enReturnCode.e_OK;

        // The caller must pass exactly four bytes. Set builds this buffer with the battery id in
        // byte 0 and its state in byte 1.
        if (bySetBatteryChargeControl.Length != 4)
            eRetVal = enReturnCode.e_INVALID_COMMAND;

        if (eRetVal == enReturnCode.e_OK)
        {
            eRetVal = CCaslUtil.WriteBIOS(enBIOSCommands.Write, enWriteCmdType.BatteryChargeControl, (UInt32)enSizeIn.eSIZE_4, bySetBatteryChargeControl);
        }

        return eRetVal;
    }

    //--------------------------------------
    // Public Interface Low Level API
    //--------------------------------------
    public enReturnCode Get(out XmlDocument xDoc)
    {
 
        // Any failure other than the warranty read only leaves its element out. A warranty read
        // failure becomes the return code, and xDoc stays null.
        ChpCASL.Log.TraceInMessage(GetType().ToString(), "Get", "Started");

        enReturnCode eRetVal = enReturnCode.e_OK;
        xDoc = null;

        // start constructing common xml response
        string sXmlOutput = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + 
                            "<GetDiagsDataOutput xmlns=\"bellavio.casl\">" +
                            "<Output><Data>";

        // Get Warranty Info
        enReturnCode eRetTmp = enReturnCode.e_OK;
        string sWarranty = null;
        // The warranty is read first because it gates everything else: if it fails, no other BIOS
        // value is read.
        eRetTmp = GetWarranty(out sWarranty);
        if (eRetTmp == enReturnCode.e_OK)
        {
            sXmlOutput += "<Warranty>" + sWarranty + "</Warranty>";
        }
        else
        {
            // return this error
            eRetVal = eRetTmp;
        }

        // Check no errors creating output with Warranty Info
        if (eRetVal == enReturnCode.e_OK)
        {
            // Get DiagsLaunchCommand
            eRetTmp = enReturnCode.e_OK;
            uint nDiagsLaunchCommandStatus = 0;
            // A failed read here is ignored, and the DiagsLaunchCommandStatus element is simply
            // omitted from the output.
            eRetTmp = GetDiagsLaunchCommandStatus(out nDiagsLaunchCommandStatus);
            if (eRetTmp == enReturnCode.e_OK)
            {
                // The uint is written into the XML as a decimal number, which matches the
                // Convert.ToUInt32 parsing done in Set.
                sXmlOutput += "<DiagsLaunchCommandStatus>" + nDiagsLaunchCommandStatus + "</DiagsLaunchCommandStatus>";
            }

            // Get BIOS update status
            eRetTmp = enReturnCode.e_OK;
            uint nGetBIOSUpdateStatusCommand = 0;
            eRetTmp = GetBIOSUpdateStatusCommand(out nGetBIOSUpdateStatusCommand);
            if (eRetTmp == enReturnCode.e_OK)
            {
                sXmlOutput += "<BIOSUpdateStatus>" + nGetBIOSUpdateStatusCommand + "</BIOSUpdateStatus>";
            }

            // Get Battery Charge Control
            eRetTmp = enReturnCode.e_OK;
            byte[] byBatteryChargeControl;
            // As with the two reads above, a failure here just omits the BatteryChargeControl
            // element.
            eRetTmp = GetBatteryChargeControl(out byBatteryChargeControl);
            if (eRetTmp == enReturnCode.e_OK)
            {
                sXmlOutput += "<BatteryChargeControl>";
                // A byte value of 0xff marks an unreported battery slot, which is skipped. For
                // example, a buffer starting with 01 FF gives one Battery element with Id 0 and
                // State 1.
                if (byBatteryChargeControl[0] != 0xff)
                {
                    sXmlOutput += "<Battery><Id>" + 0 + "</Id><State>" + byBatteryChargeControl[0] + "</State></Battery>";
                }
                if (byBatteryChargeControl[1] != 0xff)
                {
                    sXmlOutput += "<Battery><Id>" + 1 + "</Id><State>" + byBatteryChargeControl[1] + "</State></Battery>";
                }
                sXmlOutput += "</BatteryChargeControl>";
            }
        }

        // end common response
        sXmlOutput += "</Data></Output></GetDiagsDataOutput>";

        // Create final output xDoc if all OK.
        if (eRetVal == enReturnCode.e_OK)
        {
            try
            {
                xDoc = new XmlDocument();
                // Parsing the assembled string here catches any malformed markup, such as a value
                // that breaks the XML structure.
                xDoc.LoadXml(sXmlOutput);
            }
            catch (Exception e)
            {
                ChpCASL.Log.ErrorMessage(GetType().ToString(), "Get", e.Message);
                // A parse failure is logged and reported as e_GENERAL_EXCEPTION, and xDoc is left
                // as an empty document.
                eRetVal = enReturnCode.e_GENERAL_EXCEPTION;
            }
        }

        ChpCASL.Log.TraceOutMessage(GetType().ToString(), "Get", "Completed with: " + eRetVal.ToString());
        return eRetVal;
    }

    public enReturnCode Set(XmlDocument xDoc)
    {
        ChpCASL.Log.TraceInMessage(GetType().ToString(), "Set", "Started");

        enReturnCode eRetVal = enReturnCode.e_OK;

        // Param null test prior to validation
        if (xDoc == null)
            eRetVal = enReturnCode.e_INVALID_PARAMETER;

        //
        // X-Schema & Enumeration Validation
        //
        if (eRetVal == enReturnCode.e_OK)
        {
            CXmlTools xmlToolsEngine = new CXmlTools();
            // The document is checked against the schema stored in the evvaFen resource before any
            // value is read from it, so the later XPath lookups can rely on its structure.
            eRetVal = xmlToolsEngine.Validate(xDoc.InnerXml, Resources.evvaFen);
        }

        //
        // Process the XML params
        //
        if (eRetVal == enReturnCode.e_OK)
        {
            // Each field is optional; a null lookup result means the element is absent and that
            // setting is left untouched.
            CXmlEdit oMapper = new CXmlEdit(xDoc);

            // Check for new warranty
            string sWarranty = oMapper.GetString("/SetDiagsDataInput/Input/Data/Warranty");
            if (sWarranty != null)
            {
                // Writes happen one after another, and a failure stops the ones that follow.
                // Values written earlier stay written in the BIOS.
                eRetVal = SetWarranty(sWarranty);
            }

            // Check for new Diags launch command
            if (eRetVal == enReturnCode.e_OK)
            {
                string sDiagsLaunchCommand = oMapper.GetString("/SetDiagsDataInput/Input/Data/DiagsLaunchCommandStatus");
                if (sDiagsLaunchCommand != null)
                {
                    try
                    {
                        // Convert.ToUInt32 accepts only decimal text; input that is not a number,
                        // or that falls outside the uint range, throws and becomes
                        // e_INVALID_COMMAND.
                        uint nDiagsLaunchCommand = Convert.ToUInt32(sDiagsLaunchCommand);
                        eRetVal = SetDiagsLaunchCommandStatus(nDiagsLaunchCommand);
                    }
                    catch
                    {
                        eRetVal = enReturnCode.e_INVALID_COMMAND;
                    }
                }
            }

            // Check for new BIOS update status
            if (eRetVal == enReturnCode.e_OK)
            {
                string sBIOSUpdateStatus = oMapper.GetString("/SetDiagsDataInput/Input/Data/BIOSUpdateStatus");
                if (sBIOSUpdateStatus != null)
                {
                    try
                    {
                        // The value is parsed the same way as the diagnostics launch command, so a
                        // non-numeric or out-of-range value also becomes e_INVALID_COMMAND.
                        uint nBIOSUpdateStatus = Convert.ToUInt32(sBIOSUpdateStatus);
                        eRetVal = SetBIOSUpdateStatusCommand(nBIOSUpdateStatus);
                    }
                    catch
                    {
                        eRetVal = enReturnCode.e_INVALID_COMMAND;
                    }
                }
            }

            // Check for new BatteryChargeControl
            if (eRetVal == enReturnCode.e_OK)
            {
                // One four-byte buffer is reused for every battery. Bytes 2 and 3 stay zero, and
                // bytes 0 and 1 are overwritten before each write.
                byte[] byBatteryChargeControl = new byte[4];

                string[] battId = oMapper.GetStrings("/SetDiagsDataInput/Input/Data/BatteryChargeControl/Battery/Id");
                string[] battState = oMapper.GetStrings("/SetDiagsDataInput/Input/Data/BatteryChargeControl/Battery/State");

                if (battId != null && battState != null)
                {
                    // The Id and State lists are paired by position. If their lengths differ, no
                    // battery is written and the result stays e_OK.
                    if (battId.Length == battState.Length)
                    {
                        for (int index = 0; (index < battId.Length) && (eRetVal == enReturnCode.e_OK); index++)
                        {
                            try
                            {
                                // Ids and states are parsed as unsigned decimal integers; a
                                // negative or non-numeric value throws and ends the loop with
                                // e_INVALID_COMMAND.
                                uint nBatteryId = uint.Parse(battId[index]);
                                uint nBatteryState = uint.Parse(battState[index]);

                                // allow only non-peripheral battery to be set
                                if (nBatteryId < 2)
                                {
                                    // The byte casts keep only the low eight bits; ids are limited
                                    // to 0 or 1 by the check above.
                                    byBatteryChargeControl[0] = (byte)nBatteryId;
                                    byBatteryChargeControl[1] = (byte)nBatteryState;
                                    // Each battery gets its own BIOS write, and the loop condition
                                    // stops at the first write that does not return e_OK.
                                    eRetVal = SetBatteryChargeControl(byBatteryChargeControl);
                                }
                            }
                            catch
                            {
                                eRetVal = enReturnCode.e_INVALID_COMMAND;
                            }
                        }
                    }
                }
            }
        }

        // The logged return code is the first failure met, or e_OK when every requested write
        // succeeded or nothing was requested.
        ChpCASL.Log.TraceOutMessage(GetType().ToString(), "Set", "Completed with: " + eRetVal.ToString());
        return eRetVal;
    }
}
    #endregion // CASL Diagnostics
}
