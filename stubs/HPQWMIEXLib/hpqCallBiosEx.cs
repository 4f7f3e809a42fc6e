// Stand-in for HPQWMIEXLib, the COM library through which the firmware (a device) is called.
// The firmware's data blocks are files in the folder named by HPQ_BIOS_DIR, read at each call (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HPQWMIEXLib
{
    public class hpqCallBiosExClass
    {
        /// <summary>
        /// The firmware's answer to a command it does not support.
        /// </summary>
        public const uint RC_UNSUPPORTED = 0x04;

        private readonly string m_sBiosDir;

        public hpqCallBiosExClass()
        {
            m_sBiosDir = Environment.GetEnvironmentVariable("HPQ_BIOS_DIR");
            if (String.IsNullOrEmpty(m_sBiosDir))
            {
                throw new COMException("Class not registered", unchecked((int)0x80040154));
            }
        }

        /// <summary>
        /// A read (iSizeOut above 0) hands back the block's bytes, cut or zero-padded to iSizeOut; a write
        /// (iSizeOut 0) records the first iSizeIn input bytes in [cmd]-[type].hex. A block [cmd]-[type]-[first input
        /// byte] is looked for before [cmd]-[type]; its .rc file, when present, is the return code instead.
        /// </summary>
        public void hpqExecMethodEx(uint iCmd, uint iCmdType, uint iSizeIn, uint iSizeOut, ref uint iRetCode, ref object vDataIn, ref object vDataOut)
        {
            byte[] abyIn = vDataIn as byte[] ?? new byte[0];
            string sName = iCmd + "-" + iCmdType;
            string sPath = Path.Combine(m_sBiosDir, sName);
            if (iSizeIn > 0 && abyIn.Length > 0)
            {
                string sKeyed = sPath + "-" + abyIn[0];
                if (File.Exists(sKeyed + ".rc") || File.Exists(sKeyed + ".hex"))
                {
                    sPath = sKeyed;
                }
            }

            if (File.Exists(sPath + ".rc"))
            {
                string sRc = File.ReadAllText(sPath + ".rc").Trim();
                iRetCode = sRc.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? UInt32.Parse(sRc.Substring(2), NumberStyles.HexNumber)
                    : UInt32.Parse(sRc);
            }
            else if (!File.Exists(sPath + ".hex"))
            {
                iRetCode = RC_UNSUPPORTED;
            }
            else if (iSizeOut > 0)
            {
                string sHex = String.Concat(File.ReadAllText(sPath + ".hex").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                byte[] abyOut = new byte[iSizeOut];
                for (int i = 0; i < abyOut.Length && 2 * i + 1 < sHex.Length; i++)
                {
                    abyOut[i] = Byte.Parse(sHex.Substring(2 * i, 2), NumberStyles.HexNumber);
                }
                vDataOut = abyOut;
                iRetCode = 0;
            }
            else
            {
                StringBuilder sbHex = new StringBuilder();
                for (int i = 0; i < iSizeIn && i < abyIn.Length; i++)
                {
                    sbHex.AppendFormat("{0:X2} ", abyIn[i]);
                }
                File.WriteAllText(Path.Combine(m_sBiosDir, sName + ".hex"), sbHex.ToString().TrimEnd() + Environment.NewLine);
                iRetCode = 0;
            }
        }
    }
}
