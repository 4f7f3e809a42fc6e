namespace evvaFen
{
    /// <summary>
    /// Return codes of the library. Firmware return codes pass straight through CCaslUtil.ReadBIOS
    /// and WriteBIOS, so e_OK is 0 and the firmware codes keep their numbers; the library's own
    /// codes start at 0x1000, clear of them.
    /// </summary>
    public enum enReturnCode
    {
        e_OK = 0,
        rcSuccess = e_OK,
        rcValidationError = 0x05,
        rcNoBattery = 0x06,
        rcNoBattery0 = 0x34,
        rcBusy = 0x36,
        rcRetry = 0x37,
        e_MISSING_COMPONENT = 0x251,
        e_GENERAL_EXCEPTION = 0x1000,
        e_INVALID_COMMAND,
        e_INVALID_PARAMETER,
        e_INVALID_XML,
        e_NULL_VALUE,
        e_VALUE_OUT_OF_RANGE,
        e_EVENT_ALREADY_REGISTERED,
        e_EVENT_NOT_REGISTERED
    }

    /// <summary>
    /// read command set; a read of the data a write command sets uses the write's number
    /// </summary>
    public enum enReadCmdType
    {
        AmbientLightSensorState = 3,
        WirelessState = 5,
        BatteryInfo = 7,
        FeaturesReporting = 11,
        WirelessDeviceIDs = 12,
        SmartAdapterStatus = 15,
        WarrantyStartDate = 16,
        GetDebugTabConfiguration = 24,
        GetWirelessDeviceInfo = 27,
        GetSystemDiagnosticLaunchCommand = 29,
        GetBIOSUpdateStatusCommand = 30,
        BatteryChargeControl = 31,
        GetCurrentPanelBrightness = 33,
        GetPanelBrightnessTables = 34,
        GetPMCCalibrationData = 35
    }

    /// <summary>
    /// proprietary defined input sizes
    /// </summary>
    public enum enSizeIn : uint
    {
        eSIZE_4 = 4,
        eSIZE_128 = 128
    }

    /// <summary>
    /// panel brightness table type, the type byte of each table
    /// </summary>
    public enum enPanelBrightnessTableType
    {
        Percent = 0,
        NITS = 1,
        ALSPower = 2
    }

    /// <summary>
    /// log levels, in the order of GenericLog.enLogLevel
    /// </summary>
    public enum enLogLevels
    {
        e_TraceIn,
        e_TraceOut,
        e_Info,
        e_Warning,
        e_Error,
        e_NoLogging = 99
    }
}
