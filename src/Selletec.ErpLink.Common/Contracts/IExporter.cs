namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// Exports records of the ERP system.
    /// </summary>
    public interface IExporter
    {
        /// <summary>
        /// Throws on failure; the caller logs it and goes on.
        /// </summary>
        void Export();
    }
}
