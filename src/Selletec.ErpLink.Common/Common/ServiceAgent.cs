using System;
using System.Collections.Specialized;
using System.Net;
using log4net;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.Common
{
    /// <summary>
    /// Sends data back to the customer's account on the Selletec service.
    /// </summary>
    public class ServiceAgent
    {
        #region Fields

        private static readonly ILog _log = LogManager.GetLogger(typeof(ServiceAgent));

        private readonly AccountSettings _account;

        #endregion

        #region Constructors

        public ServiceAgent(AccountSettings account)
        {
            _account = account;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The agent of the running program.
        /// </summary>
        public static ServiceAgent Current { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Saves the ERP customer number of the contact in the account.
        /// </summary>
        public void SaveCustomerNumber(string contactId, string customerNumber)
        {
            // Checked here rather than in the constructor, so a missing account fails only when a
            // customer number is actually saved.
            if (_account == null || string.IsNullOrEmpty(_account.Url))
            {
                throw new InvalidOperationException("\"Account\" is missing in the Settings.xml file.");
            }

            using (var client = new WebClient())
            {
                // Url must end with a slash: ".../account/" posts to
                // ".../account/CustomerNumbers". UploadValues posts the pair as form data and
                // throws WebException when the request fails.
                client.UploadValues(_account.Url + "CustomerNumbers", new NameValueCollection
                {
                    { "contactId", contactId },
                    { "customerNumber", customerNumber }
                });
            }

            _log.InfoFormat("Customer number \"{0}\" saved for contact \"{1}\".", customerNumber, contactId);
        }

        #endregion
    }
}
