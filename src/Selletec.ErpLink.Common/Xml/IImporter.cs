using System.Xml;

namespace Selletec.ErpLink.Xml
{
    /// <summary>
    /// Imports an order document into the ERP system.
    /// </summary>
    public interface IImporter
    {
        /// <summary>
        /// Imports the order and returns the number of the sales order it created.
        /// </summary>
        string Import(XmlDocument order);
    }
}
