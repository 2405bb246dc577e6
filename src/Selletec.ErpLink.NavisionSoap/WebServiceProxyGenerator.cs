/*
 * Builds a client proxy assembly at run time. It discovers the documents published at the
 * connection's URL and gives each WSDL description and XML schema to a ServiceDescriptionImporter.
 * The importer turns them into a code graph in the given namespace, which the C# code provider
 * compiles in memory.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.Web.Services.Description;
using System.Web.Services.Discovery;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.CSharp;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Generates client proxies for the web services that Dynamics NAV publishes.
    /// </summary>
    internal class WebServiceProxyGenerator
    {
        #region Fields

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(WebServiceProxyGenerator));

        #endregion

        #region Public Methods

        /// <summary>
        /// Discovers the services of the connection and compiles their proxies into an assembly in memory.
        /// </summary>
        public Assembly GenerateProxy(WebServicesConnection connection, string namespaceName)
        {
            var discovery = new DiscoveryClientProtocol();
            // Called before DiscoverAny so that the discovery requests carry whatever Authenticate
            // sets on the protocol.
            connection.Authenticate(discovery);

            _log.InfoFormat("Discovering web services at \"{0}\"", connection.Url);
            discovery.DiscoverAny(connection.Url);
            // ResolveAll follows the references of the discovery document, so the contracts and
            // schemas it points to end up in Documents.
            discovery.ResolveAll();

            // GenerateProperties makes the generated types expose properties instead of public
            // fields.
            var importer = new ServiceDescriptionImporter { CodeGenerationOptions = CodeGenerationOptions.GenerateProperties };
            foreach (object document in discovery.Documents.Values)
            {
                // Documents of any other kind, such as the discovery document itself, are skipped.
                if (document is ServiceDescription)
                {
                    importer.AddServiceDescription((ServiceDescription)document, null, null);
                }
                else if (document is XmlSchema)
                {
                    importer.Schemas.Add((XmlSchema)document);
                }
            }

            var unit = new CodeCompileUnit();
            unit.Namespaces.Add(new CodeNamespace(namespaceName));
            importer.Import(unit.Namespaces[0], unit);

            using (var provider = new CSharpCodeProvider())
            {
                // These are the assemblies the generated SOAP client code is compiled against.
                // With GenerateInMemory the assembly is reached only through the returned results.
                var parameters = new CompilerParameters(new[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll" }) { GenerateInMemory = true };
                CompilerResults results = provider.CompileAssemblyFromDom(parameters, unit);

                if (results.Errors.HasErrors)
                {
                    // Only errors go into the message; warnings alone never fail the generation.
                    throw new InvalidOperationException("Web service proxy compilation failed: " +
                        string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText)));
                }

                return results.CompiledAssembly;
            }
        }

        #endregion
    }
}
