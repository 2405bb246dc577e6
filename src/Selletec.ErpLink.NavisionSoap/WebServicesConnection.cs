/*
 * Holds the connection options for the SOAP web services and applies credentials to a client
 * protocol.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Selletec.ErpLink.NavisionSoap
{
    public class WebServicesConnection
	{
        public WebServicesConnection()
        {
            // Default credentials are on unless the settings turn them off.
            UseDefaultCredentials = true;
        }

        public string Url { get; set; }

        public bool UseDefaultCredentials { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public int TimeoutSec { get; set; }
		public string Domain { get; set; }
        public bool DecodeServiceUrl { get; set; }

		public void Authenticate(WebClientProtocol protocol)
		{
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			// An explicit Username takes priority over default credentials; when neither applies,
			// the protocol's credentials are left unchanged.
			if (!string.IsNullOrEmpty(Username))
			{
				protocol.Credentials = new NetworkCredential(Username, Password, Domain);
			}
			else if (UseDefaultCredentials)
            {
                protocol.UseDefaultCredentials = true;
            }
		}
	}
}
