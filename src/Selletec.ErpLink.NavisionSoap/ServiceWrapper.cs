/*
 * Generates a SOAP proxy assembly from the connection settings and reaches its types only through
 * reflection and dynamic calls. Each page is a proxy type named after the page with _Binding
 * appended, inside the generated namespace. InvokeMethod builds a fresh proxy for the page and
 * applies URL decoding, credentials and timeout from the connection, then finds the method by name
 * and invokes it. The other methods create proxy data objects by name and read or write their
 * public properties. When a lookup misses, they log the available names at debug level and then
 * throw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Wraps a web service type and provides operations using the type.
    /// </summary>
    internal class ServiceWrapper
    {
        #region Constants

        private const string SERVICE_NAMESPACE = "Selletec.ErpLink.NavisionSoap.DynamicsNavWS";
        private const string BINDING_TYPE_SUFFIX = "_Binding";

        #endregion

        #region Fields

        /// <summary>
        /// The generated proxy assembly; every type lookup goes through it.
        /// </summary>
        private readonly Assembly _assembly;
        /// <summary>
        /// Assigned only by the public constructor and read by CreateService on every call.
        /// </summary>
        private readonly WebServicesConnection _connection;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a proxy from Web Services and creates the wrapper for it.
        /// </summary>
        public ServiceWrapper(WebServicesConnection connection)
            : this(GenerateProxy(connection))
        {
            // This runs after the chained private constructor has finished, so that constructor
            // and LogBindings must not use _connection.
            _connection = connection;
        }

        /// <summary>
        /// Creates the wrapper.
        /// </summary>
        private ServiceWrapper(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            _assembly = assembly;

            LogBindings();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates instance of the type with the given name.
        /// </summary>
        public object CreateObject(string typeName)
        {
            typeName = SERVICE_NAMESPACE + "." + typeName;
            // A page name such as Customer_Binding becomes
            // Selletec.ErpLink.NavisionSoap.DynamicsNavWS.Customer_Binding.
            // Activator.CreateInstance needs a public parameterless constructor on that type.
            return Activator.CreateInstance(GetType(typeName));
        }

        /// <summary>
        /// Invokes the method with the given name and returns specified result.
        /// </summary>
        public void InvokeWithRef(string pageName, string methodName, ref object obj)
        {
            // The object goes into a one-element array because MethodInfo.Invoke writes a ref
            // parameter's new value back into the array. Reading parameters[0] afterwards hands
            // that value to the caller, and the method's return value is dropped.
            var parameters = new[] { obj };

            _log.InfoFormat("Invoke {0}.{1}", pageName, methodName);
            InvokeMethod(pageName, methodName, parameters);

            obj = parameters[0];
        }

        /// <summary>
        /// Creates service by the page name and invokes the method with the specified name.
        /// </summary>
        public object InvokeMethod(string pageName, string methodName, object[] parameters)
        {
            // A new proxy is created and configured on each call, and nothing is cached between
            // invocations.
            object service = CreateService(pageName);
            // Type.GetMethod with only a name throws AmbiguousMatchException when the proxy has
            // overloads of that name.
            MethodInfo method = GetMethod(methodName, service.GetType());

            try
            {
                return method.Invoke(service, parameters);
            }
            catch (Exception e)
            {
                // Reflection wraps the service's exception in TargetInvocationException;
                // GetBaseException passes the innermost exception to the caller instead.
                throw e.GetBaseException();
            }
        }

        /// <summary>
        /// Sets value of the object property.
        /// </summary>
        public void SetPropertyValue(object obj, string propertyName, object value)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // A null value is rejected, so this method cannot clear a property.
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Type type = obj.GetType();
            PropertyInfo property = GetProperty(propertyName, type, BindingFlags.SetProperty);
            property.SetValue(obj, value, null);

            // Generated proxies mark optional members with a companion bool property named after
            // the member with Specified appended, and XmlSerializer writes the member only when
            // that bool is true. Setting Amount therefore also sets AmountSpecified. Types without
            // such a bool property are left as they are.
            PropertyInfo specifiedPropertyInfo = type.GetProperty(propertyName + "Specified", BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
            if (specifiedPropertyInfo == null || specifiedPropertyInfo.PropertyType != typeof(bool))
            {
                return;
            }

            specifiedPropertyInfo.SetValue(obj, true, null);
        }

        /// <summary>
        /// Returns value of the object property.
        /// </summary>
        public object GetPropertyValue(object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return GetProperty(propertyName, obj.GetType()).GetValue(obj);
        }

        /// <summary>
        /// Returns type of the object property.
        /// </summary>
        public Type GetPropertyType(object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return GetProperty(propertyName, obj.GetType()).PropertyType;
        }

        /// <summary>
        /// Returns the type with the given name.
        /// </summary>
        public Type GetType(string fullTypeName)
        {
            // The lookup needs the full name including the namespace. GetServiceType and
            // CreateObject add the generated namespace, but MethodArgument passes its subType as
            // written.
            Type type = _assembly.GetType(fullTypeName);
            if (type != null)
            {
                return type;
            }

            _log.Debug("Available types: " + string.Join(", ", _assembly.GetExportedTypes().Select(t => t.Name)));

            throw new InvalidOperationException(@"Type was not found. [Name: """ + fullTypeName + @"""]");
        }

        /// <summary>
        /// Returns the service type with the specified name.
        /// </summary>
        public Type GetServiceType(string typeName)
        {
            return GetType(SERVICE_NAMESPACE + "." + typeName);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The logger is static, so it is initialized before any instance constructor runs and
        /// LogBindings can use it.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ServiceWrapper));

        private object CreateService(string pageName)
        {
            dynamic service = CreateObject(pageName + BINDING_TYPE_SUFFIX);

            // Decoding turns escapes such as %20 in the proxy's Url back into characters.
            if (_connection.DecodeServiceUrl)
            {
                service.Url = HttpUtility.UrlDecode(service.Url);
            }

            // A configured user name takes precedence, and default credentials are used only when
            // no user name is set.
            if (!string.IsNullOrEmpty(_connection.Username))
            {
                service.Credentials = new System.Net.NetworkCredential(_connection.Username, _connection.Password, _connection.Domain);
            }
            else if (_connection.UseDefaultCredentials)
            {
                service.UseDefaultCredentials = true;
            }

            // Seconds become milliseconds, e.g. 30 gives 30000. Zero or a negative value keeps the
            // proxy's own timeout.
            if (_connection.TimeoutSec > 0)
            {
                object currentTimeout = service.Timeout;

                service.Timeout = _connection.TimeoutSec * 1000;
                _log.Info(string.Format("Web service timeout updated from {0}ms to {1}ms", currentTimeout, service.Timeout));
            }

            return service;
        }

        private void LogBindings()
        {
            // Lists the binding types in the generated namespace with the suffix removed, e.g.
            // Customer_Binding is logged as Customer.
            var pages = _assembly.GetExportedTypes().Where(type => type.Namespace == SERVICE_NAMESPACE && type.Name.EndsWith(BINDING_TYPE_SUFFIX)).Select(type => type.Name.Replace(BINDING_TYPE_SUFFIX, string.Empty));
            _log.DebugFormat("Available Dynamics NAV pages: {0}", string.Join(", ", pages));
        }

        private static Assembly GenerateProxy(WebServicesConnection connection)
        {
            var proxyGenerator = new WebServiceProxyGenerator();
            return proxyGenerator.GenerateProxy(connection, SERVICE_NAMESPACE);
        }

        private static PropertyInfo GetProperty(string propertyName, Type type, BindingFlags flags = BindingFlags.Default)
        {
            PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | flags);
            if (property != null)
            {
                return property;
            }

            // On a miss, every property name of the type is logged at debug level before the
            // InvalidOperationException is thrown.
            _log.Debug("Available properties: " + string.Join(", ", type.GetProperties().Select(m => m.Name)));

            throw new InvalidOperationException(
                string.Format(@"Type does not contain property. [Property: ""{0}"" Type: ""{1}""]", propertyName, type.Name));
        }

        private static MethodInfo GetMethod(string methodName, Type type)
        {
            MethodInfo method = type.GetMethod(methodName);
            if (method != null)
            {
                return method;
            }

            _log.Debug("Available methods: " + string.Join(", ", type.GetMethods().Select(m => m.Name)));

            throw new InvalidOperationException(string.Format(@"Method not found. [Name: ""{0}""]", methodName));
        }

        #endregion
    }
}
