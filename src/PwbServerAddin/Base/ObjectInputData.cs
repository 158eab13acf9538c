/*
 * Parses one object XML element into read-only values, and all parsing happens in the constructor.
 * OBID, Class and the supersedes id come from "a" children chosen by their name attribute. Dialog
 * attributes come from the "d" child, and relations come from "r" elements under "rightRelations".
 * Two version flags come from the element's own attributes. A missing "d" or "rightRelations" node
 * yields an empty collection rather than null, so callers can iterate without checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PwbServerAddin.Base
{
  class ObjectInputData
  {
    private const string ATTR_CREATE_NEW_VERSION = "PwbCreateNewVersion";
    private const string ATTR_CREATED_NEW_REVISION = "PwbCreatedNewRevision";

    private readonly string _Obid;
    private readonly string _Class;
    private readonly string _PwbSupersedesId;

    /// <summary>
    /// Relations keep the document order of their "r" nodes.
    /// </summary>
    private readonly List<RelationInputData> _RightRelations;
    private readonly IDictionary<string, string> _DialogAttributes;

    private readonly string _CreateNewVersion;
    private readonly string _CreatedNewRevision;

    private readonly ArasUtilBase _ArasUtilObj;

    /// <summary>
    /// Read object data from xml node
    /// </summary>
    public ObjectInputData(XmlElement ObjectTag)
    {
      _ArasUtilObj = new ArasUtilBase();
      _ArasUtilObj.CheckForNull(ObjectTag);

      PwbArasCommon.XmlUtil util = new PwbArasCommon.XmlUtil();

      _Obid = util.GetNodeValueByXPath(ObjectTag, "a[@name=\"OBID\"]");
      _Class = util.GetNodeValueByXPath(ObjectTag, "a[@name=\"Class\"]");
      _PwbSupersedesId = util.GetNodeValueByXPath(ObjectTag, "a[@name=\"PwbDuplicateSupersedesObj\"]");

      // dialog attributes are saved in the "d" child
      XmlNode DialogAttributesNode = ObjectTag.SelectSingleNode("d");
      if (DialogAttributesNode != null)
        _DialogAttributes = util.GetAttributeNodeContent(DialogAttributesNode, null, null, false);
      else
        _DialogAttributes = new Dictionary<string, string>();

      // relations
      XmlNode RightRelationsNode = ObjectTag.SelectSingleNode("rightRelations");
      if (RightRelationsNode != null)
        _RightRelations = GetRightRelations(RightRelationsNode);
      else
        _RightRelations = new List<RelationInputData>();

      // set PwbCreateNewVersion
      _CreateNewVersion = ObjectTag.GetAttribute(ATTR_CREATE_NEW_VERSION);

      // set PwbCreatedNewRevision
      _CreatedNewRevision = ObjectTag.GetAttribute(ATTR_CREATED_NEW_REVISION);
    }  // ctor


    /// <summary>
    /// Read all "r" childs
    /// </summary>
    private List<RelationInputData> GetRightRelations(XmlNode RightRelationsNode)
    {
      List<RelationInputData> RelationCollection = new List<RelationInputData>();

      // relations are saved in child nodes: "r"
      foreach (XmlNode RelationNode in RightRelationsNode.SelectNodes("r"))
      {
        if (!(RelationNode is XmlElement))
          throw new ArgumentException("Cannot load right relations: Node + " +
            "'" + RightRelationsNode.OuterXml + "' is not an XmlElement");

        RelationInputData relInput = new RelationInputData((XmlElement)RelationNode);

        RelationCollection.Add(relInput);
      }

      return RelationCollection;
    }


    // PROPERTIES ------------------------------------

    public string Obid
    {
      get { return _Obid; }
    }

    public string Class
    {
      get { return _Class; }
    }

    public string PwbSupersedesId
    {
      get { return _PwbSupersedesId; }
    }

    public IDictionary<string, string> DialogAttributes
    {
      get { return _DialogAttributes; }
    }

    public ICollection<RelationInputData> RightRelations
    {
      get { return _RightRelations; }
    }

    public bool CreateNewVersion
    {
      get
      {
        // default: create new version
        if (_ArasUtilObj.IsNullOrEmpty(_CreateNewVersion))
          return true;

        return _ArasUtilObj.ParseBoolean(_CreateNewVersion, false);
      }
    }


    public string CreatedNewRevision
    {
      get { return _CreatedNewRevision; }
    }

    public bool IsNewRevisionCreated()
    {
      // Any non-empty text counts as created, so even the value "false" returns true here.
      return !_ArasUtilObj.IsNullOrEmpty(_CreatedNewRevision);
    }

    // END properties ------------------------------------

    public RelationInputData GetRightRelationByChildId(string ChildId)
    {
      // Returns null when no relation matches, and the first one in document order when several
      // share the RightId.
      return _RightRelations.FirstOrDefault(Rel => Rel.RightId == ChildId);
    }

  }
}
