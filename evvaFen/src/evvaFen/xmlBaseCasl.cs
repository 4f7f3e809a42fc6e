namespace evvaFen
{
    /// <summary>
    /// base class shared by all caslXml classes
    /// </summary>
    internal class xmlBaseCasl
    {
    }
}
