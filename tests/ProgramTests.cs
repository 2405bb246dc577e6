using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.NavisionSoap;
using StandIns;
using Xunit;

namespace CyvaLor.Tests
{
    /// <summary>
    /// The stand-ins, started in-process on ports of their own for the tests.
    /// </summary>
    public sealed class StandInsFixture : IDisposable
    {
        public NavWebServices Nav { get; } = new NavWebServices("http://127.0.0.1:17047/DynamicsNAV/WS/CRONUS/");
        public SelletecService Selletec { get; } = new SelletecService("http://127.0.0.1:18088/Selletec/");

        public void Dispose()
        {
            Nav.Dispose();
            Selletec.Dispose();
        }
    }

    /// <summary>
    /// The jobs, run as Program runs them: Settings.xml in the program's folder, the command line, the log and the exit code.
    /// </summary>
    public class ProgramTests : IClassFixture<StandInsFixture>
    {
        private readonly StandInsFixture _standIns;
        private readonly XNamespace _customer = "urn:microsoft-dynamics-schemas/page/customer";
        private readonly XNamespace _salesOrder = "urn:microsoft-dynamics-schemas/page/salesorder";

        public ProgramTests(StandInsFixture standIns)
        {
            _standIns = standIns;
            // xUnit builds a new instance for each test, so every test starts from settings with
            // an empty export list unless it writes its own.
            WriteSettings("<Exports />");
        }

        [Fact]
        public void Start_FailsWithoutCommandOrWebServicesSettings()
        {
            Assert.Contains("Usage: import <order.xml>... | export", Run());
            Assert.Equal(1, Environment.ExitCode);

            // The Account URL is present but WebServices is absent, so the import fails on that
            // missing section instead of on the command.
            File.WriteAllText(SettingsPath, "<Settings><Account><Url>http://127.0.0.1:18088/Selletec/</Url></Account></Settings>");
            Assert.Contains("\"WebServices\" is missing in the Settings.xml file.", Run("import", OrderPath));
            Assert.Equal(1, Environment.ExitCode);
        }

        [Fact]
        public void Import_CreatesCustomerAndSalesOrderWithLines()
        {
            string log = Run("import", OrderPath);

            Assert.Equal(0, Environment.ExitCode);
            // Other tests also add customers, so the new customer is found by its e-mail, and
            // Single also shows that it was created only once.
            XElement customer = _standIns.Nav.Pages["Customer"].Records.Single(r => (string)r.Element(_customer + "E_Mail") == "anna.berger@example.com");
            // The number NAV gave the customer must be the one posted to Selletec for contact
            // 4711.
            Assert.Equal((string)customer.Element(_customer + "No"), _standIns.Selletec.CustomerNumbers["4711"]);

            // This takes the most recent sales order as the one this import created.
            XElement order = _standIns.Nav.Pages["SalesOrder"].Records.Last();
            Assert.Contains(string.Format("[SalesOrderNo: \"{0}\"]", (string)order.Element(_salesOrder + "No")), log);
            Assert.Equal((string)customer.Element(_customer + "No"), (string)order.Element(_salesOrder + "Sell_to_Customer_No"));
            Assert.Equal("2026-12-11", (string)order.Element(_salesOrder + "Order_Date"));
            var lines = order.Descendants(_salesOrder + "Sales_Order_Line").ToList();
            // Line numbers advance in steps of 10000, in the order the lines appear.
            Assert.Equal(new[] { "10000", "20000" }, lines.Select(l => (string)l.Element(_salesOrder + "Line_No")));
            Assert.Equal(new[] { "1000", "1100" }, lines.Select(l => (string)l.Element(_salesOrder + "No")));
            Assert.All(lines, l => Assert.NotEmpty((string)l.Element(_salesOrder + "Key")));
        }

        [Fact]
        public void Import_SendsNumberOfTheCustomerFoundByEmail()
        {
            XElement known = _standIns.Nav.Pages["Customer"].Create(new XElement(_customer + "Customer",
                new XElement(_customer + "Name", "Known"), new XElement(_customer + "E_Mail", "known@example.com")));
            int customers = _standIns.Nav.Pages["Customer"].Records.Count;

            // The order is copied with the known customer's e-mail and a different contact id, so
            // its Selletec entry cannot be confused with the one for 4711.
            Run("import", WriteOrder(File.ReadAllText(OrderPath).Replace("anna.berger@example.com", "known@example.com").Replace("4711", "4712")));

            Assert.Equal(0, Environment.ExitCode);
            // An unchanged count shows that the customer was found by e-mail rather than created.
            Assert.Equal(customers, _standIns.Nav.Pages["Customer"].Records.Count);
            Assert.Equal((string)known.Element(_customer + "No"), _standIns.Selletec.CustomerNumbers["4712"]);
        }

