/*
 * Entry point for the Navision web-services link: it hands startup to the base class and builds
 * the importer or exporter from the validated connection settings.
 */
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.NavisionSoap
{
	public class Program : ProgramBase<Settings<AccountSettings>, AccountSettings>
	{
		static void Main(string[] args)
		{
			new Program().Start(ImportProgram.Navision, args, false);
		}

		protected override Xml.IImporter CreateImporter()
		{
			// Throws before anything is built if WebServices or its Url is missing.
			Settings.Validate();
			return new Importer(Settings.WebServices, Report);
		}

		protected override IExporter CreateExporter(ExportSettings settings)
		{
			Settings.Validate();
			return new Exporter(Settings.WebServices, settings);
		}
	}
}
