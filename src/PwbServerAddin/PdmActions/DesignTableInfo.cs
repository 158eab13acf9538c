/*
 * Builds, from one design-table element of a sync request, the PDM object and the relation that
 * tie a design table to its parent CAD file. Either one is created in the PDM when its sync node
 * reports it as not yet there. The constructor does all of the setup: it reads the three request
 * children, gives a new object a unique document number, creates the relation if needed and wraps
 * it in a PdmRelation. DeleteDesignTableInfo later removes that relation and reports the outcome
 * through the shared user-message list. GetXmlElement writes the file name, the object name and
 * both sync nodes back into the response document.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras = Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
  class DesignTableInfo
  {
    private List<UserMessage> _UserMessages;
    private XmlDocument _ResponseXmlDocument;
    private XmlElement _ResponseFunctionXmlElement;
    private string _DesignTableObjectName;
    private string _DesignTableFileName;
    /// <summary>
    /// Sync nodes for the relation and the design-table object. They are built before the null
    /// check in the constructor, so each one receives whatever GetFirstChildXmlElement returned for
    /// its request child.
    /// </summary>
    private PdmNodeForSync _DesignTablePdmRelForSync;
    private PdmNodeForSync _DesignTablePdmObjForSync;
    /// <summary>
    /// Assigned only when all three request children are present, so it stays null otherwise;
    /// DeleteDesignTableInfo dereferences it without a check.
    /// </summary>
    private PdmRelation _DesignTablePdmRel;
    /// <summary>
    /// Set only after a successful delete, and only when the relation sync node still holds an
    /// item; otherwise it stays null.
    /// </summary>
    private string _DeletedRelId;

    protected readonly XmlUtil _XmlUtilObj = new XmlUtil();
    protected readonly ArasUtil _ArasUtilObj;
    protected readonly PdmNodeUtil _PdmNodeUtilObj = new PdmNodeUtil();

    private PdmSessionInfo _PdmSessionInfoObj;
    private Aras.Innovator _Innovator;
    private TempFileWriter _Log;

    /// <summary>
    /// Expects the request element to carry the configured design-table child plus
    /// designTablePdmObj and designTablePdmRel. If any of these is missing, only the two sync nodes
    /// are built, and the names and the relation wrapper remain unset.
    /// </summary>
    public DesignTableInfo(XmlElement RequestDesignTableElement, StructurePsnNodeForSync ParentNode,
      Aras.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
      List<UserMessage> UserMessages, TempFileWriter Log,
      XmlDocument ResponseXmlDocument, XmlElement ResponseFunctionXmlElement)
    {
      this._ResponseXmlDocument = ResponseXmlDocument;
      this._ResponseFunctionXmlElement = ResponseFunctionXmlElement;

      this._UserMessages = UserMessages;
      this._PdmSessionInfoObj = PdmSessionInfoObj;
      this._Innovator = InnovatorObj;
      this._Log = Log;

      this._ArasUtilObj = new ArasUtil(PdmSessionInfoObj);

      XmlElement designTableEl = _XmlUtilObj.GetFirstChildXmlElement(RequestDesignTableElement, _PdmSessionInfoObj.GetDesignTableTag());
      XmlElement designTablePdmObjectEl = _XmlUtilObj.GetFirstChildXmlElement(RequestDesignTableElement, "designTablePdmObj");
      _DesignTablePdmObjForSync = new PdmNodeForSync(designTablePdmObjectEl, InnovatorObj, PdmSessionInfoObj,
          ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
      XmlElement designTablePdmRelEl = _XmlUtilObj.GetFirstChildXmlElement(RequestDesignTableElement, "designTablePdmRel");
      _DesignTablePdmRelForSync = new PdmNodeForSync(designTablePdmRelEl, InnovatorObj, PdmSessionInfoObj,
        ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
      if ((designTableEl != null) && (designTablePdmObjectEl != null) && (designTablePdmRelEl != null))
      {
        _DesignTableObjectName = designTableEl.GetAttribute("pdmObjName");
        _DesignTableFileName = designTableEl.GetAttribute("fileName");
        string csDocNumAttrName = PdmSessionInfoObj.GetDesignTableFileDocumentNumberAttr();

        // The object is created before the relation, because creating the relation needs the
        // object's InternalItem as its related item.
        if (_DesignTablePdmObjForSync.PdmStatus.Equals(PdmStatus.NOT_IN_PDM))
        {
          PdmObject parentObj = ParentNode.FilePdmNode.GetPdmObject();

          string newName = _DesignTableObjectName;
          // A unique name is derived only when neither an autoname rule nor the pre-processing
          // dialog attribute setting is active. Otherwise the design table's own object name is
          // used as the document number.
          if (string.IsNullOrEmpty(_PdmSessionInfoObj.UseAutonameRule()) &&
            string.IsNullOrEmpty(PdmSessionInfoObj.GetActiveConfigSetting(PdmSessionInfoObj.PreProcCreDlgAttrsConfigSettingStr)))
          {
            // ensure unique file names in file series with the same part number
            newName = parentObj.GetPdmAttrVal(PdmSessionInfoObj.GetCadFilePartNumberAttr());
            QueryUtil queryUtil = new QueryUtil(_Innovator, PdmSessionInfoObj, _Log);
            PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
            string itemType = pdmNodeUtil.GetPdmMainClass(PdmSessionInfoObj.GetDesignTableObjectType());
            // A wildcard query on the document number finds every design table whose number starts
            // with the parent part number. Example: with part number P100 and existing numbers
            // P100 and P100_1, the loop below tries P100, then P100_1, and settles on P100_2.
            var similarNamedDesignTables = queryUtil.PerformQuery(itemType,
              PdmSessionInfoObj.GetDesignTableClassification(), csDocNumAttrName, newName + "*");
            HashSet<string> existingNames = new HashSet<string>();
            foreach (Aras.Item item in similarNamedDesignTables)
            {
              existingNames.Add(item.getProperty(csDocNumAttrName));
            }

            string uniqueName = newName;
            int suffix = 1;
            while (existingNames.Contains(uniqueName))
            {
              uniqueName = newName + "_" + suffix.ToString();
              suffix++;
            }
            newName = uniqueName;
          }

          // The same dictionary, holding the document number and the design-table classification,
          // is passed as both attribute sets to CreatePdmNode.
          IDictionary<string, string> cadAttrsToConsider = new Dictionary<string, string>();
          cadAttrsToConsider.Add(csDocNumAttrName, newName);
          cadAttrsToConsider.Add("classification", PdmSessionInfoObj.GetDesignTableClassification());
          // These collections are passed by ref so that CreatePdmNode can fill them.
          List<PdmObject> createdObjectsForNotify = new List<PdmObject>();
          HashSet<RefCadFileNodeForSync> refCadFileNodes = new HashSet<RefCadFileNodeForSync>();
          IDictionary<string, string> sourceFieldNameMapping = new Dictionary<string, string>();
          this._DesignTablePdmObjForSync.CreatePdmNode(ParentNode.PsnNode, ref createdObjectsForNotify, ref refCadFileNodes,
            ref Log, ParentNode.PartDialogAttributes, cadAttrsToConsider, cadAttrsToConsider,
            ParentNode.PsnNode.CadStdAttrs, ParentNode.PsnNode.UserDefCadAttrs, ref sourceFieldNameMapping, ParentNode.FilePdmNode.GetPdmObject(),
            null);
        }

        // The relation runs from the parent file object to the design-table object and is created
        // without versioning. This relies on the object sync node holding an item, either from the
        // request or from the creation step above.
        if (this._DesignTablePdmRelForSync.PdmStatus.Equals(PdmStatus.NOT_IN_PDM))
        {
          Aras.Item relationItem = ParentNode.FilePdmNode.GetPdmObject().CreateRelation(
            this._DesignTablePdmObjForSync.GetPdmObject().InternalItem, this._DesignTablePdmRelForSync.PdmClass,
            null, ArasUtil.Versioning.False, null, null, null);

          PdmRelation relation = new PdmRelation(_Innovator, _PdmSessionInfoObj, relationItem, true, ref _Log);
          relation.BasicLock();

          this._ArasUtilObj.CheckItem(relationItem, "DesignTableInfo-> Error creating relation of type: " +
            this._DesignTablePdmRelForSync.PdmClass);

          this._DesignTablePdmRel = new PdmRelation(InnovatorObj, PdmSessionInfoObj, relationItem, true, ref Log);
          // Marks the relation as created in this transaction and records its new id as the key,
          // so the response element built later describes the new item.
          this._DesignTablePdmRelForSync.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
          this._DesignTablePdmRelForSync.PdmKey = relationItem.getID();
        }
        else
        {
          // The relation already exists in the PDM, so the item already loaded in the sync node is
          // wrapped.
          Aras.Item designTablePdmRelItem = this._DesignTablePdmRelForSync.GetPdmObject().InternalItem;
          this._DesignTablePdmRel = new PdmRelation(InnovatorObj, PdmSessionInfoObj, designTablePdmRelItem, true, ref Log);
        }
      }
    }

    /// <summary>
    /// Requires the constructor to have set _DesignTablePdmRel. Deletes the latest version of the
    /// relation; a failed delete becomes an error message instead of an exception.
    /// </summary>
    public void DeleteDesignTableInfo()
    {
      PdmRelation designTablePdmRel = _DesignTablePdmRel.GetLatestRelation();
      this._ArasUtilObj.CheckForNull(designTablePdmRel);

      PdmObject parent = designTablePdmRel.GetSourcePdmObject();
      if (_PdmSessionInfoObj.IsCreateNewVersionForced() && parent.IsVersioningEnabled())
      {
        parent.Unlock();
        parent.Lock();
      }

      Aras.Item deleteResultItem = designTablePdmRel.Delete();
      if (deleteResultItem.isError())
      {
        string errorString = deleteResultItem.getErrorString();
        // The name shown in the error message is built from the CAD file type and both part number
        // attributes.
        string relationName = _ArasUtilObj.GetDisplayName(designTablePdmRel.InternalItem,
          _PdmSessionInfoObj.GetCadFileType(), _PdmSessionInfoObj.GetBomPartNumberAttr(),
          _PdmSessionInfoObj.GetCadFilePartNumberAttr());
        _UserMessages.Add(new UserMessage("The object '" + relationName + "' could not be deleted. (" + errorString + ")", MessageType.Error));
      }
      else
      {
        _UserMessages.Add(new UserMessage("Deleted relation '" + designTablePdmRel.GetPdmClass() + "'.", MessageType.Information));
        // Each link of the chain is checked because the sync node may lack an object or an item;
        // in that case DeletedRelId stays null.
        if ((this._DesignTablePdmRelForSync != null) && (this._DesignTablePdmRelForSync.GetPdmObject() != null)
          && (this._DesignTablePdmRelForSync.GetPdmObject().InternalItem != null))
        {
          this._DeletedRelId = this._DesignTablePdmRelForSync.GetPdmObject().InternalItem.getID();
        }
        // Text left on the design-table object by a custom method is passed on as an information
        // message when it is not empty.
        string customMethodInfo = this._DesignTablePdmObjForSync.GetPdmObject().CustomMethodInfo;
        if (!_ArasUtilObj.IsNullOrEmpty(customMethodInfo))
        {
          _UserMessages.Add(new UserMessage(customMethodInfo, MessageType.Information));
        }
      }
    }

    #region Public Properties

    public PdmNodeForSync DesignTablePdmObj
    {
      get { return this._DesignTablePdmObjForSync; }
    }

    public PdmRelation DesignTablePdmRel
    {
      get { return this._DesignTablePdmRel; }
    }

    public string DeletedRelId
    {
      get { return this._DeletedRelId; }
    }
    #endregion

    #region Public member functions
    /// <summary>
    /// Returns null when either sync node is missing. Otherwise it builds designTableInfoForSync
    /// with the design-table element first, then the relation node, then the object node. The
    /// elements are created in the owner document of the response function element but are not
    /// attached; the caller appends the result.
    /// </summary>
    public XmlElement GetXmlElement()
    {
      XmlDocument ownerDocument = this._ResponseFunctionXmlElement.OwnerDocument;

      if ((_DesignTablePdmObjForSync != null) && (_DesignTablePdmRelForSync != null))
      {
        XmlElement designTableInfoForSyncEl = ownerDocument.CreateElement("designTableInfoForSync");
        XmlElement designTableEl = ownerDocument.CreateElement(this._PdmSessionInfoObj.GetDesignTableTag());

        XmlAttribute fileNameAttr = ownerDocument.CreateAttribute("fileName");
        fileNameAttr.Value = this._DesignTableFileName;
        designTableEl.Attributes.Append(fileNameAttr);
        XmlAttribute designTableNameAttr = ownerDocument.CreateAttribute("pdmObjName");
        designTableNameAttr.Value = this._DesignTableObjectName;
        designTableEl.Attributes.Append(designTableNameAttr);

        designTableInfoForSyncEl.AppendChild(designTableEl);
        designTableInfoForSyncEl.AppendChild(this._DesignTablePdmRelForSync.GetResponseXmlElement("",
          new Dictionary<string, PdmRelation>()));
        designTableInfoForSyncEl.AppendChild(this._DesignTablePdmObjForSync.GetResponseXmlElement("",
          new Dictionary<string, PdmRelation>()));

        return designTableInfoForSyncEl;
      }
      return null;
    }
    #endregion
  }
}
