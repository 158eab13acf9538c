/*
 * Creates configuration expressions and serial-range BOM configuration items in Aras, links them,
 * and attaches expressions to the instance relationships that hang off a multi-quantity structure
 * relation. It also reads those links back into from/to range lists, and enumerates or adds
 * instance relationships keyed by instance name. Every lookup picks either the BOM or the CAD
 * attribute set from the relation's class or type. It then gathers instances either directly from
 * the relation or, when a configuration context is given, by a one-level expansion from the
 * relation's source item. When two instances share a name, the one with the later modified_on
 * wins. All members share the Innovator session, the session settings and the temp log writer, and
 * each step logs through that writer.
 */
using Aras.IOM;
using Mappings;
using PwbArasCommon;
using PwbServerAddin;
using PdmActions;
using PwbServerAddin.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable IDE0007
namespace CadSync
{
  /// <summary>
  /// Stateless apart from the four fields set in the constructor, so one instance can serve any
  /// number of calls within the same session.
  /// </summary>
  internal class ConfigFilterUtil
  {
    /// <summary>
    /// Connection used for every newItem, getItemById and apply call in this class.
    /// </summary>
    private Innovator innovator;
    /// <summary>
    /// Session settings that supply every item type, relationship type and attribute name used
    /// here, so no BOM or CAD names are hard-coded apart from a few literal property names.
    /// </summary>
    private PdmSessionInfo applicationConstants;
    /// <summary>
    /// Log sink for every step, passed by ref into PdmRelation, PdmObject2 and PdmTreeExpander, so
    /// those helpers write to the same log.
    /// </summary>
    private TempFileWriter tempFileWriter;
    /// <summary>
    /// Helper for item creation, relation creation and RequireItem checks, which throw on a bad
    /// result.
    /// </summary>
    private ArasUtil arasUtil;

    /// <summary>
    /// The ArasUtil is built from the same session settings and writer, so its own messages land in
    /// the same log as this class's messages.
    /// </summary>
    public ConfigFilterUtil(Innovator inn, PdmSessionInfo appConst, TempFileWriter trg)
    {
      this.innovator = inn;
      this.applicationConstants = appConst;
      this.tempFileWriter = trg;
      this.arasUtil = new ArasUtil(this.applicationConstants, this.tempFileWriter);
    }

    /// <summary>
    /// Wraps the name and operation text into the ts_name / ts_operation attribute pair and
    /// delegates, so both creation paths end in the same RequireItem check.
    /// </summary>
    public Item CreateConfigExpressionItem(string exprName, string expr)
    {
      // Adding the same key twice would throw, which cannot happen here because the two keys
      // differ.
      IDictionary<string, string> dict = new Dictionary<string, string>();
      dict.Add("ts_name", exprName);
      dict.Add("ts_operation", expr);

      return this.CreateConfigExpressionItemFromAttrs(dict);
    }

    /// <summary>
    /// Creates an item of the configured configuration-expression type from the given attributes;
    /// RequireItem turns a failed create into an exception, so callers always get a usable item
    /// back.
    /// </summary>
    public Item CreateConfigExpressionItemFromAttrs(IDictionary<string, string> attrDict)
    {
      // The empty third argument is passed where CreateSerialRangeItem passes "Serial Range".
      Item exprItem = this.arasUtil.CreateItem(this.innovator,
                                  this.applicationConstants.GetTsConfigurationExpressionName(),
                                  "", attrDict);

      this.arasUtil.RequireItem(exprItem,
     "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedConfigExprItem !", null);
      return exprItem;
    }

    /// <summary>
    /// Converts the integer bounds to strings for the ts_range_from / ts_range_to properties. For
    /// example, from=1 and to=9999 become "1" and "9999", which GetRangeDataFromConfigItem later
    /// parses back with Int32.TryParse.
    /// </summary>
    public Item CreateSerialRangeItem(string itemName, int from, int to)
    {
      string rangeFromStr = from.ToString();
      string rangeToStr = to.ToString();

      // The bounds are stored as given; nothing here checks that from is not greater than to.
      IDictionary<string, string> dict = new Dictionary<string, string>();
      dict.Add("ts_name", itemName);
      dict.Add("ts_range_from", rangeFromStr);
      dict.Add("ts_range_to", rangeToStr);

      return this.CreateSerialRangeConfigItem(dict);
    }

    /// <summary>
    /// Creates the BOM configuration item with "Serial Range" as the extra argument. RequireItem
    /// throws if creation failed, so a returned item is always usable.
    /// </summary>
    public Item CreateSerialRangeConfigItem(IDictionary<string, string> dict)
    {
      Item item = this.arasUtil.CreateItem(this.innovator,
                                  this.applicationConstants.GetTsBomConfigurationName(),
                                  "Serial Range",
                                  dict);
      this.arasUtil.RequireItem(item,
     "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedConfigItem !", null);
      return item;
    }

    /// <param name="configItem"> 
    ///           This will be the configuration item, a BOM config or something in the future. </param>
    public Item CreateExpressionToConfigItemRelation(Item configItem,
      Item configExpr)
    {
      // The item is locked before CreateRelation so the relationship can be added under it. The
      // reassigned reference is then passed by ref and may be replaced by CreateRelation.
      configItem = configItem.lockItem();

      // Create relation with configuration expression of the option as target
      string logMsg;

      // KeepVersion together with the session's create/delete-updates-source setting controls
      // whether adding the relationship touches the source item's version. Any diagnostic text
      // comes back through logMsg.
      Item newlyCreatedRelation = this.arasUtil.CreateRelation(this.innovator, ref configItem, configExpr, "TS_ConfExprBOMConfig", null,
        ArasUtil.VersionMode.KeepVersion, this.applicationConstants.IsCreateDeleteRelsUpdSrcItem(), out logMsg);

      // Only a non-empty log message is written, so a clean creation leaves no extra log line.
      if (!this.arasUtil.IsNullOrEmpty(logMsg))
        this.tempFileWriter.WriteLine("ConfigFilterUtil.CreateConfigExprToConfigItemRelation" +
          " -> LogMsg:[" + logMsg + "]", true);

      // Throws if no relationship came back. The unlock below runs only after a successful
      // creation.
      this.arasUtil.RequireItem(newlyCreatedRelation,
     "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedRelation !", null);
      // The unlocked item replaces the local reference, but the caller's configItem argument is
      // not updated because it is not passed by ref.
      configItem = configItem.unlockItem();
      return newlyCreatedRelation;
    }

