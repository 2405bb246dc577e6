namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// The ERP system that an import program links to.
    /// </summary>
    public enum ImportProgram
    {
        /// <summary>
        /// Used only in the start-up log message.
        /// </summary>
        Navision
    }
}
