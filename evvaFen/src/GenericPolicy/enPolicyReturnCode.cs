namespace GenericPolicy
{
    /// <summary>
    /// standard return codes from policy handling APIs
    /// </summary>
    public enum enPolicyReturnCode
    {
        /// <summary>
        /// e_OK is 0, so a default enPolicyReturnCode reads as success.
        /// </summary>
        e_OK,/// <summary>e ok</summary>
        e_GENERAL_EXCEPTION, /// <summary>exception</summary>
        e_INVALID_PARAMETER, ///<summary>e invld param</summary>
        e_ACCESS_DENIED,///<summary>e access denied</summary>
        e_NODE_NOT_FOUND,///<summary>e node not found</summary>
        e_VALUE_OUT_OF_RANGE ///<summary>e out of range</summary>
    }
}
