/*
 * Reads the records of one configured NAV page through the web service wrapper and writes them,
 * serialized as XML without namespaces, to the configured file.
 */
using System;
using System.IO;
using log4net;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Exports all records of a Dynamics NAV page to an XML file.
    /// </summary>
    public class Exporter : IExporter
    {
        #region Fields

        private static readonly ILog _log = LogManager.GetLogger(typeof(Exporter));

        private readonly WebServicesConnection _connection;
        private readonly ExportSettings _settings;

        #endregion

        #region Constructors

        public Exporter(WebServicesConnection connection, ExportSettings settings)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (settings == null)
                throw new ArgumentNullException("settings");

            _connection = connection;
            _settings = settings;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads every record of the page and writes them to the file.
        /// </summary>
        public void Export()
        {
            var service = new ServiceWrapper(_connection);
            // ReadMultiple takes an array of the page's generated "_Filter" type, looked up by
            // name. An empty array sets no filter, and it is passed with a null bookmark key and a
            // set size of 0.
            Array filter = Array.CreateInstance(service.GetServiceType(_settings.Page + "_Filter"), 0);

            _log.InfoFormat("Export {0} to \"{1}\"", _settings.Page, _settings.File);
            object records = service.InvokeMethod(_settings.Page, "ReadMultiple", new object[] { filter, null, 0 });

            // An existing file is overwritten. If the page call throws, the file is not touched.
            File.WriteAllText(_settings.File, XmlHelper.SerializeToXmlWithoutNamespace(records));
        }

        #endregion
    }
}
