/*
 * Runs saved searches whose ids arrive in the request and writes each item found into the
 * response; it also offers helpers to read, create, update and run saved searches and ad-hoc
 * queries. PerformAction loads each requested item by class and OBID and runs the AML stored in
 * its criteria property through ExecuteSavedQuery and ExecuteQuery. It then wraps the results as
 * PdmObject instances and hands them to the response factory. AddUpdateCriteriaToItem turns
 * criteria lists into item properties with conditions. A PwbException for one requested item is
 * reported as a user message and does not stop the remaining items.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras = Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
  class Execute : PdmAction
  {
    /// <summary>
    /// A property name with a search value and no condition. ExecuteSavedQuery uses these to set
    /// values on top of the stored criteria.
    /// </summary>
    public class CriteriaValue
    {
      private string _PropertyName;
      private string _SearchValue;

      public CriteriaValue(string propertyName, string searchValue)
      {
        _PropertyName = propertyName;
        _SearchValue = searchValue;
      }

      public string PropertyName
      {
        get { return this._PropertyName; }
        set { this._PropertyName = value; }
      }
      public string SearchValue
      {
        get { return this._SearchValue; }
        set { this._SearchValue = value; }
      }
    }

    /// <summary>
    /// Adds the condition that AddUpdateCriteriaToItem passes to setPropertyCondition for the same
    /// property.
    /// </summary>
    public class Criteria : CriteriaValue
    {
      private string _Condition;

      public string Condition
      {
        get { return this._Condition; }
        set { this._Condition = value; }
      }
      public Criteria(string propertyName, string searchValue, string condition) : base(propertyName, searchValue)
      {
        this._Condition = condition;
      }
    }

    public Execute(Aras.Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj,
      ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    { }

    public override XmlResponseStringInfo PerformAction()
    {
      _Log.WriteLine("Execute.PerformAction", true);
      // Each child o element names one query item through its OBID and Class attribute values.
      foreach (XmlNode objNode in this._RequestFunctionElement.SelectNodes("o"))
      {
        String OBID = _XmlUtilObj.GetNodeValueByXPath(objNode, "a[@name=\"OBID\"]");
        _Log.WriteLine("Execute.PerformAction: OBID=[" + OBID + "]", true);
        String PdmClass = _XmlUtilObj.GetNodeValueByXPath(objNode, "a[@name=\"Class\"]");
        PdmClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
        _Log.WriteLine("Execute.PerformAction: PdmClass=[" + PdmClass + "]", true);
        // The class has already been reduced to its main class. A request whose main class is
        // empty is skipped without any message.
        if (_PdmNodeUtilObj.GetPdmMainClass(PdmClass) != "")
        {
          try
          {
            Aras.Item queryItem = this._Innovator.getItemById(PdmClass, OBID);
            _ArasUtilObj.CheckItem(queryItem);

            ICollection<Aras.Item> resultItems = this.ExecuteSavedQuery(queryItem);
            ICollection<PdmObject> resultObjs = this.GetResultObjectList(resultItems);
            // An empty result writes a return element with the text NO_OBJECTS_FOUND in place of
            // objects.
            if ((resultObjs != null) && (resultObjs.Count > 0))
            {
              // When preloading is enabled, node data for all results is loaded in one step before
              // each result is turned into XML.
              if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
              {
                _ExpandUtilObj.PreLoadNodeData(this._Innovator, this._PdmSessionInfoObj, resultObjs);
              }
              foreach (PdmObject iPdmObject in resultObjs)
              {
                _ResponseFactory.GetXmlElement(iPdmObject, ref _ResponseFunctionXmlElement);
              }
            }
            else
            {
              XmlElement returnElement = this._ResponseXmlDoc.CreateElement("return");
              this._ResponseFunctionXmlElement.AppendChild(returnElement);
              XmlText returnTextNode = this._ResponseXmlDoc.CreateTextNode("NO_OBJECTS_FOUND");
              returnElement.AppendChild(returnTextNode);
            }
          }
          catch (PwbException pwbEx)
          {
            // Only PwbException is caught here. A message built from its error item is preferred;
            // otherwise its text is used. Other exceptions propagate out of PerformAction.
            Aras.Item errorItem = pwbEx.ErrorItem;
            if (errorItem != null)
            {
              this.AddErrorMessageToUser(errorItem);
            }
            else
            {
              this.AddMessageToUser(pwbEx.Message, MessageType.Error);
            }
          }
        }
      }
      return this._XmlResponseStringInfoObj;
    }

    /// <summary>
    /// Wraps each result item in a PdmObject, keeping the order, using the session info from
    /// GetSessionInfo.
    /// </summary>
    private ICollection<PdmObject> GetResultObjectList(ICollection<Aras.Item> ResultItems)
    {
      List<PdmObject> resultObjectList = new List<PdmObject>(ResultItems.Count);

      foreach (Aras.Item item in ResultItems)
      {
        Aras.Item resultInnovatorItem = item;
        PdmObject itemObj = new PdmObject(_Innovator, GetSessionInfo(), ref resultInnovatorItem, ref this._Log);
        resultObjectList.Add(itemObj);
      }

      return resultObjectList;
    }

    /// <summary>
    /// Fetches the SavedSearch whose label equals QueryName and passes the result through CheckItem
    /// before returning it.
    /// </summary>
    public Aras.Item GetSavedQueryItem(string QueryName)
    {
      Aras.Item savedQueryItem = this._Innovator.newItem("SavedSearch", "get");
      savedQueryItem.setProperty("label", QueryName);
      Aras.Item queryResult = savedQueryItem.apply();
      _ArasUtilObj.CheckItem(queryResult);
      return queryResult;
    }

    /// <summary>
    /// Rebuilds a criteria list from the stored criteria AML. Each child node of the loaded item's
    /// root element becomes one Criteria with that node's name, value and condition. The list is
    /// empty when the lookup yields null or an error.
    /// </summary>
    public ICollection<Criteria> GetSavedQuery(string QueryName)
    {
      List<Criteria> queryCriteria = new List<Criteria>();
      Aras.Item queryResult = this.GetSavedQueryItem(QueryName);
      if ((queryResult != null) && (!queryResult.isError()))
      {
        Aras.Item searchItem = this._Innovator.newItem();
        _Log.WriteLine("Execute.GetSavedQuery -> SavedQueryItem.getProperty(\"criteria\") (AML):", true);
        _Log.WriteLine(queryResult.getProperty("criteria"), true);
        searchItem.loadAML(queryResult.getProperty("criteria"));
        foreach (XmlNode attrNode in searchItem.dom.DocumentElement.ChildNodes)
        {
          Criteria searchCriteria = new Criteria(attrNode.Name, searchItem.getProperty(attrNode.Name), 
            searchItem.getPropertyCondition(attrNode.Name));
          queryCriteria.Add(searchCriteria);
        }
      }
      return queryCriteria;
    }

    /// <summary>
    /// Creates a SavedSearch labelled QueryName. The criteria item takes its type from the itname
    /// property, and only QueryAttributes can set that here. The criteria are stored as the AML
    /// string of a get item, and a null or error result throws.
    /// </summary>
    public Aras.Item SaveQuery(string QueryName, IDictionary<string, string> QueryAttributes, ICollection<Criteria> InputCriteria)
    {
      Aras.Item savedSearchItem = this._Innovator.newItem("SavedSearch", "add");
      savedSearchItem.setProperty("label", QueryName);

      foreach (KeyValuePair<string, string> valuePair in QueryAttributes)
      {
        savedSearchItem.setProperty(valuePair.Key, valuePair.Value);
      }

      Aras.Item queryCriteriaItem = this._Innovator.newItem(savedSearchItem.getProperty("itname"), "get");
      AddUpdateCriteriaToItem(InputCriteria, ref queryCriteriaItem);
      savedSearchItem.setProperty("criteria", queryCriteriaItem.ToString());
      Aras.Item result = savedSearchItem.apply();
      if ((result == null) || result.isError())
      {
        throw new PwbException("Error creating SavedQuery", "");
      }
      return result;
    }

    /// <summary>
    /// Runs the stored criteria with no values set on top.
    /// </summary>
    public ICollection<Aras.Item> ExecuteSavedQuery(Aras.Item SavedQuery)
    {
      return this.ExecuteSavedQuery(SavedQuery, null);
    }

    /// <summary>
    /// Each input value is set on the loaded criteria item. Only values are set, and no condition
    /// is given for these entries.
    /// </summary>
    public ICollection<Aras.Item> ExecuteSavedQuery(Aras.Item SavedQuery, ICollection<CriteriaValue> InputCriteria)
    {
      Aras.Item savedSearchCriteriaItem = this._Innovator.newItem();
      _Log.WriteLine("Execute.ExecuteSavedQuery -> SavedQuery.getProperty(\"criteria\") (AML):", true);
      _Log.WriteLine(SavedQuery.getProperty("criteria"), true);
      savedSearchCriteriaItem.loadAML(SavedQuery.getProperty("criteria"));

      if (InputCriteria != null)
      {
        foreach (CriteriaValue criteria in InputCriteria)
        {
          savedSearchCriteriaItem.setProperty(criteria.PropertyName, criteria.SearchValue);
        }
      }
      return this.ExecuteQuery(savedSearchCriteriaItem);
    }

    /// <summary>
    /// Builds a get item of the given type from the criteria and runs it without storing anything.
    /// </summary>
    public ICollection<Aras.Item> ExecuteAdHocQuery(string ItemType, ICollection<Criteria> InputCriteria)
    {
      Aras.Item adHocCriteriaItem = this._Innovator.newItem(ItemType, "get");
      AddUpdateCriteriaToItem(InputCriteria, ref adHocCriteriaItem);
      return this.ExecuteQuery(adHocCriteriaItem);
    }

    /// <summary>
    /// Throws if the label lookup returns an error. Attributes and criteria are merged into the
    /// existing search, and the criteria item type is reset from itname. The search item is then
    /// locked and applied with the update action.
    /// </summary>
    public Aras.Item UpdateSavedQuery(string QueryName, IDictionary<string, string> QueryAttributes, ICollection<Criteria> InputCriteria)
    {
      Aras.Item savedSearchPickItem = this._Innovator.newItem("SavedSearch", "get");
      savedSearchPickItem.setProperty("label", QueryName);
      Aras.Item savedSearchItem = savedSearchPickItem.apply();
      if (savedSearchItem.isError())
      {
        throw new PwbException("SavedSearchr: " + QueryName + " does not exist", "");
      }
      foreach (KeyValuePair<string, string> valuePair in QueryAttributes)
      {
        savedSearchItem.setProperty(valuePair.Key, valuePair.Value);
      }
      Aras.Item savedSearchCriteriaItem = this._Innovator.newItem();
      _Log.WriteLine("Execute.UpdateSavedQuery -> Result.getProperty(\"criteria\") (AML):", true);
      _Log.WriteLine(savedSearchItem.getProperty("criteria"), true);
      savedSearchCriteriaItem.loadAML(savedSearchItem.getProperty("criteria"));
      savedSearchCriteriaItem.setType(savedSearchItem.getProperty("itname"));

      AddUpdateCriteriaToItem(InputCriteria, ref savedSearchCriteriaItem);

      savedSearchItem.setProperty("criteria", savedSearchCriteriaItem.ToString());
      _ArasUtilObj.LockItem(_Innovator, savedSearchItem);
      return savedSearchItem.apply("update");
    }

    /// <summary>
    /// InputCriteria must not be null. Each entry sets a value and its condition; a later entry
    /// with the same property name replaces an earlier one.
    /// </summary>
    private void AddUpdateCriteriaToItem(ICollection<Criteria> InputCriteria, ref Aras.Item ItemObj)
    {
      foreach (Criteria criteria in InputCriteria)
      {
        ItemObj.setProperty(criteria.PropertyName, criteria.SearchValue);
        ItemObj.setPropertyCondition(criteria.PropertyName, criteria.Condition);
      }
    }

    /// <summary>
    /// An error with code 0 is treated as "no items found" and gives an empty list; any other error
    /// goes to CheckItem. A collection is split into its items by index, and a single item becomes
    /// a one-element list.
    /// </summary>
    private ICollection<Aras.Item> ExecuteQuery(Aras.Item ItemObject)
    {
      Aras.Item queryResult = ItemObject.apply();
      if (queryResult.isError() && queryResult.getErrorCode() == "0")
      {
        return new List<Aras.Item>(0);
      }
      _ArasUtilObj.CheckItem(queryResult);

      List<Aras.Item> resultItems;
      if (queryResult.isCollection())
      {
        resultItems = new List<Aras.Item>(queryResult.getItemCount());
        for (int i = 0; i < queryResult.getItemCount(); i++)
        {
          resultItems.Add(queryResult.getItemByIndex(i));
        }
      }
      else
      {
        resultItems = new List<Aras.Item>(1);
        resultItems.Add(queryResult);
      }
      return resultItems;
    }
  }
}
