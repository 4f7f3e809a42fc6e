/*
 * Reports wireless devices as GetWirelessDeviceInfoOutput XML and applies on/off requests from
 * SetWirelessStateInput XML, through one of three back ends: an emulation file, the 2009 BIOS byte
 * layout, or the older legacy BIOS layout. The constructor reads a global policy to choose
 * emulation and, if it is on, seeds the emulation file from a resource. Otherwise WirelessIs2009
 * picks the layout from one SMBIOS bit and caches the answer. The 2009 and emulation paths share
 * converters between XML and a 16-byte-header, 16-byte-record buffer, so emulated data goes
 * through the same encoding as BIOS data. GetDeviceInfo and SetDeviceState schema-validate the XML
 * they return or receive.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

using evvaFen.Properties;
using evvaFen.Constants;

namespace evvaFen
{
    /// <summary>
    /// Between calls an instance keeps only the emulation flag and the cached layout flag. Every
    /// read goes back to the BIOS or to the emulation file.
    /// </summary>
    public class ChpCaslWireless : IhpCaslWireless
    {
        /// <summary>
        /// Byte length of the 2009 device-info buffer. It holds a 16-byte header followed by
        /// 16-byte device records, so at most seven records fit in 128 bytes.
        /// </summary>
        const int m_nDeviceInfoSize = 128;
        /// <summary>
        /// Byte length of the 2009 set-state request. SetDeviceStateConvertXMLToArray2009 builds it
        /// and SetDeviceStateBIOS2009 writes it.
        /// </summary>
        const int m_nDeviceStateSize = 4;
        /// <summary>
        /// Set once in the constructor from policy. When true, GetDeviceInfo and SetDeviceState go
        /// to the emulation file instead of the BIOS.
        /// </summary>
        bool m_bEmulation = false;

        /// <summary>
        /// Null until WirelessIs2009 first runs. After that it holds the answer for the life of
        /// this instance.
        /// </summary>
        bool? m_bWireless4Supported = null;

        /// <summary>
        /// Runs once before the first instance is created or a static member is used, so ChpCASL is
        /// initialized before any logging or BIOS call in this class.
        /// </summary>
        static ChpCaslWireless()
        {
            ChpCASL.InitializeCASL();
        }

        public ChpCaslWireless()
        {
            // Figure out if the system is in "Emulation" mode
            CaslPolicy rPolicy = new CaslPolicy( GenericPolicy.Policy.enPolicyType.Global, evvaFen.Properties.Resources.PolicyEmulation );

            // The policy is read only here and never re-read. A policy change therefore takes
            // effect only for instances created afterwards.
            m_bEmulation = rPolicy.AllowEmulation;

            if( m_bEmulation == true )
            {
                // The file is created only when it is missing, so states saved by
                // SetDeviceStateEmulation2009 carry over to later instances. Deleting the file
                // restores the resource defaults at the next construction.
                if( !File.Exists( WirelessDeviceInfoEmulationFile ) )
                {
                    XmlDocument xmlDeviceInfo = new XmlDocument();
                    // The resource text is parsed before it is saved, so malformed resource XML
                    // throws out of the constructor.
                    xmlDeviceInfo.LoadXml( Resources.GetWirelessDeviceInfoOutput );
                    xmlDeviceInfo.Save( WirelessDeviceInfoEmulationFile );
                }
            }
        }

        /// <summary>
        /// The path is built by plain string concatenation, so EmulationFolder must end with a
        /// directory separator for the file to land inside that folder.
        /// </summary>
        string WirelessDeviceInfoEmulationFile
        {
            get
            {
                return CASLConstants.EmulationFolder + "WirelessDeviceInfo.XML";
            }
        }

        /// <summary>
        /// True when bit 0 of uiCharacteristics2 in the SMBIOS type 0 record is set. The value is
        /// computed on first access and then served from m_bWireless4Supported.
        /// </summary>
        bool WirelessIs2009
        {
            get
            {
                // The cache is set to false before probing. If SMBios construction fails, false
                // stays cached and later calls take the legacy path without probing again.
                if( m_bWireless4Supported.HasValue == false )
                {
                    //Init
                    m_bWireless4Supported = false;

                    //Create Class Object for calling SMBios Class
                    evvaFen.SMBios.CSMBios rSMBios = null;
                    enReturnCode rRet = enReturnCode.e_OK;

                    // Create the SmBios Object
                    try
                    {
                        rSMBios = new evvaFen.SMBios.CSMBios();
                    }
                    catch( Exception exe )
                    {
                        // Construction failures are logged and swallowed, so the getter then
                        // returns false instead of throwing.
                        ChpCASL.Log.ErrorMessage( this.GetType().ToString(), "WirelessIs2009", exe.Message );
                        rRet = enReturnCode.e_GENERAL_EXCEPTION;
                    }

                    // Continue?
                    if( rRet == enReturnCode.e_OK )
                    {
                        //Create new object for readonly biosinfo structure
                        evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0 RO_Type0;

                        // Retrieve the BIOS information
                        RO_Type0 = new evvaFen.SMBios.CSMBios.BIOSINFO_TYPE_0();
                        rSMBios.GetBIOSInfo( ref RO_Type0 );

                        // Example: uiCharacteristics2 = 0x0D has bit 0 set, so the 2009 layout is
                        // used; 0x0C selects the legacy layout.
                        m_bWireless4Supported = ( ( RO_Type0.uiCharacteristics2 & 0x1 ) == 0x1 );

                    }
                }

                // Done
                return m_bWireless4Supported.Value;
            }
        }

        #region Private internals of the 2009 Data Layout

        /// <summary>
        /// Decodes the 2009 buffer into GetWirelessDeviceInfoOutput XML. In the header, byte 2 bit
        /// 0 is WWANAntenna, bit 1 is GPSIncluded, byte 6 is the power-source count and byte 7 is
        /// the device count. Records start at offset 16, one every 16 bytes. A null buffer returns
        /// e_INVALID_PARAMETER. If the built text does not parse, the method returns e_INVALID_XML
        /// with a null document.
        /// </summary>
        private enReturnCode DeviceInfoConvertArrayToXml2009( byte[] byDeviceInfo
                                                            , out XmlDocument xDeviceInfo )
        {
            enReturnCode rRet = enReturnCode.e_OK;
            // Assigned before any check, so the out parameter is null on every failure path.
            xDeviceInfo = null;

            string strDeviceInfo = "";

            if( byDeviceInfo == null )
            {
                rRet = enReturnCode.e_INVALID_PARAMETER;
            }

            if( rRet == enReturnCode.e_OK )
            {
                xDeviceInfo = new XmlDocument();

                // Example: byte 2 = 0x03 gives WWANAntenna true and GPSIncluded true; 0x02 gives
                // only GPSIncluded true.
                bool bWWANAntenna = ( ( byDeviceInfo[ 2 ] & 0x01 ) == 0x01 );
                bool bGPSIncluded = ( ( byDeviceInfo[ 2 ] & 0x02 ) == 0x02 );
                uint uiNumPowerSources = byDeviceInfo[ 6 ];		// Bytes 0, 1 are for version update; unused at the momemnt
                // Byte 7 sets how many 16-byte records the loop reads, starting at offset 16.
                uint uiDeviceCount = byDeviceInfo[ 7 ];

                // The document is built as text and parsed once at the end. Every inserted value
                // is a number, hex digits or a fixed word.
                strDeviceInfo += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                strDeviceInfo += "<GetWirelessDeviceInfoOutput xmlns=\"schemas-hp-com.casl\">";
                strDeviceInfo += "<Output>";
                strDeviceInfo += "<Data>";
                strDeviceInfo += "<Capabilities>";
                strDeviceInfo += "<NumberOfPowerSources>" + uiNumPowerSources + "</NumberOfPowerSources>";
                strDeviceInfo += "<GlobalFeatures>";
                strDeviceInfo += "<WWANAntenna>" + ( bWWANAntenna ? "true" : "false" ) + "</WWANAntenna>";
                strDeviceInfo += "<GPSIncluded>" + ( bGPSIncluded ? "true" : "false" ) + "</GPSIncluded>";
                strDeviceInfo += "</GlobalFeatures>";
                strDeviceInfo += "</Capabilities>";
                strDeviceInfo += "<Devices>";

                // Offset of the first device record, since offsets 0 to 15 are the header.
                uint dwStructOffset = 16;

                // Each pass reads one 16-byte record and then advances dwStructOffset by 16. A count
                // of 0 produces an empty Devices element.
                for( int i = 0; i < uiDeviceCount; ++i )
                {
                    uint uiTechnologyType = byDeviceInfo[ dwStructOffset + 0 ];
                    uint uiBusType = byDeviceInfo[ dwStructOffset + 1 ];
                    // The IDs are little-endian 16-bit values, low byte first. Example: bytes 0x34
                    // then 0x12 give 0x1234, written below as "1234" by the X4 format.
                    uint uiVendorID = byDeviceInfo[ ( dwStructOffset + 2 ) ] + byDeviceInfo[ ( dwStructOffset + 3 ) ] * 0x100u;
                    uint uiDeviceID = byDeviceInfo[ ( dwStructOffset + 4 ) ] + byDeviceInfo[ ( dwStructOffset + 5 ) ] * 0x100u;
                    uint uiSubVendorID = byDeviceInfo[ ( dwStructOffset + 6 ) ] + byDeviceInfo[ ( dwStructOffset + 7 ) ] * 0x100u;
                    uint uiSubSystemID = byDeviceInfo[ ( dwStructOffset + 8 ) ] + byDeviceInfo[ ( dwStructOffset + 9 ) ] * 0x100u;
                    uint uiPowerSource = byDeviceInfo[ dwStructOffset + 10 ];
                    // Byte 11 packs four state bits: bit 0 current state, bit 1 WMI, bit 2 F10,
                    // bit 3 hardware button. Example: 0x05 yields CurrentState on, F10 on, WMI off
                    // and HardwareButton off.
                    bool bCurrentState = ( ( byDeviceInfo[ ( dwStructOffset + 11 ) ] & 0x01 ) == 0x01 );
                    bool bWMIState = ( ( byDeviceInfo[ ( dwStructOffset + 11 ) ] & 0x02 ) == 0x02 );
                    bool bF10State = ( ( byDeviceInfo[ ( dwStructOffset + 11 ) ] & 0x04 ) == 0x04 );
                    bool bHardwareState = ( ( byDeviceInfo[ ( dwStructOffset + 11 ) ] & 0x08 ) == 0x08 );

                    strDeviceInfo += "<Device>";

                    // A type code outside these four values emits no TechnologyType element for
                    // the device.
                    switch( uiTechnologyType )
                    {
                        case ( uint ) enWirelessDeviceType.WLAN:
                            strDeviceInfo += "<TechnologyType>WLAN</TechnologyType>";
                            break;
                        case ( uint ) enWirelessDeviceType.Bluetooth:
                            strDeviceInfo += "<TechnologyType>Bluetooth</TechnologyType>";
                            break;
                        case ( uint ) enWirelessDeviceType.WWAN:
                            strDeviceInfo += "<TechnologyType>WWAN</TechnologyType>";
                            break;
                        case ( uint ) enWirelessDeviceType.GPS:
                            strDeviceInfo += "<TechnologyType>GPS</TechnologyType>";
                            break;
                    }
                    // In this layout bus byte 0 is PCI and 1 is USB, and any other value emits no
                    // BusType element. The legacy layout numbers buses from 1 instead.
                    switch( uiBusType )
                    {
                        case 0:
                            strDeviceInfo += "<BusType>PCI</BusType>";
                            break;
                        case 1:
                            strDeviceInfo += "<BusType>USB</BusType>";
                            break;
                    }

                    unchecked
                    {
                        // X4 prints at least four uppercase hex digits, so 0x00AB becomes "00AB".
                        // PowerSource is written in decimal.
                        strDeviceInfo = strDeviceInfo +
                            ( "<VendorID>" + uiVendorID.ToString( "X4" ) + "</VendorID>" )
                        + ( "<DeviceID>" + uiDeviceID.ToString( "X4" ) + "</DeviceID>" )
                        + ( "<SubVendorID>" + uiSubVendorID.ToString( "X4" ) + "</SubVendorID>" )
                        + ( "<SubSystemID>" + uiSubSystemID.ToString( "X4" ) + "</SubSystemID>" )
                        + ( "<PowerSource>" + uiPowerSource + "</PowerSource>" )
                        + ( "<CurrentState>" + ( bCurrentState ? "on" : "off" ) + "</CurrentState>" )
                        + ( "<LastRequestedState>" )
                        + ( "<WMI>" + ( bWMIState ? "on" : "off" ) + "</WMI>" )
                        + ( "<F10>" + ( bF10State ? "on" : "off" ) + "</F10>" )
                        + ( "<HardwareButton>" + ( bHardwareState ? "on" : "off" ) + "</HardwareButton>" )
                        + ( "</LastRequestedState>" );
                    }

                    // Byte 12 is read according to the technology. For WLAN, bit 0 is LAN/WAN
                    // switching. For WWAN, bit 0 is SIM card access and bits 1 to 3 are the
                    // preferred operator setting. Other types get no feature element.
                    switch( uiTechnologyType )
                    {
                        case ( uint ) enWirelessDeviceType.WLAN:
                            {
                                bool bSwitchingSupported = ( ( byDeviceInfo[ ( dwStructOffset + 12 ) ] & 0x01 ) == 0x01 );
                                strDeviceInfo += "<WLANFeatures><LANWANSwitching>" + ( bSwitchingSupported ? "true" : "false" ) + "</LANWANSwitching></WLANFeatures>";
                            }
                            break;
                        case ( uint ) enWirelessDeviceType.WWAN:
                            {
                                bool bSIMCardAccess = ( ( byDeviceInfo[ ( dwStructOffset + 12 ) ] & 0x01 ) == 0x01 );
                                // Example: byte 12 = 0x0B gives SIMCardAccess true and a setting
                                // of (0x0B & 0x0E) >> 1 = 5.
                                uint iPreferrenceSetting = ( byDeviceInfo[ ( dwStructOffset + 12 ) ] & 0x0Eu ) >> 0x01;
                                strDeviceInfo += "<WWANFeatures><SIMCardAccess>" + ( bSIMCardAccess ? "true" : "false" )
                                    + "</SIMCardAccess><PreferredMobileOperatorSetting>" + iPreferrenceSetting
                                    + "</PreferredMobileOperatorSetting></WWANFeatures>";
                            }
                            break;
                    }

                    strDeviceInfo += "</Device>";

                    dwStructOffset += 16;
                }

                strDeviceInfo += "</Devices></Data></Output></GetWirelessDeviceInfoOutput>";

                // On a parse failure the half-loaded document is replaced by null, so callers
                // never receive a partial XmlDocument.
                try
                {
                    xDeviceInfo.LoadXml( strDeviceInfo );
                }
                catch( Exception )
                {
                    xDeviceInfo = null;
                    rRet = enReturnCode.e_INVALID_XML;
                }
            }

            return rRet;
        }

        /// <summary>
        /// Encodes GetWirelessDeviceInfoOutput XML into the 128-byte 2009 layout that
        /// DeviceInfoConvertArrayToXml2009 reads. Checks run in order and stop at the first
        /// failure. A null document gives e_INVALID_PARAMETER. A root not named
        /// GetWirelessDeviceInfoOutput, or a Capabilities count other than one, gives
        /// e_INVALID_XML. Unparsable numbers become 0 instead of failing, and unknown element names
        /// are skipped.
        /// </summary>
        private enReturnCode DeviceInfoConvertXmlToArray2009( XmlDocument xDeviceInfo
                                                            , out byte[] byDeviceInfo )
        {
            enReturnCode rRet = enReturnCode.e_OK;
            byDeviceInfo = null;

            XmlNodeList xNodes = null;

            if( xDeviceInfo == null )
            {
                rRet = enReturnCode.e_INVALID_PARAMETER;
            }

            if( rRet == enReturnCode.e_OK )
            {
                XmlElement root = xDeviceInfo.DocumentElement;

                // XmlNode.Name is the qualified name, so a prefixed root element fails this check
                // even when it is in the right namespace.
                if( root.Name != "GetWirelessDeviceInfoOutput" )
                {
                    rRet = enReturnCode.e_INVALID_XML;
                }
            }

            if( rRet == enReturnCode.e_OK )
            {
                // GetElementsByTagName searches the whole document by qualified name, so a
                // Capabilities element at any depth is counted.
                xNodes = xDeviceInfo.GetElementsByTagName( "Capabilities" );

                // Should always be one, and ONLY one Capabilities element
                if( xNodes.Count != 1 )
                {
                    rRet = enReturnCode.e_INVALID_XML;
                }
            }

            if( rRet == enReturnCode.e_OK )
            {
                // Create the memory
                byDeviceInfo = new byte[ m_nDeviceInfoSize ];

                // need to set up the byte array according to the
                // comments in the SW Interface.
                // Initialize it to 0.

                uint ui = 1;	// 1 implies early MAX (BIOS decides)

                // set Protocol1Version and Protocol2Version
                // before the MAX goes in the BIOS, MAX 2009-RC7
                // these will be ignored.  Filling them in to future
                // proof the code
                uint uiProtocol1Version = 0;
                uint uiProtocol2Version = 0;

                // Fill up the Global Struct Wireless information
                bool bWWANAntenna = false;
                uint uiNumPowerSources = 0;

                XmlNode xCapabilities = xNodes[ 0 ];

                // Only NumberOfPowerSources and GlobalFeatures are read from Capabilities; other
                // children are ignored.
                foreach( XmlNode xNode in xCapabilities.ChildNodes )
                {
                    switch( xNode.Name )
                    {
                        case "GlobalFeatures" :
                            {
                                // Only the first child of GlobalFeatures is examined. WWANAntenna
                                // is therefore honored only when it comes before GPSIncluded,
                                // which is the order DeviceInfoConvertArrayToXml2009 writes.
                                XmlNode xFeatures = xNode.FirstChild;

                                if( xFeatures.Name == "WWANAntenna" &&
                                    xFeatures.InnerText == "true" )
                                {
                                    bWWANAntenna = true;
                                }

                                // And Disregard GPSIncluded
                            }
                            break;

                        case "NumberOfPowerSources":
                            {
                                try
                                {
                                    // Parsed as decimal. A non-number or a negative value sets 0.
                                    uiNumPowerSources = Convert.ToUInt32( xNode.InnerText );
                                }
                                catch
                                {
                                    uiNumPowerSources = 0;
                                }
                            }

                            break;
                    }
                }

                //Set first seven bytes
                byDeviceInfo[ 0 ] = ( byte ) ui;
                // Byte 0 gets the constant 1 from ui and byte 1 gets the zero Protocol1Version.
                byDeviceInfo[ 1 ] = ( byte ) uiProtocol1Version;

                byDeviceInfo[ 2 ] = 0;	// Initialize it

                // GPSIncluded is not encoded, so bit 1 of byte 2 stays 0. A round trip through
                // this method therefore reports GPSIncluded false.
                if( bWWANAntenna == true )
                {
                    byDeviceInfo[ 2 ] |= 0x01;
                }

                // Bytes 3, 4, 5 are unused

                byDeviceInfo[ 6 ] = ( byte ) uiNumPowerSources;
                // This value is replaced by the device count written at the end of the method.
                byDeviceInfo[ 7 ] = ( byte ) uiProtocol2Version;

                // Jump ahead 16 bytes
                uint nStructInd = 0;
                uint nStructOffset = 16;

                // Device elements are collected from the whole document in document order. Each
                // one fills the next 16-byte record.
                XmlNodeList arrDevices = xDeviceInfo.GetElementsByTagName( "Device" );

                foreach( XmlNode xDevice in arrDevices )
                {
                    // Every field defaults to zero or false, so a Device that lacks an element
                    // encodes that field as 0.
                    uint uiTechnologyType = 0;
                    uint uiBusType = 0;
                    uint uiVendorID = 0;
                    uint uiDeviceID = 0;
                    uint uiSubVendorID = 0;
                    uint uiSubSystemID = 0;
                    uint uiPowerSource = 0;
                    bool bCurrentState = false;
                    bool bWMIState = false;
                    bool bF10State = false;
                    bool bHardwareState = false;
                    bool bSwitchingSupported = false;
                    bool bSIMCardAccess = false;
                    uint uiMobileOperSetting = 0;

                    foreach( XmlNode xNode in xDevice.ChildNodes )
                    {
                        switch( xNode.Name )
                        {
                            case "TechnologyType" :
                                // Unrecognized text leaves uiTechnologyType at its default of 0.
                                switch( xNode.InnerText )
                                {
                                    case "WLAN":
                                        uiTechnologyType = ( uint ) enWirelessDeviceType.WLAN;
                                        break;
                                    case "Bluetooth":
                                        uiTechnologyType = ( uint ) enWirelessDeviceType.Bluetooth;
                                        break;
                                    case "WWAN":
                                        uiTechnologyType = ( uint ) enWirelessDeviceType.WWAN;
                                        break;
                                    case "GPS":
                                        uiTechnologyType = ( uint ) enWirelessDeviceType.GPS;
                                        break;
                                }
                                break;
                            case "BusType":
                                // Unrecognized bus text leaves 0, which
                                // DeviceInfoConvertArrayToXml2009 reads back as PCI.
                                switch( xNode.InnerText )
                                {
                                    case "PCI":
                                        uiBusType = 0;
                                        break;
                                    case "USB":
                                        uiBusType = 1;
                                        break;
                                }
                                break;
                            case "VendorID":
                                try
                                {
                                    // Parsed as hex, so "1234" becomes 0x1234. Text that is not
                                    // hex, or too large for 32 bits, falls back to 0.
                                    uiVendorID = Convert.ToUInt32( xNode.InnerText, 16 );
                                }
                                catch
                                {
                                    uiVendorID = 0;
                                }
                                break;
                            case "DeviceID":
                                try
                                {
                                    uiDeviceID = Convert.ToUInt32( xNode.InnerText, 16 );
                                }
                                catch
                                {
                                    uiDeviceID = 0;
                                }
                                break;
                            case "SubVendorID":
                                try
                                {
                                    uiSubVendorID = Convert.ToUInt32( xNode.InnerText, 16 );
                                }
                                catch
                                {
                                    uiSubVendorID = 0;
                                }
                                break;
                            case "SubSystemID":
                                try
                                {
                                    uiSubSystemID = Convert.ToUInt32( xNode.InnerText, 16 );
                                }
                                catch
                                {
                                    uiSubSystemID = 0;
                                }
                                break;
                            case "PowerSource":
                                try
                                {
                                    // Parsed as decimal, matching how
                                    // DeviceInfoConvertArrayToXml2009 writes PowerSource.
                                    uiPowerSource = Convert.ToUInt32( xNode.InnerText );
                                }
                                catch
                                {
                                    uiPowerSource = 0;
                                }
                                break;
                            case "CurrentState":
                                // Any text other than exactly "on" leaves the state false, and
                                // that includes "On".
                                if( xNode.InnerText == "on" )
                                {
                                    bCurrentState = true;
                                }
                                break;
                            case "LastRequestedState":
                                foreach( XmlNode xReqState in xNode.ChildNodes )
                                {
                                    switch( xReqState.Name )
                                    {
                                        case "WMI":
                                            if( xReqState.InnerText == "on" )
                                            {
                                                bWMIState = true;
                                            }
                                            break;
                                        case "F10":
                                            if( xReqState.InnerText == "on" )
                                            {
                                                bF10State = true;
                                            }
                                            break;
                                        case "HardwareButton":
                                            if( xReqState.InnerText == "on" )
                                            {
                                                bHardwareState = true;
                                            }
                                            break;
                                    }
                                }
                                break;
                            // The feature block is applied only if TechnologyType appeared earlier
                            // among this Device's children. uiTechnologyType is tested at the
                            // moment the block is reached.
                            case "WLANFeatures" :
                                if( uiTechnologyType == ( uint ) enWirelessDeviceType.WLAN )
                                {
                                    foreach( XmlNode xFeature in xNode.ChildNodes )
                                    {
                                        switch( xFeature.Name )
                                        {
                                            case "LANWANSwitching":
                                                if( xFeature.InnerText == "true" )
                                                {
                                                    bSwitchingSupported = true;
                                                }
                                                break;
                                        }
                                    }
                                }
                                break;
                            case "WWANFeatures":
                                if( uiTechnologyType == ( uint ) enWirelessDeviceType.WWAN )
                                {
                                    foreach( XmlNode xFeature in xNode.ChildNodes )
                                    {
                                        switch( xFeature.Name )
                                        {
                                            case "SIMCardAccess":
                                                {
                                                    if( xFeature.InnerText == "true" )
                                                    {
                                                        bSIMCardAccess = true;
                                                    }
                                                }
                                                break;
                                            case "PreferredMobileOperatorSetting":
                                                {
                                                    try
                                                    {
                                                        uiMobileOperSetting = Convert.ToUInt32( xFeature.InnerText );
                                                    }
                                                    catch
                                                    {
                                                        uiMobileOperSetting = 0;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                }
                                break;
                        }
                    }

                    // The record layout mirrors the reader. Bytes 0 and 1 are type and bus, 2 to 9
                    // are the four little-endian IDs, 10 is the power source, 11 holds state bits
                    // and 12 feature bits. Bytes 13 to 15 stay 0 from the allocation.
                    byDeviceInfo[ nStructOffset + 0 ] = ( byte ) uiTechnologyType;
                    byDeviceInfo[ nStructOffset + 1 ] = ( byte ) uiBusType;
                    // Example: uiVendorID 0x1234 stores 0x34 at offset 2 and 0x12 at offset 3.
                    byDeviceInfo[ nStructOffset + 2 ] = ( byte ) ( ( uiVendorID % 0x100 ) );
                    byDeviceInfo[ nStructOffset + 3 ] = ( byte ) ( ( uiVendorID / 0x100 ) );
                    byDeviceInfo[ nStructOffset + 4 ] = ( byte ) ( ( uiDeviceID % 0x100 ) );
                    byDeviceInfo[ nStructOffset + 5 ] = ( byte ) ( ( uiDeviceID / 0x100 ) );
                    byDeviceInfo[ nStructOffset + 6 ] = ( byte ) ( ( uiSubVendorID % 0x100 ) );
                    byDeviceInfo[ nStructOffset + 7 ] = ( byte ) ( ( uiSubVendorID / 0x100 ) );
                    byDeviceInfo[ nStructOffset + 8 ] = ( byte ) ( ( uiSubSystemID % 0x100 ) );
                    byDeviceInfo[ nStructOffset + 9 ] = ( byte ) ( ( uiSubSystemID / 0x100 ) );
                    byDeviceInfo[ nStructOffset + 10 ] = ( byte ) ( uiPowerSource );

                    // The bits follow the reader: 0x01 current, 0x02 WMI, 0x04 F10, 0x08 hardware
                    // button.
                    byDeviceInfo[ nStructOffset + 11 ] = 0;
                    if( bCurrentState == true )
                    {
                        byDeviceInfo[ nStructOffset + 11 ] |= 0x01;
                    }
                    if( bWMIState == true )
                    {
                        byDeviceInfo[ nStructOffset + 11 ] |= 0x02;
                    }
                    if( bF10State == true )
                    {
                        byDeviceInfo[ nStructOffset + 11 ] |= 0x04;
                    }
                    if( bHardwareState == true )
                    {
                        byDeviceInfo[ nStructOffset + 11 ] |= 0x08;
                    }

                    byDeviceInfo[ nStructOffset + 12 ] = 0;
                    // WLAN switching and WWAN SIM access both use bit 0. Each flag is set only for
                    // its own technology type, so at most one of them is true here.
                    if( bSwitchingSupported == true )
                    {
                        byDeviceInfo[ nStructOffset + 12 ] |= 0x01;
                    }
                    if( bSIMCardAccess == true )
                    {
                        byDeviceInfo[ nStructOffset + 12 ] |= 0x01;
                    }

                    // The mask 0xF1 clears bits 1 to 3 and keeps bit 0, then the setting's low
                    // three bits go into bits 1 to 3. Example: setting 5 with SIM access gives
                    // 0x01 | (5 << 1) = 0x0B. Setting 9 is stored as 1.
                    byDeviceInfo[ nStructOffset + 12 ] = ( byte ) ( ( byDeviceInfo[ nStructOffset + 12 ] & 0xF1 )
                                                                | ( ( uiMobileOperSetting & 7 ) << 1 ) );

                    nStructInd++;

                    // Jump Ahead
                    nStructOffset += 16;
                }

                // Byte 7 ends up holding the number of Device records written, which overrides the
                // Protocol2Version value stored earlier.
                byDeviceInfo[ 7 ] = ( byte ) nStructInd;
            }

            return rRet;
        }

        /// <summary>
        /// Loads the emulation file, validates it against the schema resource and encodes it into
        /// the 2009 byte layout. Emulated data thus goes through the same buffer format as BIOS
        /// data. Any load failure, including a missing file, returns e_INVALID_XML.
        /// </summary>
        private enReturnCode GetDeviceInfoEmulation2009( out byte[] byDeviceInfo )
        {
            enReturnCode rRet = enReturnCode.e_OK;

            XmlDocument xmlDeviceInfo = new XmlDocument();
            // With a null resolver, Load does not fetch external resources such as DTDs that the
            // file references.
            xmlDeviceInfo.XmlResolver = null;

            byDeviceInfo = null;

            // Load the Emulation
            try
            {
                xmlDeviceInfo.Load( WirelessDeviceInfoEmulationFile );
            }
            catch
            {
                rRet = enReturnCode.e_INVALID_XML;
            }

            // Valid?
            if( rRet == enReturnCode.e_OK )
            {
                CXmlTools rValidate = new CXmlTools();
                // The schema check runs on the serialized text of the document as loaded.
                rRet = rValidate.Validate( xmlDeviceInfo.InnerXml, Resources.evvaFen );
            }

            // Convert
            if( rRet == enReturnCode.e_OK )
            {
                rRet = DeviceInfoConvertXmlToArray2009( xmlDeviceInfo, out byDeviceInfo );
            }

            return rRet;
        }

        /// <summary>
        /// Wraps a single ReadBIOS call so that the 2009 BIOS path and the emulation path both
        /// yield a byte buffer for the same decoder.
        /// </summary>
        private enReturnCode GetDeviceInfoBIOS2009( out byte[] byDeviceInfo )
        {
            return CCaslUtil.ReadBIOS( enBIOSCommands.Read, enReadCmdType.GetWirelessDeviceInfo, enSizeOut.eSIZE_128, out byDeviceInfo );
        }

        /// <summary>
        /// A BIOS read followed by decoding. A failed read skips decoding and leaves the document
        /// null.
        /// </summary>
        private enReturnCode GetDeviceInfo2009( out XmlDocument xdocDeviceInfo )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "GetDeviceInfo2009", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;

            xdocDeviceInfo = null;
            byte[] byDeviceInfo = null;

            #region "Call method to get the Device Information"
            if( enRet == enReturnCode.e_OK )
            {
                ChpCASL.Log.InformationMessage( "Entering GetDeviceInfoBIOS" );
                enRet = GetDeviceInfoBIOS2009( out byDeviceInfo );
            }
            #endregion "Call method to get the Device Information"

            #region "Convert the BIOS output to xml"
            if( enRet == enReturnCode.e_OK )
            {
                enRet = DeviceInfoConvertArrayToXml2009( byDeviceInfo, out xdocDeviceInfo );
            }
            #endregion

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "GetDeviceInfo2009", "Completed with: " + enRet.ToString() );
            return enRet;
        }

        /// <summary>
        /// Reads the emulation file into bytes and decodes them back to XML. The returned document
        /// is regenerated by DeviceInfoConvertArrayToXml2009 rather than taken from the file text,
        /// so fields the encoder ignores, such as GPSIncluded, come back false.
        /// </summary>
        private enReturnCode GetDeviceInfoEmulation( out XmlDocument xdocDeviceInfo )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "GetDeviceInfoEmulation", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;

            xdocDeviceInfo = null;
            byte[] byDeviceInfo = null;

            #region "Call method to get the Device Information"
            if( enRet == enReturnCode.e_OK )
            {
                enRet = GetDeviceInfoEmulation2009( out byDeviceInfo );
            }
            #endregion "Call method to get the Device Information"

            #region "Convert the BIOS output to xml"
            if( enRet == enReturnCode.e_OK )
            {
                enRet = DeviceInfoConvertArrayToXml2009( byDeviceInfo, out xdocDeviceInfo );
            }
            #endregion

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "GetDeviceInfoEmulation", "Completed with: " + enRet.ToString() );
            return enRet;
        }
        #endregion

        #region Legacy Functions

        /// <summary>
        /// Builds the same XML from two legacy BIOS reads: a 4-byte state block and a 128-byte list
        /// of device ID records. In state byte 0, bits 0 to 2 are counted into
        /// NumberOfPowerSources, bit 6 gives WWANAntenna and bit 7 gives GPSIncluded. Per-device
        /// state comes from the byte at index enPowerSourceLegacy value plus one. Records have
        /// variable length and end at a zero bus byte.
        /// </summary>
        private enReturnCode GetDeviceInfoLegacy( out XmlDocument xdocDeviceInfo )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "GetDeviceInfoLegacy", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;

            xdocDeviceInfo = null;

            byte[] byWirelessState = null;
            byte[] byWirelessDeviceInfo = null;

            #region "Call method to get the Wireless Device State"
            if( enRet == enReturnCode.e_OK )
            {
                enRet = CCaslUtil.ReadBIOS( enBIOSCommands.Read, enReadCmdType.WirelessState, enSizeOut.eSIZE_4, out byWirelessState );
            }
            #endregion "Call method to get the Wireless Device State"

            #region "Get the device Info conents in byte array"
            if( enRet == enReturnCode.e_OK )
            {
                enRet = CCaslUtil.ReadBIOS( enBIOSCommands.Read, enReadCmdType.WirelessDeviceIDs, enSizeOut.eSIZE_128, out byWirelessDeviceInfo );
            }
            #endregion "Get the device Info conents in byte array"

            #region "Convert the BIOS output to xml"
            if( enRet == enReturnCode.e_OK )
            {
                xdocDeviceInfo = new XmlDocument();
                //Prepare the output xml
                string strDeviceInfo = "";
                bool bWWANAntennaPresent = CCaslUtil.GetBit( byWirelessState[ 0 ], 6 );
                bool bGPSPresent = CCaslUtil.GetBit( byWirelessState[ 0 ], 7 );
                uint uiNumOfDevice = 0;

                // Example: state byte 0 = 0x45 has bits 0, 2 and 6 set. That gives
                // NumberOfPowerSources 2, WWANAntenna true and GPSIncluded false.
                if( CCaslUtil.GetBit( byWirelessState[ 0 ], 0 ) == true )
                    uiNumOfDevice++;

                if( CCaslUtil.GetBit( byWirelessState[ 0 ], 1 ) == true )
                    uiNumOfDevice++;

                if( CCaslUtil.GetBit( byWirelessState[ 0 ], 2 ) == true )
                    uiNumOfDevice++;

                strDeviceInfo += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                strDeviceInfo += "<GetWirelessDeviceInfoOutput xmlns=\"schemas-hp-com.casl\">";
                strDeviceInfo += "<Output>";
                strDeviceInfo += "<Data>";
                strDeviceInfo += "<Capabilities>";
                strDeviceInfo += "<NumberOfPowerSources>" + uiNumOfDevice + "</NumberOfPowerSources>";
                strDeviceInfo += "<GlobalFeatures>";
                strDeviceInfo += "<WWANAntenna>" + ( bWWANAntennaPresent ? "true" : "false" ) + "</WWANAntenna>";
                strDeviceInfo += "<GPSIncluded>" + ( bGPSPresent ? "true" : "false" ) + "</GPSIncluded>";
                strDeviceInfo += "</GlobalFeatures>";
                strDeviceInfo += "</Capabilities>";
                strDeviceInfo += "<Devices>";

                bool Isterminated = false;

                // Offset of the current record in byWirelessDeviceInfo. This layout has no header,
                // so the first record starts at 0.
                uint uiDeviceOffSet = 0;

                while( !Isterminated )
                {
                    string strTechnologyType = null;
                    string strBusType = null;

                    uint uiVendorID = 0;
                    uint uiDeviceID = 0;
                    uint uiSubVendorID = 0;
                    uint uiSubSystemID = 0;

                    // Defaults to WLAN, so a device with an unknown technology code reads its
                    // state from the WLAN slot.
                    enPowerSourceLegacy enPowerSource = enPowerSourceLegacy.WLAN;
                    bool bCurrentState = false;
                    bool bWMIState = false;
                    bool bF10State = false;
                    bool bHardwareState = false;
                    bool bSIMCardAccess;
                    uint uiMobileOperatorSetting;

                    // A zero bus byte marks the end of the records.
                    if( byWirelessDeviceInfo[ uiDeviceOffSet ] == 0 )
                    {
                        Isterminated = true;
                        break;
                    }
                    else
                    {
                        // Legacy bus codes start at 1 (1 is PCI, 2 is USB), unlike the 2009 layout
                        // where 0 is PCI.
                        switch( byWirelessDeviceInfo[ uiDeviceOffSet ] )
                        {
                            case 1:
                                strBusType = "PCI";
                                break;
                            case 2:
                                strBusType = "USB";
                                break;
                        }

                        // The technology byte also sets enPowerSource. That value chooses the
                        // state byte and is written as the device's PowerSource.
                        switch( byWirelessDeviceInfo[ uiDeviceOffSet + 1 ] )
                        {
                            case 1:
                                strTechnologyType = "WLAN";
                                enPowerSource = enPowerSourceLegacy.WLAN;
                                break;
                            case 2:
                                strTechnologyType = "Bluetooth";
                                enPowerSource = enPowerSourceLegacy.BlueTooth;
                                break;
                            case 3:
                                strTechnologyType = "WWAN";
                                enPowerSource = enPowerSourceLegacy.WWAN;
                                break;
                        }
                        // Bits of the selected state byte: bit 0 current, 1 WMI, 2 F10, 3 hardware
                        // button.
                        bCurrentState = CCaslUtil.GetBit( byWirelessState[ ( int ) ( enPowerSource ) + 1 ], 0 );

                        bWMIState = CCaslUtil.GetBit( byWirelessState[ ( int ) ( enPowerSource ) + 1 ], 1 );

                        bF10State = CCaslUtil.GetBit( byWirelessState[ ( int ) ( enPowerSource ) + 1 ], 2 );

                        bHardwareState = CCaslUtil.GetBit( byWirelessState[ ( int ) ( enPowerSource ) + 1 ], 3 );

                        // BitConverter uses the machine's byte order, which is little-endian on
                        // x86 and x64. This matches the low-byte-first decoding of the 2009
                        // layout.
                        uiVendorID = System.BitConverter.ToUInt16( byWirelessDeviceInfo, ( int ) ( uiDeviceOffSet + 2 ) );
                        uiDeviceID = System.BitConverter.ToUInt16( byWirelessDeviceInfo, ( int ) ( uiDeviceOffSet + 4 ) );
                        // Only PCI records carry subsystem IDs. USB records leave them 0 and are
                        // four bytes shorter.
                        if( strBusType == "PCI" )
                        {
                            uiSubVendorID = System.BitConverter.ToUInt16( byWirelessDeviceInfo, ( int ) ( uiDeviceOffSet + 6 ) );
                            uiSubSystemID = System.BitConverter.ToUInt16( byWirelessDeviceInfo, ( int ) ( uiDeviceOffSet + 8 ) );

                        }

                        strDeviceInfo += "<Device>";
                        // An unknown type or bus code leaves the string null, which concatenates
                        // as an empty element.
                        strDeviceInfo += "<TechnologyType>" + strTechnologyType + "</TechnologyType>";
                        strDeviceInfo += "<BusType>" + strBusType + "</BusType>";
                        strDeviceInfo += "<VendorID>" + uiVendorID.ToString( "X4" ) + "</VendorID>"
                            + "<DeviceID>" + uiDeviceID.ToString( "X4" ) + "</DeviceID>"
                            + "<SubVendorID>" + uiSubVendorID.ToString( "X4" ) + "</SubVendorID>"
                            + "<SubSystemID>" + uiSubSystemID.ToString( "X4" ) + "</SubSystemID>"
                            + "<PowerSource>" + ( uint ) enPowerSource + "</PowerSource>"
                            + "<CurrentState>" + ( bCurrentState ? "on" : "off" ) + "</CurrentState>"
                            + "<LastRequestedState>"
                            + "<WMI>" + ( bWMIState ? "on" : "off" ) + "</WMI>"
                            + "<F10>" + ( bF10State ? "on" : "off" ) + "</F10>"
                            + "<HardwareButton>" + ( bHardwareState ? "on" : "off" ) + "</HardwareButton>"
                            + "</LastRequestedState>";

                        // Only WWAN gets a feature element. Its values come from state byte 3: bit
                        // 4 is SIM access and bits 5 to 7 are the operator setting. Example: byte
                        // 3 = 0xB0 gives SIM access true and setting 5.
                        switch( strTechnologyType )
                        {
                            case "WWAN":
                                bSIMCardAccess = CCaslUtil.GetBit( byWirelessState[ 3 ], 4 );
                                uiMobileOperatorSetting = ( byWirelessState[ 3 ] & 0xE0u ) >> 5;
                                strDeviceInfo += "<WWANFeatures><SIMCardAccess>" + ( bSIMCardAccess ? "true" : "false" )
                                    + "</SIMCardAccess><PreferredMobileOperatorSetting>" + uiMobileOperatorSetting
                                    + "</PreferredMobileOperatorSetting></WWANFeatures>";
                                break;
                        }

                        strDeviceInfo += "</Device>";

                        // PCI records are 10 bytes (bus, type and four IDs); USB records are 6
                        // bytes (bus, type and two IDs). Example: a PCI record at 0 and a USB
                        // record at 10 leave the terminating zero bus byte at offset 16.
                        switch( strBusType )
                        {
                            case "PCI":
                                uiDeviceOffSet += 10;
                                break;
                            case "USB":
                                uiDeviceOffSet += 6;
                                break;
                        }
                    }
                }

                strDeviceInfo += "</Devices></Data></Output></GetWirelessDeviceInfoOutput>";

                try
                {
                    xdocDeviceInfo.LoadXml( strDeviceInfo );
                }
                catch( Exception )
                {
                    xdocDeviceInfo = null;
                    enRet = enReturnCode.e_INVALID_XML;
                }
            }
            #endregion "Convert the BIOS output to xml"

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "GetDeviceInfoLegacy", "Completed with: " + enRet.ToString() );
            return enRet;
        }
        #endregion

        #region Public Methods

        /// <summary>
        ///This method can be used to get the number of wireless devices on the system, 
        /// some global features and device specific features.
        /// </summary>
        /// <param name="xdocDeviceInfo">xmlDocument to get the device info.</param>
        /// <returns>enReturnCode - returns the method success or error codes.</returns>
        /// <remarks>Gets the list of devices and their capabilities.</remarks>
        public enReturnCode GetDeviceInfo( out XmlDocument xdocDeviceInfo )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "GetDeviceInfo", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;
            xdocDeviceInfo = null;

            // Emulation is checked first, so in emulation mode WirelessIs2009 is never evaluated
            // and no SMBios object is created.
            if( m_bEmulation == true )
            {
                enRet = GetDeviceInfoEmulation( out xdocDeviceInfo );
            }
            else if( WirelessIs2009 == true )
            {
                enRet = GetDeviceInfo2009( out xdocDeviceInfo );
            }
            else
            {
                enRet = GetDeviceInfoLegacy( out xdocDeviceInfo );
            }

            // The output of each back end is validated against the evvaFen schema resource. A
            // document that fails validation is still left in xdocDeviceInfo, alongside the
            // validation error code.
            if( enRet == enReturnCode.e_OK )
            {
                CXmlTools rValidate = new CXmlTools();
                enRet = rValidate.Validate( xdocDeviceInfo.InnerXml, Resources.evvaFen );
            }

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "GetDeviceInfo", "Completed with: " + enRet.ToString() );

            return enRet;
        }

        #endregion

        #region "Methods to Set Wireless Device State"
        #region "Common Method"
        /// <summary>
        /// This method will set the state of the Wireless device
        /// </summary>
        /// <param name="xdocSetDeviceState"></param>
        /// <returns>enReturnCode - returns the method success or error codes.</returns>
        /// <remarks>Sets the setting or value associated with the attributes.</remarks>
        public enReturnCode SetDeviceState( XmlDocument xdocSetDeviceState )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "SetDeviceState", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;

            if( xdocSetDeviceState == null )
            {
                enRet = enReturnCode.e_INVALID_PARAMETER;
            }

            if( enRet == enReturnCode.e_OK )
            {
                CXmlTools rXmlTools = new CXmlTools();
                // Validation happens before dispatch, so a request that fails it never reaches the
                // BIOS or the emulation file.
                enRet = rXmlTools.Validate( xdocSetDeviceState.InnerXml, Resources.evvaFen );
            }

            if( enRet == enReturnCode.e_OK )
            {
                // The same precedence as GetDeviceInfo applies: emulation, then the 2009 layout,
                // then legacy.
                if( m_bEmulation == true )
                {
                    enRet = SetDeviceStateEmulation( xdocSetDeviceState );
                }
				else if( WirelessIs2009 == true)
				{
					enRet = SetDeviceState2009( xdocSetDeviceState );
				}
				else
				{
					enRet = SetDeviceStateLegacy( xdocSetDeviceState );
				}
            }

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "SetDeviceState", "Completed with: " + enRet.ToString() );

            return enRet;
        }

        #endregion "Common Method"

		#region 2009 Wirelss

		/// <summary>
		/// Packs a SetWirelessStateInput into the 4-byte 2009 request. Byte 0 is protocol 1, byte 1
		/// is 0, byte 2 is the power source and bit 0 of byte 3 is the requested state. Example:
		/// PowerSource "2" with RequestedState true gives {1, 0, 2, 1}. A missing PowerSource gives
		/// e_INVALID_XML and a non-numeric one e_INVALID_COMMAND. On those failures the all-zero
		/// array is still handed back.
		/// </summary>
		enReturnCode SetDeviceStateConvertXMLToArray2009( XmlDocument xSetDeviceStateInput
														, out byte[] byDeviceState )
		{
            enReturnCode rRet = enReturnCode.e_OK;
			byDeviceState = null;

            if( xSetDeviceStateInput == null )
            {
                rRet = enReturnCode.e_INVALID_PARAMETER;
            }

            if( rRet == enReturnCode.e_OK )
            {
				CXmlEdit rXml = new CXmlEdit( xSetDeviceStateInput );

				uint uiProtocol1Version = 0;
				uint uiProtocol2Version = 0;
				uint uiPowerSource = 0;
				bool bRequestedState = false;

				// Allocate the memory
				byDeviceState = new byte[ m_nDeviceStateSize ];

				uiProtocol1Version = 1;	// 1 implies early MAX (BIOS decides)
				uiProtocol2Version = 0;	// Unused
				bRequestedState = rXml.GetBool( "//SetWirelessStateInput/Input/Data/RequestedState" );

                string strPowerSource = rXml.GetString( "//SetWirelessStateInput/Input/Data/PowerSource" );

                if( strPowerSource == null )
                {
                    rRet = enReturnCode.e_INVALID_XML;
                }

                if( rRet == enReturnCode.e_OK )
                {
                    try
                    {
                        uiPowerSource = Convert.ToUInt32( strPowerSource );
                    }
                    catch
                    {
                        rRet = enReturnCode.e_INVALID_COMMAND;
                    }
                }

				if( rRet == enReturnCode.e_OK )
				{
					byDeviceState[ 0 ] = ( byte )uiProtocol1Version;
					byDeviceState[ 1 ] = ( byte )uiProtocol2Version;
					// Values 0xFE and 0xFF pass through unchanged, and SetDeviceStateEmulation2009
					// treats them as matching every device.
					byDeviceState[ 2 ] = ( byte )uiPowerSource;

					byDeviceState[ 3 ] = 0;

					if( bRequestedState == true )
					{
						byDeviceState[ 3 ] |= 0x01;
					}
				}
			}

			return rRet;
		}

		/// <summary>
		/// Applies a 4-byte request to the emulation file. It loads the XML, encodes it to the 2009
		/// buffer, changes bit 0 of byte 11 in each matching record, decodes the buffer back to XML
		/// and saves over the file. A record matches when its byte 10 equals request byte 2, or
		/// when byte 2 is 0xFE or 0xFF. Only CurrentState changes; the LastRequestedState bits keep
		/// their values.
		/// </summary>
		enReturnCode SetDeviceStateEmulation2009( byte[] byDeviceState )
		{
			enReturnCode rRet = enReturnCode.e_OK;
			XmlDocument xDeviceInfo = null;
			byte[] byDeviceInfo = null;

			// byDeviceInfo null is a test case
            if( byDeviceState == null )
            {
                // The request is checked for null; its length is not checked, and bytes 2 and 3
                // are read below.
                rRet = enReturnCode.e_INVALID_PARAMETER;
            }

			if( rRet == enReturnCode.e_OK )
			{
				// Load the Emulation
                xDeviceInfo = new XmlDocument();
                xDeviceInfo.XmlResolver = null;

				try
				{
					// The file is not schema-validated on this path, unlike
					// GetDeviceInfoEmulation2009.
					xDeviceInfo.Load( WirelessDeviceInfoEmulationFile );
				}
				catch
				{
					rRet = enReturnCode.e_INVALID_XML;
				}
			}

			if( rRet == enReturnCode.e_OK )
			{
				rRet = DeviceInfoConvertXmlToArray2009( xDeviceInfo, out byDeviceInfo );
			}

			if( rRet == enReturnCode.e_OK )
			{
				uint uiPowerSource = byDeviceState[ 2 ];
				bool bNewState = ( ( byDeviceState[ 3 ] & 0x1 ) == 0x1 );
				// Byte 7 was set by the encoder to the number of Device elements, so every encoded
				// record is visited.
				uint uiDeviceCount = byDeviceInfo[ 7 ];

				uint dwStructOffset = 16;

				for( int i = 0; i < uiDeviceCount; ++i )
				{
					// Example: a request for power source 1 changes every record whose byte 10 is
					// 1, and 0xFF changes all records. A value that matches no record changes
					// nothing, but the file is still rewritten.
					if( uiPowerSource == 0xFE ||
						uiPowerSource == 0xFF ||// All
						uiPowerSource == byDeviceInfo[ dwStructOffset + 10 ] )
					{
						if( bNewState == true )
						{
							byDeviceInfo[ dwStructOffset + 11 ] |= 0x01;
						}
						else
						{
							// 0xFE clears only bit 0, leaving the request bits 1 to 3 in byte 11
							// as they were.
							byDeviceInfo[ dwStructOffset + 11 ] &= 0xFE;
						}
					}

					dwStructOffset += 16;
				}

				// Decoding regenerates the whole document. The saved file therefore takes the
				// encoder's form, with GPSIncluded written as false.
				rRet = DeviceInfoConvertArrayToXml2009( byDeviceInfo, out xDeviceInfo );
			}

			if( rRet == enReturnCode.e_OK )
			{
	            try
	            {
					// A failed save, such as a locked file or a missing folder, maps to
					// e_GENERAL_EXCEPTION.
					xDeviceInfo.Save( WirelessDeviceInfoEmulationFile );
				}
				catch
				{
					rRet = enReturnCode.e_GENERAL_EXCEPTION;
				}
			}

			return rRet;
		}

		enReturnCode SetDeviceStateBIOS2009( byte[] byDeviceState )
		{
			// Sends the 4-byte request with the SetWirelessDeviceState command. The size passed is
			// m_nDeviceStateSize, the same length the converter allocates.
			return CCaslUtil.WriteBIOS( enBIOSCommands.Write, enWriteCmdType.SetWirelessDeviceState, m_nDeviceStateSize, byDeviceState );
		}

        /// <summary>
        /// This method is public and checks only for null. Schema validation happens only when it
        /// is reached through SetDeviceState. It converts the request and sends it to the BIOS, and
        /// a conversion error skips the write.
        /// </summary>
        public enReturnCode SetDeviceState2009( XmlDocument xdocSetDeviceState )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "SetDeviceState2009", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;
			byte[] byDeviceState = null;

            // Checked again here because the method can be called directly, without
            // SetDeviceState.
            if( xdocSetDeviceState == null )
            {
                enRet = enReturnCode.e_INVALID_PARAMETER;
            }

            #region "Call method to set Device State"
            if( enRet == enReturnCode.e_OK )
            {
				enRet = SetDeviceStateConvertXMLToArray2009( xdocSetDeviceState, out byDeviceState );
            }

            if( enRet == enReturnCode.e_OK )
            {
                enRet = SetDeviceStateBIOS2009( byDeviceState );
            }

            #endregion "Call method to set Device State"

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "SetDeviceState2009", "Completed with: " + enRet.ToString() );

            return enRet;
        }

		#endregion

		#region Emulation 2008 Wireless

		/// <summary>
		/// Same steps as SetDeviceState2009, but the request goes to the emulation file. The
		/// request always uses the 2009 encoding, whatever layout the machine reports.
		/// </summary>
		public enReturnCode SetDeviceStateEmulation( XmlDocument xdocSetDeviceState )
		{
			ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "SetDeviceStateEmulation", "Started" );

			enReturnCode enRet = enReturnCode.e_OK;

			byte[] byDeviceState = null;

			if( xdocSetDeviceState == null )
			{
				enRet = enReturnCode.e_INVALID_PARAMETER;
			}

			#region "Call method to set Device State"
			if( enRet == enReturnCode.e_OK )
			{
				enRet = SetDeviceStateConvertXMLToArray2009( xdocSetDeviceState, out byDeviceState );
			}

			if( enRet == enReturnCode.e_OK )
			{
				enRet = SetDeviceStateEmulation2009( byDeviceState );
			}

			#endregion "Call method to set Device State"

			ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "SetDeviceStateEmulation", "Completed with: " + enRet.ToString() );

			return enRet;
		}

		#endregion

		#region Legacy Functions

        /// <summary>
        /// Builds the 4-byte legacy write. Bit number enPowerSource of byte 0 takes the requested
        /// state, the same bit of byte 1 is always set, and bytes 2 and 3 stay zero. PowerSource 0,
        /// 1 and 2 select WLAN, Bluetooth and WWAN, and 0xFE or 0xFF select All. Any other value
        /// gives e_INVALID_COMMAND and nothing is written.
        /// </summary>
        public enReturnCode SetDeviceStateLegacy( XmlDocument xdocSetDeviceState )
        {
            ChpCASL.Log.TraceInMessage( this.GetType().ToString(), "SetDeviceStateLegacy", "Started" );

            enReturnCode enRet = enReturnCode.e_OK;
            // Allocated before any check, so on every failure path it stays zeroed and is never
            // written.
            byte[] byDeviceState = new byte[ ( int ) enSizeIn.eSIZE_4 ];

            if( xdocSetDeviceState == null )
            {
                enRet = enReturnCode.e_INVALID_PARAMETER;
            }

            #region "Call method to set Device State"
            if( enRet == enReturnCode.e_OK )
            {
				CXmlEdit rXml = new CXmlEdit( xdocSetDeviceState );

				uint uiDeviceID = 0;
                enPowerSourceLegacy enPowerSource = enPowerSourceLegacy.WLAN;

                bool bState = false;

				bState = rXml.GetBool( "//SetWirelessStateInput/Input/Data/RequestedState" );

				string strDeviceID = rXml.GetString( "//SetWirelessStateInput/Input/Data/PowerSource" );

                if( strDeviceID == null )
                {
                    enRet = enReturnCode.e_INVALID_XML;
                }

                if( enRet == enReturnCode.e_OK )
                {
                    try
                    {
                        uiDeviceID = Convert.ToUInt32( strDeviceID );
                    }
                    catch
                    {
                        enRet = enReturnCode.e_INVALID_COMMAND;
                    }
                }

                if( enRet == enReturnCode.e_OK )
                {
                    switch( uiDeviceID )
                    {
                        case 0:
                            enPowerSource = enPowerSourceLegacy.WLAN;
                            break;
                        case 1:
                            enPowerSource = enPowerSourceLegacy.BlueTooth;
                            break;
                        case 2:
                            enPowerSource = enPowerSourceLegacy.WWAN;
                            break;
                        case 0xFE:
                        case 0xFF:
                            enPowerSource = enPowerSourceLegacy.All;
                            break;
                        default:
                            enRet = enReturnCode.e_INVALID_COMMAND;
                            break;
                    }
                }

                if( enRet == enReturnCode.e_OK )
                {
                    // Example: with an enPowerSource value of 2 and RequestedState true, bytes 0
                    // and 1 both become 0x04. With false, byte 0 stays 0x00 and byte 1 becomes
                    // 0x04.
                    CCaslUtil.SetBit( ref byDeviceState[ 0 ], ( int ) enPowerSource, bState );
                    CCaslUtil.SetBit( ref byDeviceState[ 1 ], ( int ) enPowerSource, true );
                }
            }

            // Save
            if( enRet == enReturnCode.e_OK )
            {
                // The size is cast from enSizeIn.eSIZE_4, the same value used to allocate
                // byDeviceState, so the length written matches the buffer.
                enRet = CCaslUtil.WriteBIOS( enBIOSCommands.Write, enWriteCmdType.SetWirelessState, ( UInt32 ) enSizeIn.eSIZE_4, byDeviceState );
            }

            #endregion "Call method to set Device State"

            ChpCASL.Log.TraceOutMessage( this.GetType().ToString(), "SetDeviceStateLegacy", "Completed with: " + enRet.ToString() );

            return enRet;
        }
		#endregion
        #endregion "Methods to Set Wireless Device State"
    }
}
