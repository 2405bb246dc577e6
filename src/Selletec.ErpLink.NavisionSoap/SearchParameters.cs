/*
 * Reads how a component is searched: the method name, the expected result type, what to do with
 * the result, whether object arguments are logged in full, and the Arg children as MethodArgument
 * objects. At call time GetArguments resolves every argument into the array handed to the service
 * method. GetMethodArgumentsString resolves them again to build text for the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Specifies the method that is used to search entity in Navision.
    /// </summary>
    internal class SearchParameters
    {
        #region Constants

        private const string METHOD_NAME_ATTRIBUTE = "method";
        private const string RESULT_ACTION_ATTRIBUTE = "resultAction";
        private const string EXPECTED_TYPE_ATTRIBUTE = "expected";
        private const string WRITE_TO_LOG_ATTRIBUTE = "writeToLog";
        private const string DEFAULT_METHOD = "Read";
        private const string ARG_ELEMENT = "Arg";

        #endregion

        #region Properties

        public string MethodName { get; }
        public List<MethodArgument> MethodArguments { get; }
        public SearchResultAction ResultAction { get; }
        public string ExpectedType { get; }
        public bool WriteToLog { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates SearchParameter object from the specified XML element.
        /// </summary>
        public SearchParameters(XmlElement element, string componentName)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            MethodName = XmlHelper.GetAttribute(element, METHOD_NAME_ATTRIBUTE, DEFAULT_METHOD);
            ExpectedType = XmlHelper.GetAttribute(element, EXPECTED_TYPE_ATTRIBUTE, componentName);
            // Enum.Parse is called with ignoreCase false, so resultAction must match a
            // SearchResultAction member name exactly or the constructor throws. Get is passed as
            // the fallback.
            ResultAction = (SearchResultAction)Enum.Parse(typeof(SearchResultAction), XmlHelper.GetAttribute(element, RESULT_ACTION_ATTRIBUTE, SearchResultAction.Get.ToString()), false);
            // The XPath "Arg" selects only direct children named Arg, in document order, and that
            // order becomes the order of the argument array.
            MethodArguments = MethodArgument.Parse(element.SelectNodes(ARG_ELEMENT));
            WriteToLog = XmlHelper.GetBoolAttribute(element, WRITE_TO_LOG_ATTRIBUTE, false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Serializes arguments using InvariantCulture.
        /// </summary>
        public string GetMethodArgumentsString(IDictionary<string, object> variables, ServiceWrapper service)
        {
            if (MethodArguments.Count == 0)
            {
                return string.Empty;
            }

            var args = new StringBuilder();
            foreach (var argument in MethodArguments)
            {
                if (args.Length > 0)
                {
                    args.Append(", ");
                }

                // Each argument is evaluated again here, so static object arguments are
                // deserialized anew and an undefined variable throws here too. For example,
                // arguments 5 and null give "5", <null>.
                args.Append(GetObjectForLog(argument.GetValue(variables, service)));
            }

            return args.ToString();
        }

        /// <summary>
        /// Returns argument values using specified variables.
        /// </summary>
        public object[] GetArguments(Dictionary<string, object> variables, ServiceWrapper service)
        {
            if (MethodArguments.Count == 0)
            {
                // Returns null rather than an empty array; MethodInfo.Invoke accepts null for a
                // method with no parameters.
                return null;
            }

            return MethodArguments.Select(argument => argument.GetValue(variables, service)).ToArray();
        }

        #endregion

        #region Private Methods

        private string GetObjectForLog(object obj)
        {
            if (obj == null)
            {
                return "<null>";
            }

            // Strings and other scalars are quoted. Complex objects are also quoted through
            // ToString unless WriteToLog requests their XML serialization.
            if (!WriteToLog || Type.GetTypeCode(obj.GetType()) != TypeCode.Object)
            {
                return string.Format(@"""{0}""", obj);
            }

            return XmlHelper.SerializeToXmlWithoutNamespace(obj);
        }

        #endregion
    }
}
