using System;
using System.Management;
using System.Text;

namespace evvaFen.SMBios
{
    /// <summary>
    /// Reads the raw SMBIOS table as Windows offers it (WMI root\WMI, MSSMBios_RawSMBiosTables,
    /// SMBiosData) and parses its type 0 to 3 structures.
    /// </summary>
    public class CSMBios
    {
        public struct BIOSINFO_TYPE_0
        {
            public string sBIOSVersion;
            public string sReleaseDate;
            // upper 32 bits of the BIOS characteristics
            public uint uiCharacteristics2;
        }

        public struct SYSTEMINFO_TYPE_1
        {
            public string sManufacturer;
            public string sProductName;
            public string sSKUNumber;
            public string sFamily;
        }

        public struct BASEBOARDINFO_TYPE_2
        {
            public string sProduct;
            public string sVersion;
        }

        public struct SYSTEMENCLOSUREINFO_TYPE_3
        {
            public byte eEnclosureType;
        }

        private byte[] m_abyTable;

        /// <summary>
        /// Throws when no SMBIOS table can be read.
        /// </summary>
        public CSMBios()
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\WMI"), new ObjectQuery("SELECT * FROM MSSMBios_RawSMBiosTables"));
            foreach (ManagementObject mo in mos.Get())
            {
                m_abyTable = mo["SMBiosData"] as byte[];
            }
            if (m_abyTable == null)
            {
                throw new Exception("No SMBIOS table could be read");
            }
        }

        /// <summary>
        /// Finds the first structure of the type: the offset of its formatted area, or -1.
        /// </summary>
        private int Find(byte byType)
        {
            int nOffset = 0;
            while (nOffset + 4 <= m_abyTable.Length)
            {
                if (m_abyTable[nOffset] == byType)
                {
                    return nOffset;
                }
                // the string set after the formatted area ends with two zero bytes
                int nNext = nOffset + m_abyTable[nOffset + 1];
                while (nNext + 1 < m_abyTable.Length && (m_abyTable[nNext] != 0 || m_abyTable[nNext + 1] != 0))
                {
                    nNext++;
                }
                if (m_abyTable[nOffset] == 127 || m_abyTable[nOffset + 1] < 4)
                {
                    break;
                }
                nOffset = nNext + 2;
            }
            return -1;
        }

        private byte Byte(int nStruct, int nField)
        {
            return (nField < m_abyTable[nStruct + 1]) ? m_abyTable[nStruct + nField] : (byte)0;
        }

        /// <summary>
        /// The structure's string that the field numbers from 1, or null for 0 or a missing one.
        /// </summary>
        private string String(int nStruct, int nField)
        {
            int nIndex = Byte(nStruct, nField);
            int nPos = nStruct + m_abyTable[nStruct + 1];
            for (int i = 1; nIndex != 0 && nPos < m_abyTable.Length && m_abyTable[nPos] != 0; i++)
            {
                int nEnd = Array.IndexOf(m_abyTable, (byte)0, nPos);
                if (nEnd < 0)
                {
                    nEnd = m_abyTable.Length;
                }
                if (i == nIndex)
                {
                    return Encoding.ASCII.GetString(m_abyTable, nPos, nEnd - nPos).Trim();
                }
                nPos = nEnd + 1;
            }
            return null;
        }

        public void GetBIOSInfo(ref BIOSINFO_TYPE_0 biosInfo)
        {
            int n = Find(0);
            if (n >= 0)
            {
                biosInfo.sBIOSVersion = String(n, 0x05);
                biosInfo.sReleaseDate = String(n, 0x08);
                biosInfo.uiCharacteristics2 = (uint)(Byte(n, 0x0E) | Byte(n, 0x0F) << 8 | Byte(n, 0x10) << 16 | Byte(n, 0x11) << 24);
            }
        }

        public void GetSystemInfo(ref SYSTEMINFO_TYPE_1 systemInfo)
        {
            int n = Find(1);
            if (n >= 0)
            {
                systemInfo.sManufacturer = String(n, 0x04);
                systemInfo.sProductName = String(n, 0x05);
                systemInfo.sSKUNumber = String(n, 0x19);
                systemInfo.sFamily = String(n, 0x1A);
            }
        }

        public void GetBaseBoardInfo(ref BASEBOARDINFO_TYPE_2 baseBoardInfo)
        {
            int n = Find(2);
            if (n >= 0)
            {
                baseBoardInfo.sProduct = String(n, 0x05);
                baseBoardInfo.sVersion = String(n, 0x06);
            }
        }

        public void GetSystemEnclosureInfo(ref SYSTEMENCLOSUREINFO_TYPE_3 enclosureInfo)
        {
            int n = Find(3);
            if (n >= 0)
            {
                // bit 7 is the chassis lock
                enclosureInfo.eEnclosureType = (byte)(Byte(n, 0x05) & 0x7F);
            }
        }
    }
}
