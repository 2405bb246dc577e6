/*
 * Builds one component definition from an XML element, and the element's tag becomes the component
 * name. An optional Search child is turned into SearchParameters. The Create, Update and Get
 * children each supply a list of Field definitions parsed from their child elements. A missing
 * section yields an empty list, so CanCreate and CanUpdate are false when their section is absent
 * or has no child elements. SearchParameters stays null when there is no Search child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Selletec.ErpLink.NavisionSoap
{
    /// <summary>
    /// Represents component with search parameters and fields.
    /// </summary>
    internal class Component
    {
        #region Constants

        private const string CREATE_ELEMENT_NAME = "Create";
        private const string SEARCH_ELEMENT_NAME = "Search";
        private const string GET_ELEMENT_NAME = "Get";
        private const string UPDATE_ELEMENT_NAME = "Update";

        #endregion

        #region Properties

        public string Name { get; }
        public SearchParameters SearchParameters { get; }
        public List<Field> RetrievedFields { get; }
        public List<Field> UpdateEntityFields { get; }
        public List<Field> CreateEntityFields { get; }

        public bool CanCreate => CreateEntityFields.Any();
        public bool CanUpdate => UpdateEntityFields.Any();

        #endregion

        #region Constructors

        public Component(XmlNode element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            Name = element.Name;

            var searchNode = element[SEARCH_ELEMENT_NAME];
            // The component name is passed to SearchParameters as the fallback for its expected
            // type.
            SearchParameters = searchNode != null ? new SearchParameters(searchNode, Name) : null;

            CreateEntityFields = GetFields(element[CREATE_ELEMENT_NAME]);
            UpdateEntityFields = GetFields(element[UPDATE_ELEMENT_NAME]);
            RetrievedFields = GetFields(element[GET_ELEMENT_NAME]);
        }

        private static List<Field> GetFields(XmlNode rootElement)
        {
            if (rootElement == null)
            {
                return new List<Field>();
            }

            return rootElement.ChildNodes.OfType<XmlElement>().Select(Field.Parse).ToList();
        }

        #endregion
    }
}
