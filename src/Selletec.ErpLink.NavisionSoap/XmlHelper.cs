using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Reads attributes of the order document and serializes web service objects.
    /// </summary>
    internal static class XmlHelper
    {
        #region Public Methods

        /// <summary>
        /// Returns the value of the required attribute.
        /// </summary>
        public static string GetAttribute(XmlElement element, string name)
        {
            // Only a missing attribute throws; one that is present with an empty value is returned
            // as is.
            if (!element.HasAttribute(name))
            {
                throw new InvalidOperationException(
                    string.Format(@"Required attribute is missing. [Attribute: ""{0}"" Element: ""{1}""]", name, element.Name));
            }

            return element.GetAttribute(name);
        }

        /// <summary>
        /// Returns the value of the attribute, or the default value when it is missing.
        /// </summary>
        public static string GetAttribute(XmlElement element, string name, string defaultValue)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
        }

        public static int GetIntAttribute(XmlElement element, string name)
        {
            // XmlConvert parses independently of culture and throws FormatException for text such
            // as "1.0".
            return XmlConvert.ToInt32(GetAttribute(element, name));
        }

        public static bool GetBoolAttribute(XmlElement element, string name, bool defaultValue)
        {
            // XmlConvert accepts only "true", "false", "1" and "0", in lower case.
            return element.HasAttribute(name) ? XmlConvert.ToBoolean(element.GetAttribute(name)) : defaultValue;
        }

        public static object DeserializeXml(Type type, string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        /// <summary>
        /// Serializes the object without the XML declaration and the xsi and xsd namespaces.
        /// </summary>
        public static string SerializeToXmlWithoutNamespace(object obj)
        {
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the xsi and xsd declarations
            // being written.
            namespaces.Add(string.Empty, string.Empty);

            var xml = new StringWriter();
            using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                // obj must not be null; its runtime type decides the root element.
                new XmlSerializer(obj.GetType()).Serialize(writer, obj, namespaces);
            }

            return xml.ToString();
        }

        #endregion
    }
}
