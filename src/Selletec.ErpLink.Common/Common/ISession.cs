namespace Selletec.ErpLink.Common
{
    /// <summary>
    /// An importer that connects once before its imports and disconnects after them.
    /// </summary>
    public interface ISession
    {
        /// <summary>
        /// Open runs before the first import of a run, Close after the last.
        /// </summary>
        void Open();
        void Close();
    }
}
