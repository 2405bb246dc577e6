// Stand-in for the Selletec account service (not the real service): it keeps the customer numbers
// that the ERP link sends back for the account's contacts, in memory.
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace StandIns
{
    /// <summary>
    /// POST CustomerNumbers stores a contact's customer number; GET CustomerNumbers lists them.
    /// </summary>
    public class SelletecService : HttpStandIn
    {
        public const string DEFAULT_PREFIX = "http://127.0.0.1:8088/Selletec/";

        public SelletecService(string prefix)
            : base(prefix)
        {
        }

        /// <summary>
        /// Customer numbers by contact id.
        /// </summary>
        public IDictionary<string, string> CustomerNumbers { get; } = new Dictionary<string, string>();

        protected override string Answer(string method, string path, string body, ref int status)
        {
            if (path != "CustomerNumbers")
            {
                status = 404;
                return "Not found";
            }

            if (method == "POST")
            {
                var form = HttpUtility.ParseQueryString(body);
                if (string.IsNullOrEmpty(form["contactId"]) || string.IsNullOrEmpty(form["customerNumber"]))
                {
                    status = 400;
                    return "contactId and customerNumber are required";
                }

                CustomerNumbers[form["contactId"]] = form["customerNumber"];
            }

            return string.Concat(CustomerNumbers.Select(pair => pair.Key + "=" + pair.Value + "\n"));
        }
    }
}
