/*
 * Runs one import program from start to finish. It configures log4net only if nothing else has
 * configured it, then deserializes Settings.xml from the program's base directory into TSettings.
 * It sets up a fresh error report and the shared ServiceAgent for the settings' account, then acts
 * on the first argument. "import" loads each later argument as an XML order and passes it to the
 * importer from CreateImporter, wrapping the whole batch in Open and Close when that importer is
 * an ISession. "export" runs one exporter from CreateExporter for each configured export. A failed
 * file or export is logged and the loop goes on; any failure, or any message left in the report,
 * sets the exit code to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using log4net.Config;
using log4net.Repository;
using Selletec.ErpLink.Common;

namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// Starts an import program: reads its settings and runs the command given on the command line.
    /// </summary>
    public abstract class ProgramBase<TSettings, TAccountSettings>
        where TSettings : SettingsBase, IAccountSettings<TAccountSettings>, new()
        where TAccountSettings : AccountSettings
    {
        #region Constants

        private const string SETTINGS_FILE_NAME = "Settings.xml";
        private const string USAGE = "Usage: import <order.xml>... | export";

        #endregion

        #region Fields

        private static readonly ILog _log = LogManager.GetLogger(typeof(ProgramBase<,>));

        #endregion

        #region Properties

        protected TSettings Settings { get; private set; }
        protected ErrorReport Report { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the command of the arguments and sets the exit code to 1 when anything failed.
        /// </summary>
        public void Start(ImportProgram program, string[] args, bool waitForKey)
        {
            ILoggerRepository repository = LogManager.GetRepository(typeof(ProgramBase<,>).Assembly);
            // A configuration made elsewhere is left untouched; otherwise BasicConfigurator sends
            // the log to the console.
            if (!repository.Configured)
            {
                BasicConfigurator.Configure(repository);
            }

            _log.InfoFormat("Starting {0} import program {1}.", program, GetType().Assembly.GetName().Version);

            bool succeeded;
            try
            {
                // The order matters here, because ServiceAgent.Current is built from
                // Settings.Account. If the settings file is missing or cannot be deserialized, the
                // catch below logs it and Report stays as it was.
                Settings = ReadSettings();
                Report = new ErrorReport();
                ServiceAgent.Current = new ServiceAgent(Settings.Account);

                succeeded = Run(args);
            }
            catch (Exception err)
            {
                _log.Error(err.Message, err);
                succeeded = false;
            }

            // On a first call Report is still null when reading the settings failed, so this block
            // is skipped and the exit code comes from the caught failure alone.
            if (Report != null)
            {
                Report.Messages.ToList().ForEach(message => _log.Error(message));
                // Messages other code added to the report fail the run even when Run returned
                // true. For example, all imports succeed but the report holds 2 messages, so
                // succeeded becomes false and the exit code is 1.
                succeeded &= Report.Messages.Count == 0;
            }

            Environment.ExitCode = succeeded ? 0 : 1;

            if (waitForKey)
            {
                Console.WriteLine("Press Enter to exit.");
                Console.ReadLine();
            }
        }

        #endregion

        #region Protected Methods

        protected abstract Xml.IImporter CreateImporter();

        protected abstract IExporter CreateExporter(ExportSettings settings);

        #endregion

        #region Private Methods

        private static TSettings ReadSettings()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE_NAME);
            _log.InfoFormat("Reading settings from \"{0}\".", path);

            using (var reader = File.OpenRead(path))
            {
                return (TSettings)new XmlSerializer(typeof(TSettings)).Deserialize(reader);
            }
        }

        private bool Run(string[] args)
        {
            string command = args.FirstOrDefault();

            // "import" needs at least one file and "export" takes no further argument. Anything
            // else, including no arguments at all (FirstOrDefault gives null), logs the usage and
            // fails.
            if (command == "import" && args.Length > 1)
            {
                return Import(args.Skip(1));
            }

            if (command == "export" && args.Length == 1)
            {
                return Export();
            }

            _log.Error(USAGE);
            return false;
        }

        private bool Import(IEnumerable<string> files)
        {
            Xml.IImporter importer = CreateImporter();
            var session = importer as ISession;
            // Open is called once before all files and Close once after them. If CreateImporter or
            // Open throws, the exception goes up to Start and no file is imported.
            session?.Open();

            bool succeeded = true;
            foreach (string file in files)
            {
                try
                {
                    var order = new XmlDocument();
                    // A file that is missing or not well-formed fails only itself; the remaining
                    // files are still imported.
                    order.Load(file);

                    string salesOrderNumber = importer.Import(order);
                    _log.InfoFormat("Import of \"{0}\" finished. [SalesOrderNo: \"{1}\"]", file, salesOrderNumber);
                }
                catch (Exception err)
                {
                    _log.Error(string.Format("Import of \"{0}\" failed: {1}", file, err.Message), err);
                    succeeded = false;
                }
            }

            // Close is reached even when every file failed, because the loop catches each failure.
            session?.Close();
            return succeeded;
        }

        private bool Export()
        {
            bool succeeded = true;
            // An empty Exports list does nothing and counts as success.
            foreach (ExportSettings export in Settings.Exports)
            {
                try
                {
                    CreateExporter(export).Export();
                    _log.InfoFormat("Export of \"{0}\" to \"{1}\" finished.", export.Page, export.File);
                }
                catch (Exception err)
                {
                    _log.Error(string.Format("Export of \"{0}\" failed: {1}", export.Page, err.Message), err);
                    succeeded = false;
                }
            }

            return succeeded;
        }

        #endregion
    }
}