        [Fact]
        public void Import_ReportsErrorsAfterTheOrderAndFailsFilesBefore()
        {
            // The first file creates an order and then fails on the customer. The second fails on
            // the customer before its order. The third expects one customer from a ReadMultiple
            // search, which returns an array.
            const string order = "<SalesOrder><Create><External_Document_No>{0}</External_Document_No></Create><Get><No variable=\"SalesOrderNo\" /></Get></SalesOrder>";
            const string missingField = "<Customer><Create><Name>Missing</Name></Create><Get><Missing variable=\"x\" /></Get></Customer>";
            const string withoutFetchFirst = "<Order><Customer><Search method=\"ReadMultiple\"><Arg type=\"Object\" /><Arg /><Arg type=\"Int32\">0</Arg></Search></Customer></Order>";
            int orders = _standIns.Nav.Pages["SalesOrder"].Records.Count;

            string log = Run("import", WriteOrder("<Order>" + string.Format(order, "REPORTED") + missingField + "</Order>"),
                WriteOrder("<Order>" + missingField + string.Format(order, "FAILED") + "</Order>"), WriteOrder(withoutFetchFirst));

            XElement reported = _standIns.Nav.Pages["SalesOrder"].Records.Single(r => (string)r.Element(_salesOrder + "External_Document_No") == "REPORTED");
            string number = (string)reported.Element(_salesOrder + "No");
            Assert.Contains(string.Format("[SalesOrderNo: \"{0}\"]", number), log);
            Assert.Contains(string.Format("ERROR Selletec.ErpLink.Contracts.ProgramBase`2 (null) - Import error in \"Customer\" after sales order \"{0}\" was created: " +
                "Type does not contain property. [Property: \"Missing\" Type: \"Customer\"]", number), log);
            Assert.Contains("failed: Type does not contain property. [Property: \"Missing\" Type: \"Customer\"]", log);
            // Only the REPORTED order is added, because the FAILED file stops before its order is
            // created.
            Assert.Equal(orders + 1, _standIns.Nav.Pages["SalesOrder"].Records.Count);
            Assert.Contains("failed: Type of search result is unexpected. [ActualType: \"Customer[]\", ExpectedType: \"Customer\" ]", log);
            // The exit code is 1 because at least one file failed.
            Assert.Equal(1, Environment.ExitCode);
        }

        [Fact]
        public void Export_WritesAllRecordsOfThePageAndGoesOnAfterAFailedExport()
        {
            _standIns.Nav.Pages["Customer"].Create(new XElement(_customer + "Customer", new XElement(_customer + "Name", "Exported")));
            string file = Path.GetTempFileName();
            // The Vendor export is listed first and fails, so the Customer export after it shows
            // that the run carries on past a failed export.
            WriteSettings(string.Format("<Exports><Export><Page>Vendor</Page><File>{0}.v</File></Export><Export><Page>Customer</Page><File>{0}</File></Export></Exports>", file));

            string log = Run("export");

            Assert.Contains("Type was not found. [Name: \"Selletec.ErpLink.NavisionSoap.DynamicsNavWS.Vendor_Filter\"]", log);
            Assert.Equal(1, Environment.ExitCode);
            var names = XDocument.Load(file).Descendants(_customer + "Name").Select(name => name.Value).ToList();
            // Every customer on the page, including those added by other tests, is written to the
            // file.
            Assert.Equal(_standIns.Nav.Pages["Customer"].Records.Count, names.Count);
            Assert.Contains("Exported", names);
        }

        private static string OrderPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Order.xml");

        private static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

        private void WriteSettings(string exports)
        {
            // The WebServices URL is the NAV prefix followed by "Services".
            File.WriteAllText(SettingsPath, string.Format("<Settings><Account><Url>{0}</Url></Account><WebServices><Url>{1}Services</Url></WebServices>{2}</Settings>",
                _standIns.Selletec.Prefix, _standIns.Nav.Prefix, exports));
        }

        private static string WriteOrder(string xml)
        {
            // GetTempFileName creates a fresh empty file, which is then overwritten, so each order
            // file has a path of its own.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            return file;
        }

        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                new Selletec.ErpLink.NavisionSoap.Program().Start(ImportProgram.Navision, args, false);
            }
            finally
            {
                // Console.Out is restored even when Start throws, so later output is not captured
                // into a finished test's log.
                Console.SetOut(console);
            }

            return log.ToString();
        }
    }
}
