namespace evvaFen
{
    /// <summary>
    /// single bit values
    /// </summary>
    public enum enBits
    {
        /// <summary>
        /// Each member is one bit of the low byte and can be combined with |. For example, eBit0 |
        /// eBit7 is 0x81.
        /// </summary>
        eBit0 = 1 << 0,
        eBit1 = 1 << 1,
        eBit2 = 1 << 2,
        eBit3 = 1 << 3,
        eBit4 = 1 << 4,
        eBit5 = 1 << 5,
        eBit6 = 1 << 6,
        eBit7 = 1 << 7,
    }

    /// <summary>
    /// command to be sent to CallBios
    /// </summary>
    public enum enBIOSCommands
    {
        Read = 0x01,
        Write = 0x02,
        /// <summary>
        /// The last four share the 0x00020000 base plus a sub-index. For example, Flash is
        /// 0x00020001.
        /// </summary>
        Security = 0x00020000 + 0x0,
        Flash = 0x00020000 + 0x1,
        TheftRecovery=0x00020000 + 0x2,
        PMCManagement = 0x00020000 + 0x3,
    }

    /// <summary>
    /// power sources out of FFSubData: WiFi, WWAN and Bluetooth
    /// </summary>
    public enum enPowerSourceLegacy
    {
        /// <summary>
        /// These values are bit positions, not masks. WWAN's mask is 1 &lt;&lt; 2, which is 4, and
        /// All (3) names no bit.
        /// </summary>
        WLAN = 0, // bit 0
        BlueTooth = 1,// bit1
        WWAN = 2, // bit2
        All = 3
    }

    /// <summary>
    /// used to support control of wireless devices in SetDeviceState
    /// </summary>
    public enum enWirelessDeviceType
    {
        WLAN = 0,
        Bluetooth = 1,
        WWAN = 2,
        GPS = 3,
        ALL = 4
    }

    /// <summary>
    /// request for BIOS security capacility
    /// </summary> 
    public enum enSecurityCmdType
    {
        GetBIOSSecuritySupportCapability = 3,
        GetAuthNextSystemCapabilities = 30
    }

    /// <summary>
    /// proprietary defined sizes
    /// </summary>
    public enum enSizeOut : uint
    {
        /// <summary>
        /// The underlying type is uint, but CallBios takes int sizes, so a cast is needed when
        /// passing these.
        /// </summary>
        eSIZE_0 = 0,
        eSIZE_4 = 4,
        eSIZE_128 = 128,
        eSIZE_1024 = 1024,
        eSIZE_4096 = 4096
    }

    /// <summary>
    /// write command set returned from sysgetsupporteddata, used by GetFeatures
    /// </summary> 
    public enum enWriteCmdType
    {
        /// <summary>
        /// The values are not contiguous, so no member can be derived from its neighbour.
        /// </summary>
        SetDisplayDevices = 1,
        SetAmbientLightSensor = 3,
        SetWirelessState = 5,
        WarrantyStartDate = 16,
        SetDebugTabConfiguration = 24,
        SetWirelessDeviceState = 27,
        SetSystemDiagnosticLaunchCommand = 29,
        SetBIOSUpdateStatusCommand = 30,
        BatteryChargeControl = 31,
        SetCurrentPanelBrightness = 33
    }

    /// <summary>
    /// PMC management command types
    /// </summary> 
    public enum enPMCManagementCmdType
    {
        GetPMCCapabilities = 0,
        GetPMCData = 1,
        SetPMCConfiguration = 2
    }
}
