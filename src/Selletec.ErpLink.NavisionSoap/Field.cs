/*
 * Describes one entity field parsed from an XML element and turns either its text or a named
 * variable into a typed value. Parse reads the element name, the optional index, variable and date
 * attributes, and the inner text, and it turns every child element into a nested Field
 * recursively. GetValue either looks the variable up in the caller's dictionary with an exact type
 * check, or parses Value, trying enum conversion before the TypeCode switch and wrapping failures
 * with the field name, type and value. DateTime results are then cut to their date part unless the
 * field says otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Represents entity field, its value and type.
    /// </summary>
    internal class Field
    {
        #region Constants

        private const string VARIABLE_ATTRIBUTE = "variable";
        private const string DATE_ATTRIBUTE = "date";
        private const string INDEX_ATTRIBUTE = "index";

        #endregion

        #region Properties

        public string Name { get; private set; }
        public string Value { get; private set; }
        public string Variable { get; private set; }
        public List<Field> Items { get; set; }
        public bool IsDate { get; private set; }
        public int? ArrayIndex { get; private set; }

        /// <summary>
        /// Whitespace-only text counts as no value here, but ParseValue treats only null or empty
        /// text as missing, so a field holding a single space is still parsed.
        /// </summary>
        public bool HasValue => !string.IsNullOrWhiteSpace(Value);

        /// <summary>
        /// Returns value of the field.
        /// </summary>
        public object GetValue(Type type, Dictionary<string, object> variables)
        {
            // Fields with an index attribute describe array items and are rejected before any
            // parsing, even when they carry text or a variable.
            if (ArrayIndex.HasValue)
            {
                throw new NotSupportedException("Array item fields can't have value.");
            }

            // A variable attribute takes precedence, and the element's text is then ignored.
            var value = Variable != null ? GetVariable(variables, type) : ParseValue(type);

            // Date truncation applies to variable values as well as to parsed text.
            return FixDate(value);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a field object from the specified XML element.
        /// </summary>
        public static Field Parse(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Value is the whole InnerText, so an element with child items holds the joined text
            // of all of them. IsDate passes true as the fallback, so DateTime values lose their
            // time of day unless date is set to false.
            return new Field
            {
                Name = element.Name,
                ArrayIndex = element.HasAttribute(INDEX_ATTRIBUTE) ? XmlHelper.GetIntAttribute(element, INDEX_ATTRIBUTE) : (int?)null,
                Items = ParseItems(element),
                Variable = XmlHelper.GetAttribute(element, VARIABLE_ATTRIBUTE, null),
                Value = element.InnerText,
                IsDate = XmlHelper.GetBoolAttribute(element, DATE_ATTRIBUTE, true)
            };
        }

        private static List<Field> ParseItems(XmlElement element)
        {
            return element.ChildNodes.OfType<XmlElement>().Select(Parse).ToList();
        }

        #endregion

        #region Private Methods

        private object ParseValue(Type type)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return null;
            }

            try
            {
                // Enums are tried first because Type.GetTypeCode reports an enum as its underlying
                // integer type, so text such as a member name would otherwise fail as Int32.
                // ParseEnum returns null for other types, and the switch then decides.
                return ParseEnum(type, Value) ?? ParseValue(Type.GetTypeCode(type), Value);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    string.Format(@"Field value is invalid. [Field: ""{0}"" Type: ""{1}"" Value: ""{2}"" ]", Name, type.Name, Value),
                    e);
            }
        }

        /// <summary>
        /// This overload is shared with MethodArgument, which supplies a TypeCode read from XML.
        /// Numbers go through XmlConvert, so they use the XML lexical form regardless of the
        /// current culture, e.g. "1.5" and never "1,5".
        /// </summary>
        internal static object ParseValue(TypeCode typeCode, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            switch (typeCode)
            {
                case TypeCode.String:
                    return value;
                case TypeCode.Boolean:
                    return ParseBooleanField(value);
                case TypeCode.DateTime:
                    // Local mode converts a value that has an offset or a Z suffix to local time
                    // before FixDate may truncate it.
                    return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Local);
                case TypeCode.Double:
                    return XmlConvert.ToDouble(value);
                case TypeCode.Byte:
                    return XmlConvert.ToByte(value);
                case TypeCode.Decimal:
                    return XmlConvert.ToDecimal(value);
                case TypeCode.Int16:
                    return XmlConvert.ToInt16(value);
                case TypeCode.Int32:
                    return XmlConvert.ToInt32(value);
                case TypeCode.Int64:
                    return XmlConvert.ToInt64(value);
                case TypeCode.SByte:
                    return XmlConvert.ToSByte(value);
                case TypeCode.Single:
                    return XmlConvert.ToSingle(value);
                case TypeCode.UInt16:
                    return XmlConvert.ToUInt16(value);
                case TypeCode.UInt32:
                    return XmlConvert.ToUInt32(value);
                case TypeCode.UInt64:
                    return XmlConvert.ToUInt64(value);
                // Char, Object, DBNull, Empty and any other code end here.
                default:
                    throw new InvalidOperationException(string.Format("Type of the field is not supported by the import utility. [Type: \"{0}\"]", typeCode));
            }
        }

        private static object ParseEnum(Type type, string value)
        {
            if (!type.IsEnum)
            {
                return null;
            }
            int intValue;
            // Numeric text such as "2" is mapped with Enum.ToObject, which accepts values that
            // have no named member. Any other text must match a member name exactly, because
            // Enum.Parse is called here without ignoring case.
            if (!int.TryParse(value, out intValue))
            {
                return Enum.Parse(type, value);
            }
            return Enum.ToObject(type, intValue);

        }

        private static object ParseBooleanField(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // "1" and "true" in any letter case give true, and "0" and "false" give false.
                // Anything else, such as "yes", throws FormatException, which the instance
                // ParseValue wraps with the field details.
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            throw new FormatException();
        }

        private object GetVariable(IDictionary<string, object> variables, Type type)
        {
            if (!variables.ContainsKey(Variable))
            {
                throw new InvalidOperationException(
                    string.Format(@"Field references undefined variable. [Field: ""{0}"" Variable: ""{1}""]", Name, Variable));
            }

            var value = variables[Variable];

            // The check is exact, so an Int32 variable bound to an Int64 field fails, and so does
            // a derived type. A null value passes for any type.
            if (value != null && value.GetType() != type)
            {
                throw new InvalidOperationException(
                    string.Format(@"Value type mismatch. [ValueType: ""{0}"" FieldType: ""{1}"" Field: ""{2}""]", value.GetType(), type, Name));
            }

            return value;
        }

        /// <summary>
        /// Searches the specified array for the field with the given name.
        /// </summary>
        public static Field Find(Field[] fields, string fieldName)
        {
            // Names are compared ignoring case. The first match wins, and null is returned when
            // nothing matches.
            return fields.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        }

        private object FixDate(object obj)
        {
            if (!IsDate)
            {
                return obj;
            }

            if (!(obj is DateTime))
            {
                return obj;
            }

            return ((DateTime)obj).Date;
        }

        #endregion
    }
}
