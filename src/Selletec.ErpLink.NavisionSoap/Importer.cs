using Selletec.ErpLink.Xml;
using System;
using System.Collections;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Selletec.ErpLink.Common;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Imports each child element of the order as a component: searched for, created when not
    /// found, updated, then its fields stored as variables for later components. Open must run
    /// before Import.
    /// </summary>
    public class Importer : IImporter, ISession
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(Importer));

		private const string SALES_ORDER_NUMBER_KEY = "SalesOrderNo";
		private const string CUSTOMER_NUMBER_KEY_PREFIX = "SaveCustomerNo:";

		private readonly WebServicesConnection _connection;
		private readonly ErrorReport _report;

		private Dictionary<string, object> _variables;
		private ServiceWrapper _service;

		/// <summary>
		/// Null until a component stores a SalesOrderNo variable.
		/// </summary>
		private string SalesOrderNumber { get { object r; _variables.TryGetValue(SALES_ORDER_NUMBER_KEY, out r); return (string)r; } }

        public Importer(WebServicesConnection connection, ErrorReport report)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			if (report == null)
				throw new ArgumentNullException("report");

			_connection = connection;
			_report = report;
		}

		public void Open()
		{
			// Import uses the service created here, so Open must run first.
			_service = new ServiceWrapper(_connection);
		}

		public void Close()
		{
		}

        public string Import(XmlDocument order)
		{
			if (order == null)
				throw new ArgumentNullException("order");
			if (order.DocumentElement == null)
				throw new ArgumentException("Document element not exists", "order");

			// A new dictionary per order; within one order a variable name can be stored only
			// once, as Dictionary.Add throws on a repeated name.
			_variables = new Dictionary<string, object>();

            // Components run in document order, so one can only use variables stored by those
            // before it.
            order.DocumentElement.ChildNodes.OfType<XmlElement>().ToList().ForEach(Process);

			return SalesOrderNumber;
		}
		
        private void Process(XmlNode element)
		{
			Component component = new Component(element);

			try
			{
				Process(component);
			}
			catch (Exception err)
			{
				// Before SalesOrderNo is stored, an error ends this order's import; after it, the
				// remaining components still run and the error goes to the report.
				if (SalesOrderNumber == null)
					throw;

				_report.Add("Import error in \"" + component.Name + "\" after sales order \"" + SalesOrderNumber + "\" was created: " + err.Message);

				_log.Error(err);
			}
		}

		private void Process(Component component)
		{
			_log.Info(string.Format("Importing {0}", component.Name));

			// Search gives null when the component has no search or finds nothing; then it is
			// created if allowed.
			object obj = Search(component.Name, component.SearchParameters)
				?? Create(component);

			// A component that is neither found nor creatable is required, so its absence stops
			// the component.
			if (obj == null)
				throw new InvalidOperationException(
					string.Format("Required component was not found. [SearchString: \"{0}\"]", 
					GetComponentSearchString(component.Name, component.SearchParameters)));

			// Update may replace obj with the record the service returns, and fields are read from
			// that.
			obj = Update(obj, component);

			StoreFields(obj, component.RetrievedFields);

			_log.Info(string.Format("Import of \"{0}\" finished.", component.Name));
		}

		/// <summary>
		///     Invokes specified search method and gets resulting object
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="parameters"></param>
		/// <returns>Result of search or null</returns>
		private object Search(string entity, SearchParameters parameters)
		{
			if (parameters == null)
				return null;

			_log.InfoFormat("Search: {0}", GetComponentSearchString(entity, parameters));
			object resultSet = _service.InvokeMethod(entity, parameters.MethodName, parameters.GetArguments(_variables, _service));
			// The whole result is serialized only when the search asks for it; otherwise only
			// whether one was found is logged.
			_log.InfoFormat("Result: {0}", parameters.WriteToLog ? GetObjectForLog(resultSet) : (resultSet != null).ToString());

			resultSet = PrepareSearchResult(resultSet, parameters.ResultAction);
			// Checked after FetchFirst, so ExpectedType names the item type, not the array type.
			CheckSearchResult(resultSet, parameters.ExpectedType);

			return resultSet;
		}

		/// <summary>
		///     Creates object of requested type with specified fields
		/// </summary>
		/// <param name="component"></param>
		/// <returns>Object of requested type or null</returns>
		private object Create(Component component)
		{
			if (!component.CanCreate)
				return null;

			object obj = CreateEntityWithFields(component.Name, component.CreateEntityFields);
			// Passed by reference, so obj is replaced by the record the service returns.
			_service.InvokeWithRef(component.Name, "Create", ref obj);

			return obj;
		}

		/// <summary>
		///     Update fields of object with specified fields
		/// </summary>
		/// <param name="component"></param>
		private object Update(object obj, Component component)
		{
			if (!component.CanUpdate)
				return obj;

			component.UpdateEntityFields.ForEach(f => SetEntityField(obj, f));
			_service.InvokeWithRef(component.Name, "Update", ref obj);

			return obj;
		}

		private void StoreFields(object obj, List<Field> fields)
		{
			fields.ForEach(field => StoreField(obj, field));
		}

		/// <summary>
		///     Stores object's field value into a storage, either <code>Variables</code> or saved customer numbers dictionary
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		private void StoreField(object obj, Field field)
		{
			if (field.ArrayIndex != null)
			{
				StoreArrayItemFields(obj, field, field.ArrayIndex.Value);
				return;
			}

			StoreVariable(field.Variable, GetEntityValue(obj, field));
		}

		/// <summary>
		///     Gets property value of an object. The name of the property is specified in the field's <code>Name</code>.
		///     The value can be <code>null</code>.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		/// <returns></returns>
		private object GetEntityValue(object obj, Field field)
		{
			object value = _service.GetPropertyValue(obj, field.Name);
			_log.InfoFormat("Get {0}.{1}: {2}", obj.GetType().Name, field.Name, value != null ? value.ToString() : "<null>");
			return value;
		}

		private void StoreArrayItemFields(object obj, Field field, int index)
		{
			// Called only to throw when the property is not an array.
			GetArrayItemType(obj, field);
			// A null array counts as empty, so any index then fails the range check.
			object[] array = (object[])_service.GetPropertyValue(obj, field.Name) ?? new object[] { };

			if (index >= array.Length)
				throw new InvalidOperationException(string.Format
					("Array field index out of range. [Field: \"{0}\" Index: {1} Length: {2}]", field.Name, index, array.Length));

			_log.InfoFormat("Get {0}.{1}[{2}]", obj.GetType().Name, field.Name, index);

			StoreFields(array[index], field.Items);
		}

		/// <summary>
		/// Write data to variable
		/// </summary>
		/// <param name="variableName"></param>
		/// <param name="value"></param>
		private void StoreVariable(string variableName, object value)
		{
			// A non-null value for "SaveCustomerNo:<contactId>" goes to the service instead of the
			// variables; a null value is stored under the full name.
			if (value != null)
			{
				string savedCustomerContactId = GetSavedCustomerContactId(variableName);
				if (savedCustomerContactId != null)
				{
                    SaveCustomerNumber(savedCustomerContactId, value.ToString());
					return;
				}
			}

			_variables.Add(variableName, value);
		}

		/// <summary>
		///     Creates new object and sets all the fields for it
		/// </summary>
		/// <param name="componentName"></param>
		/// <param name="fields"></param>
		/// <returns></returns>
		private object CreateEntityWithFields(string componentName, List<Field> fields)
		{
			object obj = _service.CreateObject(componentName);
			fields.ForEach(f => SetEntityField(obj, f));
			return obj;
		}

		/// <summary>
		///     Sets an objects field
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		private void SetEntityField(object obj, Field field)
		{
			if (field.ArrayIndex != null)
			{
				UpdateArrayField(obj, field, field.ArrayIndex.Value);
				return;
			}

			SetEntityFieldValue(obj, field, GetFieldValue(obj, field));
		}

		private object GetFieldValue(object obj, Field field)
		{
			Type fieldType = _service.GetPropertyType(obj, field.Name);
			return field.GetValue(fieldType, _variables);
		}

		/// <summary>
		///     Sets object property value by its name
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		/// <param name="value"></param>
		private void SetEntityFieldValue(object obj, Field field, object value)
		{
			// A null value leaves the property as the service object has it.
			if (value == null)
				return;

			_log.InfoFormat("Set {0}.{1} = \"{2}\"", obj.GetType().Name, field.Name, value);
			_service.SetPropertyValue(obj, field.Name, value);
		}

		private void UpdateArrayField(object obj, Field field, int index)
		{
			_log.InfoFormat("Set {0}.{1}[{2}]", obj.GetType().Name, field.Name, index);
			object element = GetArrayElement(obj, field, index);

			field.Items.ForEach(f => SetEntityField(element, f));
		}

		/// <summary>
		///     Gets value of array in object with specified index.
		///     Optionally specified array will be expanded if necessary.
		///     There will be new item created with specified index value if it not exists.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		private object GetArrayElement(object obj, Field field, int index)
		{
			object[] array = (object[])_service.GetPropertyValue(obj, field.Name) ?? new object[] { };

			// Index below the length sets fields of the existing item; index equal to it appends
			// one; e.g. with 2 items index 2 appends, index 3 throws.
			if (field.ArrayIndex < array.Length)
				return array[index];

			if (field.ArrayIndex > array.Length)
				throw new InvalidOperationException(string.Format
					("Can not access array item with specified index. [Field: \"{0}\" Index: {1}]", field.Name, index));

			return ExpandArray(obj, field, array);
		}

		/// <summary>
		///     Expands field array to store an additional item with specified index.
		///     Can only expand array to max size equal to index's value.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		/// <param name="array"></param>
		/// <returns></returns>
		private object ExpandArray(object obj, Field field, object[] array)
		{
			Type itemType = GetArrayItemType(obj, field);
			object newItem = _service.CreateObject(itemType.Name);
			ArrayList newArray = new ArrayList(array) { newItem };

			_log.InfoFormat("Insert new {0}.{1} [Count: \"{2}\"]", obj.GetType().Name, field.Name, newArray.Count);
			// ToArray(itemType) builds an array of the property's element type; a plain object[]
			// would not fit the typed property.
			_service.SetPropertyValue(obj, field.Name, newArray.ToArray(itemType));

			return newItem;
		}

		/// <summary>
		///     Gets item type of the array property
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="field"></param>
		/// <returns></returns>
		private Type GetArrayItemType(object obj, Field field)
		{
			Type arrayType = _service.GetPropertyType(obj, field.Name);

			if (!arrayType.IsArray)
				throw new InvalidOperationException(
					string.Format("Corresponding property is not an array. [Field: \"{0}\" Type: \"{1}\"]",
					field.Name, arrayType.Name));

			return arrayType.GetElementType();
		}

		private static string GetSavedCustomerContactId(string variableName)
		{
			// "SaveCustomerNo:C001" gives contact id "C001"; the prefix match is case-sensitive.
			return !variableName.StartsWith(CUSTOMER_NUMBER_KEY_PREFIX) 
								? null 
								: variableName.Substring(CUSTOMER_NUMBER_KEY_PREFIX.Length);
		}

        private static void SaveCustomerNumber(string contactId, string customerNumber)
		{
			// An empty customer number is neither sent nor stored as a variable.
			if (!string.IsNullOrEmpty(customerNumber))
				ServiceAgent.Current.SaveCustomerNumber(contactId, customerNumber);
		}

		private string GetComponentSearchString(string name, SearchParameters searchParameters)
		{
			if (searchParameters == null)
				return null;

			return string.Format("{0}.{1}( {2} )", name, searchParameters.MethodName, searchParameters.GetMethodArgumentsString(_variables, _service));
		}

		/// <summary>
		/// Get keeps the result as is; FetchFirst takes the first array item, null for an empty
		/// array, and throws for a non-array.
		/// </summary>
		private static object PrepareSearchResult(object result, SearchResultAction resultAction)
		{
			if (result == null)
				return null;

			switch (resultAction)
			{
				case SearchResultAction.Get:
					return result;
				case SearchResultAction.FetchFirst:
					object[] objects = result as object[];

					if (objects == null)
						throw new InvalidOperationException(
							string.Format("FetchFirst over search result failed: object is not an array. [Type: \"{0}\"]",
							result.GetType().Name));

					if (objects.Length == 0)
						return null;

					return objects[0];
			}

			throw new InvalidOperationException(
				string.Format("Action over search result is not supported. [Action: \"{0}\"]", resultAction));
		}

		private static void CheckSearchResult(object result, string expectedTypeName)
		{
			if (result == null)
				return;
			string actualTypeName = result.GetType().Name;
			// Only the short type name is compared, case-sensitively.
			if (!actualTypeName.Equals(expectedTypeName, StringComparison.Ordinal))
				throw new InvalidOperationException(
					string.Format("Type of search result is unexpected. [ActualType: \"{0}\", ExpectedType: \"{1}\" ]", actualTypeName, expectedTypeName));
		}

		private static string GetObjectForLog(object obj)
		{
			return obj == null ? "<null>" : XmlHelper.SerializeToXmlWithoutNamespace(obj);
		}
	}
}
