/*
 * Runs saved searches for the client and manages their stored criteria. CreateResponse takes each
 * "o" element of the request, maps its class, loads the saved query item by OBID and runs its
 * criteria AML. Each item found is wrapped as a PdmObject2, optionally preloaded, and appended;
 * when none are found, a return element holding NO_OBJECTS_FOUND is written. The other public
 * methods fetch a SavedSearch by label, read its criteria back as PropertyCondition values, or
 * create or update one from properties and conditions. ApplyConditions writes conditions onto an
 * item, and ApplyQuery turns a query result into a list of items.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class ExecuteAction : PdmAction
    {
        public ExecuteAction(global::Aras.IOM.Innovator innovator, XmlElement request, PdmSessionInfo sessionInfo, ref TempFileWriter writer) : base(innovator, request, sessionInfo, ref writer)
        {
        }
        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("Execute.PerformAction", true);
            foreach (XmlNode objectNode in this.RequestElement.SelectNodes("o"))
            {
                // OBID and Class are read from the "a" children whose name attribute has those
                // values.
                string objectId = XmlQuery.GetSingleNodeValue(objectNode, "a[@name=\"OBID\"]");
                this.LogWriter.WriteLine("Execute.PerformAction: OBID=[" + objectId + "]", true);
                string pdmClass = XmlQuery.GetSingleNodeValue(objectNode, "a[@name=\"Class\"]");
                pdmClass = ClassNameMapper.GetMainClass(pdmClass);
                this.LogWriter.WriteLine("Execute.PerformAction: PdmClass=[" + pdmClass + "]", true);
                // Objects whose class maps to an empty string are skipped without producing any
                // response node.
                if (ClassNameMapper.GetMainClass(pdmClass) != "")
                {
                    try
                    {
                        global::Aras.IOM.Item savedQuery = this.Innovator.getItemById(pdmClass, objectId);
                        this.ArasHelper.RequireItem(savedQuery);
                        // Calls this class's ReportItemError, which runs the saved query's
                        // criteria with no parameters and returns the items found. The catch block
                        // calls base.ReportItemError explicitly to report an error item.
                        ICollection<global::Aras.IOM.Item> items = this.ReportItemError(savedQuery);
                        ICollection<PdmObject2> objects = this.CreateObjects(items);
                        if (objects != null && objects.Count > 0)
                        {
                            // Preloading node data for all objects at once is a session option and
                            // happens before any node is appended.
                            if (this.SessionInfo.IsPreLoadPdmNodeData())
                            {
                                ItemLoader.ExpandObjects(this.Innovator, this.SessionInfo, objects);
                            }
                            foreach (PdmObject2 pdmObject in objects)
                            {
                                this.ResponseBuilder.AppendNode(pdmObject, ref this.ResponseElement);
                            }
                        }
                        else
                        {
                            // An empty result is signalled by a return element holding
                            // NO_OBJECTS_FOUND instead of object nodes.
                            XmlElement returnElement = this.ResponseDocument.CreateElement("return");
                            this.ResponseElement.AppendChild(returnElement);
                            XmlText returnText = this.ResponseDocument.CreateTextNode("NO_OBJECTS_FOUND");
                            returnElement.AppendChild(returnText);
                        }
                    }
                    catch (PwbArasCommon.PwbException ex)
                    {
                        // A PwbException carrying an error item is reported as an item error;
                        // otherwise its message is shown as an error. Other exceptions are not
                        // caught here and end the whole request.
                        global::Aras.IOM.Item errorItem = ex.ErrorItem;
                        if (errorItem != null)
                        {
                            base.ReportItemError(errorItem);
                        }
                        else
                        {
                            base.ShowMessage(ex.Message, PwbServerAddin.Base.MessageType.Error);
                        }
                    }
                }
            }
            return this.ResponseFunction;
        }
        /// <summary>
        /// Each item is copied into a local because PdmObject2 takes it by ref, and a foreach
        /// variable cannot be passed by ref.
        /// </summary>
        private ICollection<PdmObject2> CreateObjects(ICollection<global::Aras.IOM.Item> items)
        {
            List<PdmObject2> objects = new List<PdmObject2>(items.Count);
            foreach (global::Aras.IOM.Item entry in items)
            {
                global::Aras.IOM.Item item = entry;
                PdmObject2 pdmObject = new PdmObject2(this.Innovator, this.GetSessionInfo2(), ref item, ref this.LogWriter);
                objects.Add(pdmObject);
            }
            return objects;
        }
        /// <summary>
        /// Looks up a SavedSearch by its label; RequireItem checks the result before it is
        /// returned.
        /// </summary>
        public global::Aras.IOM.Item PerformAction(string label)
        {
            global::Aras.IOM.Item query = this.Innovator.newItem("SavedSearch", "get");
            query.setProperty("label", label);
            global::Aras.IOM.Item result = query.apply();
            this.ArasHelper.RequireItem(result);
            return result;
        }
        /// <summary>
        /// Loads the saved search's criteria AML into a new item. It makes one PropertyCondition
        /// per child of the root, using the child's element name as the property name together with
        /// that property's value and condition.
        /// </summary>
        public ICollection<PropertyCondition> ShowInformation(string label)
        {
            List<PropertyCondition> conditions;
            conditions = new List<PropertyCondition>();
            global::Aras.IOM.Item savedQuery = this.PerformAction(label);
            if (savedQuery != null && !savedQuery.isError())
            {
                global::Aras.IOM.Item criteria = this.Innovator.newItem();
                this.LogWriter.WriteLine("Execute.GetSavedQuery -> SavedQueryItem.getProperty(\"criteria\") (AML):", true);
                this.LogWriter.WriteLine(savedQuery.getProperty("criteria"), true);
                criteria.loadAML(savedQuery.getProperty("criteria"));
                foreach (XmlNode propertyNode in criteria.dom.DocumentElement.ChildNodes)
                {
                    PropertyCondition condition = new PropertyCondition(propertyNode.Name, criteria.getProperty(propertyNode.Name), criteria.getPropertyCondition(propertyNode.Name));
                    conditions.Add(condition);
                }
            }
            return conditions;
        }
        /// <summary>
        /// The criteria item's type is read back from the itname property, so itname must be among
        /// the supplied properties. The conditions are written onto the criteria item, and its
        /// string form is stored as the criteria property before the add is applied.
        /// </summary>
        public global::Aras.IOM.Item CreateSavedSearch(string label, IDictionary<string, string> properties, ICollection<PropertyCondition> conditions)
        {
            global::Aras.IOM.Item savedSearch = this.Innovator.newItem("SavedSearch", "add");
            savedSearch.setProperty("label", label);
            foreach (KeyValuePair<string, string> property in properties)
            {
                savedSearch.setProperty(property.Key, property.Value);
            }
            global::Aras.IOM.Item criteria = this.Innovator.newItem(savedSearch.getProperty("itname"), "get");
            this.ApplyConditions(conditions, ref criteria);
            savedSearch.setProperty("criteria", criteria.ToString());
            global::Aras.IOM.Item result = savedSearch.apply();
            // A null or error result is raised as a PwbException.
            if (result == null || result.isError())
            {
                throw new PwbArasCommon.PwbException("Error creating SavedQuery", "");
            }
            return result;
        }
        public ICollection<global::Aras.IOM.Item> ReportItemError(global::Aras.IOM.Item savedQuery)
        {
            return this.ExecuteSavedQueryWithParams(savedQuery, null);
        }
        /// <summary>
        /// Each parameter overwrites the criteria property of the same name before the query runs.
        /// With null parameters the stored criteria run unchanged.
        /// </summary>
        public ICollection<global::Aras.IOM.Item> ExecuteSavedQueryWithParams(global::Aras.IOM.Item savedQuery, ICollection<PropertyPair> parameters)
        {
            global::Aras.IOM.Item criteria = this.Innovator.newItem();
            this.LogWriter.WriteLine("Execute.ExecuteSavedQuery -> SavedQuery.getProperty(\"criteria\") (AML):", true);
            this.LogWriter.WriteLine(savedQuery.getProperty("criteria"), true);
            criteria.loadAML(savedQuery.getProperty("criteria"));
            if (parameters != null)
            {
                foreach (PropertyPair parameter in parameters)
                {
                    criteria.setProperty(parameter.Name(), parameter.Value());
                }
            }
            return this.ApplyQuery(criteria);
        }
        public ICollection<global::Aras.IOM.Item> QueryItems(string itemType, ICollection<PropertyCondition> conditions)
        {
            global::Aras.IOM.Item query = this.Innovator.newItem(itemType, "get");
            this.ApplyConditions(conditions, ref query);
            return this.ApplyQuery(query);
        }
        /// <summary>
        /// Loads the saved search by label and throws a PwbException on error. It copies the
        /// properties onto the search and rebuilds its criteria, with the new conditions written
        /// over the stored ones. Finally it locks the item and applies an update.
        /// </summary>
        public global::Aras.IOM.Item UpdateSavedSearch(string label, IDictionary<string, string> properties, ICollection<PropertyCondition> conditions)
        {
            global::Aras.IOM.Item query = this.Innovator.newItem("SavedSearch", "get");
            query.setProperty("label", label);
            global::Aras.IOM.Item result = query.apply();
            if (result.isError())
            {
                throw new PwbArasCommon.PwbException("SavedSearchr: " + label + " does not exist", "");
            }
            foreach (KeyValuePair<string, string> property in properties)
            {
                result.setProperty(property.Key, property.Value);
            }
            global::Aras.IOM.Item criteria = this.Innovator.newItem();
            this.LogWriter.WriteLine("Execute.UpdateSavedQuery -> Result.getProperty(\"criteria\") (AML):", true);
            this.LogWriter.WriteLine(result.getProperty("criteria"), true);
            criteria.loadAML(result.getProperty("criteria"));
            // The type is taken from the loaded result, not from the query item.
            criteria.setType(result.getProperty("itname"));
            this.ApplyConditions(conditions, ref criteria);
            result.setProperty("criteria", criteria.ToString());
            this.ArasHelper.LockItem(this.Innovator, result);
            return result.apply("update");
        }
        /// <summary>
        /// Casting to PropertyPair reaches the base Name(), which returns the property name; Name()
        /// on a PropertyCondition returns the condition. PropertyCondition("p","v","like")
        /// therefore sets p to v with condition like.
        /// </summary>
        private void ApplyConditions(ICollection<PropertyCondition> conditions, ref global::Aras.IOM.Item query)
        {
            foreach (PropertyCondition condition in conditions)
            {
                query.setProperty(((PropertyPair)condition).Name(), condition.Value());
                query.setPropertyCondition(((PropertyPair)condition).Name(), condition.Name());
            }
        }
        /// <summary>
        /// An error result with code "0" is returned as an empty list rather than raised; any other
        /// error goes to RequireItem.
        /// </summary>
        private List<global::Aras.IOM.Item> ApplyQuery(global::Aras.IOM.Item query)
        {
            global::Aras.IOM.Item result = query.apply();
            if (result.isError() && result.getErrorCode() == "0")
            {
                return new List<global::Aras.IOM.Item>(0);
            }
            this.ArasHelper.RequireItem(result);
            List<global::Aras.IOM.Item> items;
            // A collection is copied item by item by index; a single item becomes a one-element
            // list.
            if (result.isCollection())
            {
                items = new List<global::Aras.IOM.Item>(result.getItemCount());
                for (int index = 0; index < result.getItemCount(); index++)
                {
                    items.Add(result.getItemByIndex(index));
                }
            }
            else
            {
                items = new List<global::Aras.IOM.Item>(1);
                items.Add(result);
            }
            return items;
        }
        /// <summary>
        /// A name and value pair, read and set through same-named method overloads.
        /// </summary>
        public class PropertyPair
        {
            private string name;
            private string value;
            public PropertyPair(string name, string value)
            {
                this.name = name;
                this.value = value;
            }
            [System.Runtime.CompilerServices.SpecialName]
            public string Name()
            {
                return this.name;
            }
            [System.Runtime.CompilerServices.SpecialName]
            public void Name(string name)
            {
                this.name = name;
            }
            [System.Runtime.CompilerServices.SpecialName]
            public string Value()
            {
                return this.value;
            }
            [System.Runtime.CompilerServices.SpecialName]
            public void Value(string value)
            {
                this.value = value;
            }
        }
        /// <summary>
        /// Name() is hidden with new, so it returns the condition only through a PropertyCondition
        /// reference. Through a PropertyPair reference, the property name comes back instead.
        /// </summary>
        public class PropertyCondition : PropertyPair
        {
            private string condition;
            [System.Runtime.CompilerServices.SpecialName]
            public new string Name()
            {
                return this.condition;
            }
            [System.Runtime.CompilerServices.SpecialName]
            public new void Name(string condition)
            {
                this.condition = condition;
            }
            /// <summary>
            /// The name and value go to the base pair, and the condition is kept in this class.
            /// </summary>
            public PropertyCondition(string name, string value, string condition) : base(name, value)
            {
                this.condition = condition;
            }
        }
    }
}
