using System.Collections.Generic;
using System.Xml.Serialization;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink
{
    /// <summary>
    /// Settings that every import program reads from its Settings.xml file.
    /// </summary>
    public class SettingsBase
    {
        /// <summary>
        /// Each item is an Export element; without an Exports element the list stays empty.
        /// </summary>
        [XmlArrayItem("Export")]
        public List<ExportSettings> Exports { get; set; } = new List<ExportSettings>();
    }
}