    /// <summary>
    /// Builds a bare "update" item with the same type and ID and sets only the
    /// configuration-expression attribute, so no other property of the item is sent. The apply
    /// result is returned unchecked, so any error result reaches the caller as an Item.
    /// </summary>
    public Item UpdateItemProperty(Item item, string new_value)
    {
      Item editItem = this.innovator.newItem(item.getType(), "update");
      editItem.setID(item.getID());

      editItem.setProperty(this.applicationConstants.GetConfigurationExpressionAttribute(), new_value);
      Item actItem = editItem.apply();
      return actItem;
    }


    /// <summary>
    /// Sets a configuration item to two instances.
    /// </summary>
    /// <param name="existingInstanceName"></param>
    /// <param name="newInstanceName"></param>
    /// <param name="cfgExprItemOfExisting"></param>
    public void SetConfigToInstances(string existingInstanceName,
      string newInstanceName,
      Item configItem,
      Item cfgExprItemOfExisting,
      Item cfgExprItem4newIns,
      string configurationCtx)
    {
      // Logs both instance names first, so a failure in the lookup below can still be traced to
      // the requested pair.
      tempFileWriter.WriteLine("ConfigFilterUtil.SetConfigToInstances"
     + " -> ExistingInstanceName:'" + existingInstanceName + "', NewInstanceName:'" + newInstanceName + "'", true);

      // Step 1 -- get instances

      Item existingInstance = null;
      // Both instance variables are filled by GetInstances, which throws if either name is missing
      // from the multi-quantity relation. After that call they are always non-null.
      Item newInstance = null;

      // configItem is treated as the multi-quantity relation item whose instance relationships
      // carry the names.
      this.GetInstances(existingInstanceName, newInstanceName,
       configItem, configurationCtx,
      out existingInstance, out newInstance);

      tempFileWriter.WriteLine("ConfigFilterUtil.SetConfigToInstances"
     + " -> ExistingInstanceItem:'" + existingInstance.getID() + "', NewInstanceItem:'" + newInstance.getID()
     + "' -> ConfigItemForExistingInstance:'" + cfgExprItemOfExisting.getID() + "', ConfigItemForNewInstance:'" + cfgExprItem4newIns?.ToString() + "'", true);

      // Step 2 -- add configuration options to the instances

      this.UpdateItemProperty(existingInstance, cfgExprItemOfExisting.getID());
      // The existing instance is updated before the new one. Each write stores the expression
      // item's ID, which GetRangeConfigInfoOnRelation later reads back with getItemById.
      this.UpdateItemProperty(newInstance, cfgExprItem4newIns.getID());
    }


    /// <summary>
    /// Produces parallel lists in which fromList[i] and toList[i] form one range, with one pair per
    /// related BOM config item. If the instance has no expression reference, or the reference does
    /// not resolve, the result is the single default pair (1, 9999 unless overridden).
    /// </summary>
    public void GetRangeConfigInfoOnRelation(Item selectedItem,
      string instanceName, string configurationCtx,
      out List<int> fromList, out List<int> toList,
      int defaultRangeFrom = 1, int defaultRangeTo = 9999)
    {
      fromList = new List<int>();
      toList = new List<int>();

      // Throws if instanceName is not an instance of the relation, so rel is always a usable
      // instance relationship item.
      Item rel = this.GetRelInstanceItem(instanceName, selectedItem, configurationCtx);

      // ATTENTION
      // Here we use the ID, i think in this case that is OK and we avoid using item_number or something like that 
      // in order to get the configuration expression item.
      string configExprItemKey = rel.getProperty(this.applicationConstants.GetConfigurationExpressionAttribute());

      // Here IsNullOrEmpty marks an unset expression reference, so the default range is used
      // instead of a lookup.
      if (this.arasUtil.IsNullOrEmpty(configExprItemKey))
      {
        // Logs the fallback so that a default range in the result can be told apart from a stored
        // range.
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation" +
          " -> ConfigExprItemKey is null or empty", true);

        fromList.Add(defaultRangeFrom);
        toList.Add(defaultRangeTo);
        return;
      }

      string configExprItemType = "TS_ConfigurationExpression";
      // The lookup uses the literal type name TS_ConfigurationExpression rather than the session
      // setting that CreateConfigExpressionItemFromAttrs uses.
      Item cfgExprItem = this.innovator.getItemById(configExprItemType, configExprItemKey);

      if (cfgExprItem == null)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation" +
          " -> ConfigExprItem == null !", true);

