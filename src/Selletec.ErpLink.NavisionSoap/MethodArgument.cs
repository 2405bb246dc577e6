/*
 * Turns each Arg XML element into a search method argument that is resolved when it is used. An
 * element with a variable attribute takes its value from the caller's variables. Any other element
 * captures a closure that parses the element again on each GetValue call. That closure reads the
 * type attribute as a TypeCode and, for Object, deserializes the inner XML into the type named by
 * subType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Search method argument.
    /// </summary>
    internal class MethodArgument
    {
        #region Constants

        private const string VARIABLE_ATTRIBUTE = "variable";
        private const string FIELD_TYPE_ATTRIBUTE = "type";
        private const string FIELD_SUBTYPE_ATTRIBUTE = "subType";

        #endregion

        #region Properties

        public Func<ServiceWrapper, object> StaticValue { get; private set; }
        public string Variable { get; private set; }

        #endregion

        #region Public Methods

        public static List<MethodArgument> Parse(XmlNodeList elements)
        {
            if (elements == null)
            {
                throw new ArgumentNullException("elements");
            }

            return elements.Cast<XmlElement>().Select(Parse).ToList();
        }
        
        private static MethodArgument Parse(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            var result = new MethodArgument();
            if (element.HasAttribute(VARIABLE_ATTRIBUTE))
            {
                result.Variable = element.GetAttribute(VARIABLE_ATTRIBUTE);
            }
            else
            {
                // The closure keeps the element and runs again on each call, so an object argument
                // is deserialized into a new instance each time rather than being shared.
                result.StaticValue = service => ParseValue(element, service);
            }

            return result;
        }

        /// <summary>
        /// Returns value of the argument.
        /// </summary>
        public object GetValue(IDictionary<string, object> variables, ServiceWrapper service)
        {
            if (Variable == null)
            {
                return StaticValue(service);
            }

            // Unlike Field, no type check is applied to the variable's value.
            if (!variables.ContainsKey(Variable))
            {
                throw new InvalidOperationException(string.Format(@"Argument references undefined variable. [Variable: ""{0}""]", Variable));
            }

            return variables[Variable];
        }

        #endregion

        #region Private Methods

        private static object ParseValue(XmlElement element, ServiceWrapper service)
        {
            // The type attribute must name a TypeCode member exactly, such as Int32 or Object.
            // Without it the text is returned as a string.
            var type = (TypeCode)Enum.Parse(typeof(TypeCode), XmlHelper.GetAttribute(element, FIELD_TYPE_ATTRIBUTE, TypeCode.String.ToString()));

            return ParseObject(service, type, element) ??
                   Field.ParseValue(type, element.InnerText);
        }

        private static object ParseObject(ServiceWrapper service, TypeCode typeCode, XmlElement element)
        {
            if (typeCode != TypeCode.Object)
            {
                return null;
            }

            // An Object argument with empty content falls through to Field.ParseValue, which
            // returns null for empty text.
            if (string.IsNullOrWhiteSpace(element.InnerXml))
            {
                return null;
            }
            
            var typeName = XmlHelper.GetAttribute(element, FIELD_SUBTYPE_ATTRIBUTE);

            // Type.GetType is tried first. The fallback service.GetType expects a full name inside
            // the generated namespace and throws if the type is not found there.
            return XmlHelper.DeserializeXml(Type.GetType(typeName) ?? service.GetType(typeName), element.InnerXml);
        }

        #endregion
    }
}
