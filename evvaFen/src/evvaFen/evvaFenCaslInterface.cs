using System.Management;
using System.Xml;

namespace evvaFen
{
    /// <summary>
    /// diagnostics interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslDiagnostics
    {
        enReturnCode Get(out XmlDocument xDoc);
        enReturnCode Set(XmlDocument xDoc);
    }

    /// <summary>
    /// events interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslEvents
    {
        /// <summary>
        /// The handler is the System.Management EventArrivedEventHandler, so callbacks receive
        /// EventArrivedEventArgs.
        /// </summary>
        enReturnCode Register(enEventType eEventType, enEventID eEventID, EventArrivedEventHandler onEventHandler);
        /// <summary>
        /// UnRegister takes only the event ID, not the handler or event type.
        /// </summary>
        enReturnCode UnRegister(enEventID eEventID);
    }

    /// <summary>
    /// PMC interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslPMC
    {
        enReturnCode GetPMCCalibrationData(out XmlDocument xdocPMCCalibrationData);
        enReturnCode GetPMCCapabilities(out XmlDocument xdocPMCCapabilities);
        enReturnCode GetPMCData(out XmlDocument xdocPMCData);
        enReturnCode SetPMCConfiguration(XmlDocument xdocSetPMCConfiguration);

    }

    /// <summary>
    /// toaster interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslToaster
    {
        /// <summary>
        /// uiIdentity is passed by ref, so the implementation can write back a value the caller
        /// then holds.
        /// </summary>
        enReturnCode SendDesktopNotification(ref uint uiIdentity, XmlDocument xDocIn);
        enReturnCode SendMultiIcon(ref uint uiIdentity, XmlDocument xDocIn);
        enReturnCode SendProgressBar(ref uint uiIdentity, XmlDocument xDocIn);
    }

    /// <summary>
    /// wireless interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslWireless
    {
        enReturnCode GetDeviceInfo(out XmlDocument xdocDeviceInfo);
        enReturnCode SetDeviceState(XmlDocument xdocSetDeviceState);
    }

    /// <summary>
    /// on off disable, enable options to set on a device
    /// </summary> 
    public enum enDeviceState
    {
        /// <summary>
        /// on is 0, so a default enDeviceState means on.
        /// </summary>
        on,
        off,
        enable,
        disable
    }

    /// <summary>
    /// events identifiers, is consistent with what is available in WMI
    /// </summary>
    public enum enEventID
    {
        /// <summary>
        /// WirelessEvent is 5, so default(enEventID), which is 0, names no member.
        /// </summary>
        WirelessEvent = 5
    }

    /// <summary>
    /// event types to register: default, exclusive, shared
    /// </summary>
    public enum enEventType
    {
        /// <summary>
        /// Default is 0, so an unset enEventType means Default.
        /// </summary>
        Default,
        Exclusive,
        Shared       
    }
}
