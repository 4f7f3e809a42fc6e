using System;
using System.Xml;
using evvaFen;

namespace SystemInfo
{
    /// <summary>
    /// Prints the system capabilities (from the SMBIOS table) and the wireless devices (from the
    /// firmware) as the library reads them; exits 1 when either call fails.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The element's leaf children as Name=Value pairs on one line.
        /// </summary>
        static string Line(XmlNode xNode)
        {
            string sLine = "";
            foreach (XmlNode xChild in xNode.ChildNodes)
            {
                if (xChild.FirstChild is XmlText)
                {
                    sLine += " " + xChild.LocalName + "=" + xChild.InnerText;
                }
            }
            return sLine;
        }

        static int Main()
        {
            XmlDocument xdocCapabilities;
            enReturnCode eReturnCode = new ChpCaslSystem().GetCapabilities(out xdocCapabilities);
            Console.WriteLine("System capabilities, return code 0x" + ((int)eReturnCode).ToString("X") + ":");
            if (eReturnCode == enReturnCode.e_OK)
            {
                foreach (XmlNode xCapability in xdocCapabilities.DocumentElement.ChildNodes)
                {
                    Console.WriteLine("  " + xCapability["Name"].InnerText + " = " + xCapability["Value"].InnerText);
                }
            }

            XmlDocument xdocDeviceInfo;
            enReturnCode eReturnCodeWireless = new ChpCaslWireless().GetDeviceInfo(out xdocDeviceInfo);
            Console.WriteLine("Wireless device info, return code 0x" + ((int)eReturnCodeWireless).ToString("X") + ":");
            if (eReturnCodeWireless == enReturnCode.e_OK)
            {
                XmlNode xCapabilities = xdocDeviceInfo.GetElementsByTagName("Capabilities", "schemas-hp-com.casl")[0];
                Console.WriteLine(" " + Line(xCapabilities) + Line(xCapabilities["GlobalFeatures"]));
                foreach (XmlNode xDevice in xdocDeviceInfo.GetElementsByTagName("Device", "schemas-hp-com.casl"))
                {
                    Console.WriteLine(" " + Line(xDevice));
                }
            }
            return (eReturnCode == enReturnCode.e_OK && eReturnCodeWireless == enReturnCode.e_OK) ? 0 : 1;
        }
    }
}
