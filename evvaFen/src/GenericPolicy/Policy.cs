using System;
using System.Xml;
using Microsoft.Win32;

namespace GenericPolicy
{
    /// <summary>
    /// Reads policy values from the registry, machine-wide (Global, HKLM) or for the current user
    /// (Current, HKCU); a value not set there takes the default of its policy definition, a text
    /// such as &lt;PolicyDefinition&gt;&lt;Policy Name="X" Default="0" /&gt;&lt;/PolicyDefinition&gt;.
    /// </summary>
    public class Policy
    {
        public enum enPolicyType
        {
            Global,
            Current
        }

        private enPolicyType m_ePolicyType;
        private string m_sPolicyKey;
        private XmlDocument m_xdocDefinition = new XmlDocument();

        public Policy(enPolicyType ePolicyType, string sPolicyKey, string sPolicyDefinition)
        {
            m_ePolicyType = ePolicyType;
            m_sPolicyKey = sPolicyKey;
            m_xdocDefinition.LoadXml(sPolicyDefinition);
        }

        /// <summary>
        /// Gives the named policy's value: e_NODE_NOT_FOUND when the definition does not hold it,
        /// e_VALUE_OUT_OF_RANGE when the registry holds something that is not a number.
        /// </summary>
        public enPolicyReturnCode GetPolicy(string sName, out int iValue)
        {
            enPolicyReturnCode eReturnCode = enPolicyReturnCode.e_OK;
            iValue = 0;

            XmlElement xePolicy = (XmlElement)m_xdocDefinition.SelectSingleNode("/PolicyDefinition/Policy[@Name='" + sName + "']");
            if (xePolicy == null)
            {
                eReturnCode = enPolicyReturnCode.e_NODE_NOT_FOUND;
            }
            if (eReturnCode == enPolicyReturnCode.e_OK)
            {
                iValue = Convert.ToInt32(xePolicy.GetAttribute("Default"));
                try
                {
                    RegistryKey rkRoot = (m_ePolicyType == enPolicyType.Global) ? Registry.LocalMachine : Registry.CurrentUser;
                    using (RegistryKey rkPolicy = rkRoot.OpenSubKey(m_sPolicyKey))
                    {
                        object oValue = (rkPolicy == null) ? null : rkPolicy.GetValue(sName);
                        if (oValue != null)
                        {
                            iValue = Convert.ToInt32(oValue);
                        }
                    }
                }
                catch (FormatException)
                {
                    eReturnCode = enPolicyReturnCode.e_VALUE_OUT_OF_RANGE;
                }
                catch (Exception)
                {
                    eReturnCode = enPolicyReturnCode.e_ACCESS_DENIED;
                }
            }
            return eReturnCode;
        }
    }
}
