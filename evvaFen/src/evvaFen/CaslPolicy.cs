using evvaFen.Constants;

namespace evvaFen
{
    /// <summary>
    /// The library's policies, read under CASL_POLICY_KEY; a policy that can't be read keeps the
    /// default of its definition.
    /// </summary>
    internal class CaslPolicy : GenericPolicy.Policy
    {
        public CaslPolicy(GenericPolicy.Policy.enPolicyType ePolicyType, string sPolicyDefinition)
            : base(ePolicyType, CASLConstants.CASL_POLICY_KEY, sPolicyDefinition)
        {
        }

        private int Value(string sName)
        {
            int iValue;
            GetPolicy(sName, out iValue);
            return iValue;
        }

        public bool AllowEmulation { get { return Value("AllowEmulation") != 0; } }
        public bool AllowUnsignedAssemblies { get { return Value("AllowUnsignedAssemblies") != 0; } }
        public bool AllowToasterNotification { get { return Value("AllowToasterNotification") != 0; } }
        public int ToasterNotificationType { get { return Value("ToasterNotificationType"); } }
    }
}
