using System;
using System.Text;
using System.Xml;

namespace evvaFen
{
    /// <summary>
    /// The library's entry by name. Firmware return codes pass through; an unknown name gives
    /// e_INVALID_COMMAND.
    /// </summary>
    public static class Command
    {
        // Battery.Info block: three 16-byte ASCII strings, then little-endian 16-bit values
        private static readonly string[] m_asBatteryStrings = { "Manufacturer", "SerialNumber", "CTLabel" };
        private static readonly string[] m_asBatteryValues = { "RemainingCapacity", "CellVoltage1", "CellVoltage2", "CellVoltage3", "CellVoltage4", "Current", "CycleCount", "DesignCapacity", "DesignVoltage", "LastFullChargeCapacity", "MaxError", "StatusWord", "Temperature", "Voltage" };

        static Command()
        {
            ChpCASL.InitializeCASL();
        }

        public static enReturnCode Get(string sName, ref object oDataOut)
        {
            ChpCASL.Log.TraceInMessage(typeof(Command).ToString(), "Get", "Started [sName:" + sName + "]");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            byte[] byData = null;

            if (sName == "SmartAdapter.Status")
            {
                eReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.SmartAdapterStatus, enSizeOut.eSIZE_4, out byData);
            }
            else if (sName == "Diags.BatteryChargeControl")
            {
                eReturnCode = new ChpCaslDiagnostics().GetBatteryChargeControl(out byData);
            }
            else
            {
                eReturnCode = enReturnCode.e_INVALID_COMMAND;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                oDataOut = BitConverter.ToUInt32(byData, 0);
            }

            ChpCASL.Log.TraceOutMessage(typeof(Command).ToString(), "Get", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        public static enReturnCode Set(string sName, object oDataIn)
        {
            ChpCASL.Log.TraceInMessage(typeof(Command).ToString(), "Set", "Started [sName:" + sName + "]");
            enReturnCode eReturnCode = enReturnCode.e_OK;

            if (sName == "Diags.BatteryChargeControl")
            {
                eReturnCode = new ChpCaslDiagnostics().SetBatteryChargeControl(BitConverter.GetBytes(Convert.ToUInt32(oDataIn)));
            }
            else
            {
                eReturnCode = enReturnCode.e_INVALID_COMMAND;
            }

            ChpCASL.Log.TraceOutMessage(typeof(Command).ToString(), "Set", "Completed with: " + eReturnCode);
            return eReturnCode;
        }

        public static enReturnCode Execute(string sName, object oDataIn, ref object oDataOut)
        {
            ChpCASL.Log.TraceInMessage(typeof(Command).ToString(), "Execute", "Started [sName:" + sName + "]");
            enReturnCode eReturnCode = enReturnCode.e_OK;
            byte[] byData = null;

            if (sName == "Battery.Info")
            {
                eReturnCode = CCaslUtil.ReadBIOS(enBIOSCommands.Read, enReadCmdType.BatteryInfo, 1, new byte[] { Convert.ToByte(oDataIn) }, enSizeOut.eSIZE_128, out byData);
            }
            else
            {
                eReturnCode = enReturnCode.e_INVALID_COMMAND;
            }
            if (eReturnCode == enReturnCode.e_OK)
            {
                XmlDocument xDoc = new XmlDocument();
                XmlElement xeBattery = (XmlElement)xDoc.AppendChild(xDoc.CreateElement("Battery"));
                for (int i = 0; i < m_asBatteryStrings.Length; i++)
                {
                    xeBattery.AppendChild(xDoc.CreateElement(m_asBatteryStrings[i])).InnerText = Encoding.ASCII.GetString(byData, i * 16, 16).TrimEnd('\0', ' ');
                }
                for (int i = 0; i < m_asBatteryValues.Length; i++)
                {
                    xeBattery.AppendChild(xDoc.CreateElement(m_asBatteryValues[i])).InnerText = BitConverter.ToUInt16(byData, 48 + i * 2).ToString();
                }
                oDataOut = xDoc;
            }

            ChpCASL.Log.TraceOutMessage(typeof(Command).ToString(), "Execute", "Completed with: " + eReturnCode);
            return eReturnCode;
        }
    }
}