        // Same default pair as the unset case, so callers cannot tell the two fallbacks apart from
        // the lists alone.
        fromList.Add(defaultRangeFrom);
        toList.Add(defaultRangeTo);
        return;
      }

      // Follows TS_ConfExprBOMConfig rows whose source_id is the expression, then loads each
      // related item by its stored type and ID.
      List<Item> relatedConfigItemList = this.GetRelatedItems(cfgExprItem,
        "TS_ConfExprBOMConfig");

      // When an option does not have config items related, then we should stop.
      if (relatedConfigItemList.Count <= 0)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation" +
          " -> no related BOM config items !", true);

        // Unlike a missing expression, an expression with no config items is an error and not a
        // default range.
        throw new PwbArasCommon.PwbException("No related BOM config items !", "");
      }

      foreach (Item relatedConfigItem in relatedConfigItemList)
      {
        // Each related item is checked before its range is read; RequireItem throws on a bad item
        // and stops the whole call.
        this.arasUtil.RequireItem(relatedConfigItem);

        int currentRangeFrom;
        int currentRangeTo;

        // Throws if either bound is not an integer, so a single bad config item aborts the call,
        // and no partial lists reach the caller.
        this.GetRangeDataFromConfigItem(relatedConfigItem, out currentRangeFrom, out currentRangeTo);
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation" +
          " -> current range:'" + currentRangeFrom.ToString() + "' -> '" + currentRangeTo.ToString() + "'", true);

        // Both values are added together so the two lists always stay the same length.
        fromList.Add(currentRangeFrom);
        toList.Add(currentRangeTo);
      }
    }

    /// <summary>
    /// Reads the two range properties written by CreateSerialRangeItem and parses them with
    /// Int32.TryParse. For example, "10" and "20" yield 10 and 20, while an empty or missing value,
    /// or a value such as "1.5", throws a PwbException naming the property.
    /// </summary>
    private void GetRangeDataFromConfigItem(Item configItem,
      out int rangeFrom, out int rangeTo)
    {
      string attrRangeFromStr = "ts_range_from";
      string attrRangeToStr = "ts_range_to";


      // getProperty returns the stored text as is, and both raw strings are logged before parsing
      // so that invalid values show up in the log.
      string rangeFromStr = configItem.getProperty(attrRangeFromStr);
      string rangeToStr = configItem.getProperty(attrRangeToStr);
      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem" +
        " -> , RangeFromStr:'" + rangeFromStr + "', RangeToStr:'" + rangeToStr + "'", true);

      // TryParse rejects null and empty strings as well as text outside the Int32 range, so all of
      // these cases throw.
      if (!Int32.TryParse(rangeFromStr, out rangeFrom))
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem" +
          " -> RangeFromStr:'" + rangeFromStr + "' is not valid !", true);

        throw new PwbArasCommon.PwbException("'" + attrRangeFromStr + "' ('" + rangeFromStr + "') is not valid !", "");
      }

      if (!Int32.TryParse(rangeToStr, out rangeTo))
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem" +
          " -> RangeToStr:'" + rangeToStr + "' is not valid !", true);

        throw new PwbArasCommon.PwbException("'" + attrRangeToStr + "' ('" + rangeToStr + "') is not valid !", "");
      }
    }

    /// <summary>
    /// Queries relType rows by source_id. With returnRel set it returns those relationship rows
    /// themselves; otherwise it loads and returns the item each row's related_id points to, in row
    /// order.
    /// </summary>
    private List<Item> GetRelatedItems(Item item,
      string relType, bool returnRel = false)
    {
      this.arasUtil.RequireItem(item);

      List<Item> relItemList = new List<Item>();

      // Only source_id is set on the query, so every relationship of this type on the item is
      // returned, whatever its related type.
      Item relItemGet = this.innovator.newItem(relType, "get");
      relItemGet.setProperty("source_id", item.getID());
      relItemGet = relItemGet.apply();

      // A null result yields an empty list, which GetRangeConfigInfoOnRelation treats as having no
      // related config items.
      if (relItemGet == null)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRelatedItems" +
          " -> RelatedItems == null", true);

        return relItemList;
      }

      List<Item> srcItemList = new List<Item>();

      // getItemCount gives the number of rows in the apply result, and each row is copied out by
      // index.
      int count = relItemGet.getItemCount();

      for (int i = 0; i < count; i++)
      {
        Item srcItem = relItemGet.getItemByIndex(i);
        srcItemList.Add(srcItem);
      }

      if (returnRel)
        return srcItemList;
      else
      {
        foreach (Item srcItem in srcItemList)
        {
          this.arasUtil.RequireItem(srcItem);

          string relType2;
          string relId;

          // The related item's type is taken from the type attribute on related_id, so rows
          // pointing at different item types each load correctly.
          relType2 = srcItem.getPropertyAttribute("related_id", "type");
          relId = srcItem.getProperty("related_id");
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetRelatedItems" +
            " -> RelatedItemType:'" + relType2 + "', RelatedItemId:'" + relId + "'", true);

          // Each related item is fetched separately, which costs one server call per relationship
          // row.
          Item relItem2 = this.innovator.getItemById(relType2, relId);
          // A related_id that no longer resolves makes RequireItem throw and aborts the whole
          // call.
          this.arasUtil.RequireItem(relItem2);
          relItemList.Add(relItem2);
        }
        return relItemList;
      }
    }

    /// <summary>
    /// Resolves both named instance relationships under one multi-quantity relation. It throws a
    /// PwbException marked 1/2 or 2/2 when the existing or the new name is missing.
    /// </summary>
    private void GetInstances(
      string existingInstanceName,
      string newInstanceName,
      Item multiQtyPdmRelItem,
      string configurationCtx,
      out Item existingInstance,
      out Item newInstance)
    {
      // The "*" arguments are passed for both trailing parameters of the PdmRelation wrapper.
      PdmRelation bdOfExisting = new PdmRelation(innovator, applicationConstants, multiQtyPdmRelItem, true, ref tempFileWriter, "*", "*");
      // GetStaticAttribute is called with the context before the instance map is built, and
      // GetRelInstanceItem does the same on its own wrapper.
      bdOfExisting.GetStaticAttribute(configurationCtx);

      IDictionary<string, ChildPartInstanceInfo> instanceItemListByName = null;

      // The name-to-info map is built here only to validate the names and log their details. Each
      // GetRelInstanceItem call below builds its own map again.
      this.GetInstanceInfoInMultiQuantityRel(bdOfExisting, out instanceItemListByName);

      if (!instanceItemListByName.ContainsKey(existingInstanceName))
        throw new PwbException("ConfigFilterUtil.GetInstanceRelationItems -> instance name '" + existingInstanceName + "' not found in multi quantity relation (1/2) !", "");

      // Each lookup repeats the name check and throws from GetRelInstanceItem if the name has gone
      // missing in between.
      existingInstance = this.GetRelInstanceItem(existingInstanceName,
        multiQtyPdmRelItem, configurationCtx);

      if (!instanceItemListByName.ContainsKey(newInstanceName))
        throw new PwbException("ConfigFilterUtil.GetInstanceRelationItems -> instance name '" + newInstanceName + "' not found in multi quantity relation (2/2) !", "");

      newInstance = this.GetRelInstanceItem(newInstanceName,
        multiQtyPdmRelItem, configurationCtx);

      // Both keys are known to exist at this point, so the indexers cannot throw.
      ChildPartInstanceInfo instaceInfo = instanceItemListByName[existingInstanceName];
      ChildPartInstanceInfo instaceInfo2 = instanceItemListByName[newInstanceName];

      // Revision holds the transformation vector and Configuration2 holds the description, as
      // filled in by GetInstanceInfoInMultiQuantityRel.
      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceRelationItems -> instance 1: '" + existingInstanceName + "' / '" + instaceInfo.Revision + "' / '" + instaceInfo.Configuration2 + "'", true);
      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceRelationItems -> instance 2: '" + newInstanceName + "' / '" + instaceInfo2.Revision + "' / '" + instaceInfo2.Configuration2 + "'", true);

    }

    /// <summary>
    /// Builds a fresh instance map for the relation and returns the Item2 entry stored under
    /// instanceName. It throws if the name is absent or the stored item fails RequireItem.
    /// </summary>
    private Item GetRelInstanceItem(string instanceName,
      Item multiQtyPdmRelItem, string configurationCtx)
    {
      PdmRelation bdOfExisting = new PdmRelation(innovator, this.applicationConstants, multiQtyPdmRelItem, true, ref tempFileWriter, "*", "*");
      bdOfExisting.GetStaticAttribute(configurationCtx);

      IDictionary<string, ChildPartInstanceInfo> instanceItemListByName = null;
      this.GetInstanceInfoInMultiQuantityRel(bdOfExisting, out instanceItemListByName);

      if (!instanceItemListByName.ContainsKey(instanceName))
        throw new PwbException("ConfigFilterUtil.GetRelInstanceItem -> instance name '" + instanceName + "' not found in multi quantity relation !", "");

      // Item2 holds the instance relationship item itself, and on duplicate names it holds the
      // newest one by modified_on.
      Item newInstance = instanceItemListByName[instanceName].Item2;
      this.arasUtil.RequireItem(newInstance);
      return newInstance;
    }

    /// <summary>
    /// Fills a map from instance name to ChildPartInstanceInfo for one multi-quantity relation.
    /// Without a context it reads the relation's own instance relationships; with a context it
    /// takes the configured instances found by expansion. Duplicate names keep the newer item by
    /// modified_on.
    /// </summary>
    public void GetInstanceInfoInMultiQuantityRel(PdmRelation bd,
      out IDictionary<string, ChildPartInstanceInfo> instanceItemListByName,
      bool printDetailedInfo = false, string funcIdStr = "", bool ignoreWhenNoInstanceName = false)
    {
      // The relation's expanded configuration context decides between the direct fetch and the
      // context expansion below.
      string configurationCtx = bd.ExpandedInConfigContext();

      // The map is created before the early return, so callers always receive a non-null, possibly
      // empty, dictionary.
      instanceItemListByName = new Dictionary<string, ChildPartInstanceInfo>();

      string mainClass = string.Empty;
      string subClass = string.Empty;
      bd.GetClassParts(ref mainClass, ref subClass);
      // Because && binds tighter than ||, this returns early in two cases: a document structure
      // whose subclass is not the document-structure subclass, or a design-table relation. In both
      // cases the map stays empty.
      if (mainClass == this.GetTsApplicationConstants().GetDocStructMainClass() && subClass != this.GetTsApplicationConstants().GetDocStructSubClass() ||
          mainClass == this.GetTsApplicationConstants().GetDesignTableRelType()
      )
        return;

      // BOM part structures use the BOM instance class and attributes; every other class uses the
      // CAD ones.
      bool useBomInstanceMode = bd.GetClassName().Equals(this.GetTsApplicationConstants().GetBomPartStructMainClass());

      string instanceRelType = useBomInstanceMode ? this.GetTsApplicationConstants().GetPdmBomInstanceClass() : this.GetTsApplicationConstants().GetPdmCadInstanceClass();

      List<Item> instanceRelItemList = new List<Item>();

      if (this.arasUtil.IsNullOrEmpty(configurationCtx))
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " -> no configuration context", true);

        // fetchRelationships loads the instance relationships onto the current item, and an error
        // result is turned into a PwbException carrying the server's error text.
        Item relResult = ((PdmNodeBase)bd).CurrentItem().fetchRelationships(instanceRelType);
        if (relResult.isError())
          throw new PwbException("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> Result.isError():'" + relResult.getErrorString() + "'", "");

        // The XPath keeps only Relationships children of the chosen instance type, so other
        // relationship types in the result are ignored.
        Item relItems = relResult.getItemsByXPath("//Item/Relationships/Item[@type='" + instanceRelType + "']");
        int relCount = relItems.getItemCount();
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " -> Count: '" + relCount.ToString() + "'", true);

        for (int relIdx = 0; relIdx < relCount; relIdx++)
        {
          instanceRelItemList.Add(relItems.getItemByIndex(relIdx));
        }
      }
      else
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " -> configuration context:'" + configurationCtx + "'", true);

        // The configured lookup keys its result by instance name, but only the values are kept
        // here, because names are re-read below with the mode-specific attribute.
        foreach (var instRelItem in this.GetConfiguredInstanceItemsByContext(((PdmNodeBase)bd).CurrentItem(), configurationCtx))
        {
          instanceRelItemList.Add(instRelItem.Value);
        }
      }

      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
        " -> InstRelItemList.Count:'" + instanceRelItemList.Count.ToString() + "'", true);

      // The attribute names follow the same BOM/CAD switch as instanceRelType, so the names always
      // match the relationship type that was read.
      string cadInstNameAttrName =
        (useBomInstanceMode ? this.GetTsApplicationConstants().GetCadDocInstanceRelation() : this.GetTsApplicationConstants().GetCadInstNameAttr());

      string cadTrafoAttrName =
        (useBomInstanceMode ? this.GetTsApplicationConstants().GetBomInstTrafoAttr() : this.GetTsApplicationConstants().GetCadInstTrafoAttr());

      string cadInstDescAttrName =
        (useBomInstanceMode ? this.GetTsApplicationConstants().GetBomInstDescriptionAttr() : this.GetTsApplicationConstants().GetCadInstDescriptionAttr());

      if (printDetailedInfo)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " ('" + funcIdStr + "') -> UseBomInstance:'" + useBomInstanceMode.ToString() + "'" +
          ", InstanceRelType:'" + instanceRelType + "'" +
          ", CadInstanceNameAttr:'" + cadInstNameAttrName + "'" +
          ", CadTrafoAttr:'" + cadTrafoAttrName + "'" +
          ", CadInstanceDescAttr:'" + cadInstDescAttrName + "'", true);
      }

      int count = instanceRelItemList.Count;

      for (int i = 0; i < count; i++)
      {
        Item instRelItem = instanceRelItemList[i];

        string instanceName = instRelItem.getProperty(cadInstNameAttrName);

        string transformationVector = instRelItem.getProperty(cadTrafoAttrName);
        string instanceDesc = instRelItem.getProperty(cadInstDescAttrName);

        // The short log carries only the name; detailed mode also logs the position, the
        // transformation vector, the description and, for nameless items, the raw XML.
        if (!printDetailedInfo)
        {
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
            " -> CurrentBomInstanceName:'" + instanceName + "'", true);
        }
        else
        {
          string relaown = "";
          // The raw XML is captured only when the name is null or empty, to show what a nameless
          // relationship actually holds.
          if (this.arasUtil.IsNullOrEmpty(instanceName))
          {
            try
            {
              if (instRelItem.node.OuterXml != null)
                relaown = instRelItem.node.OuterXml;
            }
            catch (Exception e)
            {
              // A failure while reading the XML is only logged, and the instance is still
              // processed with an empty XML string.
              tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> exception:'" + e.Message + "'", true);
              tempFileWriter.WriteLine(e.StackTrace, true);
            }
          }
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
               " ('" + funcIdStr + "') -> instance (" + (i + 1).ToString() + "/" + count.ToString() +
          "): '" + instanceName + "' / '" + transformationVector + "' / '" + instanceDesc + "', item:'" + relaown + "'", true);
        }
        // Only a null name counts as missing here; an empty name is stored under the empty-string
        // key. With ignoreWhenNoInstanceName the item is skipped; otherwise the call throws.
        if (instanceName == null)
        {
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
         " -> instance name is null !", true);

          string errorMsg = "The instance name is null";

          if (ignoreWhenNoInstanceName)
          {
            this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
           " -> ignoring this instance here", true);
          }
          else
            throw new PwbException(errorMsg, "");
        }
        else if (instanceItemListByName.ContainsKey(instanceName))
        {
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
            " -> the dictionary already contains key", true);

          ChildPartInstanceInfo instanceInfoInDict = instanceItemListByName[instanceName];

          // If the stored entry has no Item2, the new item is dropped without any comparison.
          if (instanceInfoInDict.Item2 != null)
          {
            Item previousInstItem = instanceInfoInDict.Item2;
            // The new item replaces the stored one only when its modified_on string sorts after
            // the stored one; equal stamps keep the first item seen.
            if (this.ExistingItemIsOlder(previousInstItem, instRelItem))
            {
              this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
             " -> ModifiedOnNew > ModifiedOnExisting, replacing the instance", true);

              ChildPartInstanceInfo instanceInfo = instanceItemListByName[instanceName];
              // The item, the description (in Configuration2) and the transformation vector (in
              // Revision) are replaced together, so the entry never mixes data from two items.
              instanceInfo.Item2 = instRelItem;
              instanceInfo.Configuration2 = instanceDesc;
              instanceInfo.Revision = transformationVector;
              // The updated info is written back under the same key.
              instanceItemListByName[instanceName] = instanceInfo;


            }
            else
            {
              this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
               " -> ModifiedOnNew <= ModifiedOnExisting, not replacing the instance", true);
            }
          }
        }
        else
        {
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " -> the dictionary does not contain the key yet", true);

          // The constructor receives the name, the vector and the description, and Item2 is set
          // right after, so every new entry carries its relationship item.
          ChildPartInstanceInfo instanceInfo = new ChildPartInstanceInfo(instanceName, transformationVector, instanceDesc, this.applicationConstants);
          instanceInfo.Item2 = instRelItem;

          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
            " -> adding the key to the dictionary", true);
          instanceItemListByName.Add(instanceName, instanceInfo);
        }
      }

      // The final map is logged with each name's PartNumber, as computed by ChildPartInstanceInfo.
      foreach (var kv in instanceItemListByName)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel" +
          " -> '" + kv.Key + "' -> '" + kv.Value.PartNumber + "'", true);
      }
    }

    /// <summary>
    /// Creates one instance relationship under the multi-quantity relation and registers it with
    /// the wrapper. It returns null when checkIfAlreadyExists finds the name already present.
    /// instanceName is by ref because a configured pre-processing method may rename it.
    /// </summary>
    public Item AddInstanceToMultiQuantityRel(ref string instanceName, string trafoVector, string instanceDesc,
      PdmRelation bd, bool checkIfAlreadyExists = true,
      IDictionary<string, string> relInfo = null,
      string drivenNameAttr = null,
      string replacesId = null,
      string driven = null)
    {
      if (checkIfAlreadyExists)
      {
        // The dictionary returned by IsLockedByUser2 is keyed by instance name, as
        // GetConfiguredInstanceItems also relies on, so a matching key means the instance already
        // exists.
        if (bd.IsLockedByUser2().ContainsKey(instanceName))
          return null;
      }

      this.tempFileWriter.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel -> adding instance '" + instanceName + "' " +
        "to '" + bd.GetClassName() + " relation':'" +
        bd.GetClassPath(false) + ".", true);

      // The BOM attribute set is the default, and every class other than the BOM part structure
      // switches to the CAD set below.
      string instRelType = this.applicationConstants.GetPdmBomInstanceClass();
      string instItemName = this.applicationConstants.GetCadDocInstanceRelation();
      string cadInstTrafoAttr = this.applicationConstants.GetBomInstTrafoAttr();
      string cadInstDescAttr = this.applicationConstants.GetBomInstDescriptionAttr();

      string drivenAttr = null;

      if (bd.GetClassName() != applicationConstants.GetBomPartStructMainClass())
      {
        instRelType = this.applicationConstants.GetPdmCadInstanceClass();
        instItemName = this.applicationConstants.GetCadInstNameAttr();
        cadInstTrafoAttr = this.applicationConstants.GetCadInstTrafoAttr();
        cadInstDescAttr = this.applicationConstants.GetCadInstDescriptionAttr();
        // The driven attribute exists only in CAD mode, so drivenNameAttr is ignored for BOM part
        // structures.
        drivenAttr = this.applicationConstants.GetInst2DProdRelIdAttr();
      }

      // Dictionary.Add throws if two of the configured attribute names are the same string.
      IDictionary<string, string> genarateItemRelInfo = new Dictionary<string, string>();
      genarateItemRelInfo.Add(instItemName, instanceName);
      genarateItemRelInfo.Add(cadInstTrafoAttr, trafoVector);
      genarateItemRelInfo.Add(cadInstDescAttr, instanceDesc);

      if (!string.IsNullOrEmpty(drivenAttr) && !string.IsNullOrEmpty(drivenNameAttr))
        genarateItemRelInfo.Add(drivenAttr, drivenNameAttr);

      // The part-family instance name is added in both modes whenever driven is non-empty.
      if (!string.IsNullOrEmpty(driven))
        genarateItemRelInfo.Add(this.applicationConstants.GetPartFamilyInstanceNameAttr(), driven);

      Item newlyCreadedRelItem = null;

      // Check if a rel change method should be called
      if (bd.GetClassName() != this.applicationConstants.GetBomPartStructMainClass())
      {
        // The optional pre-processing method runs only for non-BOM relations and only when the
        // setting is non-empty.
        string customRelChangeMethod = this.applicationConstants.GetPreProcRelInstCreAttrsMethod();


        if (!string.IsNullOrEmpty(customRelChangeMethod))
        {
          Item method = this.arasUtil.CreateMethodItem(customRelChangeMethod);

          // ClearAttributes and Lock are called on the wrapper while the method's inputs are being
          // filled, before the relationship is created.
          method.setPropertyItem("SourceItem", ((PdmNodeBase)bd.ClearAttributes()).CurrentItem());
          method.setPropertyItem("TargetItem", ((PdmNodeBase)bd.Lock()).CurrentItem());
          method.setPropertyItem("RelationItem", ((PdmNodeBase)bd).CurrentItem());

          PwbServerAddin.PwbServerApi pwbServerApi = new PwbServerAddin.PwbServerApi(method, null, null);
          // The current identifying attribute values are passed as one string, so the method can
          // see the instance names already in use.
          method.setProperty("InstanceNames", pwbServerApi.StringListToString(bd.GetIdentifyingAttributeValues()));

          Item neededAttrsItem = this.arasUtil.DialogAttrsDictionaryToItem(this.innovator, genarateItemRelInfo);

          method.setPropertyItem("InputPdmAttrs", neededAttrsItem);
          // The session state's name is passed under the configured key.
          method.setProperty(this.applicationConstants.GetConfigurationItemNameKey(),
            this.applicationConstants.GetSessionData().SessionState.Name);
          Item afterMethodResult = method.apply();

          // The method must return an item; RequireItem throws otherwise, and the whole add is
          // aborted before any relationship is created.
          this.arasUtil.RequireItem(afterMethodResult);
          // The method's result fully replaces the attribute dictionary, so attributes it leaves
          // out are not sent to CreateRelation2.
          genarateItemRelInfo = this.arasUtil.DialogAttrsItemToDictionary(afterMethodResult);

          if (genarateItemRelInfo.ContainsKey(instItemName))
          {
            // When GetAttributes() is null, GetChangedAttributes is called with an empty
            // dictionary first, and Add is then called on GetAttributes().
            if (bd.GetAttributes() == null)
              bd.GetChangedAttributes(new Dictionary<string, string>());

            // The wrapper's attributes record the returned name as the key and the caller's
            // original name as the value.
            bd.GetAttributes().Add(genarateItemRelInfo[instItemName], instanceName);
            // Reflect the instance name which was given from the UI to the return value. 
            instanceName = genarateItemRelInfo[instItemName];
          }
        }
      }

      // Any exception from creating or registering the relationship is rethrown as a PwbException
      // naming the instance and the relation class, with the inner message appended.
      try
      {

        // The final attribute set and relInfo are passed to CreateRelation2 with version mode
        // Unspecified.
        newlyCreadedRelItem = bd.CreateRelation2(null, instRelType, genarateItemRelInfo,
          ArasUtil.VersionMode.Unspecified, relInfo, null, null);

        // Registering the new item under its final name lets later existence checks in this
        // wrapper see the new instance.
        bd.AddInstanceItem(instanceName, newlyCreadedRelItem);
      }
      catch (PwbException e)
      {
        throw new PwbException("Could not add instance '" + instanceName + "' to '" + bd.GetClassName() + "' relation. (" + e.Message + ")", "");
      }
      catch (Exception e)
      {
        throw new PwbException("Could not add instance '" + instanceName + "' to '" + bd.GetClassName() + "' relation. (" + e.Message + ")", "");
      }

      ((PdmNodeBase)bd).Lock();

      // The replace notification runs only when a method is configured, a relationship was created
      // and replacesId is given.
      string notifyMsDog = this.applicationConstants.GetProcessReplaceInstance();
      if (!this.arasUtil.IsNullOrEmpty(notifyMsDog) && newlyCreadedRelItem != null
        && !string.IsNullOrEmpty(replacesId))
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel" +
          " -> InstanceName:'" + instanceName + "', ReplacesId:'" + replacesId + "'", true);

        IDictionary<string, string> msDogDict = new Dictionary<string, string>();
        msDogDict.Add("InstanceName", instanceName);
        msDogDict.Add("ReplacesId", replacesId);

        PdmNodeUtil afForMsDog = new PdmNodeUtil();
        try
        {
          // The named server method receives only InstanceName and ReplacesId, and all of the
          // other optional arguments are passed as null.
          Item afEvalMsDogResultState = afForMsDog.CallCustomServerMethodWithDialogsInternal(this.innovator, this.applicationConstants, this.tempFileWriter, this.arasUtil,
          notifyMsDog, msDogDict, null, null, null, null, null, null, null, null);
          this.arasUtil.RequireItem(afEvalMsDogResultState);
        }
        catch (Exception e)
        {
          // A failed notification is only logged, so the new relationship is still returned to the
          // caller.
          this.tempFileWriter.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel" +
            " -> caught error while trying to call '" + notifyMsDog + "': '"
            + e.Message + "'", true);
          this.tempFileWriter.WriteLine(e.StackTrace, true);


        }
      }
      return newlyCreadedRelItem;
    }

    /// <summary>
    /// Derives the instance name attribute and the relationship type from the relation's type,
    /// which throws for unsupported types, and then delegates to the configured-instance lookup.
    /// </summary>
    public IDictionary<string, Item> GetConfiguredInstanceItemsByContext(Item multiQtyPdmRelItem,
      string configurationCtx)
    {
      string instanceNameAttr = "";
      string instanceRelationType = "";

      GetInstanceNameAndRelType(multiQtyPdmRelItem,
        ref instanceNameAttr, ref instanceRelationType);

      return this.GetConfiguredInstanceItems(multiQtyPdmRelItem, instanceNameAttr, instanceRelationType, configurationCtx);
    }

    /// <summary>
    /// Finds the instances visible under configurationCtx by expanding the relation's source item
    /// one level and locating the same relation by ID in the expansion. The name attribute used for
    /// keys is derived again from the relation type, so the passed name attribute and relationship
    /// type are only logged here.
    /// </summary>
    public IDictionary<string, Item> GetConfiguredInstanceItems(Item multiQtyPdmRelItem,
      string instanceNameAttr, string instanceRelationType, string configurationCtx)
    {
      IDictionary<string, Item> instanceDict = new Dictionary<string, Item>();

      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
        " -> InstanceNameAttr:'" + instanceNameAttr + "'" +
        ", InstanceRelationType:'" + instanceRelationType + "'" +
        ", ConfigurationContext:'" + configurationCtx + "'", true);

      string multiQtyRelTypeStr = multiQtyPdmRelItem.getType();
      string multiQtyRelIdStr = multiQtyPdmRelItem.getID();

      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
    " -> MultiQtyRelTypeStr:'" + multiQtyRelTypeStr + "', MultiQtyRelIdStr:'" + multiQtyRelIdStr + "'", true);

      // The source item's ID and type come from the source_id property and its type attribute, and
      // RequireItem below throws if the item cannot be loaded.
      string sourceIdStr = multiQtyPdmRelItem.getProperty("source_id");
      string sourceTypeStr = multiQtyPdmRelItem.getPropertyAttribute("source_id", "type");

      this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
        " -> SourceId:'" + sourceIdStr + "', SourceType:'" + sourceTypeStr + "'", true);

      Item sourceItem = this.innovator.getItemById(sourceTypeStr, sourceIdStr);
      this.arasUtil.RequireItem(sourceItem);

      PdmObject2 bdConfigCtxWorker = new PdmObject2(this.innovator, this.applicationConstants, ref sourceItem, ref tempFileWriter);
      PdmTreeExpander expTgtWorker = new PdmTreeExpander(this.innovator, this.applicationConstants, bdConfigCtxWorker, ref this.tempFileWriter);
      // A single level is enough because only the direct relations of the source item need to be
      // searched.
      expTgtWorker.SetNumberOfLevels(1);

      // The expansion is limited to the multi-quantity relation's own type and runs within the
      // given context.
      expTgtWorker.LeftToRightExpand(sourceIdStr, sourceTypeStr, multiQtyRelTypeStr, "", "", configurationCtx, "",
        "", "", null);

      IDictionary<string, PdmRelationGroup> slctdMultiQuantRels = expTgtWorker.GetExpandedRelations();

      PdmRelation multiQtyPdmRel = null;

      bool foundMultiQuantRel = false;
      foreach (KeyValuePair<string, PdmRelationGroup> expEntryKV in slctdMultiQuantRels)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
          " -> ExpandTargetEntry.Key:'" + expEntryKV.Key + "'", true);

        foreach (PdmRelation mqRel in expEntryKV.Value.Relations)
        {
          // Relations are matched by ID, and the search stops at the first match.
          if (((PdmNodeBase)mqRel).CurrentItem().getID().Equals(multiQtyRelIdStr))
          {
            this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
              " -> '" + mqRel.ExpandedInConfigContext() + "' (before)", true);

            multiQtyPdmRel = mqRel;

            // GetStaticAttribute is called with the relation's own expanded context before its
            // instances are read.
            multiQtyPdmRel.GetStaticAttribute(mqRel.ExpandedInConfigContext());
            this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
              " -> '" + mqRel.ExpandedInConfigContext() + "' / '" +
              multiQtyPdmRel.ExpandedInConfigContext() + "' (after)", true);
            foundMultiQuantRel = true;
            break;
          }
        }
        if (foundMultiQuantRel)
          break;
      }

      // When the relation is not part of the configured expansion, the result is an empty
      // dictionary and not an error.
      if (multiQtyPdmRel != null)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
          " -> MultiQtyPdmRel != null" +
          " -> MultiQtyPdmRel.ExpandedInConfigurationContext:'" + multiQtyPdmRel.ExpandedInConfigContext() + "'", true);

        string instanceNameAttrName = multiQtyRelTypeStr.Equals(this.GetTsApplicationConstants().GetBomPartStructMainClass()) ? this.GetTsApplicationConstants().GetCadDocInstanceRelation() : this.GetTsApplicationConstants().GetCadInstNameAttr();

        // Dictionary.Add throws on a null name or on a name seen twice, so two configured
        // instances with the same name abort the call.
        foreach (Item item in multiQtyPdmRel.IsLockedByUser2().Values)
        {
          string instanceName = item.getProperty(instanceNameAttrName);
          this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
            " -> adding InstanceName:'" + instanceName + "'", true);
          instanceDict.Add(instanceName, item);
        }
      }
      else
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems" +
          " -> MultiQtyPdmRel == null", true);
      }

      return instanceDict;
    }

    /// <summary>
    /// Same dispatch as GetConfiguredInstanceItemsByContext, but it ends in GetInstanceItems, which
    /// falls back to a direct query when there is no context.
    /// </summary>
    public IDictionary<string, Item> GetInstanceItemsByContext(
      Item multiQtyPdmRelItem, string configurationCtx)
    {
      string instanceNameAttr = "";
      string instanceRelationType = "";

      GetInstanceNameAndRelType(multiQtyPdmRelItem,
        ref instanceNameAttr, ref instanceRelationType);

      return this.GetInstanceItems(multiQtyPdmRelItem, instanceNameAttr, instanceRelationType, configurationCtx);
    }

    /// <summary>
    /// With a non-empty context, BOM and document structures go through the configured lookup. Any
    /// other type, or an empty context, gets a direct query by source_id, where duplicate names
    /// keep the newer item.
    /// </summary>
    public IDictionary<string, Item> GetInstanceItems(
      Item multiQtyPdmRelItem, string instanceNameAttr, string instanceRelationType, string configurationCtx)
    {
      string instanceRelType = multiQtyPdmRelItem.getType();

      if (instanceRelType.Equals(this.applicationConstants.GetBomPartStructMainClass())
        || instanceRelType.Equals(this.applicationConstants.GetDocStructMainClass()))
      {
        if (!this.arasUtil.IsNullOrEmpty(configurationCtx))
        {
          return this.GetConfiguredInstanceItems(multiQtyPdmRelItem, instanceNameAttr, instanceRelationType, configurationCtx);
        }
      }

      IDictionary<string, Item> instanceDict = new Dictionary<string, Item>();

      // Every exception inside the try is logged as a missing relationship type, and the
      // dictionary is returned with whatever it held at that point.
      try
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
          " -> MultiQtyRelItem.getID():'" + multiQtyPdmRelItem.getID() + "'" +
          ", InstanceNameAttr:''" + instanceNameAttr + "'" +
          ", InstanceRelationType:'" + instanceRelationType + "'", true);

          Item relItemGet = this.innovator.newItem(instanceRelationType, "get");
          relItemGet.setProperty("source_id", multiQtyPdmRelItem.getID());
          // apply replaces the query item with the server result, which holds the matching
          // instance relationships.
          relItemGet = relItemGet.apply();

          if (relItemGet == null)
          {
            this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
            " -> RelatedItems == null !", true);

            return instanceDict;
          }

          int count = relItemGet.getItemCount();

          for (int i = 0; i < count; i++)
          {
            Item relInstItem = relItemGet.getItemByIndex(i);
            // A bad row makes RequireItem throw, which is caught below, so the rows collected so
            // far are still returned.
            this.arasUtil.RequireItem(relInstItem);

            string instanceName = relInstItem.getProperty(instanceNameAttr);

            this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
              " -> " + (i + 1).ToString() + "/" + count.ToString() + ": '" + instanceName + "'", true);

            // IsNullOrEmpty is treated here as "no usable name": the relation's own ID becomes
            // the key, so nameless instances never collide with each other and are never dropped.
            if (this.arasUtil.IsNullOrEmpty(instanceName))
            {
              instanceName = relInstItem.getID();
              this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
                " -> no instance name, using ID:'" + instanceName + "'", true);
            }

            if (!instanceDict.ContainsKey(instanceName))
            {
              instanceDict.Add(instanceName, relInstItem);
            }
            else
            {
              this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
                " -> instance name '" + instanceName + "' already exists !", true);

              Item previousInstItem = instanceDict[instanceName];

              // Same rule as in GetInstanceInfoInMultiQuantityRel: the later modified_on string
              // wins, and a tie keeps the earlier row.
              if (this.ExistingItemIsOlder(previousInstItem, relInstItem))
              {
                this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
                  " -> ModifiedOnNew > ModifiedOnExisting, replacing the instance", true);

                instanceDict[instanceName] = relInstItem;
              }
              else
              {
                this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
                  " -> ModifiedOnNew <= ModifiedOnExisting, not replacing the instance", true);
              }

            }
          }

      }
      catch (Exception)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceItems" +
          " -> instance relation of type: '" + instanceRelationType + "' was not found!", true);
      }

      return instanceDict;
    }

    /// <summary>
    /// Returns true when the new item's modified_on sorts after the stored item's, using
    /// culture-aware string comparison. Timestamps in the same fixed-width format therefore order
    /// by time.
    /// </summary>
    private bool ExistingItemIsOlder(Item previousInstItem, Item relInstItem)
    {
      bool result = false;

      this.arasUtil.RequireItem(previousInstItem);
      this.arasUtil.RequireItem(relInstItem);

      // Both values are read as raw strings, and no date parsing takes place.
      string modOnPrevious = previousInstItem.getProperty("modified_on");
      string modOnNew = relInstItem.getProperty("modified_on");

      this.tempFileWriter.WriteLine("ConfigFilterUtil.ExistingItemIsOlder" +
        " -> ModifiedOnNew:'" + modOnNew +
        "', ModifiedOnExisting:'" + modOnPrevious + "'", true);

      // A non-null string always compares greater than null, so a stored item without modified_on
      // is replaced by any new item that has one. A null modOnNew makes this call throw.
      if (modOnNew.CompareTo(modOnPrevious) > 0)
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.ExistingItemIsOlder" +
          " -> ModifiedOnNew > ModifiedOnExisting, ExistingItemIsOlder = 'true'", true);
        result = true;
      }
      else
      {
        this.tempFileWriter.WriteLine("ConfigFilterUtil.ExistingItemIsOlder" +
          " -> ModifiedOnNew <= ModifiedOnExisting, ExistingItemIsOlder = 'false'", true);
      }

      return result;
    }

    /// <summary>
    /// Accepts only the BOM part structure and the document structure and throws for anything else.
    /// It yields the BOM instance name attribute and class for the former, and the CAD ones for the
    /// latter.
    /// </summary>
    private void GetInstanceNameAndRelType(Item multiQtyPdmRelItem,
      ref string instanceNameAttr, ref string instanceRelationType)
    {
      String multiQtyRelType = multiQtyPdmRelItem.getType();

      if (!multiQtyRelType.Equals(this.applicationConstants.GetBomPartStructMainClass()) &&
    !multiQtyRelType.Equals(this.applicationConstants.GetDocStructMainClass()))
      {
        tempFileWriter.WriteLine("ConfigFilterUtil.GetInstanceNameAndRelType" +
         " -> '" + multiQtyRelType + "' != '" + this.applicationConstants.GetBomPartStructMainClass() +
         "' || '" + this.applicationConstants.GetDocStructMainClass() + "' !", true);

        throw new PwbException("ConfigFilterUtil.GetInstanceNameAndRelType" +
          " -> relation type '" + multiQtyRelType + "' is not supported !", "");
      }


      // The BOM values are set first and overwritten below for document structures, so each
      // supported type ends with a consistent pair.
      instanceNameAttr = this.applicationConstants.GetCadDocInstanceRelation();
      instanceRelationType = this.applicationConstants.GetPdmBomInstanceClass();

      if (multiQtyRelType.Equals(this.applicationConstants.GetDocStructMainClass()))
      {
        instanceNameAttr = this.applicationConstants.GetCadInstNameAttr();
        instanceRelationType = this.applicationConstants.GetPdmCadInstanceClass();
      }
    }

    /// <summary>
    /// Returns the same session settings object held in applicationConstants.
    /// </summary>
    private PdmSessionInfo GetTsApplicationConstants()
    {
      return applicationConstants;
    }
  }
}
