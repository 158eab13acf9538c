/*
 * Builds an in-memory neighborhood of PDM objects and relations around one root item or around a
 * list of root ids, by sending AML expand requests through the Innovator connection and wrapping
 * the returned items as PdmObject and PdmRelation. Single-level and multi-level expands run in
 * both directions; variant and configuration cases are handed to BomConfig.Expand, which reports
 * each found relation back through OnAddInstanceRelation. Every path ends in shared dictionaries:
 * _Objects and _Relations keyed by item id, and the expand lists (_ExpandSources, _ExpandTargets,
 * _ExpandDesignTableSources) that record which nodes were already expanded and drive
 * circular-reference detection. Once filled, the tree is written out either as an AML string
 * (ToAml) or into a response XmlElement (AppendToXML), which can swap relation targets for newer
 * versions. An expand must run before serialization, because serialization reads only what the
 * dictionaries hold at that time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Xml.XPath;
using Aras.IOM;
using PwbArasCommon;
using System.Diagnostics;

namespace PwbServerAddin.Base
{
  // *
  // This class holds a PdmObject as root node of a neighborhood PdmTree.
  // The root element has one or multiple PdmRelationss, where another
  // element of type PdmObject is held. This element may again have another
  // relation of type PdmRelation, etc., etc.
  // **
  internal class PdmTree
  {
    /// <summary>
    /// Soft cap on _Objects.Count for the generic multi-level expand loop in
    /// LeftToRightMultiExpand; 0 means no cap.
    /// </summary>
    private int _NbNodesPerResponse = 0;
    protected readonly Innovator _Innovator;
    protected readonly PdmSessionInfo _PdmSessionInfoObj;
    protected readonly ArasUtil _ArasUtilObj;
    protected readonly ExpandUtil _ExpandUtilObj;
    protected readonly PdmObject _Root;
    /// <summary>
    /// When set, left-to-right CAD structure expands add a classification filter on the related CAD
    /// item, using the subclass that PdmNodeUtil derives from this value.
    /// </summary>
    protected readonly string _ExpectedObjectClass;
    private string _ExpectedRelationClass = null;
    // resolve levels that should be expanded
    private int _LevelsToExpand = -1;
    /// <summary>
    /// Relation wrappers keyed by relation item id; not readonly, because SetRelations can swap in
    /// another dictionary.
    /// </summary>
    protected IDictionary<string, PdmRelation> _Relations = new Dictionary<string, PdmRelation>();
    protected IDictionary<string, PdmObject> _Objects = new Dictionary<string, PdmObject>();
    /// <summary>
    /// Keyed by target object id; each entry collects every relation found so far that points at
    /// that object.
    /// </summary>
    protected readonly IDictionary<string, ExpandTarget> _ExpandTargets = new Dictionary<string, ExpandTarget>();
    /// <summary>
    /// Keyed by source object id; an entry means that node's children were already loaded, which
    /// HasChildren and HandleMultiExpandResult use to stop repeated and circular expands.
    /// </summary>
    protected readonly IDictionary<string, ExpandTarget> _ExpandSources = new Dictionary<string, ExpandTarget>();
    /// <summary>
    /// Design-table expands of a source are tracked apart from structure expands, so that a node
    /// expanded for structure can still be expanded for design tables and the reverse.
    /// </summary>
    protected readonly IDictionary<string, ExpandTarget> _ExpandDesignTableSources = new Dictionary<string, ExpandTarget>();
    protected bool _IsLeftToRight;
    protected TempFileWriter _Log;
    protected bool _AddResultMessages;
    /// <summary>
    /// Filled only by the constructor that takes a root id list; it seeds the worklist of the
    /// generic multi-level expand and drives the per-root loops when no single root is set.
    /// </summary>
    protected HashSet<string> _ExpandRootIds = new HashSet<string>();
    protected string _ExpandRootIdString = "";
    protected string _ExpandRootType = "";
    private const bool ExpandRelatedCADDocument = false;
    /// <summary>
    /// Resolution sent to the CAD structure actions when the caller passes an empty one.
    /// </summary>
    private const string DefaultCadExpandResolution = "AsSaved";

    // Root: The root object in a neighborhood tree.
    // Root para um Method do tipo PWBExpand
    public PdmTree(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmObject Root, ref TempFileWriter Log) : this(InnovatorObj, PdmSessionInfoObj, Root, null, ref Log)
    {
      // The chained constructor has already run with a null expected object class, so
      // left-to-right CAD expands from a tree built here add no classification filter on the
      // related CAD item.
      _ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
      _ExpandUtilObj = new ExpandUtil(_ArasUtilObj);

    }

    // Root para um Method do tipo PWBExpand
    public PdmTree(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmObject Root, string ExpectedObjectClass, ref TempFileWriter Log)
    {
      this._Innovator = InnovatorObj;
      this._PdmSessionInfoObj = PdmSessionInfoObj;
      _ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
      _ExpandUtilObj = new ExpandUtil(_ArasUtilObj);
      _ExpectedObjectClass = ExpectedObjectClass;
      // Trees built through this constructor keep _ExpandRootIds empty and work from _Root, which
      // Expand, ToAml and RightToLeftMultiExpand read.
      this._Root = Root;
      this._Log = Log;
      _AddResultMessages = true;
      // This second ExpandUtil, built directly from the session info, replaces the one created a
      // few lines above, so it is the instance every later expand uses.
      _ExpandUtilObj = new ExpandUtil(PdmSessionInfoObj);
    }

    // Root para um Method do tipo PWBMultiExpand
    public PdmTree(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, string RootIdListStr, string RootType, string ExpectedObjectClass, ref TempFileWriter Log)
    {
      // No _Root is set here, so RootPdmObject stays null; RightToLeftMultiExpand takes that as
      // the signal to loop over _ExpandRootIds instead.
      this._Innovator = InnovatorObj;
      this._PdmSessionInfoObj = PdmSessionInfoObj;
      _ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
      _ExpandUtilObj = new ExpandUtil(_ArasUtilObj);
      _ExpectedObjectClass = ExpectedObjectClass;
      _Log = Log;
      _AddResultMessages = true;
      _ExpandRootType = RootType;

      _Log.WriteLine("PdmTree.PdmTree -> RootIdListStr:'" + RootIdListStr + "'", true);
      // Ids are separated by '|'. For example, "A|B|B" yields three entries but the set keeps two,
      // and "A|" yields "A" plus an empty id, which is also kept.
      string[] RootIdArray = RootIdListStr.Split('|');
      _Log.WriteLine("RootIdArray.Length:'" + RootIdArray.Length.ToString() + "'", true);

      // collect the ids of the root nodes of possible forests
      foreach (string rootId in RootIdArray)
      {
        _Log.WriteLine("ExpandRootId:'" + rootId + "'", true);
        _ExpandRootIds.Add(rootId);
      }

      _ExpandUtilObj = new ExpandUtil(PdmSessionInfoObj);
    }
    // remove all elements from list
    public void Clear()
    {
      // _ExpandDesignTableSources and _ExpandRootIds are left as they are, so HasChildren for the
      // design table relation type still reflects earlier design table expands.
      _Relations.Clear();
      _Objects.Clear();
      _ExpandTargets.Clear();
      _ExpandSources.Clear();
    }

    public bool AddResultMessages
    {
      set { _AddResultMessages = value; }
    }

    public ICollection<PdmRelation> GetRelations()
    {
      // Returns the live Values view, so relations added or removed afterwards show up in the
      // collection the caller holds.
      return _Relations.Values;
    }

    public void SetRelations(IDictionary<string, PdmRelation> Relations)
    {
      // Only the reference is stored; the caller's dictionary and this tree share one instance
      // from then on.
      _Relations = Relations;
    }

    public ICollection<PdmObject> GetObjects()
    {
      return _Objects.Values;
    }

    public void SetObjects(IDictionary<string, PdmObject> Objects)
    {
      _Objects = Objects;
    }

    public IDictionary<string, ExpandTarget> GetExpandTargets()
    {
      return _ExpandTargets;
    }

    public IDictionary<string, ExpandTarget> GetExpandSources()
    {
      return _ExpandSources;
    }

    // Returns true if the object exists.
    public bool ExistsObject(string objectKey)
    {
      return _Objects.ContainsKey(objectKey);
    }

    public PdmObject GetPdmObject(string objectKey)
    {
      // An unknown key yields null instead of the KeyNotFoundException the indexer would throw.
      if (!ExistsObject(objectKey))
      {
        return null;
      }
      return _Objects[objectKey];
    }

    // Returns true if the relation exists.
    public bool ExistsRelation(string relationKey)
    {
      return _Relations.ContainsKey(relationKey);
    }

    // Remove an relation.
    public void RemoveRelation(PdmRelation pdmRelation, string instanceName, NeighborhoodTreeElement parent, NeighborhoodTreeElement child)
    {
      // Removes one named instance; the relation leaves _Relations only when its last instance is
      // gone, and the expand lists keep it in every case.
      _Log.WriteLine("RemoveRelation InstanceName: " + instanceName, true);
      if (pdmRelation != null)
      {
        string relationId = pdmRelation.InternalItem.getID();
        //only use instance removal for BomPartStructMainClass
        if (pdmRelation.InternalItem.getType() == pdmRelation.GetSessionInfoObj().GetArasBomPartStructMainClass())
        {
          // remove instance from relation list
          bool isLastInstance;
          // BOM part structure relations keep their instances in a BOM-specific list, and every
          // other relation type uses the CAD instance list, so the removal call must match the
          // relation type.
          pdmRelation.RemoveBomInstance(instanceName, out isLastInstance);
          //if this was the last instance of the relationship, we also remove the relation item from the tree and neighborhood
          if (isLastInstance)
          {
            _Relations.Remove(relationId);
          }
        }
        else
        {
          // remove instance from relation list
          bool isLastInstance;
          pdmRelation.RemoveCadInstance(instanceName, out isLastInstance);
          //if this was the last instance of the relationship, we also remove the relation item from the tree and neighborhood
          if (isLastInstance)
          {
            _Relations.Remove(relationId);
          }
        }

      }
    }
    public void RemoveObjectOrRelation(string objectKey)
    {
      // The same key is tried in all four dictionaries; Dictionary.Remove ignores keys that are
      // absent, so the caller does not need to know whether the key names an object or a relation.
      _Objects.Remove(objectKey);
      _Relations.Remove(objectKey);
      _ExpandTargets.Remove(objectKey);
      _ExpandSources.Remove(objectKey);
    }

    public bool HasChildren(string relationType, string sourceId)
    {
      // Design table relations are looked up only in their own source list, so a structure expand
      // of the same node does not count here.
      if(relationType == _PdmSessionInfoObj.GetDesignTableRelationType())
      {
        return _ExpandDesignTableSources.ContainsKey(sourceId);
      }

      return _ExpandSources.ContainsKey(sourceId);
    }

    public bool HasChildren(string sourceId)
    {
      // Answers whether the node was expanded for either kind of relation.
      return (_ExpandDesignTableSources.ContainsKey(sourceId) || _ExpandSources.ContainsKey(sourceId));
    }

    public List<PdmRelation> FindRelationsBySourceId(string SourceId)
    {
      List<PdmRelation> list = new List<PdmRelation>();

      ExpandTarget element = null;
      // The returned list is the ExpandTarget's own list, not a copy, so callers that expand
      // further while iterating must take a snapshot first, as MultiExpand does.
      if (_ExpandSources.TryGetValue(SourceId, out element))
      {
        list = element.PdmRels;
      }
      return list;
    }

    private static string XmlEscape(string value)
    {
      // Escapes the five XML special characters so the value can sit inside a quoted attribute or
      // element text; null becomes an empty string.
      return value == null ? "" : System.Security.SecurityElement.Escape(value);
    }

    private Item ExpandCadStructureRelationRightToLeft(string SourceId, string SourceType, string RelationClass, string RelationClassification, string resolution)
    {
      // Example: a null or empty resolution is sent as "AsSaved".
      if (_ArasUtilObj.IsNullOrEmpty(resolution))
      {
        resolution = DefaultCadExpandResolution;
      }

      string classificationCondition = "";
      if (!_ArasUtilObj.IsNullOrEmpty(RelationClassification))
      {
        // Without a classification, the relationship query matches every classification of the
        // relation type.
        classificationCondition = "<classification condition='eq'>" + XmlEscape(RelationClassification) + "</classification>";
      }

      // Where-used request: the source item is named through idlist, PE_GetResolvedParents
      // resolves its parents with the given resolution, and the nested relationship query asks for
      // relations of RelationClass whose source_id is a CAD item.
      string expandAml = "<AML><Item type='" + XmlEscape(SourceType) + "' idlist='" + XmlEscape(SourceId) + "' resolution='" + XmlEscape(resolution) + "' action='PE_GetResolvedParents'>" +
        "<Relationships><Item type='" + XmlEscape(RelationClass) + "' action='get'>" + classificationCondition +
        " <source_id>" +
        "  <Item type='CAD' action='get'>" +
        "</Item>" +
        "</source_id>" +
        "</Item></Relationships></Item></AML>";

      try
      {
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> AML:", true);
        _Log.WriteLine(expandAml, true);

        Item expandResult = _Innovator.applyAML(expandAml);

        // An error result and an exception both end in null, which SingleLevelDocStructExpand
        // treats as "nothing found".
        if (expandResult.isError())
        {
          _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> result:'" + expandResult.getErrorString() + "'/'" + expandResult.getErrorDetail() + "'", true);
          return null;
        }

        return expandResult;


      }
      catch (Exception e)
      {
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Exception: '{0}'", e.Message);
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Stack Trace: {0}", e.StackTrace);
      }
      return null;
    }

    private Item ExpandCadStructureRelationLeftToRight(string SourceIdList, string SourceType, string RelationClass, string RelationClassification, int levels, string resolution, bool isMultiExpand)
    {
      if (_ArasUtilObj.IsNullOrEmpty(resolution))
      {
        resolution = DefaultCadExpandResolution;
      }

      string classificationCondition = "";
      if (!_ArasUtilObj.IsNullOrEmpty(RelationClassification))
      {
        classificationCondition = "<classification condition='eq'>" + XmlEscape(RelationClassification) + "</classification>";
      }

      // With expand links enabled, a performance method other than One and an explicit
      // classification, the filter becomes an OR of that classification and the link relation
      // classification, so link relations come back in the same request.
      if (_PdmSessionInfoObj.UseExpandLinksOnMultiExpand() && (_PdmSessionInfoObj.UsePerformanceExpandMethod() != PerformanceExpandMethodLevel.One) && !_ArasUtilObj.IsNullOrEmpty(classificationCondition))
      {
        // The link relation type setting is a path; its last segment is used. For example, "x/y/"
        // splits into "x" and "y", because empty entries are dropped, and gives "y".
        string[] LinkClassificationArray = _PdmSessionInfoObj.GetCadModelLinkRelType().Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        string linkRelType = LinkClassificationArray[LinkClassificationArray.Length - 1];
        string linkRelClassificationCondition = "<classification condition='eq'>" + linkRelType + "</classification>";
        classificationCondition = "<or>" + classificationCondition + linkRelClassificationCondition + "</or>";
      }

      string designTableExpandAml = "";

      // The design table relationship is added as a second relationship query only for
      // multi-expands and only when the performance method is not One.
      if (_PdmSessionInfoObj.UseDesignTables() && isMultiExpand && (_PdmSessionInfoObj.UsePerformanceExpandMethod() != PerformanceExpandMethodLevel.One))
      {
        var designTabelRelationItemName = _PdmSessionInfoObj.GetDesignTableRelationType();
        designTableExpandAml += "<Item type='" + designTabelRelationItemName + "' action='get'></Item>";
      }

      var actionName = "PE_GetResolvedStructure";
      var relationActionName = "get";

      // Replace method Level 2
      if (_PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Two)
      {
        actionName = relationActionName = "PE_GetResolvedStructure";
      }
      // Replace method Level 3
      else if (_PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Three)
      {
        actionName = relationActionName = "PWBPE_GetResolvedStructure";
      }

      // The expected class narrows the related CAD item by its subclass; an empty expected class
      // leaves it unfiltered.
      string expectedObjectClass = "";
      if (!_ArasUtilObj.IsNullOrEmpty(_ExpectedObjectClass))
      {
        PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
        string pdmSubClass = pdmNodeUtil.GetPdmSubClass(_ExpectedObjectClass);
        expectedObjectClass = "<classification condition='eq'>" + XmlEscape(pdmSubClass) + "</classification>";
      }

      // A configured override replaces only the item action; the relationship action chosen above
      // is kept.
      string ExpandMethodName = _PdmSessionInfoObj.ExpandCadStrucAction();
      if (!_ArasUtilObj.IsNullOrEmpty(ExpandMethodName))
      {
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> overriding action ('" + actionName + "' -> '" + ExpandMethodName + "')", true);
        actionName = ExpandMethodName;
      }

      // The session names the attribute that carries the resolution value, and an optional
      // repeatProp attribute is added to the relationship only when configured.
      string ExpandMethodResolutionAmlTag = _PdmSessionInfoObj.ExpandCadStrucResolutionAmlTag();
      string expandCadStrucRepeatProp = "";
      string expandCadStrucRepeatPropVal = _PdmSessionInfoObj.ExpandCadStrucRepeatProp();
      if (!_ArasUtilObj.IsNullOrEmpty(expandCadStrucRepeatPropVal))
      {
        expandCadStrucRepeatProp = " repeatProp='" + expandCadStrucRepeatPropVal + "'";
      }

      try
      {
        // call one expand for each source id and collect the results
        var IdListOfString = _ArasUtilObj.StringToList(SourceIdList, ",", StringSplitOptions.None);
        if (IdListOfString.Count > 1)
        {
          // The first successful result becomes the container and later ones are appended to it,
          // so if every request fails or errors the method returns null.
          Item expandResultList = null;

          foreach (string sourceId in IdListOfString)
          {
            var expandAmlOneSource = "<AML><Item type='" + XmlEscape(SourceType) + "' action='" + actionName + "' id='" + XmlEscape(sourceId) + "' " + ExpandMethodResolutionAmlTag + "='" + XmlEscape(resolution) + "'>" +
              "<Relationships><Item type='" + XmlEscape(RelationClass) + "' action='" + relationActionName + "' repeatTimes='" + levels.ToString() + "'" + expandCadStrucRepeatProp + " >" + classificationCondition +
              "<related_id><Item type='CAD' action='get'>" + expectedObjectClass + "</Item></related_id>" +
              "</Item>" +
              designTableExpandAml +
              "</Relationships></Item></AML>";

            Item  expandResultOneSource = null;
            try
            {
              _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> AML:", true);
              _Log.WriteLine(expandAmlOneSource, true);
              expandResultOneSource = _Innovator.applyAML(expandAmlOneSource);
            }
            catch (Exception e)
            {
              // A failure for one id is logged and skipped, so the remaining ids are still
              // expanded.
              _Log.WriteLine(e.ToString(), true);

              continue;

            }

            // Error results are logged and left out of the merged result, in the same way as
            // exceptions.
            if (expandResultOneSource.isError())
            {
              _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> result: '" + expandResultOneSource.getErrorString() + "'/'" + expandResultOneSource.getErrorDetail() + "'", true);
            }
            else
            {
              if (expandResultList == null)
              {
                expandResultList = expandResultOneSource;
              }
              else
              {
                expandResultList.appendItem(expandResultOneSource);
              }
            }

          } // for loop for vhunk of sourceids

          return expandResultList;

        } // end if if (IdListOfString.Count > 1)
        else // handle case if you have only one id in the SourceId list
        {
          // With a single entry the whole SourceIdList string is used as the id; repeatTimes asks
          // the server action to repeat the relationship query for the given number of levels.
          var expandAmlNoChunking = "<AML><Item type='" + XmlEscape(SourceType) + "' action='" + actionName + "' id='" + XmlEscape(SourceIdList) + "' " + ExpandMethodResolutionAmlTag + "='" + XmlEscape(resolution) + "'>" +
              "<Relationships><Item type='" + XmlEscape(RelationClass) + "' action='" + relationActionName + "' repeatTimes='" + levels.ToString() + "'" + expandCadStrucRepeatProp + " >" + classificationCondition +
              "<related_id><Item type='CAD' action='get'>" + expectedObjectClass + "</Item></related_id>" +
              "</Item>" +
              designTableExpandAml +
              "</Relationships></Item></AML>";
          _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> AML:", true);
          _Log.WriteLine(expandAmlNoChunking, true);
          {
            // An exception here is handled by the outer catch and ends in null; an error result
            // also returns null.
            Item expandResult = _Innovator.applyAML(expandAmlNoChunking);
            if (expandResult.isError())
            {
              _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> result: '" + expandResult.getErrorString() + "'/'" + expandResult.getErrorDetail() + "'", true);
              return null;
            }

            return expandResult;
          }

        } // end else if (IdListOfString.Count > 1)

      }
      catch (Exception e)
      {
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Exception: '{0}'", e.Message);
        _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Stack Trace: {0}", e.StackTrace);
      }
      return null;
    }

    private Item ExpandPartCadRelation(string SourceId, string SourceType, string RelationClass, string RelationClassification, bool IsLeftToRight, string additionalInfo)
    {
      Item expandResult = null;

      // Left to right, the part-to-CAD relations come from ExpandUtil for a one-element id list;
      // right to left, the parts related to a CAD item are queried and then filtered.
      if (IsLeftToRight)
      {
        var sourceIdList = new List<string>();
        sourceIdList.Add(SourceId);

        expandResult = _ExpandUtilObj.GetExpandPartCadRelations(_Innovator, sourceIdList);
      }
      else
      {
        string expandAml = "<AML><Item type='" + XmlEscape(SourceType) + "' id='" + XmlEscape(SourceId) + "' action='PE_GetRelatedParts' resolution='Standard' >" +
            "<Relationships><Item type='" + XmlEscape(RelationClass) + "'><source_id><Item type='Part' /></source_id></Item></Relationships></Item></AML>";
        try
        {
          _Log.WriteLine("PdmTree.ExpandPartCadRelation -> AMLRequest:", true);
          _Log.WriteLine(expandAml, true);
          Item resultItem = _Innovator.applyAML(expandAml);
          // Error code "0" is taken to mean that the part has no such relationships, and null is
          // returned without logging.
          if (resultItem.isError() && resultItem.getErrorCode() == "0")
          {
            // fallback if no relationships were found on part
            return null;
          }
          resultItem = resultItem.getItemsByXPath("//Item/Relationships/Item");

          // Only relationships whose related item shares the tree root's config_id are kept, so
          // results for other items among the parents are dropped.
          string RootItemConfigIdValue = this.RootPdmObject.GetPdmAttrVal("config_id");
          _Log.WriteLine("PdmTree.ExpandPartCadRelation -> IsLeftToRight:'" + IsLeftToRight + "' -> SourceId:'" + SourceId + "', SourceType:'" + SourceType + "', SourceConfigIdValue:'" + RootItemConfigIdValue + "'", true);

          // An item with its node cleared serves as an empty container that matching relationships
          // are appended to.
          expandResult = _Innovator.newItem();
          expandResult.node = null;
          Item[] ResultItemArray = _ArasUtilObj.GetResultItemList(resultItem);
          foreach (Item CurrentItem in ResultItemArray)
          {
            Item CurrentRelatedObjectItem = CurrentItem.getPropertyItem("related_id");
            if (CurrentRelatedObjectItem != null)
            {
              // The related item is fetched again with "get" so that its config_id property is
              // available for the comparison below.
              CurrentRelatedObjectItem = CurrentRelatedObjectItem.apply("get");
              string CurrentRelatedObjectItemConfigId = CurrentRelatedObjectItem.getProperty("config_id");

              _Log.WriteLine("PdmTree.ExpandPartCadRelation -> CurrentId:'" + CurrentRelatedObjectItem.getID()
                + "', CurrentRelatedObjectItemConfigId:'" + CurrentRelatedObjectItemConfigId + "'", true);


              // Example: if the root's config_id is C1, a relationship whose related item also has
              // C1 is kept, and one whose related item has C2 is skipped.
              if (CurrentRelatedObjectItemConfigId == RootItemConfigIdValue)
              {
                expandResult.appendItem(CurrentItem);
              }
            }
          }
        }
        catch (Exception e)
        {
          _Log.WriteLine("PdmTree.ExpandPartCadRelation -> Exception: '{0}'", e.Message);
          _Log.WriteLine("PdmTree.ExpandPartCadRelation -> Stack Trace: {0}", e.StackTrace);
          return null;
        }
      }

      if (expandResult == null)
      {
        _Log.WriteLine("PdmTree.ExpandPartCadRelation -> no result!", true);
        return null;
      }

      if (expandResult.isError())
      {

        _Log.WriteLine("PdmTree.ExpandPartCadRelation -> result: '" + expandResult.getErrorString() + "'/'" + expandResult.getErrorDetail() + "'", true);
        return null;
      }

      return expandResult;
    }

    private Item ExpandPartCadRelationsLeftToRight(string SourceId, string SourceType, string RelationClass, string RelationClassification, string additionalInfo)
    {
      Item expandResult = null;
      string additionalAttrsOnCADStructure = "";

      // With UseNx, each related CAD item also brings its Family-classified CAD Structure
      // relationships, whose classification SetIsFamilyPartFlag reads.
      if (_PdmSessionInfoObj.UseNx())
      {
        // Need the classification attribute on relationship for Design Table Filtering
        additionalAttrsOnCADStructure = "<Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships>";
      }

      // SourceId can hold a comma-separated id list, so one request covers every part that
      // SetIsFamilyPartFlag collected.
      string expandAml = "<AML><Item type='" + XmlEscape(SourceType) + "' idlist='" + XmlEscape(SourceId) + "' action='get' >" +
          "<Relationships><Item type='" + XmlEscape(RelationClass) + "'><source_id><Item type='Part' /></source_id><related_id><Item type='CAD' action='get'>" + additionalAttrsOnCADStructure + "</Item></related_id></Item></Relationships></Item></AML>";
      try
      {
        _Log.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> AMLRequest:", true);
        _Log.WriteLine(expandAml, true);
        expandResult = _Innovator.applyAML(expandAml);

        // Error code "0" means no relationships on the parts and gives null; any other error is
        // logged further down and also gives null.
        if (expandResult.isError() && expandResult.getErrorCode() == "0")
        {
          // fallback if no relationships were found on part
          return null;
        }
      }
      catch (Exception e)
      {
        _Log.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> Exception: '{0}'", e.Message);
        _Log.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> Stack Trace: {0}", e.StackTrace);
        return null;
      }

      if (expandResult == null)
      {
        _Log.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> no result!", true);
        return null;
      }

      if (expandResult.isError())
      {
        _Log.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> result: '" + expandResult.getErrorString() + "'/'" + expandResult.getErrorDetail() + "'", true);
        return null;
      }

      return expandResult;
    }

    //
    // Expands without recursion the right part in the Bom or CAD neighborhood
    // tree and fill the attributes relations and objects of the PdmTree class with the structure
    // loaded. Call repeatedly the SingleLevelExpand at each node to expand
    //
    public bool RightToLeftMultiExpand(string relationClass, string RelationClassification, string expectedObjectClass, string additionalExpandInfo, ref string expandResultString)
    {
      // With a single root, one recursive where-used expand runs from it; without one, the roots
      // from the id list are expanded one after another against the same dictionaries.
      if (RootPdmObject != null)
      {
        string sourceId = RootPdmObject.InternalItem.getID();
        string sourceClass = RootPdmObject.InternalItem.getType();
        _Log.WriteLine("PdmTree.RightToLeftMultiExpand -> sourceId:'" + sourceId + "', sourceClass:'" + sourceClass + "'", true);
        var _bRet = MultiExpand(relationClass, RelationClassification, sourceId, sourceClass, false, expectedObjectClass, additionalExpandInfo, ref expandResultString);
        if (!_bRet && _AddResultMessages)
        {
          expandResultString = expandResultString + "No item returned from multi expand.\n";
        }
        return _bRet;
      }
      else // the case to call MultiExpand from PwbFilterCadStructureMethod, where user mark several nodes for expand in the relationship table
      {
        bool multiExpandSuccess = false;
        foreach (string rootId in _ExpandRootIds)
        {
          _Log.WriteLine("PdmTree.RightToLeftMultiExpand -> RootId:'" + rootId + "', _ExpandRootType:'" + _ExpandRootType + "'", true);
          // Only the outcome for the last root is returned. For example, with roots A and B, where
          // A succeeds and B fails, the result is false and one message is appended for B.
          multiExpandSuccess = MultiExpand(relationClass, RelationClassification, rootId, _ExpandRootType, false, expectedObjectClass, additionalExpandInfo, ref expandResultString);
          if (!multiExpandSuccess && _AddResultMessages)
          {
            expandResultString = expandResultString + "No item returned from multi expand.\n";
          }
        }

        return multiExpandSuccess;
      }
    }

    // The difference from the above method is that it handles a single element.
    public bool Expand(string relationClass, bool isLeftToRight, string expectedObjectClass, ref string expandResultString)
    {
      // Passes no classification and no tailoring info, so the variant branch in the main overload
      // is never taken from here.
      return Expand(relationClass, null, isLeftToRight, expectedObjectClass, "", ref expandResultString);
    }

    private void OnAddInstanceRelation(Item source, Item relation, Item[] instances, Item related, bool leftToRightExpand)
    {
      // A related item without an id gives no relation and is ignored.
      if (_ArasUtilObj.IsNullOrEmpty(related.getID()))
      {
        return;
      }

      // Nested relationship nodes are removed from both items, so the wrapped PdmObjects hold only
      // the items' own properties and not the structure returned by the expand.
      source.removeProperty("Relationships");
      related.removeProperty("Relationships");

      PdmObject sourcePdmObject = null;
      PdmObject targetPdmObject = null;
      PdmRelation pdmRelation = null;
      // This overload builds new wrappers and overwrites any existing _Objects and _Relations
      // entries with the same ids.
      getRelatedPdmObjects(source, related, relation, leftToRightExpand, out sourcePdmObject, ref targetPdmObject, out pdmRelation);

      // The true flag marks a multi-expand, so a superseding object found for these nodes is
      // recorded as already expanded instead of being added to _Objects.
      AddToExpandList(sourcePdmObject, targetPdmObject, pdmRelation, true);

      //for left to right expand we also need to load the instances into the relationship
      if (leftToRightExpand)
      {
        // Only left-to-right expands load the instance items into the relation; where-used
        // relations carry none.
        List<Item> instanceList = new List<Item>();
        foreach (Item i in instances)
        {
          instanceList.Add(i);
        }

        pdmRelation.SetLoadData(relation, instanceList);
      }
    }

    // expand, expecting a single level
    // The expandResultString is allways empty here, can be ignored.
    public bool Expand(string relationClass, string RelationClassification, bool isLeftToRight, string expectedObjectClass, string AdditionalExpandInfo, ref string expandResultString, bool AllowCustomExpand = true)
    {
      // Requires a tree with a root; the root's id and type are the expand source.
      Item sourceItem = RootPdmObject.InternalItem;
      string sourceId = sourceItem.getID();
      string sourceClass = sourceItem.getType();
      _IsLeftToRight = isLeftToRight;

      //two kind of tailoring parameter can be used:
      //1. <variant config expression>|<ExpandMode>
      //2. ExpandMode
      string[] tailoringParameters = null;
      string expandMode = null;
      //split values
      if (!string.IsNullOrEmpty(AdditionalExpandInfo))
      {
        // AdditionalExpandInfo is either "expression|mode" or a bare mode. For example,
        // "V1|AsSaved" gives expandMode "V1" at this point, and the variant branch below changes
        // it to "AsSaved".
        tailoringParameters = AdditionalExpandInfo.Split('|');
        expandMode = tailoringParameters[0];
      }

      bool b = false;
      //variant expand
      if (isLeftToRight && !_ArasUtilObj.IsNullOrEmpty(AdditionalExpandInfo)
          && ((relationClass == _PdmSessionInfoObj.GetArasBomPartStructMainClass())
              || (_PdmSessionInfoObj.UseCadStructureVariantExpand() && _PdmSessionInfoObj.IsReferenceRelationTypeForVariantExpand(relationClass))))
      {
        _Log.WriteLine("PdmTree.Expand -> variant expand with relation type '" + relationClass + "' and variant '" + AdditionalExpandInfo + "'", true);
        //extract expand mode
        if (tailoringParameters.Length > 1)
        {
          expandMode = tailoringParameters[1];
        }

        // The flag passed to BomConfig.Expand is false only for the CAD document structure
        // relation type.
        var bomExpand = true;
        if (relationClass == _PdmSessionInfoObj.GetCadDocStructMainClass())
        {
          bomExpand = false;
        }

        BomConfig.Expand variantExpand = new BomConfig.Expand(this._PdmSessionInfoObj, bomExpand);

        // A CAD expand with an explicit mode asks for two levels, and every other case asks for
        // one. For example, "V1|AsSaved" on CAD structure gives 2.
        ulong levelsToExpand = 1;
        if (!bomExpand && tailoringParameters.Length > 1)
        {
          levelsToExpand = 2;
        }
        //PwbExpand method is used both as single-level and multi-level expand method
        //case of CAD Structure without Variant/configuration support
        if (!string.IsNullOrEmpty(expandMode)
            && (expandMode == _PdmSessionInfoObj.GetCadStructureExpandAsSavedValue()
                || expandMode == _PdmSessionInfoObj.GetCadStructureExpandCurrentValue()
                || expandMode == _PdmSessionInfoObj.GetCadStructureExpandReleasedValue()
                || expandMode == _PdmSessionInfoObj.GetCadStructureExpandDefaultValue()))
        {
          b = SingleLevelExpand(relationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, expandMode, false);
        }
        else
        {
          // The callback receives each relation found, and success is judged by whether any target
          // exists. That count includes targets from earlier expands on this tree since the last
          // Clear.
          variantExpand.ResolveConfigurationRepeat(sourceId, _Innovator, levelsToExpand, tailoringParameters[0], new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                   , true, "", "", "", true, expandMode);

          b = (_ExpandTargets.Count > 0);
        }
      }
      /* For non-variant BOM expands,
         if the user is not using any config filter (PwbConfigExpression or PwbDefaultConfigAs), the PwbExpand method is used.
         Note that in the AlignLibrary case, the PwbDefaultConfigAs="Default" parameter is used to execute the PwbMultilevelExpand method */
      else if (isLeftToRight && (relationClass == _PdmSessionInfoObj.GetArasBomPartStructMainClass())
                             && (_PdmSessionInfoObj.UsePerformanceExpandMethod() != PerformanceExpandMethodLevel.One))
      {
        bool notSuppported = true;
        BomConfig.Expand variantExpand = new BomConfig.Expand(this._PdmSessionInfoObj, notSuppported);

        variantExpand.ResolveConfigurationRepeat(sourceId, _Innovator, 1, expandMode, new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                 , false, "", "", "", AllowCustomExpand, "");

        b = (_ExpandTargets.Count > 0);
      }
      else
      {
        // Every remaining case, including where-used and generic relations, is a single-level
        // expand with configuration support enabled.
        b = SingleLevelExpand(relationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, expandMode, true);
      }

      if (!b && _AddResultMessages)
      {
        expandResultString = expandResultString + "No item returned from expand.\n";
      }

      return b;
    }

    // recursive call
    private bool MultiExpand(string relationClass, string RelationClassification, string sourceId, string sourceClass, bool isLeftToRight, string expectedObjectClass, string AdditionalExpandInfo, ref string expandResultString)
    {
      // A source already present in the expand lists is reported as circular and not expanded
      // again. This also happens when a node with children is reached along a second path, not
      // only in a true cycle.
      if (HasChildren(relationClass, sourceId))
      {
        expandResultString = expandResultString + "Circular reference encountered for node with id: [" + sourceId + "]\n";
        return false;
      }

      // A false result stops this branch only; the callers below ignore the return value of the
      // child calls.
      if (!SingleLevelExpand(relationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, AdditionalExpandInfo))
      {
        //stop expand at this point
        return false;
      }

      // Get all found relations to expand in the next level
      foreach (PdmRelation pdmRelation in FindRelationsBySourceId(sourceId).ToArray())
      {
        PdmObject relatedPdmObject = pdmRelation.GetTargetPdmObject();
        string relatedObjectId = relatedPdmObject.InternalItem.getID();
        string relatedObjectClass = relatedPdmObject.InternalItem.getType();
        // Call recursively the created object to get all his relations
        MultiExpand(relationClass, RelationClassification, relatedObjectId, relatedObjectClass, isLeftToRight, expectedObjectClass, "", ref expandResultString);
      }

      return true;
    }


    private void HandleMultiExpandResult(Item expandResultItem, int levels, ref HashSet<string> IdsToBeExpanded, string relationType)
    {
      string PwbExpandMode = "";
      // An empty mode means the relations created keep their default expand mode.
      HandleMultiExpandResult(expandResultItem, levels, ref IdsToBeExpanded, relationType, PwbExpandMode);
    }

    private void HandleMultiExpandResult(Item expandResultItem, int levels, ref HashSet<string> IdsToBeExpanded, string relationType, string PwbExpandMode, bool firstCall = true)
    {
      // Walks a nested expand response recursively, registering related objects and relations and
      // queueing in IdsToBeExpanded the leaves whose children the response did not include.
      _Log.WriteLine("PdmTree.HandleMultiExpandResult -> start"
        + " _Objects:" + _Objects.Count.ToString()
        + ", _Relations:" + _Relations.Count.ToString()
        + ", PwbExpandMode:'" + PwbExpandMode + "'", true);

      using (TimeTrace trace = new TimeTrace("PdmTree.HandleMultiExpandResult", _PdmSessionInfoObj, true))
      {
        if (expandResultItem == null)
        {
          return;
        }

        _ArasUtilObj.CheckItem(expandResultItem);

        Item relatedRelationsResultItem = expandResultItem.getItemsByXPath("Relationships/Item");
        System.Xml.XPath.XPathNavigator nav = relatedRelationsResultItem.dom.CreateNavigator();
        string XPathRelationType = "";
        // On the first call the item still sits inside the response document, whose items are
        // under Result; nested calls receive a related item copied into its own XmlDocument with
        // Item as the root element, so the path starts at /Item.
        if (firstCall)
        {
          XPathRelationType = "//Result/Item/Relationships/Item[@type='" + relationType + "']";
        }
        else
        {
          XPathRelationType = "/Item/Relationships/Item[@type='" + relationType + "']";
        }
        XPathNodeIterator navRelatedRelationships = nav.Select(XPathRelationType);

        //busca relationship de tipo Part BOM ou Document Structure.
        _ArasUtilObj.CheckItem(relatedRelationsResultItem);
        trace.Log("after expandResultItem.getItemsByXPath");

        PdmObject sourcePdmObject = null;
        // A new wrapper for the source is not put into _Objects here; only related objects are
        // added below.
        if (!ExistsObject(expandResultItem.getID()))
        {
          sourcePdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref expandResultItem, ref _Log);
        }
        else
        {
          sourcePdmObject = _Objects[expandResultItem.getID()];
        }

        // Example: the first call gets levels 2, a child gets 1 and a grandchild 0; a grandchild
        // at 0 without nested relationships is queued for a later request, while one that has
        // nested relationships is still processed at negative levels.
        bool hasMaxLevel = levels <= 0;
        bool alreadyExpanded = HasChildren(relationType, expandResultItem.getID());
        bool noRelatedItem = relatedRelationsResultItem.getItemCount() == 0;
        // A source whose children are already recorded is skipped entirely, which stops cycles and
        // repeated processing when several responses overlap.
        if (alreadyExpanded)
        {
          return;
        }
        if (hasMaxLevel && noRelatedItem)
        {
          if (!IdsToBeExpanded.Contains(expandResultItem.getID()))
          {
            IdsToBeExpanded.Add(expandResultItem.getID());
          }
          return;
        }

        while (navRelatedRelationships.Count > 0 && navRelatedRelationships.MoveNext())
        {
          XmlDocument xdocOfEachRelationships = new XmlDocument();
          // Each relationship node is copied into its own document, so the nested XPath below
          // starts at /Item and the item no longer depends on the response document.
          xdocOfEachRelationships.InnerXml = navRelatedRelationships.Current.OuterXml;
          Item relationItem = _Innovator.getItemInDom(xdocOfEachRelationships);

          // Relations already known are skipped together with their whole subtree, so overlapping
          // chunks do not create duplicates; this check also keeps the Add below from throwing on
          // a duplicate key.
          if (!ExistsRelation(relationItem.getID()))
          {
            Item relatedObjNode = null;
            System.Xml.XPath.XPathNavigator navRelated = relationItem.dom.CreateNavigator();

            string strXPathRelatedItem = "Item/related_id/Item";
            XPathNodeIterator navRelatedObject = navRelated.Select(strXPathRelatedItem);

            // Without an inline related item, the related_id element's text and type attribute are
            // used to fetch the item. An empty type or id, or any exception, skips the relation.
            if (navRelatedObject.Count == 0)
            {
              try
              {
                System.Xml.XPath.XPathNavigator selectNodeRelatedItem = navRelated.SelectSingleNode(".//Item/related_id");
                if (selectNodeRelatedItem!= null)
                {
                  string targetID = selectNodeRelatedItem.Value;
                  string type = selectNodeRelatedItem.GetAttribute("type", "");

                  if (_ArasUtilObj.IsNullOrEmpty(type) || _ArasUtilObj.IsNullOrEmpty(targetID))
                  {
                    _Log.WriteLine("PdmTree.HandleMultiExpandResult -> Type:'" + type + "', TargetId:'" + targetID + "' -> continuing", true);
                    continue;
                  }

                  relatedObjNode = _Innovator.newItem(type);
                  relatedObjNode.setID(targetID);
                  relatedObjNode = relatedObjNode.apply("get");
                  _ArasUtilObj.CheckItem(relatedObjNode);
                }
              }
              catch (Exception e)
              {
                _Log.WriteLine("PdmTree.HandleMultiExpandResult -> caught exception ( SelectSingleNode(\".//Item/related_id\") ): " + e.Message, true);
                _Log.WriteLine(e.StackTrace, true);
                continue;

              }
            }
            else if (navRelatedObject.Count == 1 && navRelatedObject.MoveNext())
            {
              // Exactly one inline related item is copied into its own document, in the same way
              // as the relationship above.
              System.Xml.XmlDocument xmlDocOfRelatedObject = new System.Xml.XmlDocument();
              xmlDocOfRelatedObject.InnerXml = navRelatedObject.Current.OuterXml;
              relatedObjNode = _Innovator.getItemInDom(xmlDocOfRelatedObject);
            }
            else
            {
              // More than one related item under a single relationship is not handled, and that
              // relationship is skipped.
              _Log.WriteLine("PdmTree.HandleMultiExpandResult -> warning: item count > 1", true);
              continue;
            }


            PdmObject relatedObjectNode = null;
            // If no related_id element exists at all, the relation gets a null target and the
            // recursive call below returns at once on the null item.
            if (relatedObjNode != null)
            {
              if (!ExistsObject(relatedObjNode.getID()))
              {
                relatedObjectNode = new PdmObject(_Innovator, _PdmSessionInfoObj, ref relatedObjNode, ref _Log);
                _Objects.Add(relatedObjectNode.InternalItem.getID(), relatedObjectNode);
              }
              else
              {
                relatedObjectNode = _Objects[relatedObjNode.getID()];
              }

            }

            PdmRelation relation = new PdmRelation(_Innovator, _PdmSessionInfoObj, sourcePdmObject, relationItem, relatedObjectNode, true, ref _Log);

            // default is for CAD structure, where we don't actually know yet here, since this is non-config-aware multi-expand call
            if (!_ArasUtilObj.IsNullOrEmpty(PwbExpandMode))
            {
              relation.ExpandMode = PwbExpandMode;
            }

            _Relations.Add(relation.InternalItem.getID(), relation);
            AddToExpandList(sourcePdmObject, relatedObjectNode, relation, true);
            // The related object becomes the source one level down, with one level fewer
            // remaining.
            HandleMultiExpandResult(relatedObjNode, levels - 1, ref IdsToBeExpanded, relationType, PwbExpandMode, false);
          }
        }

        if (firstCall)
        {
          trace.Log("after recursive call of HandleMultiExpandResult");
        }
      }

      _Log.WriteLine("HandleMultiExpandResult -> end"
        + " _Objects:" + _Objects.Count.ToString()
        + ", _Relations:" + _Relations.Count.ToString(), true);
    }
    // expand, expecting multi levels
    // DIRECTION is LEFT TO RIGHT
    // the expandResultString is allways empty here, can be ignored.
    public Item LeftToRightMultiExpand(string sourceId, string sourceType, string relationType, string relationClassification, string relatedType, string additionalInfo, string ObjSelectAttrs = "", string RelSelectAttrs = "", string InstRelSelectAttrs = "", Dictionary<String, Dictionary<String, String>> VariantConfigValues = null)
    {
      // Passing a null worklist makes the generic branch create one seeded with _ExpandRootIds.
      return LeftToRightMultiExpand(sourceId, sourceType, relationType, relationClassification, relatedType, additionalInfo, null, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs, VariantConfigValues);
    }

    public void LeftToRightMultiExpandMultiSource(string sourceType, string relationType, string relationClassification, string relatedType, string additionalInfo, string ObjSelectAttrs = "", string RelSelectAttrs = "", string InstRelSelectAttrs = "")
    {
      // In the generic branch, each call seeds its worklist with every root id and drains it, so
      // the first call already reaches all roots, and later calls find their roots already
      // recorded in the expand lists.
      foreach(var sourceId in _ExpandRootIds)
      {
        LeftToRightMultiExpand(sourceId, sourceType, relationType, relationClassification, relatedType, additionalInfo, null, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs);
      }
    }

    public Item LeftToRightMultiExpand(string sourceId, string sourceType, string relationType, string relationClassification, string relatedType, string additionalInfo, HashSet<string> IdsToBeExpanded, string ObjSelectAttrs = "", string RelSelectAttrs = "", string InstRelSelectAttrs = "", Dictionary<String, Dictionary<String, String>> VariantConfigValues = null)
    {
      Item expandResult = null;
      _IsLeftToRight = true;

      bool isProvidedLevelToExpandGreaterZero = false;
      // Example: LevelsToExpand 3 gives numberOfLevels 4; the default -1 or 0 leaves it at 0.
      if (LevelsToExpand > 0)
      {
        isProvidedLevelToExpandGreaterZero = true;
      }

      UInt64 numberOfLevels = 0;

      if (isProvidedLevelToExpandGreaterZero)
      {
        numberOfLevels = (UInt64)LevelsToExpand + 1; //NOTE: instead of calling several expands each for a chunk of root ids, we now call one expand with numberOfLevels + 1 levels

      }

      using (TimeTrace trace = new TimeTrace("PdmTree.LeftToRightMultiExpand", _PdmSessionInfoObj, false))
      {
        var IsBomRelation = (relationType == _PdmSessionInfoObj.GetArasBomPartStructMainClass());
        var IsMixedBOM_CADVariantExpand = _PdmSessionInfoObj.IsReferenceRelationTypeForVariantExpand(relationType);
        _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> ('" + IsBomRelation + "') / ('" + _PdmSessionInfoObj.UseCadStructureVariantExpand() + "' / '" + IsMixedBOM_CADVariantExpand + "') / '" + additionalInfo + "'", true);

        // The context is stored on the shared session object and stays there after this call
        // returns.
        if (IsMixedBOM_CADVariantExpand && !_ArasUtilObj.IsNullOrEmpty(additionalInfo))
        {
          // set context to be used for setting file understanding
          _PdmSessionInfoObj.CurrentExpandConfigurationContext = additionalInfo;
        }

        //variant expand
        if ((IsBomRelation || (_PdmSessionInfoObj.UseCadStructureVariantExpand() & IsMixedBOM_CADVariantExpand))
            && (additionalInfo != "" || VariantConfigValues != null))
        {
          // replaced both output of _ArasUtilObj.IsNullOrEmpty(additionalInfo) tests with  "additionalInfo != """ to be consistent with Expand.cs
          BomConfig.Expand variantExpand = new BomConfig.Expand(this._PdmSessionInfoObj, IsBomRelation);

          // Only a performance level Three BOM expand without an explicit level count skips the
          // repeat-based resolution and uses the faster per-structure call below.
          var isPerformanceMethodLV3 = (_PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Three);
          var IsThreeLevelFamilyExpand = (isPerformanceMethodLV3 && (relationType == _PdmSessionInfoObj.GetArasBomPartStructMainClass()));
          var isExpandToMultiLevels = (!IsThreeLevelFamilyExpand || isProvidedLevelToExpandGreaterZero);
          if (isExpandToMultiLevels)
          {
            _Log.WriteLine("PdmTree.LeftToRightMultiExpand (1) -> NumberOfLevels:" + numberOfLevels.ToString(), true);
            // As in Expand, "expression|mode" is split, and the expression part is the
            // configuration passed on.
            string[] tailoringParameters = additionalInfo.Split('|');
            string expandMode = null;
            if (tailoringParameters.Length > 1)
            {
              expandMode = tailoringParameters[1];
            }

            expandResult = variantExpand.ResolveConfigurationRepeat(sourceId, _Innovator, numberOfLevels, tailoringParameters[0], new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                                    , true, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs, true, expandMode, VariantConfigValues);
          }
          else // same as below, but kept the code seperately for now.
          {
            if (!String.IsNullOrEmpty(additionalInfo))
            {
              additionalInfo = additionalInfo.Split('|')[0]; // not always the case that additionalInfo is in the correct format for expand modes
              // some examples are: PwbExpression-Veh_option_1/PwbMultilevelExpand/
              // &PwbConfigExpression=("Instance" LIKE '%Veh_option_0%' OR "Instance" LIKE '%Base%')&PwbExpression-InitialConfigExpression=Veh_option_0/PwbMultilevelExpand/
            }

            variantExpand.ResolveConfigurationRepeatPerf(sourceId, _Innovator, additionalInfo, new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                         , true //should be true for left to right expand, but this call graph is not covered by automated tests
                                                         , _PdmSessionInfoObj, _Log);
          }

          trace.Log("after variantExpand.ResolveConfigurationRepeat");

          // This applies to multi expands with SMLT of the type MultiLevelExpand or MultiLevelAPIExpand

          // Hereinafter, it needs to cover the default case for BOM expands where Method is PwbMultiLevelExpand,
          // the user is not using either the PwbConfigExpression nor PwbPrimaryOption attributes, and option filtering is disabled
          // for BOM expands. This code path is also used when CAD Structure with Variant/Configuration expand is disabled for the context user.

          // current this is the code path used to convert parameterized multi-expand commands into the straight-forward
          // 			<Item type="ItemType" action="MethodName" id="SourceItemId" PwbConfigExpression="" PwbOptionFilterContext="" PwbControls="" PwbExpandMode="" levels = "numberOfLevels">
          #region perf
        }
        else if ((relationType == _PdmSessionInfoObj.GetArasBomPartStructMainClass() && _PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Two) ||
                  isProvidedLevelToExpandGreaterZero)
        {
          // Reached for BOM at performance level Two, or for any relation type once a level count
          // was given; the flag passed to BomConfig.Expand is false only for CAD document
          // structure.
          _Log.WriteLine("PdmTree.LeftToRightMultiExpand (2) -> NumberOfLevels:" + numberOfLevels.ToString(), true);
          var NotSupported = true; // for test use the initial case
          if (relationType == _PdmSessionInfoObj.GetCadDocStructMainClass())
          {
            NotSupported = false;
          }

          BomConfig.Expand variantExpand = new BomConfig.Expand(this._PdmSessionInfoObj, NotSupported);

          expandResult = variantExpand.ResolveConfigurationRepeat(sourceId, _Innovator, numberOfLevels, additionalInfo, new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                                  , false, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs, true, "");

          trace.Log("after variantExpand.ResolveConfigurationRepeat");
        }
        #endregion
        #region perf3
        else if (relationType == _PdmSessionInfoObj.GetArasBomPartStructMainClass() && _PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Three)
        {
          // Only the expression before '|' is kept, because this path takes no separate expand
          // mode.
          if (!String.IsNullOrEmpty(additionalInfo))
          {
            additionalInfo = additionalInfo.Split('|')[0]; // not always the case that additionalInfo is in the correct format for expand modes
            // some examples are: PwbExpression-Veh_option_1/PwbMultilevelExpand/
            // &PwbConfigExpression=("Instance" LIKE '%Veh_option_0%' OR "Instance" LIKE '%Base%')&PwbExpression-InitialConfigExpression=Veh_option_0/PwbMultilevelExpand/
          }

          BomConfig.Expand variantExpand = new BomConfig.Expand(this._PdmSessionInfoObj, true, _Log);
          variantExpand.ResolveConfigurationRepeatPerf(sourceId, _Innovator, additionalInfo, new BomConfig.Expand.AddInstanceRelation(OnAddInstanceRelation)
                                                       , false,      //should be false for left to right expand, but this call graph is not covered by automated tests
                                                       this._PdmSessionInfoObj, _Log);

          trace.Log("after variantExpand.ResolveConfigurationRepeatPerf - no filter");
        #endregion
        }
        else
        {
          // Generic path: expands in chunks of levels and keeps a worklist of ids whose children
          // were not yet returned.
          _Log.WriteLine("PdmTree.LeftToRightMultiExpand (3) -> NumberOfLevels:" + numberOfLevels.ToString(), true);

          if (!string.IsNullOrEmpty(additionalInfo))
          {
            additionalInfo = additionalInfo.Split('|')[0];
          }
          // The chunk size setting serves as the repeat depth of each request; numberOfLevels is
          // not used on this path.
          int multiExpandChunkSize = _PdmSessionInfoObj.GetMultiExpandChunkSize();

          if (IdsToBeExpanded == null)
          {
            IdsToBeExpanded = new HashSet<string>();
            IdsToBeExpanded.UnionWith(_ExpandRootIds);
          }

          _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> IdsToBeExpanded after UnionWith:" + IdsToBeExpanded.Count.ToString(), true);

          // should be called this way and inside this method everything thats not needed for the first expand should be filtered out
          expandResult = LeftToRightMultiExpandStep(sourceId, sourceType, relationType, relationClassification, relatedType, additionalInfo, ref IdsToBeExpanded, multiExpandChunkSize, RelSelectAttrs, ObjSelectAttrs);
          _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> after calling LeftToRightMultiExpandStep with sourceId:'" + sourceId + "' -> notExpandedList:" + IdsToBeExpanded.Count.ToString(), true);

          trace.Log("after LeftToRightMultiExpandStep");
          // Each pass expands the first queued id through a recursive call that shares the same
          // worklist and runs its own loop, so nested calls drain the list; every step removes its
          // source, so the list shrinks.
          while (IdsToBeExpanded.Count > 0)
          {
            _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> _Objects:" + _Objects.Count.ToString() + ", _Relations:" + _Relations.Count.ToString(), true);
            // Example: with NbNodesPerResponse 500, expansion stops once _Objects holds 500
            // entries, and the ids still queued stay unexpanded.
            if (NbNodesPerResponse == 0 || _Objects.Count < NbNodesPerResponse)
            {
              string firstId = IdsToBeExpanded.First();
              _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> recursive call of LeftToRightMultiExpand with ID '" + firstId + "'", true);
              expandResult = LeftToRightMultiExpand(firstId, relatedType, relationType, relationClassification, relatedType, additionalInfo, IdsToBeExpanded, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs, null); // calls multi excpand step with left id
            }
            else
            {
              _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> _Objects.Count:" + _Objects.Count.ToString() + ", MinNumberOfAlreadyExpandedObjects:" + NbNodesPerResponse.ToString() + " -> break", true);
              break;
            }
          }
          trace.Log("after LeftToRightMultiExpand (recursive call)");

          bool useExpandLinksOnMulti = _PdmSessionInfoObj.UseExpandLinksOnMultiExpand();
          bool useDesignTables = _PdmSessionInfoObj.UseDesignTables();

          // For CAD structure at performance level One, link relations and design tables were not
          // part of the requests, so every node seen so far is expanded once more for them.
          if ((useExpandLinksOnMulti || useDesignTables) && _PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.One && relationType == _PdmSessionInfoObj.GetCadDocStructMainClass())
          {
            // The ids checked are the source itself plus every node recorded as a target or a
            // source.
            HashSet<string> currentlyExpandedIds = new HashSet<string>();
            currentlyExpandedIds.UnionWith(new List<string>() { sourceId });
            currentlyExpandedIds.UnionWith(_ExpandTargets.Keys);
            currentlyExpandedIds.UnionWith(_ExpandSources.Keys);

            if (useExpandLinksOnMulti)
            {
              string[] LinkClassificationArray = _PdmSessionInfoObj.GetCadModelLinkRelType().Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
              string linkRelType = LinkClassificationArray[LinkClassificationArray.Length - 1];
              foreach (string currentId in currentlyExpandedIds)
              {
                // need to Get new Ids needed for double check expand of structure
                LeftToRightMultiExpandStep(currentId, sourceType, relationType, linkRelType, relatedType, additionalInfo, ref IdsToBeExpanded, multiExpandChunkSize); // calls multi excpand with type and id
              }
            }
            trace.Log("after checking for out-of-date links");
            if (useDesignTables)
            {
              // The union is taken again so that nodes added by the link pass are also checked for
              // design tables.
              currentlyExpandedIds.UnionWith(_ExpandTargets.Keys);
              currentlyExpandedIds.UnionWith(_ExpandSources.Keys);

              foreach (string currentId in currentlyExpandedIds)
              {
                // need to Get new Ids needed for double check expand of structure
                try
                {
                  // A failed design table expand of one node is logged and the loop goes on with
                  // the next node.
                  LeftToRightMultiExpandStep(currentId, sourceType, _PdmSessionInfoObj.GetDesignTableRelationType(), null, _PdmSessionInfoObj.GetDocumentObjectType(), additionalInfo, ref IdsToBeExpanded, multiExpandChunkSize); // calls multi excpand with type and id
                }
                catch (Exception e)
                {
                  _Log.WriteLine("PdmTree.LeftToRightMultiExpand -> LeftToRightMultiExpandStep failed with exception:'" + e.Message + "'", true);
                }

              }

              trace.Log("after expanding for design tables");
            }
          }


        }
      }
      // The value is the result of the last request made, including requests from nested calls;
      // the full tree is held in the dictionaries, not in this item.
      return expandResult;

    }

    //onAddInstance gives back informations are set the necesarry relations
    public Item LeftToRightMultiExpandStep(string sourceId, string sourceType, string relationType, string relationClassification, string targetType, string additionalInfo, ref HashSet<string> IdsToBeExpanded, int levels, string AttributesToSelectRel = "", string AttributesToSelectObj = "")
    {
      using (TimeTrace trace = new TimeTrace("PdmTree.LeftToRightMultiExpandStep", _PdmSessionInfoObj, true))
      {
        Item expandResultItem = null;
        string PwbExpandMode = "";

        // A CAD structure expand with a mode goes through the resolved-structure action as a
        // multi-expand, and the mode is later stored on each relation.
        if (relationType == _PdmSessionInfoObj.GetCadDocStructMainClass() && additionalInfo != "")
        {
          expandResultItem = ExpandCadStructureRelationLeftToRight(sourceId, sourceType, relationType, relationClassification, levels, additionalInfo, true);
          PwbExpandMode = additionalInfo;
          trace.Log("after ExpandCadStructureRelationLeftToRight");
        }
        else if (relationType == _PdmSessionInfoObj.GetArasBomPartStructMainClass() && additionalInfo != "")
        {
          IList<string> childrenIds;
          // BOM with tailoring info expands one level through variant resolution; its children are
          // queued instead of being walked here, and no HandleMultiExpandResult call follows on
          // this path.
          if (SingleLevelExpand(relationType, relationClassification, sourceId, sourceType, true, additionalInfo, out childrenIds))
          {
            foreach (var childId in childrenIds)
            {
              if (!IdsToBeExpanded.Contains(childId))
              {
                IdsToBeExpanded.Add(childId);
              }
            }
          }
          trace.Log("after SingleLevelExpand");

          if (IdsToBeExpanded.Contains(sourceId))
          {
            IdsToBeExpanded.Remove(sourceId);
          #region online expand
          }
          // This path returns null, because the relations are recorded directly by
          // SingleLevelExpand.
          return expandResultItem;
          #endregion
        }
        else // all other expands, with no variant config expression
        {
          // Every other expand uses the generic multi-level query with the given depth and
          // selected attributes.
          expandResultItem = _ExpandUtilObj.ExpandMultiLevel(_Innovator, _PdmSessionInfoObj, _Log, sourceId, sourceType, relationType, targetType, levels, AttributesToSelectRel, AttributesToSelectObj);
          trace.Log("after _ExpandUtilObj.ExpandMultiLevel");
        }


        //handle the result
        if (_ArasUtilObj.IsNullOrEmpty(PwbExpandMode))
        {
          HandleMultiExpandResult(expandResultItem, levels, ref IdsToBeExpanded, relationType);
        }
        else
        {
          HandleMultiExpandResult(expandResultItem, levels, ref IdsToBeExpanded, relationType, PwbExpandMode);
        }

        // Removing the source from the worklist is what lets the loop in LeftToRightMultiExpand
        // finish.
        if (IdsToBeExpanded.Contains(sourceId))
        {
          IdsToBeExpanded.Remove(sourceId);
        }

        trace.Log("after HandleMultiExpandResult");
        return expandResultItem;
      }
    }
    #region AML
    /// <summary>
    /// Serializes the subtree reachable from _Root as AML, writing only the properties listed per
    /// type in SelectProperies; relations whose source cannot be reached from the root are left
    /// out.
    /// </summary>
    public String ToAml(IDictionary<string, List<string>> SelectProperies, IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren)
    {
      string result = string.Empty;

      ICollection<PdmRelation> RelationList = GetRelations();
      Dictionary<string, List<PdmRelation>> RelationsBySourceDict = new Dictionary<string, List<PdmRelation>>();
      foreach (PdmRelation RelationItem in RelationList)
      {
        // Relations are grouped by their source_id value. For example, two relations with source
        // S1 and one with S2 give a dictionary with the keys S1 (two entries) and S2 (one entry).
        string SourceId = RelationItem.InternalItem.getProperty("source_id");
        if (RelationsBySourceDict.ContainsKey(SourceId))
        {
          // the dict already contains pdmrelations with that source, add to list
          RelationsBySourceDict[SourceId].Add(RelationItem);
        }
        else
        {
          // the dict doesn't contain any relation with current source: create list and add to it
          List<PdmRelation> RelationItemList = new List<PdmRelation>();
          RelationItemList.Add(RelationItem);
          RelationsBySourceDict.Add(SourceId, RelationItemList);
        }
      }

      ToAmlRecurse(_Root, SelectProperies, ref result, RelationsBySourceDict, nonBomChildren);
      return result;
    }

    private static XmlElement GetXmlElement(string xml)
    {
      // Each item's XML is parsed into a fresh document so that XPath from /Item starts at that
      // item.
      var doc = new XmlDocument();
      doc.LoadXml(xml);
      return doc.DocumentElement;
    }
    void ToAmlRecurse(PdmObject pdmObject, IDictionary<string, List<string>> SelectProperies, ref string AmlString, Dictionary<string, List<PdmRelation>> RelationsBySourceDict, IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren)
    {
      // Writes the item's own attributes, its selected properties, its relationships (each with
      // selected properties, a nested related object and any instance relations), and for parts
      // the stored part-CAD subtree.
      Item Itm = pdmObject.InternalItem;
      XmlElement XmlElm = GetXmlElement(Itm.node.OuterXml);
      XmlNode xnList = XmlElm.SelectNodes("/Item")[0];
      AmlString += "<Item";
      XmlAttributeCollection xAttribList = xnList.Attributes;
      for (int i1 = 0; i1 < xAttribList.Count; i1++)
      {
        AmlString += " " + xAttribList[i1].Name + "=\"" + xAttribList[i1].Value + "\"";
      }
      AmlString += ">";

      string pType = Itm.getAttribute("type");
      appendPropertiesToAml(XmlElm, SelectProperies, pType, ref AmlString, nonBomChildren);

      string pId = Itm.getAttribute("id");

      if (RelationsBySourceDict.ContainsKey(pId))
      {
        List<PdmRelation> nodeRelations = RelationsBySourceDict[pId];
        if (nodeRelations != null && nodeRelations.Count > 0)
        {
          AmlString += "<Relationships>";
          foreach (PdmRelation node in nodeRelations)
          {
            XmlElement childXmlElm = GetXmlElement(node.InternalItem.node.OuterXml);
            XmlNode cnList = childXmlElm.SelectNodes("/Item")[0];
            AmlString += "<Item";
            XmlAttributeCollection cAttribList = cnList.Attributes;
            for (int i1 = 0; i1 < cAttribList.Count; i1++)
            {
              AmlString += " " + cAttribList[i1].Name + "=\"" + cAttribList[i1].Value + "\"";
            }
            AmlString += ">";

            // The target object is passed on so that a selected related_id property is written as
            // the nested object instead of as its plain text.
            PdmObject relatedPdmObject = node.GetTargetPdmObject();
            string relatedPdmObjectType = node.InternalItem.getAttribute("type");
            appendPropertiesToAml(childXmlElm, SelectProperies, relatedPdmObjectType, ref AmlString, nonBomChildren, relatedPdmObject, RelationsBySourceDict);
            /* to provide support for Instances in ToAmlRecurse, it needs to check for each relationship,
            * if there are instances and to add them in AmlString */
            if ((node.InstanceRelationDict != null) && (node.InstanceRelationDict.Count != 0))
            {
              AmlString += "<Relationships>";
              foreach (KeyValuePair<string, Item> r in node.InstanceRelationDict)
              {
                XmlElement ChildXmlElm = GetXmlElement(r.Value.node.OuterXml);
                XmlNode CnList = ChildXmlElm.SelectNodes("/Item")[0];
                AmlString += "<Item";
                XmlAttributeCollection CAttribList = CnList.Attributes;
                for (int i1 = 0; i1 < CAttribList.Count; i1++)
                {
                  AmlString += " " + CAttribList[i1].Name + "=\"" + CAttribList[i1].Value + "\"";
                }
                AmlString += ">";

                string InstRelType = r.Value.getAttribute("type");
                appendPropertiesToAml(ChildXmlElm, SelectProperies, InstRelType, ref AmlString, nonBomChildren);

                AmlString += "</Item>"; //end instance item element
              }

              AmlString += "</Relationships>"; //end instance relationship element
            }
            AmlString += "</Item>";
          }
          AmlString += "</Relationships>";
        }
      }

      // A Part with an entry in nonBomChildren gets that stored XML in an extra Relationships
      // block after any structure relationships.
      if (pType == "Part" && nonBomChildren.ContainsKey(pId))
      {
        string xmlStr = nonBomChildren[pId].partCadItem.node.OuterXml;
        AmlString += "<Relationships>" + xmlStr + "</Relationships>";
      }
      AmlString += "</Item>";
    }

    void appendPropertiesToAml(XmlElement ItemXmlElement, IDictionary<string, List<string>> SelectProperies, string type, ref string AmlString, IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren, PdmObject relatedPdmObject = null, Dictionary<string, List<PdmRelation>> RelationsBySourceDict = null)
    {
      // Types that have no entry in SelectProperies get no property elements; properties the item
      // does not carry are skipped.
      if (SelectProperies.ContainsKey(type))
      {
        List<string> properties = SelectProperies[type];
        foreach (string property in properties)
        {
          XmlNodeList propertyNode = null;
            if (property == "native_file")
            {
              // For native_file, the nested file item's config_id node is preferred. Its
              // attributes and text are written under the native_file element name, and the plain
              // property is used only when no nested node exists.
              propertyNode = ItemXmlElement.SelectNodes("/Item/native_file/Item/config_id");
              if (propertyNode == null || propertyNode.Count < 1)
              {
                propertyNode = ItemXmlElement.SelectNodes("/Item/" + property);
              }
            }
            else
            {
              propertyNode = ItemXmlElement.SelectNodes("/Item/" + property);
            }
            if (propertyNode != null && propertyNode.Count >= 1)
          {
            XmlNode attrNode = propertyNode[0];
            if (attrNode != null)
            {
              AmlString += "<" + property;
              XmlAttributeCollection attributes = attrNode.Attributes;
              for (int i1 = 0; i1 < attributes.Count; i1++)
              {
                AmlString += " " + attributes[i1].Name + "=\"" + XmlEscape(attributes[i1].Value) + "\"";
              }
              AmlString += ">";
              // related_id with a known target recurses into that object; every other property
              // gets its escaped inner text.
              if (property == "related_id" && relatedPdmObject != null)
              {
                ToAmlRecurse(relatedPdmObject, SelectProperies, ref AmlString, RelationsBySourceDict, nonBomChildren);
              }
              else
              {
                AmlString += XmlEscape(attrNode.InnerText);
              }
              AmlString += "</" + property + ">";
            }
          }
        }
      }
    }
    #endregion AML

    // flattened expand of a single level, providing available relations and objects
    private bool SingleLevelDocStructExpand(string relationClass, string relationClassification, string sourceId, string sourceClass, bool isLeftToRight, string additionalInfo)
    {
      Item expandResult = null;
      string PwbExpandMode = "";
      var IdsToBeExpanded = new HashSet<string>();
      if (isLeftToRight)
      {
        // One level, and isMultiExpand false, so the request carries no design table relationship
        // query.
        expandResult = ExpandCadStructureRelationLeftToRight(sourceId, sourceClass, relationClass, relationClassification, 1, additionalInfo, false);
        PwbExpandMode = additionalInfo;
      }
      else
      {
        expandResult = ExpandCadStructureRelationRightToLeft(sourceId, sourceClass, relationClass, relationClassification, additionalInfo);
      }

      // Only a null response counts as failure; a response without relations still returns true.
      if (expandResult == null)
      {
        return false;
      }


      if (_ArasUtilObj.IsNullOrEmpty(PwbExpandMode))
      {
        HandleMultiExpandResult(expandResult, 1, ref IdsToBeExpanded, relationClass);
      }
      else
      {
        HandleMultiExpandResult(expandResult, 1, ref IdsToBeExpanded, relationClass, PwbExpandMode);
      }

      HandleMultiExpandResult(expandResult, 1, ref IdsToBeExpanded, relationClass);

      return true;
    }

    // flattened expand of a single level, providing available relations and objects
    private bool SingleLevelExpand(string relationClass, string relationClassification, string sourceId, string sourceClass, bool isLeftToRight, string additionalInfo, bool configurationUseProductVariant = true)
    {
      IList<string> children;
      // Used when the caller does not need the child ids.
      return SingleLevelExpand(relationClass, relationClassification, sourceId, sourceClass, isLeftToRight, additionalInfo, out children, configurationUseProductVariant);
    }

    private bool SingleLevelExpand(string relationClass, string relationClassification, string sourceId, string sourceClass, bool isLeftToRight, string additionalInfo, out IList<string> childrenIds, bool configurationUseProductVariant = true)
    {
      Item expandResult = null;
      string expectedItemType = null;
      string relationsAttrExpandFrom = null;

      //some Aras installations use non-standard types for CAD Structure (e.g. UCNX Aras)
      //if the CAD structure doesn't use the ProductVariant functionalities, the PwbExpand method will be used instead
      bool supportsCadStructureWithVariant = _PdmSessionInfoObj.UseCadStructureVariantExpand();
      // A where-used expand of CAD structure never uses variant resolution, whatever the session
      // setting says.
      if (relationClass == _PdmSessionInfoObj.GetCadDocStructMainClass() && !isLeftToRight)
      {
        supportsCadStructureWithVariant = false;
      }

      var isVariantExpand = !_ArasUtilObj.IsNullOrEmpty(additionalInfo);
      bool usePerformanceExpandMethod = true;

      // A left-to-right CAD structure expand with tailoring info goes to the plain document
      // structure expand when variant support is off or the caller disabled it; in that case no
      // child ids are reported.
      if ((relationClass == _PdmSessionInfoObj.GetCadDocStructMainClass() & isVariantExpand & isLeftToRight) &&
          (!supportsCadStructureWithVariant || supportsCadStructureWithVariant && !configurationUseProductVariant))
      {
        _Log.WriteLine("PdmTree.SingleLevelExpand -> normal CAD structure expand", true);
        childrenIds = new string[0];

        return SingleLevelDocStructExpand(relationClass, relationClassification, sourceId, sourceClass, isLeftToRight, additionalInfo);
      }

      // Part-to-CAD relations use their own query, and their targets are loaded as CAD file items.
      if (relationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
      {
        expandResult = ExpandPartCadRelation(sourceId, sourceClass, relationClass, relationClassification, isLeftToRight, additionalInfo);
        expectedItemType = _PdmSessionInfoObj.GetCadFileType();
      }
      // variant expand, uses new 18.3 PE_GetRelatedStructureItem
      else if ( ((relationClass == _PdmSessionInfoObj.GetArasBomPartStructMainClass()) & isVariantExpand) ||
                ((relationClass == _PdmSessionInfoObj.GetCadDocStructMainClass()) & isVariantExpand & supportsCadStructureWithVariant))
      {
        _Log.WriteLine("--- PdmTree.SingleLevelExpand -> variant expand, relationClass:'" + relationClass + "', additionalInfo:'" + additionalInfo + "'", true);
        if (isLeftToRight)
        {
          expandResult = _ExpandUtilObj.LeftToRightExpandVariantPartCadRelations(_Innovator, new string[] { sourceId }, sourceClass, relationClass, relationClassification, additionalInfo);
        }
        else
        {
          expandResult = _ExpandUtilObj.RightToLeftExpandVariantPartCadRelations(_Innovator, new string[] { sourceId }, sourceClass, relationClass, relationClassification, additionalInfo);
        }
        expectedItemType = _PdmSessionInfoObj.GetArasBomObjectType();
      }
      else
      {
        // The generic expand is the only branch that leaves expectedItemType null, and it sets the
        // refresh flag passed below to false.
        expandResult = _ExpandUtilObj.GenericSingleLevelExpand(_Innovator, sourceId, relationClass, relationClassification, isLeftToRight);
        usePerformanceExpandMethod = false;
      }

      // Picks the property that names the far end of each relation: expanded_id for part-to-CAD, a
      // configured attribute for the CAD files relation, related_id for other left-to-right
      // relations, and source_id for where-used.
      if (isLeftToRight) // CAD document structure expand direction
      {
        if (relationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
        {
          relationsAttrExpandFrom = "expanded_id";
        }
        else if (relationClass == _PdmSessionInfoObj.GetSessionInfoDictionary()["CadFilesRelation"])
        {
          relationsAttrExpandFrom = _PdmSessionInfoObj.GetSessionInfoAttribute("CadFilesRelatedItemAttr");
        }
        else
        {
          relationsAttrExpandFrom = "related_id";
        }
      }
      else // CAD where-used expand direction
      {
        relationsAttrExpandFrom = "source_id";
      }

      // The child id array has one slot per relation item; a slot stays null when the item has no
      // id or no target object could be built.
      Item[] relations = _ArasUtilObj.GetResultItemList(expandResult);
      childrenIds = new string[relations.Length];
      for (int i = 0; i < relations.Length; i++)
      {
        Item expandItem = relations[i];

        //the expand results form the PE_GetResolvedParents action is not standard when using NX Aras
        if (!_ArasUtilObj.IsNullOrEmpty(expandItem.getID()))
        {
          // relation is the relationship instances that was expanded, enterprise object the related object, source the source object
          // the out parameters are set to null first for safe exception handling
          PdmObject sourcePdmObject = null;
          PdmObject targetPdmObject = null;
          PdmRelation pdmRelation = null;

          if (expectedItemType == null)
          {
            // In the generic case the source and target come from the items embedded in the
            // relation, without further queries.
            getRelatedPdmObjects(sourceClass, sourceId, expandItem, relationsAttrExpandFrom, isLeftToRight,
                out sourcePdmObject, ref targetPdmObject, out pdmRelation, usePerformanceExpandMethod);
          }
          else if (isLeftToRight)
          {
            // The far-end id is read from the chosen property, and the source, target and relation
            // are each loaded by id.
            string relatedItemId = expandItem.getProperty(relationsAttrExpandFrom);

                getRelatedPdmObjects(sourceClass, sourceId, expectedItemType, relatedItemId,
                relationClass, expandItem.getID(), isLeftToRight, out sourcePdmObject, ref targetPdmObject, out pdmRelation);
          }
          else
          {
            // For where-used, the relation is fetched by id and its source_id end becomes the
            // target.
            getRelatedPdmObjects(sourceClass, sourceId, relationClass, expandItem.getID(), relationsAttrExpandFrom, isLeftToRight,
                out sourcePdmObject, ref targetPdmObject, out pdmRelation);
          }

          // SingleLevelDocStructExpand - when cadstructure with variant is supported and variant config is not selected (would be using SingleLevelDocStructExpand instead of SingleLevelExpand)
          // get the as saved id for the document from the structure and set the pdm object for it on the relationship.
          // Not calling this in SingleLevelExpand, because currently only document or part structure use variants.
          // The only other use of SingleLevelExpand is the generic expand.

          if ((targetPdmObject != null) && (targetPdmObject.InternalItem.node != null))
          {
            childrenIds[i] = targetPdmObject.InternalItem.getID();

            //time spent checking for duplicate supersede objects, get the latest obj of the superseded item
            AddToExpandList(sourcePdmObject, targetPdmObject, pdmRelation, false);
          }

        }
      }

      // True whenever the server returned relation items, even if none of them produced a usable
      // target.
      return relations.Length > 0;
    }

    // this is only used for the Cad structure to convert the itemids into item objects
    public void CollectCadStructureAsSavedIds()
    {
      // hold Ids of documents, we need to go from the CAD structure relationship to the CAD document directly
      HashSet<string> CadAsSavedIds = new HashSet<string>();
      foreach (KeyValuePair<string, PdmRelation> relationPairs in _Relations)
      {
        Item relationItem = relationPairs.Value.InternalItem;
        if (relationItem != null)
        {
          // The as-saved CAD id is an attribute of each relation's related_id property; relations
          // without it are ignored, and the set removes duplicates.
          string asSavedId = relationItem.getPropertyAttribute("related_id", "asSavedId");
          if (!string.IsNullOrEmpty(asSavedId) && !CadAsSavedIds.Contains(asSavedId))
          {
            CadAsSavedIds.Add(asSavedId);
          }
        }
      }
      if (CadAsSavedIds.Count == 0)
      {
        return;
      }
      var attrsToBeRetrieved = _PdmSessionInfoObj.GetNecessaryAttrsForType(_PdmSessionInfoObj.GetCadFileType(), true);
      var queryUtil = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);
      // One query fetches every as-saved item with the attributes the session requires for the CAD
      // file type; items already in _Objects are not replaced.
      List<Item> cadItemsList = queryUtil.GetItemsFromIds(_PdmSessionInfoObj.GetCadFileType(), CadAsSavedIds, attrsToBeRetrieved);

      _Log.WriteLine("PdmTree.CollectCadStructureAsSavedIds -> _Objects.Count (before):" + _Objects.Count.ToString(), true);
      for (int i = 0; i < cadItemsList.Count; i++)
      {
        Item CadItem = cadItemsList[i];
        if (!_Objects.ContainsKey(CadItem.getID()))
        {
          _Objects.Add(CadItem.getID(), new PdmObject(this._Innovator, _PdmSessionInfoObj, ref CadItem, ref _Log));
        }
      }
      _Log.WriteLine("PdmTree.CollectCadStructureAsSavedIds -> _Objects.Count (after):" + _Objects.Count.ToString(), true);
    }

    // after multi level expand of BOM tree, IdsToRemove holds all Ids of the branched of the
    // BOM tree that have been removed because no Alignment design table was attached in the
    // multi-level-expand
    public void RemoveObjectsFromTree(HashSet<string> IdsToRemove)
    {
      // Only objects are removed; relations that point at them stay in _Relations.
      foreach (string id in IdsToRemove)
      {
        if (_Objects.ContainsKey(id))
        {
          _Objects.Remove(id);
        }
      }
    }

    public void AppendRelationsToXML(ref XmlElement xmlElement, IDictionary<string, PdmObject> pdmReplaceObjectsHT = null, bool AlsoAppendObjs = false)
    {
      // Writes every relation into the response, first pointing relations at newer versions from
      // pdmReplaceObjectsHT and then adding one warning per replaced document, and optionally
      // writes every object as well.
      PdmNodeResponseBuilder.XmlResponseFactory xmlFactory = new PdmNodeResponseBuilder.XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, xmlElement.OwnerDocument);

      ICollection<PdmRelation> relations = GetRelations();
      if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
      {
        _ExpandUtilObj.PreLoadRelationData(_Innovator, _PdmSessionInfoObj, relations);
      }

      var ReplaceWarnings = new Dictionary<string, string>();
      var CADFileClass = _PdmSessionInfoObj.GetCadDocStructMainClass();
      var CadDocPartNumberProp = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
      var CadDocClassificationProp = "classification";
      foreach (PdmRelation relation in relations)
      {
        var CurentObjectPartNbr = relation.GetTargetPdmObject().InternalItem.getProperty(CadDocPartNumberProp);
        var CurentItemClassification = relation.GetTargetPdmObject().InternalItem.getProperty(CadDocClassificationProp);
        // The lookup key is the target's part number followed by its classification. For example,
        // part number P100 with classification Assembly gives "P100Assembly".
        var dictKey = CurentObjectPartNbr + CurentItemClassification;
        PdmObject object_ = null;

        // when creating the XML for Pdm node, we also need to make sure that the CAD structure points to the latest version of documents
        if ((pdmReplaceObjectsHT != null) && (pdmReplaceObjectsHT.Count > 0) &&
          pdmReplaceObjectsHT.TryGetValue(dictKey, out object_) && (object_ != null)
          && (object_.InternalItem.getID() != relation.GetTargetPdmObject().InternalItem.getID()))
        {
          // for CAD structure we keep the asSaved CAD Id on the relationship
          if (CADFileClass == relation.InternalItem.getType())
          {
            // CAD structure relations remember the as-saved target id before the target is
            // replaced.
            relation.SetAsSavedTargetId(relation.GetTargetPdmObject().InternalItem.getID());
          }

          relation.SetTargetPdmObject(object_);
          // Several relations can share a key, but only the first one found adds the warning for
          // it.
          if(ReplaceWarnings.ContainsKey(dictKey) == false)
          {
            var partNumber = object_.GetPdmAttrVal(_PdmSessionInfoObj.GetCadFilePartNumberAttr());
            var version = object_.GetVersion();
            ReplaceWarnings.Add(dictKey, "Structure uses multiple versions of " + partNumber + ". Using most recent version " + version + ".");
          }
        }
        // Where-used relations are written without multiple-instance handling.
        relation.IgnoreMultipleInstances = !_IsLeftToRight;
        xmlFactory.GetXmlElement((PdmNode)relation, true, ref xmlElement);
      }

      foreach (KeyValuePair<string, string> i in ReplaceWarnings)
      {
        _ArasUtilObj.AddMessageToUser(i.Value, MessageType.Warning, ref xmlElement);
      }

      if (AlsoAppendObjs)
      {
        // Both options together are only logged; the objects are still appended.
        if (pdmReplaceObjectsHT != null)
        {
          _Log.WriteLine("PdmTree.AppendRelationsToXML -> both (pdmReplaceObjectsHT != null) and (AlsoAppendObjs = true) are true. This is not supported -> ERROR!", true);
        }

        ICollection<PdmObject> objects = GetObjects();
        _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("PdmTree.AppendRelationsToXML", objects);

        if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
        {
          _ExpandUtilObj.PreLoadNodeData(_Innovator, _PdmSessionInfoObj, objects);
        }

        foreach (PdmObject node in objects)
        {
          xmlFactory.GetXmlElement(node, true, ref xmlElement);
        }
      }
    }

    // appends relations and objects to the XML element
    public void AppendToXML(ref XmlElement xmlElement, bool addRootElementToXml = false, bool GetLatestGeneration = true)
    {
      AppendToXML(false, GetLatestGeneration, ref xmlElement, addRootElementToXml);
    }

    // appends relations and objects to the XML element
    public void AppendToXML(bool OnlyAppendRelations, bool GetLatestGeneration, ref XmlElement xmlElement, bool addRootElementToXml = false)
    {
      PdmNodeResponseBuilder.XmlResponseFactory xmlFactory = new PdmNodeResponseBuilder.XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, xmlElement.OwnerDocument);

      // Stays empty unless version alignment fills it below; AppendRelationsToXML then replaces no
      // targets.
      IDictionary<string, PdmObject> pdmReplaceObjectsHT = new Dictionary<string, PdmObject>(_Objects.Values.Count);

      if (!OnlyAppendRelations)
      {
        ICollection<PdmObject> objects = GetObjects();
        List<PdmObject> objectsToRetrieveInfoFrom = new List<PdmObject>();
        objectsToRetrieveInfoFrom.AddRange(objects);

        // For version alignment the root is added to the objects considered, unless this tree is a
        // design table expand.
        if (_Root != null && !GetLatestGeneration && _IsLeftToRight && _PdmSessionInfoObj.GetAlignVersionsInCadStructure())
        {
          if(string.IsNullOrEmpty(ExpectedRelationClass)
            || ExpectedRelationClass != _PdmSessionInfoObj.GetDesignTableRelationType())
          {
            objectsToRetrieveInfoFrom.Add(_Root); // the root node is only query from the cad structure; it has not been queried from a design table
          }
        }

        // Whether parts are prefetched is decided from the type of the first object in the list
        // only.
        if (_IsLeftToRight && objectsToRetrieveInfoFrom.Count > 0 && _PdmSessionInfoObj.IsPreFetchPartsForCADAttributeMapping()
            && !_PdmSessionInfoObj.UseBomPartStructure() && _PdmSessionInfoObj.IsCadFileType(objectsToRetrieveInfoFrom[0].InternalItem.getType()))
        {
          _ArasUtilObj.fetchPartsForQueryResult(objectsToRetrieveInfoFrom);
          _Log.WriteLine("After fetchPartsForQueryResult", true);
        }

        _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("PdmTree.AppendToXML", objectsToRetrieveInfoFrom);

        if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
        {
          _ExpandUtilObj.PreLoadNodeData(_Innovator, _PdmSessionInfoObj, objectsToRetrieveInfoFrom);
        }
        // replace relations with version of higher generation
        if (!GetLatestGeneration && _IsLeftToRight && _PdmSessionInfoObj.GetAlignVersionsInCadStructure())
        {
          PdmTreeUtil pdmTreeUtil = new PdmTreeUtil();
          // PdmTreeUtil fills the replacement map, keyed in the way AppendRelationsToXML looks it
          // up, with the objects the structure should use.
          pdmTreeUtil.GetPdmObjetsToAlignStructure(_Innovator, _PdmSessionInfoObj,
                                                   objectsToRetrieveInfoFrom, _ExpandRootType, _ExpandRootIds, ref pdmReplaceObjectsHT, ref _Log);

          foreach (PdmObject Obj in objectsToRetrieveInfoFrom)
          {
            // The root was added to the list only so it takes part in alignment, so it is not
            // written as an object here.
            if (_Root != null && Obj.InternalItem.getID() == _Root.InternalItem.getID())
            {
              continue;
            }

            xmlFactory.GetXmlElement(Obj, GetLatestGeneration, ref xmlElement);
          }
        }
        else
        {
          foreach (PdmObject obj in objectsToRetrieveInfoFrom)
          {
            xmlFactory.GetXmlElement(obj, GetLatestGeneration, ref xmlElement);
          }
        }
        // Needs a tree with a root; the root is written only when the expand did not already place
        // it in _Objects.
        if (addRootElementToXml && !ExistsObject(_Root.InternalItem.getID()))
        {
          xmlFactory.GetXmlElement((PdmNode)_Root, ref xmlElement);
        }
      }
      // Relations are written last, so any replacements found by the alignment step above apply to
      // them.
      AppendRelationsToXML(ref xmlElement, pdmReplaceObjectsHT);
    }

    // extract the information of the source, target object and relation object from a given relation item
    // relation item: the item representing e.g. the BOM relation or the CAD document structure relation
    private void getRelatedPdmObjects(string sourceItemType, string sourceItemId, Item relationItem, string relationPropertyName,
      bool isLeftToRight, out PdmObject sourcePdmObject, ref PdmObject targetPdmObject, out PdmRelation pdmRelation, bool refresh = true)
    {
      Item refreshedRelationItem = relationItem;
      // Refreshing re-reads the relation from the server and goes through the id-based overload,
      // so every wrapper is rebuilt from loaded items.
      if (refresh)
      {
        // NOTE: relationItem is normally result of multi expand. For BOM-to-BOM expand, the
        // configuration was lost and we need to refresh the item to regain the configuration.
        refreshedRelationItem = relationItem.apply("get");
        _ArasUtilObj.CheckItem(refreshedRelationItem, string.Format("Could not refresh relation item '{0}'.", relationItem.getType()));
        string relationItemId = refreshedRelationItem.getProperty(relationPropertyName);
        string relationItemType = refreshedRelationItem.getPropertyAttribute(relationPropertyName, "type");

        // Where the source_id property carries no type attribute, the type is taken from the name
        // attribute of source_type.
        if (_ArasUtilObj.IsNullOrEmpty(relationItemType) && relationPropertyName.Equals("source_id"))
        {
          relationItemType = refreshedRelationItem.getPropertyAttribute("source_type", "name");
        }

        getRelatedPdmObjects(sourceItemType, sourceItemId, relationItemType, relationItemId, refreshedRelationItem.getType(), relationItem.getID(), isLeftToRight,
            out sourcePdmObject, ref targetPdmObject, out pdmRelation);

        return;
      }

      // The non-refresh path uses the items embedded in the relation, swapping the source and
      // target ends for where-used expands.
      Item sourceItem = null;
      if (isLeftToRight)
      {
        sourceItem = relationItem.getItemsByXPath("source_id/Item");
      }
      else
      {
        sourceItem = relationItem.getItemsByXPath("related_id/Item");
      }
      _ArasUtilObj.CheckItem(sourceItem, "Could not retrieve source item " + sourceItemId);

      sourcePdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref sourceItem, ref _Log);

      if (sourceItem != null)
      {
        string id = sourceItem.getID();
        // Existing entries win here: the returned wrapper may be a new object while _Objects keeps
        // the one stored earlier.
        if (!_Objects.ContainsKey(id))
        {
          _Objects[id] = sourcePdmObject;
        }
      }

      Item targetItem = null;
      if (isLeftToRight)
      {
        targetItem = relationItem.getItemsByXPath("related_id/Item");
      }
      else
      {
        targetItem = relationItem.getItemsByXPath("source_id/Item");
      }
      _ArasUtilObj.CheckItem(sourceItem, "Could not retrieve target item.");

      targetPdmObject = new PdmObject(this._Innovator, _PdmSessionInfoObj, ref targetItem, ref _Log);

      if (targetItem != null && targetItem.node != null)
      {
        string id = targetItem.getID();
        if (!_Objects.ContainsKey(id))
        {
          _Objects[id] = targetPdmObject;
        }
      }

      pdmRelation = new PdmRelation(this._Innovator, _PdmSessionInfoObj, sourcePdmObject, relationItem, targetPdmObject, isLeftToRight, ref _Log);

      // The relation is stored only when its id is new, matching the rule for objects above.
      string relationId = relationItem.getID();
      if (!_Relations.ContainsKey(relationId))
      {
        _Relations[relationId] = pdmRelation;
      }
    }

    // extract the information of the source, target object and relation object from a given relation item
    // relation item: the item representing e.g. the BOM relation or the CAD document structure relation
    private void getRelatedPdmObjects(string sourceItemType, string sourceItemId, string relationItemType, string relationItemId,
      string relationPropertyName, bool isLeftToRight, out PdmObject sourcePdmObject, ref PdmObject targetPdmObject, out PdmRelation pdmRelation)
    {
      // The relation is loaded by id, and its far end is named by the given property's type
      // attribute and value.
      Item relationItem = _Innovator.getItemById(relationItemType, relationItemId);

      _ArasUtilObj.CheckItem(relationItem, string.Format("Object of type '{0}' with id '{1}' does not exist.", relationItemType, relationItemId));

      getRelatedPdmObjects(sourceItemType, sourceItemId, relationItem.getPropertyAttribute(relationPropertyName, "type"), relationItem.getProperty(relationPropertyName),
            relationItem.getType(), relationItem.getID(),
            isLeftToRight, out sourcePdmObject, ref targetPdmObject, out pdmRelation);
    }

    // extract the information of the source, target object and relation object from a given relation item
    // relation item: the item representing e.g. the BOM relation or the CAD document structure relation
    private void getRelatedPdmObjects(string sourceItemType, string sourceId, string targetItemType, string targetItemId, string relationItemType, string relationId,
      bool isLeftToRight, out PdmObject sourcePdmObject, ref PdmObject targetPdmObject, out PdmRelation pdmRelation)
    {
      // The source is loaded by id. The target is loaded only when both its type and id are given;
      // otherwise targetPdmObject keeps the value the caller passed in.
      Item sourceItem = _Innovator.getItemById(sourceItemType, sourceId);
      _ArasUtilObj.CheckItem(sourceItem, string.Format("Object of type '{0}' with id '{1}' does not exist.", sourceItemType, sourceId));

      Item targetItem = null;
      if (!_ArasUtilObj.IsNullOrEmpty(targetItemType) && !_ArasUtilObj.IsNullOrEmpty(targetItemId))
      {
        targetItem = _Innovator.getItemById(targetItemType, targetItemId);
        _ArasUtilObj.CheckItem(targetItem, string.Format("Object of type '{0}' with id '{1}' does not exist.", targetItemType, targetItemId));
      }

      Item relationItem = _Innovator.getItemById(relationItemType, relationId);
      _ArasUtilObj.CheckItem(relationItem, string.Format("Object of type '{0}' with id '{1}' does not exist.", relationItemType, relationId));

      getRelatedPdmObjects(sourceItem, targetItem, relationItem, isLeftToRight,
            out sourcePdmObject, ref targetPdmObject, out pdmRelation);
    }

    // extract the information of the source, target object and relation object from a given relation item
    // relation item: the item representing e.g. the BOM relation or the CAD document structure relation
    private void getRelatedPdmObjects(Item sourceItem, Item targetItem, Item relationItem, bool isLeftToRight,
      out PdmObject sourcePdmObject, ref PdmObject targetPdmObject, out PdmRelation pdmRelation)
    {
      // Unlike the embedded-item path, this overload overwrites existing _Objects and _Relations
      // entries, so the latest wrappers win.
      sourcePdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref sourceItem, ref _Log);

      if (targetItem != null)
      {
        targetPdmObject = new PdmObject(this._Innovator, _PdmSessionInfoObj, ref targetItem, ref _Log);
      }

      pdmRelation = new PdmRelation(this._Innovator, _PdmSessionInfoObj, sourcePdmObject, relationItem, targetPdmObject, isLeftToRight, ref _Log);


      if (targetItem != null)
      {
        string id = targetItem.getID();
        _Objects[id] = targetPdmObject;
      }

      string relationId = relationItem.getID();
      _Relations[relationId] = pdmRelation;
    }

    // adds an element to the expand lists _ExpandTargets and _ExpandSources. These lists are used to detect circular references
    private void AddToExpandList(PdmObject SourcePdmObj, PdmObject TargetPdmObj, PdmRelation PdmRelationObj, bool IsMultiExpand)
    {
      // Records the relation under its target and under its source; a duplicate-supersede check
      // can then add the superseding objects.
      bool IsDuplicateSupersedeEnabled = _PdmSessionInfoObj.IsDuplicateSupersedeEnabled();

      ExpandTarget TargetElement = null;
      if (TargetPdmObj != null)
      {
        string TargetId = TargetPdmObj.InternalItem.getID();
        // Search the target node in the expand list
        if (_ExpandTargets.TryGetValue(TargetId, out TargetElement))
        {
          // Node already exists adds child links
          TargetElement.AddPdmRelation(PdmRelationObj);
        }
        else
        {
          // Create the new node with current link
          TargetElement = new ExpandTarget(TargetPdmObj);
          _ExpandTargets.Add(TargetId, TargetElement);
          // Add the child link in created node
          TargetElement.AddPdmRelation(PdmRelationObj);
        }
      }

      string sourceId = SourcePdmObj.InternalItem.getID();

      // Search the source node in the expand list
      ExpandTarget sourceElement = null;
      // Only _ExpandSources is searched. A new source goes to the design table list or the
      // structure list depending on the type of its first relation.
      if (_ExpandSources.TryGetValue(sourceId, out sourceElement))
      {
        // Add the link in the node
        sourceElement.AddPdmRelation(PdmRelationObj);
      }
      else
      {
        // Create the new node with current link
        sourceElement = new ExpandTarget(SourcePdmObj);
        if (PdmRelationObj.GetPdmMainClass() == _PdmSessionInfoObj.GetDesignTableRelationType())
        {
          if (!_ExpandDesignTableSources.ContainsKey(sourceId))
          {
            _ExpandDesignTableSources.Add(sourceId, sourceElement);
          }
        }
        else
        {
          _ExpandSources.Add(sourceId, sourceElement);
        }
        // Add the link in the node
        sourceElement.AddPdmRelation(PdmRelationObj);
      }

      // check whether a superseded object exist and whether is is detected, if IsDuplicateSupersedeEnabled
      if (IsDuplicateSupersedeEnabled)
      {
        // source object
        Item sourceItem = sourceElement.PdmObj.InternalItem;
        string SupersededBySource = sourceItem.getProperty(_PdmSessionInfoObj.GetObjSupersededByAttribute());
        AddDuplicateSupersededObjToExpandSource(sourceItem.getType(), SupersededBySource, IsMultiExpand);

        if (TargetElement != null)
        {
          // target object
          Item targetItem = TargetElement.PdmObj.InternalItem;
          string SupersededByTarget = targetItem.getProperty(_PdmSessionInfoObj.GetObjSupersededByAttribute());
          AddDuplicateSupersededObjToExpandSource(targetItem.getType(), SupersededByTarget, IsMultiExpand);
        }
      }
    }

    private void AddDuplicateSupersededObjToExpandSource(string ItemType, string PwbSupersededByObject, bool IsMultiExpand)
    {
      // Nothing is done when the property is empty or the superseding object is already a target;
      // a missing item is logged and ignored.
      if (!_ArasUtilObj.IsNullOrEmpty(PwbSupersededByObject))
      {
        if (!_ExpandTargets.ContainsKey(PwbSupersededByObject))
        {
          Item supersededItem = _Innovator.getItemById(ItemType, PwbSupersededByObject);
          if (supersededItem == null || supersededItem.isError())
          {
            _Log.WriteLine("PdmTree.AddDuplicateSupersededObjToExpandSource -> item with type '" + ItemType + "' and id '" + PwbSupersededByObject + "' does not exist !", true);
            return;
          }

          var supersededPdmObject = new PdmObject(this._Innovator, _PdmSessionInfoObj, ref supersededItem, ref _Log);
          ExpandTarget supersededExpandTarget = new ExpandTarget(supersededPdmObject);
          // In a multi-expand the superseding object is marked as expanded, so HasChildren reports
          // it and it is not expanded again; in a single-level expand it is only added to
          // _Objects.
          if (IsMultiExpand)
          {
            if (!_ExpandSources.ContainsKey(PwbSupersededByObject))
            {
              _ExpandSources.Add(PwbSupersededByObject, supersededExpandTarget);
            }
          }
          else
          {
            if (!_Objects.ContainsKey(PwbSupersededByObject))
            {
              _Objects.Add(PwbSupersededByObject, supersededPdmObject);
            }
          }
        }
      }
    }

    public void PreloadRelationData()
    {
      // Preloads data only when the session enables it; otherwise this does nothing.
      ICollection<PdmRelation> relations = GetRelations();
      if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
      {
        _ExpandUtilObj.PreLoadRelationData(_Innovator, _PdmSessionInfoObj, relations);
      }
    }

    /// <summary>
    /// Null for trees built from a root id list; the getter logs this case and still returns null.
    /// </summary>
    public PdmObject RootPdmObject { get { if (_Root == null) _Log.WriteLine("PdmTree.RootPdmObject -> _Root == null ", true); return _Root; } }
    public int NbNodesPerResponse { get { return _NbNodesPerResponse; } set { _NbNodesPerResponse = value; } }
    /// <summary>
    /// Values above 0 switch LeftToRightMultiExpand to an explicit level count of this value plus
    /// one.
    /// </summary>
    public int LevelsToExpand { get { return _LevelsToExpand; } set { _LevelsToExpand = value; } }
    public string ExpectedRelationClass { get { return _ExpectedRelationClass; } set { _ExpectedRelationClass = value; } }
    public bool IsLeftToRight { get { return _IsLeftToRight; } set { _IsLeftToRight = value; } }

    public void SetIsFamilyPartFlag()
    {
      // Only sessions with UseNx set family-part flags; for all others this returns at once.
      if (!_PdmSessionInfoObj.UseNx())
      {
        return;
      }

      _Log.WriteLine("PdmTree.SetIsFamilyPartFlag", true);
      string cadIds = "";
      // only support SetIsFamilyPartFlag, since the generic expand is deprecated
      //for CAD structure, get cad documents
      string partIds = "";
      // Resets the flag on every CAD document, part and family template, collects the CAD
      // documents and the parts whose Family status must be asked from the server, and decides the
      // remaining parts from the nested data they already carry.
      foreach (PdmObject node in _Objects.Values)
      {
        if (node.IsCadDoc() && !node.IsFamilyTemplate())
        {
          if (!string.IsNullOrEmpty(cadIds))
          {
            cadIds += ",";
          }
          // Ids are joined with commas. For example, documents D1 and D2 give "D1,D2".
          cadIds += node.GetPdmAttrVal("id");
          node.SetFamilyPartInfoFlag(false);
        }
        else if (node.IsPart())
        {
          //Check if we are in BOM structure
          Item tmpItem = node.InternalItem.getItemsByXPath("Relationships/Item");
          // A part whose item carries anything other than exactly one nested relationship is
          // queried from the server below.
          if (tmpItem == null || tmpItem.isError() || tmpItem.getItemCount() != 1)
          {
            //BOM strct or Generic multi expand
            if (!string.IsNullOrEmpty(partIds))
            {
              partIds += ",";
            }
            partIds += node.GetPdmAttrVal("id");
            node.SetFamilyPartInfoFlag(false);
          }
          else
          {
            //Structure with item not BOM or with Multi expand for BOM item, depend on metadata
            Item RelatedItem = node.InternalItem.getItemsByXPath("Relationships/Item/related_id/Item/Relationships/Item");
            node.SetFamilyPartInfoFlag(false);
            if (!RelatedItem.isError() && RelatedItem.getItemCount() == 1)
            {
              string UpperClassification = RelatedItem.getProperty("classification");
              if (UpperClassification != null && UpperClassification.Equals("Family"))
              {
                node.SetFamilyPartInfoFlag(true);
              }
            }
          }
        }
        else if (node.IsFamilyTemplate())
        {
          node.SetFamilyPartInfoFlag(false);
        }
      }

      if (!string.IsNullOrEmpty(partIds))
      {
        // CAD structure
        _Log.WriteLine("PdmTree.SetIsFamilyPartFlag -> Expand Part CAD relation with CAD structure / Family", true);
        Item resultItem = ExpandPartCadRelationsLeftToRight(partIds, "Part", _PdmSessionInfoObj.GetPartToCadDocRelation(), "", "");
        // For a single result the item itself is used; getItemByIndex is used only when several
        // items came back.
        if (resultItem != null && resultItem.getItemCount() >= 1)
        {
          for (int i = 0; i < resultItem.getItemCount(); i++)
          {
            Item item = resultItem;
            if (resultItem.getItemCount() > 1)
            {
              item = resultItem.getItemByIndex(i);
            }

            Item cadStructureRelatedCadItem = item.getItemsByXPath("Relationships/Item/related_id/Item/Relationships/Item");

            // The flag is set only when the related CAD item has exactly one Family relationship
            // and the part is in this tree.
            if (!cadStructureRelatedCadItem.isError() && cadStructureRelatedCadItem.getItemCount() == 1 && _Objects.ContainsKey(item.getProperty("id")))
            {
              string cadStructureRelClassification = cadStructureRelatedCadItem.getProperty("classification");
              if (cadStructureRelClassification != null && cadStructureRelClassification.Equals("Family"))
              {
                _Objects[item.getProperty("id")].SetFamilyPartInfoFlag(true);
              }
            }
          }
        }
      }

      if (!string.IsNullOrEmpty(cadIds))
      {
        //BOM tree, ignore...
        _Log.WriteLine("PdmTree.SetIsFamilyPartFlag -> Expand CAD structure / Family relation", true);
        // Asks for one level of Family-classified CAD structure below the collected documents;
        // several ids lead to one request per id.
        Item resultItem = ExpandCadStructureRelationLeftToRight(cadIds, "CAD", _PdmSessionInfoObj.GetCadDocStructMainClass(), "Family", 1, "", false);
        if (resultItem != null && resultItem.getItemCount() >= 1)
        {
          for (int i = 0; i < resultItem.getItemCount(); i++)
          {
            Item item = resultItem;
            if (resultItem.getItemCount() > 1)
            {
              item = resultItem.getItemByIndex(i);
            }

            Item cadStructureRelation = item.getItemsByXPath("Relationships/Item");

            // A document is marked as a family part when it is the source of exactly one such
            // relation.
            if (!cadStructureRelation.isError() && cadStructureRelation.getItemCount() == 1 && _Objects.ContainsKey(cadStructureRelation.getProperty("source_id")))
            {
              _Objects[cadStructureRelation.getProperty("source_id")].SetFamilyPartInfoFlag(true);
            }
          }
        }
      }
    }
  }
}
