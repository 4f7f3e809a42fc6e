using System.IO;
using System.Reflection;

namespace evvaFen.Properties
{
    /// <summary>
    /// The library's embedded texts: the schema, the policy definitions and the emulation seeds,
    /// each shipped as a file beside this one.
    /// </summary>
    internal static class Resources
    {
        private static string Read(string sName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("evvaFen.Properties." + sName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        internal static string evvaFen { get { return Read("evvaFen.xsd"); } }
        internal static string PolicyEmulation { get { return Read("PolicyEmulation.xml"); } }
        internal static string PolicySigning { get { return Read("PolicySigning.xml"); } }
        internal static string PolicyToaster { get { return Read("PolicyToaster.xml"); } }
        internal static string GetPanelBrightnessPowerTablesOutput { get { return Read("GetPanelBrightnessPowerTablesOutput.xml"); } }
        internal static string GetPMCCalibrationDataOutput { get { return Read("GetPMCCalibrationDataOutput.xml"); } }
        internal static string GetPMCCapabilitiesOutput { get { return Read("GetPMCCapabilitiesOutput.xml"); } }
        internal static string GetPMCDataOutput { get { return Read("GetPMCDataOutput.xml"); } }
        internal static string GetWirelessDeviceInfoOutput { get { return Read("GetWirelessDeviceInfoOutput.xml"); } }
    }
}
