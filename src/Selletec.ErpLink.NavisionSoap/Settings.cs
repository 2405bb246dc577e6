/*
 * Settings read from the Settings.xml root element hold the account data and the web-services
 * connection, and Validate checks the connection before an importer or exporter is built.
 */
using System;
using System.Xml.Serialization;

namespace Selletec.ErpLink.NavisionSoap
{
	[Serializable]
    [XmlRoot(ElementName = "Settings")]
    public class Settings<TAccountSettings> : SettingsBase, IAccountSettings<TAccountSettings>
	{
        public TAccountSettings Account { get; set; }
		public WebServicesConnection WebServices { get; set; }

		public void Validate()
		{
			if (WebServices == null)
				throw new InvalidOperationException("\"WebServices\" is missing in the Settings.xml file.");
			// A whitespace-only Url counts as missing.
			if (string.IsNullOrWhiteSpace(WebServices.Url))
				throw new InvalidOperationException("\"Url\" is missing in the Settings.xml file.");
		}
	}
}
