namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// One export: the page to read and the file its records go to.
    /// </summary>
    public class ExportSettings
    {
        /// <summary>
        /// Page name; the exporter also looks up its type "&lt;Page&gt;_Filter".
        /// </summary>
        public string Page { get; set; }
        public string File { get; set; }
    }
}
