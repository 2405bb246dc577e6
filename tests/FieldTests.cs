/*
 * Each test loads a one-element XML snippet whose root is named F, parses it with Field.Parse and
 * converts it with GetValue into a requested .NET type against a fixed variable table. The tests
 * show which text is accepted for bool, enum, DateTime and decimal, what an empty element yields,
 * and what a variable reference returns. They also check which exceptions come back for bad
 * values, unsupported types, unknown variables and mismatched variable types.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Selletec.ErpLink.NavisionSoap;
using Xunit;

namespace CyvaLor.Tests
{
    /// <summary>
    /// The rules by which the order document's field values become values of the page's properties.
    /// </summary>
    public class FieldTests
    {
        /// <summary>
        /// The only variable holds a string, so it can answer a string field and is expected to be
        /// refused for an int field.
        /// </summary>
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object> { { "CustomerNo", "C0001" } };

        [Fact]
        public void GetValue_ParsesBoolEnumDateAndDecimalValues()
        {
            Assert.Equal(true, Value("<F>1</F>", typeof(bool)));
            Assert.Equal(false, Value("<F>FALSE</F>", typeof(bool)));
            Assert.Equal(DayOfWeek.Friday, Value("<F>Friday</F>", typeof(DayOfWeek)));
            // A numeric text is also accepted for an enum and is read as the member's underlying
            // number, so 1 gives Monday.
            Assert.Equal(DayOfWeek.Monday, Value("<F>1</F>", typeof(DayOfWeek)));
            // Without the date attribute the time of day is dropped, so 15:30 on that day becomes
            // midnight; date="false" on the next line keeps the full timestamp.
            Assert.Equal(new DateTime(2026, 12, 11), Value("<F>2026-12-11T15:30:00</F>", typeof(DateTime)));
            Assert.Equal(new DateTime(2026, 12, 11, 15, 30, 0), Value("<F date=\"false\">2026-12-11T15:30:00</F>", typeof(DateTime)));
            Assert.Equal(1234.5m, Value("<F>1234.5</F>", typeof(decimal)));
            // An element with no text yields null rather than zero.
            Assert.Null(Value("<F />", typeof(decimal)));
        }

        [Fact]
        public void GetValue_RejectsInvalidValuesAndTypes()
        {
            Assert.Contains("Field value is invalid. [Field: \"F\" Type: \"Boolean\" Value: \"yes\" ]",
                Assert.Throws<InvalidOperationException>(() => Value("<F>yes</F>", typeof(bool))).Message);
            // For an unsupported type the explanation is on the inner exception, while a bad value
            // puts it on the outer message.
            Assert.Contains("Type of the field is not supported",
                Assert.Throws<InvalidOperationException>(() => Value("<F>x</F>", typeof(Guid))).InnerException.Message);
        }

        [Fact]
        public void GetValue_ReadsDefinedVariablesOfTheFieldType()
        {
            Assert.Equal("C0001", Value("<F variable=\"CustomerNo\" />", typeof(string)));
            Assert.Equal("Field references undefined variable. [Field: \"F\" Variable: \"SalesOrderNo\"]",
                Assert.Throws<InvalidOperationException>(() => Value("<F variable=\"SalesOrderNo\" />", typeof(string))).Message);
            Assert.Contains("Value type mismatch.",
                Assert.Throws<InvalidOperationException>(() => Value("<F variable=\"CustomerNo\" />", typeof(int))).Message);
        }

        private static object Value(string xml, Type type)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            // Only the document element is parsed, so every snippet is a single F element.
            return Field.Parse(document.DocumentElement).GetValue(type, Variables);
        }
    }
}
