// Stand-in for Dynamics NAV's SOAP web services (not NAV itself): it publishes the Customer and SalesOrder
// pages as NAV does (discovery document, a WSDL in NAV's form per page) and does Read, ReadMultiple,
// Create and Update over records kept in memory; an error answers a SOAP fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StandIns
{
    /// <summary>
    /// GET Services: the discovery document; GET Page/Name: the page's WSDL; POST Page/Name: a SOAP call.
    /// </summary>
    public class NavWebServices : HttpStandIn
    {
        #region Constants

        public const string DEFAULT_PREFIX = "http://127.0.0.1:7047/DynamicsNAV/WS/CRONUS/";
        private const string PAGE_PATH = "Page/";

        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace WsdlSoap = "http://schemas.xmlsoap.org/wsdl/soap/";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly string[] XsdTypes = { "string", "int", "decimal", "date" };

        #endregion

        #region Constructors

        public NavWebServices(string prefix)
            : base(prefix)
        {
            var salesOrder = new NavPage("SalesOrder", "SO",
                "SalesOrder Key No Sell_to_Customer_No Order_Date:date External_Document_No SalesLines:Sales_Order_Line_List",
                "Sales_Order_Line Key Line_No:int Type:Type No Description Quantity:decimal Unit_Price:decimal");
            salesOrder.Enums["Type"] = new[] { "_blank_", "G_L_Account", "Item", "Resource" };

            Pages = new[]
            {
                new NavPage("Customer", "C", "Customer Key No Name Address City E_Mail Phone_No Credit_Limit_LCY:decimal"),
                salesOrder
            }.ToDictionary(page => page.Name);
        }

        #endregion

        #region Properties

        public IDictionary<string, NavPage> Pages { get; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Answers every request without asking for credentials, unlike Dynamics NAV, whose SOAP
        /// services by default require Windows authentication.
        /// </summary>
        protected override string Answer(string method, string path, string body, ref int status)
        {
            NavPage page;
            if (method == "GET" && path == "Services")
            {
                XNamespace disco = "http://schemas.xmlsoap.org/disco/";
                XNamespace scl = "http://schemas.xmlsoap.org/disco/scl/";
                return new XElement(disco + "discovery", Pages.Keys.Select(name =>
                    new XElement(scl + "contractRef", new XAttribute("ref", Prefix + PAGE_PATH + name)))).ToString();
            }

            if (!path.StartsWith(PAGE_PATH) || !Pages.TryGetValue(path.Substring(PAGE_PATH.Length), out page))
            {
                status = 404;
                return "Not found";
            }

            if (method == "GET")
            {
                return Describe(page).ToString();
            }

            try
            {
                return new XElement(Soap + "Envelope", new XElement(Soap + "Body", Call(page, XElement.Parse(body)))).ToString();
            }
            catch (Exception err)
            {
                status = 500;
                return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "Client"), new XElement("faultstring", err.Message)))).ToString();
            }
        }

        #endregion

        #region Private Methods

        private static XElement Call(NavPage page, XElement envelope)
        {
            XNamespace tns = page.Namespace;
            XElement request = envelope.Element(Soap + "Body").Elements().First();
            string operation = request.Name.LocalName;

            switch (operation)
            {
                case "Read":
                    string no = (string)request.Element(tns + "No");
                    return new XElement(tns + "Read_Result", page.Records.FirstOrDefault(record => (string)record.Element(tns + "No") == no));
                case "ReadMultiple":
                    // A filter here matches only when the field's text equals Criteria exactly,
                    // whereas NAV reads Criteria as a filter expression with ranges and wildcards.
                    // The bookmarkKey is ignored, so in this stub a positive setSize always
                    // returns the first records and can never page further.
                    List<XElement> filters = request.Elements(tns + "filter").ToList();
                    IEnumerable<XElement> records = page.Records.Where(record => filters.All(filter =>
                        (string)record.Element(tns + (string)filter.Element(tns + "Field")) == (string)filter.Element(tns + "Criteria")));
                    int setSize = (int)request.Element(tns + "setSize");
                    return new XElement(tns + "ReadMultiple_Result",
                        new XElement(tns + "ReadMultiple_Result", setSize > 0 ? records.Take(setSize) : records));
                case "Create":
                    return new XElement(tns + "Create_Result", page.Create(request.Element(tns + page.Name)));
                case "Update":
                    // The stored record keeps its Key on update. In NAV the Key changes with every
                    // modification, and an update carrying an outdated Key is rejected.
                    return new XElement(tns + "Update_Result", page.Update(request.Element(tns + page.Name)));
            }

            throw new NotSupportedException(string.Format("The {0} page has no operation \"{1}\".", page.Name, operation));
        }

        /// <summary>
        /// The page's WSDL in the form NAV publishes it.
        /// </summary>
        private XElement Describe(NavPage page)
        {
            XNamespace tns = page.Namespace;

            var schema = new XElement(Xsd + "schema", new XAttribute("elementFormDefault", "qualified"), new XAttribute("targetNamespace", tns),
                page.Types.Select(type => new XElement(Xsd + "complexType", new XAttribute("name", type.Key),
                    Sequence(type.Value.Select(field => Element(field, 0, "1"))))),
                page.Types.Keys.Select(type => new XElement(Xsd + "complexType", new XAttribute("name", type + "_List"),
                    Sequence(Element(type + ":" + type, 1, "unbounded")))),
                page.Enums.Select(type => SimpleType(type.Key, type.Value)),
                SimpleType(page.Name + "_Fields", page.FieldNames(page.Name)),
                new XElement(Xsd + "complexType", new XAttribute("name", page.Name + "_Filter"),
                    Sequence(Element("Field:" + page.Name + "_Fields", 1, "1"), Element("Criteria", 1, "1"))),
                Wrapper("Read", Element("No", 1, "1")),
                Wrapper("Read_Result", Element(page.Name + ":" + page.Name, 0, "1")),
                Wrapper("ReadMultiple", Element("filter:" + page.Name + "_Filter", 1, "unbounded"),
                    Element("bookmarkKey", 0, "1"), Element("setSize:int", 1, "1")),
                Wrapper("ReadMultiple_Result", Element("ReadMultiple_Result:" + page.Name + "_List", 0, "1")),
                new[] { "Create", "Create_Result", "Update", "Update_Result" }.Select(name =>
                    Wrapper(name, Element(page.Name + ":" + page.Name, 1, "1"))));

            // Only these four operations are published and answered. NAV's page WSDL also offers
            // others, such as CreateMultiple, UpdateMultiple, Delete and ReadByRecId.
            string[] operations = { "Read", "ReadMultiple", "Create", "Update" };
            return new XElement(Wsdl + "definitions", new XAttribute("targetNamespace", tns), new XAttribute(XNamespace.Xmlns + "tns", tns),
                new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
                new XElement(Wsdl + "types", schema),
                operations.SelectMany(operation => new[] { operation, operation + "_Result" }).Select(message =>
                    new XElement(Wsdl + "message", new XAttribute("name", message),
                        new XElement(Wsdl + "part", new XAttribute("name", "parameters"), new XAttribute("element", "tns:" + message)))),
                new XElement(Wsdl + "portType", new XAttribute("name", page.Name + "_Port"), operations.Select(operation =>
                    new XElement(Wsdl + "operation", new XAttribute("name", operation),
                        new XElement(Wsdl + "input", new XAttribute("name", operation), new XAttribute("message", "tns:" + operation)),
                        new XElement(Wsdl + "output", new XAttribute("name", operation + "_Result"), new XAttribute("message", "tns:" + operation + "_Result"))))),
                new XElement(Wsdl + "binding", new XAttribute("name", page.Name + "_Binding"), new XAttribute("type", "tns:" + page.Name + "_Port"),
                    new XElement(WsdlSoap + "binding", new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http")),
                    operations.Select(operation => new XElement(Wsdl + "operation", new XAttribute("name", operation),
                        new XElement(WsdlSoap + "operation", new XAttribute("soapAction", tns.NamespaceName + ":" + operation), new XAttribute("style", "document")),
                        new XElement(Wsdl + "input", new XAttribute("name", operation), new XElement(WsdlSoap + "body", new XAttribute("use", "literal"))),
                        new XElement(Wsdl + "output", new XAttribute("name", operation + "_Result"), new XElement(WsdlSoap + "body", new XAttribute("use", "literal")))))),
                new XElement(Wsdl + "service", new XAttribute("name", page.Name + "_Service"),
                    new XElement(Wsdl + "port", new XAttribute("name", page.Name + "_Port"), new XAttribute("binding", "tns:" + page.Name + "_Binding"),
                        new XElement(WsdlSoap + "address", new XAttribute("location", Prefix + PAGE_PATH + page.Name)))));
        }

        /// <summary>
        /// An element of a sequence from "name" or "name:type".
        /// </summary>
        private static XElement Element(string field, int minOccurs, string maxOccurs)
        {
            string[] parts = field.Split(':');
            string type = parts.Length > 1 ? parts[1] : "string";

            return new XElement(Xsd + "element", new XAttribute("minOccurs", minOccurs), new XAttribute("maxOccurs", maxOccurs),
                new XAttribute("name", parts[0]), new XAttribute("type", (XsdTypes.Contains(type) ? "xsd:" : "tns:") + type));
        }

        private static XElement Sequence(params object[] elements)
        {
            return new XElement(Xsd + "sequence", elements);
        }

        private static XElement Wrapper(string name, params XElement[] elements)
        {
            return new XElement(Xsd + "element", new XAttribute("name", name), new XElement(Xsd + "complexType", Sequence(elements)));
        }

        private static XElement SimpleType(string name, IEnumerable<string> values)
        {
            return new XElement(Xsd + "simpleType", new XAttribute("name", name), new XElement(Xsd + "restriction",
                new XAttribute("base", "xsd:string"), values.Select(value => new XElement(Xsd + "enumeration", new XAttribute("value", value)))));
        }

        #endregion
    }
}
