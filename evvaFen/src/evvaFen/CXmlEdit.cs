using System;
using System.Globalization;
using System.Xml;

namespace evvaFen
{
    /// <summary>
    /// Reads and writes element values of a document by path, e.g. "/A/B/C" or "//A/B". Each
    /// step matches an element by local name, so paths work on documents with a default
    /// namespace. A missing element reads as null, an empty array, false or 0, and is not written.
    /// </summary>
    internal class CXmlEdit
    {
        /// <summary>
        /// A boolean element held in one bit (0 = least significant) of a byte block. When
        /// bInverted is set the element holds the inverse of the bit.
        /// </summary>
        internal class XmlNodeBool
        {
            internal string m_sPath;
            internal int m_nByte;
            internal int m_nBit;
            internal bool m_bInverted;

            internal XmlNodeBool(string sPath, int nByte, int nBit, bool bInverted)
            {
                m_sPath = sPath;
                m_nByte = nByte;
                m_nBit = nBit;
                m_bInverted = bInverted;
            }
        }

        /// <summary>
        /// A number element held in one byte of a byte block.
        /// </summary>
        internal class XmlNodeByte
        {
            internal string m_sPath;
            internal int m_nByte;

            internal XmlNodeByte(string sPath, int nByte)
            {
                m_sPath = sPath;
                m_nByte = nByte;
            }
        }

        private XmlDocument m_xmlDoc;

        public CXmlEdit(XmlDocument xmlDoc)
        {
            m_xmlDoc = xmlDoc;
        }

        public XmlDocument XmlDoc
        {
            get { return m_xmlDoc; }
        }

        private string ToXPath(string sPath)
        {
            string[] sSteps = sPath.Split('/');
            for (int nStep = 0; nStep < sSteps.Length; nStep++)
            {
                if (sSteps[nStep].Length > 0)
                {
                    sSteps[nStep] = "*[local-name()='" + sSteps[nStep] + "']";
                }
            }
            return String.Join("/", sSteps);
        }

        public string GetString(string sPath)
        {
            XmlNode xNode = m_xmlDoc.SelectSingleNode(ToXPath(sPath));
            return (xNode == null) ? null : xNode.InnerText;
        }

        public string[] GetStrings(string sPath)
        {
            XmlNodeList xNodes = m_xmlDoc.SelectNodes(ToXPath(sPath));
            string[] sValues = new string[xNodes.Count];
            for (int nNode = 0; nNode < xNodes.Count; nNode++)
            {
                sValues[nNode] = xNodes[nNode].InnerText;
            }
            return sValues;
        }

        public bool GetBool(string sPath)
        {
            string sValue = GetString(sPath);
            return (sValue != null) && ((sValue.Trim() == "true") || (sValue.Trim() == "1"));
        }

        public UInt32 GetUInt32(string sPath)
        {
            UInt32 uiValue = 0;
            UInt32.TryParse(GetString(sPath), NumberStyles.Integer, CultureInfo.InvariantCulture, out uiValue);
            return uiValue;
        }

        public UInt64 GetUInt64(string sPath)
        {
            UInt64 uiValue = 0;
            UInt64.TryParse(GetString(sPath), NumberStyles.Integer, CultureInfo.InvariantCulture, out uiValue);
            return uiValue;
        }

        /// <summary>
        /// Reads xs:double text, INF and NaN included; text that is no number reads as 0.
        /// </summary>
        public double GetDouble(string sPath)
        {
            double dValue = 0.0;
            try
            {
                dValue = XmlConvert.ToDouble(GetString(sPath));
            }
            catch (Exception)
            {
                dValue = 0.0;
            }
            return dValue;
        }

        public void Set(string sPath, string sValue)
        {
            XmlNode xNode = m_xmlDoc.SelectSingleNode(ToXPath(sPath));
            if (xNode != null)
            {
                xNode.InnerText = sValue;
            }
        }

        public void Set(string sPath, UInt32 uiValue)
        {
            Set(sPath, XmlConvert.ToString(uiValue));
        }

        public void SetUInt32(string sPath, UInt32 uiValue)
        {
            Set(sPath, XmlConvert.ToString(uiValue));
        }

        public void SetDouble(string sPath, double dValue)
        {
            Set(sPath, XmlConvert.ToString(dValue));
        }

        /// <summary>
        /// Byte block to document: each element gets its bit as "true" or "false".
        /// </summary>
        public void SetBool(XmlNodeBool[] aNodes, byte[] byData)
        {
            foreach (XmlNodeBool xNodeBool in aNodes)
            {
                bool bBit = (byData[xNodeBool.m_nByte] & (1 << xNodeBool.m_nBit)) != 0;
                Set(xNodeBool.m_sPath, (bBit != xNodeBool.m_bInverted) ? "true" : "false");
            }
        }

        /// <summary>
        /// Document to byte block: each element sets or clears its own bit, the other bits stay.
        /// </summary>
        public void GetBool(XmlNodeBool[] aNodes, ref byte[] byData)
        {
            foreach (XmlNodeBool xNodeBool in aNodes)
            {
                if (GetBool(xNodeBool.m_sPath) != xNodeBool.m_bInverted)
                {
                    byData[xNodeBool.m_nByte] |= (byte)(1 << xNodeBool.m_nBit);
                }
                else
                {
                    byData[xNodeBool.m_nByte] &= (byte)~(1 << xNodeBool.m_nBit);
                }
            }
        }

        /// <summary>
        /// Document to byte block: each element's number goes to its byte.
        /// </summary>
        public void GetByte(XmlNodeByte[] aNodes, ref byte[] byData)
        {
            foreach (XmlNodeByte xNodeByte in aNodes)
            {
                byData[xNodeByte.m_nByte] = (byte)GetUInt32(xNodeByte.m_sPath);
            }
        }
    }
}
