// Stand-in for a Dynamics NAV page published as a web service (not NAV itself): its types, which the
// WSDL describes, and its records, kept in memory as the XML that the SOAP messages carry.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StandIns
{
    /// <summary>
    /// A page: complex types given as "Field" (a string) or "Field:type" (an XSD type or a type of the page).
    /// The first type is the page's record; a field whose type ends with "_List" holds lines.
    /// </summary>
    public class NavPage
    {
        #region Fields

        private readonly string _numberPrefix;
        private int _lastNumber;
        private int _lastKey;

        #endregion

        #region Constructors

        public NavPage(string name, string numberPrefix, params string[] types)
        {
            Name = name;
            _numberPrefix = numberPrefix;
            Namespace = "urn:microsoft-dynamics-schemas/page/" + name.ToLowerInvariant();
            Types = types.Select(type => type.Split(' ')).ToDictionary(fields => fields[0], fields => fields.Skip(1).ToArray());
        }

        #endregion

        #region Properties

        public string Name { get; }
        public XNamespace Namespace { get; }

        /// <summary>
        /// Field specifications by the name of the complex type.
        /// </summary>
        public IDictionary<string, string[]> Types { get; }

        /// <summary>
        /// Values by the name of an enumeration type.
        /// </summary>
        public IDictionary<string, string[]> Enums { get; } = new Dictionary<string, string[]>();

        public List<XElement> Records { get; } = new List<XElement>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Stores a new record with the next key and number, and keys and line numbers for its lines.
        /// </summary>
        public XElement Create(XElement record)
        {
            record = new XElement(record);
            record.SetElementValue(Namespace + "Key", NextKey());
            record.SetElementValue(Namespace + "No", _numberPrefix + (++_lastNumber).ToString("D4"));
            Records.Add(record);

            return Store(record);
        }

        /// <summary>
        /// Merges the fields of the record into the stored record with its key.
        /// </summary>
        public XElement Update(XElement record)
        {
            string key = (string)record.Element(Namespace + "Key");
            XElement stored = Records.FirstOrDefault(r => (string)r.Element(Namespace + "Key") == key);
            if (stored == null)
            {
                throw new KeyNotFoundException(string.Format("The {0} record with Key \"{1}\" does not exist.", Name, key));
            }

            foreach (XElement field in record.Elements())
            {
                stored.SetElementValue(field.Name, null);
                stored.Add(field);
            }

            return Store(stored);
        }

        /// <summary>
        /// The names of the fields of a complex type, in their order.
        /// </summary>
        public List<string> FieldNames(string type)
        {
            return Types[type].Select(field => field.Split(':')[0]).ToList();
        }

        #endregion

        #region Private Methods

        private string NextKey()
        {
            return string.Format("{0};{1}", ++_lastKey, Name);
        }

        /// <summary>
        /// Gives new lines a key and a line number, and puts the fields in the order of their types.
        /// </summary>
        private XElement Store(XElement record)
        {
            foreach (XElement line in record.Elements().Elements().Where(line => line.Element(Namespace + "Key") == null))
            {
                int lastLineNo = line.Parent.Elements().Select(l => (int?)l.Element(Namespace + "Line_No") ?? 0).Max();
                line.SetElementValue(Namespace + "Line_No", lastLineNo + 10000);
                line.SetElementValue(Namespace + "Key", NextKey());
            }

            Sort(record);
            return new XElement(record);
        }

        private void Sort(XElement element)
        {
            List<string> fields = FieldNames(element.Name.LocalName);
            List<XElement> sorted = element.Elements().OrderBy(field => fields.IndexOf(field.Name.LocalName)).ToList();
            element.ReplaceNodes(sorted);
            sorted.Elements().Where(line => Types.ContainsKey(line.Name.LocalName)).ToList().ForEach(Sort);
        }

        #endregion
    }
}
