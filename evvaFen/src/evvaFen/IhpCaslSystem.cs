/*
 * Declares the system-level operations a client can call: every method returns an enReturnCode
 * status and delivers its data through out parameters, as XML documents for capabilities, features
 * and brightness tables, strings for identifiers and power source, and uint values for brightness
 * and ALS state.
 */
using System.Xml;

namespace evvaFen
{
    /// <summary>
    /// interface structure provided for evvaFenClient related in the caslInterftace.lib
    /// </summary>
    public interface IhpCaslSystem
    {
        enReturnCode GetCapabilities(out XmlDocument xdocCapabilities);
        enReturnCode GetFeatures(out XmlDocument xDocFeatures);
        enReturnCode GetSystemID(out string sSystemID);
        enReturnCode GetCaslVersion(out string sCaslVersion);
        enReturnCode GetPowerSource(out string sDataSource);
        enReturnCode SetPowerSource(string sDataSource);
        enReturnCode GetPanelBrightness(uint uiType, out uint uiValue);
        enReturnCode SetPanelBrightness(uint uiType, uint uiValue);
        enReturnCode GetPanelBrightnessTables(out XmlDocument xDocTables);
        enReturnCode GetALSState(out uint uiState);
        enReturnCode SetALSState(uint uiState); 
    }
}
