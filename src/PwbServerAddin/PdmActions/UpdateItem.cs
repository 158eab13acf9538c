using System.Diagnostics;
using Aras.IOM;
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Xml;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Update an item corresponding to a part or CAD document with the input values
    /// </summary>
    internal class UpdateItem : PdmAction
    {
        /// <summary>
        /// Constructor of the UpdateItem action class 
        /// </summary>
        /// <param name="InnovatorObj">Aras innovator object</param>
        /// <param name="RequestFunctionElement">Xml element with the input data of the request function</param>
        /// <param name="PdmInfoObj">PDM specific informations of customer</param>
        /// <param name="Log">Log object for debugging</param>
        public UpdateItem(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmInfoObj, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmInfoObj, ref Log)
        {
        }

        /// <summary>
        /// Update an item in response to the input data that is provided in this._RequestFunctionElement
        /// </summary>
        /// <returns>The Xml string will be put into XmlResponseFactory.FunctionElement</returns>
        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("UpdateItem.PerformAction", true);

            // An "o" child means an object update; only when it is absent is an "r" (relationship)
            // child used instead.
            bool pObjectIsInputNode = true;
            XmlNode pInputNode = _RequestFunctionElement.SelectSingleNode("o");
            if (pInputNode == null)
            {
                pObjectIsInputNode = false;
                pInputNode = _RequestFunctionElement.SelectSingleNode("r");
            }

            // If neither "o" nor "r" exists, pInputNode is null here and reading OuterXml throws a
            // NullReferenceException rather than this ArgumentException.
            if (!(pInputNode is XmlElement))
            {
                throw new ArgumentException("The XmlNode '" + pInputNode.OuterXml + "' is not an XmlElement.");
            }

            if (pObjectIsInputNode)
            {
                UpdateObject((XmlElement)pInputNode);
            }
            else
            {
                UpdateRelation((XmlElement)pInputNode);
            }

            return this._XmlResponseStringInfoObj;
        }

        /// <summary>
        /// Update relationship
        /// </summary>
        /// <param name="InputRelationNode">Relationship data that includes the new attributes that are to be set on the relationship</param>
        protected void UpdateRelation(XmlElement InputRelationNode)
        {
            // The relationship item is looked up by its main PDM class and OBID, so the class in
            // the request must map to an existing Aras item type.
            PwbServerAddin.Base.RelationInputData pRelationInputDataObj = new Base.RelationInputData(InputRelationNode);

            string pRelType = _PdmNodeUtilObj.GetPdmMainClass(pRelationInputDataObj.Class);
            Item pPdmRelationItem = _Innovator.getItemById(pRelType, pRelationInputDataObj.Obid);

            this._ArasUtilObj.CheckItem(pPdmRelationItem, "Object of type '" + pRelType + "' does not exist.");
            
            PdmRelation pPdmRelation = new Base.PdmRelation(this._Innovator, this._PdmSessionInfoObj, pPdmRelationItem, true, ref this._Log, "*", "*");
            List<string> pAttrsChanged;
            Item pUpdatedArasItem;
            // Relationship updates are done without the versioning policy that UpdatePdmNode
            // applies to objects.
            PdmNode pUpdatedPdmObj = pPdmRelation.UpdateAttributes(pRelationInputDataObj.DialogAttributes, out pUpdatedArasItem, out pAttrsChanged, true, false);
            // An update failure is reported to the user and nothing is added to the response.
            if (pUpdatedArasItem.isError())
            {
                this.AddErrorMessageToUser(pUpdatedArasItem);
                return;
            }

            this._ResponseFactory.GetXmlElement(pUpdatedPdmObj, ref this._ResponseFunctionXmlElement);
        }

        /// <summary>
        /// Update object
        /// </summary>
        /// <param name="InputObjectNode">Object data that includes the new attributes that are to be set on the object</param>
        protected void UpdateObject(XmlElement InputObjectNode)
        {
            ObjectInputData pObjectInputData = new ObjectInputData(InputObjectNode);

            string pType = _PdmNodeUtilObj.GetPdmMainClass(pObjectInputData.Class);
            Aras.IOM.Item pPdmObjIOMItem = _Innovator.getItemById(pType, pObjectInputData.Obid);

            _ArasUtilObj.CheckItem(pPdmObjIOMItem, "Object of type '" + pType + "' does not exist.");

            // The optional "information" attribute is only logged; it does not change how the
            // update runs.
            if (this._RequestFunctionElement.HasAttribute("information"))
            {
                string pInformation = this._RequestFunctionElement.GetAttribute("information");
                this._Log.WriteLine("UpdateItem.UpdateObject -> Information:'" + pInformation + "'", true);
            }

            PdmObject pPdmObj = new PdmObject(this._Innovator, this._PdmSessionInfoObj, ref pPdmObjIOMItem, ref this._Log);

            IDictionary<string, string> pModifiedIdAttrs2D;

            // Only attributes whose value differs from the stored one count; unchanged identifying
            // attributes in the input do not start a rename.
            IDictionary<string, string> pModifiedIdAttrs = GetModifiedIdentifyingAttributes(pObjectInputData.DialogAttributes, pPdmObj, out pModifiedIdAttrs2D);
            // A change to a 2D identifying attribute alone also takes the rename path, even when
            // no regular identifying attribute changed.
            if (pModifiedIdAttrs.Count > 0 || pModifiedIdAttrs2D.Count > 0)
            {
                LogDictionaryContent(pModifiedIdAttrs, "UpdateItem.UpdateObject -> Modified identifying attributes exist:");

                string pArasBomObjectType = GetSessionInfo().GetArasBomObjectType();
                bool objIsArasBomObject = (pPdmObj.GetPdmMainClass() == pArasBomObjectType);

                // CAD documents are checked first, so an object whose class is the CAD file type
                // is renamed as a CAD document even if it also matches the BOM type.
                if (pPdmObj.GetPdmMainClass() == GetSessionInfo().GetCadFileType())
                {
                    string pIdAttrForObj = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
                    // The old part number is read before the update so that the rename message can
                    // show both the old and the new value.
                    string pOriginalPartNumberForObj = pPdmObj.GetPdmAttrVal(pIdAttrForObj);

                    PdmObject pUpdatedMainCadDoc;

                    // Update CAD document identifying attributes.
                    // That means: the attributes will be set on the item corresponding to the CAD document.
                    if (this.UpdateIdentifyingAttributesForCadDoc(pPdmObj, pObjectInputData.DialogAttributes, out pUpdatedMainCadDoc).isError())
                    {
                        // The error message has already been added by UpdateIdAttrsOnPdmNode, so
                        // this branch just stops without a response element.
                        return;
                    }

                    string pNewPartNumberForObj = pUpdatedMainCadDoc.GetPdmAttrVal(pIdAttrForObj);
                    AddMessageToUser("Renamed CAD document '" + pOriginalPartNumberForObj + "' to '" + pNewPartNumberForObj + "'.");

                    AddGenerationChangeInfo(pObjectInputData, pPdmObjIOMItem, ref pUpdatedMainCadDoc);

                    this._ResponseFactory.GetXmlElement(pUpdatedMainCadDoc, ref this._ResponseFunctionXmlElement);
                }
                else if (objIsArasBomObject)
                {
                    string pIdAttrForObj = _PdmSessionInfoObj.GetBomPartNumberAttr();
                    string pOriginalPartNumberForObj = pPdmObj.GetPdmAttrVal(pIdAttrForObj);

                    PdmObject pUpdatedPartObj, pUpdatedMainCadDoc;
                    List<PdmObject> pUpdatedAuxDrwCadDocs;

                    // Update part identifying attributes.
                    // That means: the attributes will be set on the part item.
                    // The identifying attributes of the related CAD document items might be changed additionally
                    if (UpdateIdentifyingAttributesForPart(pPdmObj, pObjectInputData.DialogAttributes, out pUpdatedPartObj, out pUpdatedMainCadDoc, out pUpdatedAuxDrwCadDocs).isError())
                    {
                        return;
                    }

                    string pNewPartNumberForObj = pUpdatedPartObj.GetPdmAttrVal(pIdAttrForObj);
                    AddMessageToUser("Renamed Part '" + pOriginalPartNumberForObj + "' to '" + pNewPartNumberForObj + "'.");

                    this._ResponseFactory.GetXmlElement(pUpdatedPartObj, ref this._ResponseFunctionXmlElement);

                    // The main CAD document is null when none was found or when renaming related
                    // CAD documents failed and was only reported as a warning.
                    if (pUpdatedMainCadDoc != null)
                    {
                        this._ResponseFactory.GetXmlElement(pUpdatedMainCadDoc, ref this._ResponseFunctionXmlElement);
                    }

                    // The response order is part first, then the main CAD document, then each
                    // auxiliary drawing.
                    foreach (PdmObject pUpdatedAuxDrwCadDoc in pUpdatedAuxDrwCadDocs)
                    {
                        if (pUpdatedAuxDrwCadDoc != null)
                        {
                            this._ResponseFactory.GetXmlElement(pUpdatedAuxDrwCadDoc, ref this._ResponseFunctionXmlElement);
                        }
                    }
                }
            }
            else
            {
                this._Log.WriteLine("UpdateItem.UpdateObject -> Modified identifying attributes do not exist.", true);

                PdmObject pNewMainCadDocPdmObj = null;

                // The original standard-part CAD document is captured before the update so that a
                // replacement created by the update can be detected later.
                string pStdPartAttrNameForObjType = _PdmSessionInfoObj.GetStdPartAttr(pType);
                if (pStdPartAttrNameForObjType != null && pObjectInputData.DialogAttributes.ContainsKey(pStdPartAttrNameForObjType))
                {
                    PdmTree pTree = new PdmTree(this._Innovator, this._PdmSessionInfoObj, pPdmObj, ref _Log);
                    PdmTreeUtil pPdmTreeUtilObj = new PdmTreeUtil();
                    ICollection<PdmRelation> pTargetsForCadDocExpandItems = pPdmTreeUtilObj.GetCadDocExpandTargets(pTree, this._PdmSessionInfoObj);

                    // Only the first CAD-doc expand target is used; finding a second one is logged
                    // and the loop stops.
                    bool pAlreadyDone = false;
                    foreach (PdmRelation pRelation in pTargetsForCadDocExpandItems)
                    {
                        if (pAlreadyDone)
                        {
                            this._Log.WriteLine("UpdateItem.UpdateObject -> original std part CAD doc: found more than one PartToCadDoc relation !", true);
                            break;
                        }

                        pAlreadyDone = true;
                        pNewMainCadDocPdmObj = pRelation.GetTargetPdmObject();
                    }
                }

                string pSubClass = _PdmNodeUtilObj.GetPdmSubClass(pObjectInputData.Class);
                PdmNodeUtil pPdmNodeUtilObj = new PdmNodeUtil();
                // A configured pre-processing method may rewrite the dialog attributes before they
                // are written.
                IDictionary<string, string> pAttrDictForUpdate = pPdmNodeUtilObj.PreProcDlgIfConfigured(GetSessionInfo(), _Innovator, _Log,
                                        pType, pObjectInputData.DialogAttributes, PdmNodeUtil.PreProcessDlg.UpdateItemDialog, null);

                List<string> pAttrsChanged;
                PdmObject pNewMainObj;

                if (UpdatePdmNode(pAttrDictForUpdate, pPdmObj, out pAttrsChanged, out pNewMainObj).isError())
                {
                    return;
                }

                // pStdPartAttrNameForObjType may be null; List.Contains(null) then returns false,
                // so this block is skipped.
                if (pAttrsChanged.Contains(pStdPartAttrNameForObjType) && pNewMainCadDocPdmObj != null)
                {
                    string pOriginalCadDocItemId = pNewMainCadDocPdmObj.InternalItem.getID();
                    PdmObject pUpdatedMainCadDoc = null;
                    // The tree is built again from pPdmObj to find the CAD document linked after
                    // the update.
                    PdmTree pTree = new PdmTree(this._Innovator, this._PdmSessionInfoObj, pPdmObj, ref _Log);
                    PdmTreeUtil pPdmTreeUtilObj = new PdmTreeUtil();
                    ICollection<PdmRelation> pTargetsForCadDocExpandItems = pPdmTreeUtilObj.GetCadDocExpandTargets(pTree, this._PdmSessionInfoObj);

                    bool pAlreadyDone = false;
                    foreach (PdmRelation pRelation in pTargetsForCadDocExpandItems)
                    {
                        if (pAlreadyDone)
                        {
                            this._Log.WriteLine("UpdateItem.UpdateObject -> new std part CAD doc: found more than one PartToCadDoc relation!", true);
                            break;
                        }

                        pAlreadyDone = true;
                        pUpdatedMainCadDoc = pRelation.GetTargetPdmObject();
                    }

                    if (pUpdatedMainCadDoc != null)
                    {
                        string pUpdatedCadDocItemId = pUpdatedMainCadDoc.InternalItem.getID();
                        this._Log.WriteLine("UpdateItem.UpdateObject -> OldCadDocObjId:'" + pOriginalCadDocItemId + "', NewCadDocObjId:'" + pUpdatedCadDocItemId + "'", true);
                        // A different item id means the standard part now points to another CAD
                        // document, so the new one is marked as superseding the old one.
                        if (pUpdatedCadDocItemId != pOriginalCadDocItemId)
                        {
                            this._Log.WriteLine("UpdateItem.UpdateObject -> superseding standard part CAD document object.", true);
                            pUpdatedMainCadDoc.PwbSupersedes = pOriginalCadDocItemId;
                        }

                        this._ResponseFactory.GetXmlElement(pUpdatedMainCadDoc, ref this._ResponseFunctionXmlElement);
                    }
                    else
                    {
                        this._Log.WriteLine("UpdateItem.UpdateObject -> NewStdPartCadDocPdmObj == null !", true);
                    }
                }

                AddGenerationChangeInfo(pObjectInputData, pPdmObjIOMItem, ref pNewMainObj);
                this._ResponseFactory.GetXmlElement(pNewMainObj, ref this._ResponseFunctionXmlElement);
            }
        }

        /// <summary>
        /// Update PDM node
        /// </summary>
        /// <param name="InputAttrDict">Attributes to be modified</param>
        /// <param name="OriginalPdmNode">PDM node to be updated</param>
        /// <param name="AttrsChanged">Attributes that are really changed</param>
        /// <param name="UpdatedPdmObj">Updated PDM node</param>
        /// <param name="GetLockIfNeeded">'true' if lock should be got (default), otherwise 'false'</param>
        /// <param name="UpdateAsSuperUser">'true' to update as super user, otherwise 'false' (default)</param>
        /// <returns>Result item of the update</returns>
        private Item UpdatePdmNode(IDictionary<string, string> InputAttrDict, PdmObject OriginalPdmNode, out List<string> AttrsChanged, out PdmObject UpdatedPdmObj,
                                   bool GetLockIfNeeded = true, bool UpdateAsSuperUser = false)
        {
            // When a new version is forced, the item is unlocked and locked again before the
            // update.
            if (_PdmSessionInfoObj.IsCreateNewVersionForced() && OriginalPdmNode.IsVersioningEnabled())
            {
                OriginalPdmNode.Unlock();
                OriginalPdmNode.Lock();
            }

            // Versionable items always get a new version on update; other items are changed in
            // place.
            ArasUtil.Versioning pVersioningPolicy = OriginalPdmNode.IsVersioningEnabled() ? ArasUtil.Versioning.CREATE_NEW_VERSION_IN_ANY_CASE : ArasUtil.Versioning.NO_CHANGE;

            Item pResultIomItem;

            UpdatedPdmObj = OriginalPdmNode.UpdateAttributes(InputAttrDict, out pResultIomItem, out AttrsChanged, pVersioningPolicy, GetLockIfNeeded, UpdateAsSuperUser);

            // Errors are reported here, so callers that check isError() only need to stop.
            if (pResultIomItem.isError())
            {
                AddErrorMessageToUser(pResultIomItem);
            }

            return pResultIomItem;
        }

        /// <summary>
        /// Update of identifying attributes for a CAD document
        /// </summary>
        /// <param name="PdmObjToBeUpdated">PDM node of the CAD document to be updated</param>
        /// <param name="InputAttrDict">Dictionary of all attributes of all documents in the multi doc dialog</param>
        /// <param name="UpdatedCadDocPdmObj">Output PDM node of the updated CAD document</param>
        /// <returns>Updated object</returns>
        private Item UpdateIdentifyingAttributesForCadDoc(PdmObject PdmObjToBeUpdated, IDictionary<string, string> InputAttrDict, out PdmObject UpdatedCadDocPdmObj)
        {
            // A null part dictionary tells UpdateIdAttrsOnPdmNode to treat the input as CAD
            // document attributes.
            return UpdateIdAttrsOnPdmNode(PdmObjToBeUpdated, null, InputAttrDict, out UpdatedCadDocPdmObj);
        }

        /// <summary>
        /// Update of identifying attributes for a part
        /// </summary>
        /// <param name="PartPdmObjToBeUpdated">Part to be updated</param>
        /// <param name="InputAttrDict">InputAttrDict: Dictionary of all attributes of all documents in the multi doc dialog</param>
        /// <param name="UpdatedPartPdmObj">Output PDM node of the updated part</param>
        /// <param name="UpdatedMainCadDocPdmObj">Output PDM node of the updated main CAD document related to the part</param>
        /// <param name="UpdatedAuxDrwCadDocObjs">Output PDM node of the updated aux CAD document related to the part</param>
        /// <returns>Result of update of part item (if there are any errors present)</returns>
        private Item UpdateIdentifyingAttributesForPart(PdmObject PartPdmObjToBeUpdated, IDictionary<string, string> InputAttrDict, out PdmObject UpdatedPartPdmObj,
                                                        out PdmObject UpdatedMainCadDocPdmObj, out List<PdmObject> UpdatedAuxDrwCadDocObjs)
        {
            UpdatedPartPdmObj = null;
            UpdatedMainCadDocPdmObj = null;
            UpdatedAuxDrwCadDocObjs = new List<PdmObject>();

            PdmObject pOriginalMainCadDocPdmObj = null;
            List<PdmObject> pOriginalAuxDrwCadDocObjs = null;

            // The related CAD documents are collected before the part is renamed, so they are
            // found through the part's current links.
            pOriginalMainCadDocPdmObj = GetRelatedCadDocuments(PartPdmObjToBeUpdated, out pOriginalMainCadDocPdmObj, out pOriginalAuxDrwCadDocObjs);

            this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating the part item", true);

            // update attributes of the part itself.
            Item pPartItemUpdateResult = UpdateIdAttrsOnPdmNode(PartPdmObjToBeUpdated, InputAttrDict, null, out UpdatedPartPdmObj);
            if (pPartItemUpdateResult.isError())
            {
                return pPartItemUpdateResult;
            }

            if (this._PdmSessionInfoObj.RenameCadDocsRelatedToPart())
            {
                this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> RenameCadDocsRelatedToPart is true", true);
                try
                {
                    this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating the main CAD Doc item", true);

                    // The exception below is caught further down and turned into a warning, so the
                    // part rename still stands.
                    if (pOriginalMainCadDocPdmObj == null)
                    {
                        throw new PwbException("Could not rename CAD documents related to the part item", "Could not set attributes 'pwb_cadfile_partnumber' for the CAD Document item, because there are no related CAD Documents in the database.");
                    }

                    Item pItemUpdateResult;

                    // update attributes of the 'main' CAD object.
                    pItemUpdateResult = UpdateIdAttrsOnPdmNode(pOriginalMainCadDocPdmObj, InputAttrDict, null, out UpdatedMainCadDocPdmObj);
                    if (pItemUpdateResult.isError())
                    {
                        return pItemUpdateResult;
                    }

                    // Auxiliary drawings are renamed one at a time; if one fails, the loop stops
                    // and any drawings already renamed stay renamed.
                    foreach (var auxCadDocObj in pOriginalAuxDrwCadDocObjs)
                    {
                        PdmObject pUpdatedAuxDrwCadDoc = null;
                        this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating aux CAD Doc item", true);

                        // update attributes of the auxiliary CAD objects.
                        pItemUpdateResult = UpdateIdAttrsOnPdmNode(auxCadDocObj, InputAttrDict, null, out pUpdatedAuxDrwCadDoc);
                        if (pItemUpdateResult.isError())
                        {
                            return pItemUpdateResult;
                        }

                        UpdatedAuxDrwCadDocObjs.Add(pUpdatedAuxDrwCadDoc);
                    }
                }
                catch (Exception e)
                {
                    this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> caught error:'" + e.Message + "'", true);
                    this._Log.WriteLine(e.StackTrace, true);
                    AddMessageToUser(e.Message, MessageType.Warning);
                }
            }
            else
            {
                this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> RenameCadDocsRelatedToPart is false", true);

                // When renaming is switched off, the CAD documents are fetched again and returned
                // unchanged.
                pOriginalMainCadDocPdmObj = GetRelatedCadDocuments(PartPdmObjToBeUpdated, out pOriginalMainCadDocPdmObj, out pOriginalAuxDrwCadDocObjs);
                UpdatedMainCadDocPdmObj = pOriginalMainCadDocPdmObj;
                UpdatedAuxDrwCadDocObjs = pOriginalAuxDrwCadDocObjs;
            }

            return _Innovator.newResult("Success");
        }

        /// <summary>
        /// Method that gets the related CAD documents for a part
        /// </summary>
        /// <param name="PartPdmObjToBeUpdated">Part to be updated</param>
        /// <param name="OriginalMainCadDocPdmObj">Output related main CAD document</param>
        /// <param name="OriginalAuxDrwCadDocObjs">Output related aux CAD documents</param>
        /// <returns>Related main CAD document</returns>
        private PdmObject GetRelatedCadDocuments(PdmObject PartPdmObjToBeUpdated, out PdmObject OriginalMainCadDocPdmObj, out List<PdmObject> OriginalAuxDrwCadDocObjs)
        {
            OriginalMainCadDocPdmObj = null;
            OriginalAuxDrwCadDocObjs = new List<PdmObject>();

            PdmTree pTree = new PdmTree(this._Innovator, this._PdmSessionInfoObj, PartPdmObjToBeUpdated, ref _Log);
            PdmTreeUtil pPdmTreeUtilObj = new PdmTreeUtil();
            ICollection<PdmRelation> pTargetsForCadDocExpandItems = pPdmTreeUtilObj.GetCadDocExpandTargets(pTree, this._PdmSessionInfoObj);

            // loop over all related CAD objects.
            // take the main CAD object and collect the auxiliary CAD objects
            foreach (PdmRelation pRelation in pTargetsForCadDocExpandItems)
            {
                PdmObject pCadObj = pRelation.GetTargetPdmObject();

                this._Log.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> current CAD doc object:'" + pCadObj.GetIdentifyingName(true) + "'", true);

                if (this._PdmSessionInfoObj.IsCatPartType(pCadObj.GetPdmClass()) || this._PdmSessionInfoObj.IsCatProductType(pCadObj.GetPdmClass()))
                {
                    OriginalMainCadDocPdmObj = pCadObj;
                }
                else if (this._PdmSessionInfoObj.IsCatDrawingType(pCadObj.GetPdmClass()))
                {
                    // aux drawing
                    OriginalAuxDrwCadDocObjs.Add(pCadObj);
                }
                else
                {
                    this._Log.WriteLine("UpdateItem.CheckIdentifyingAttributesForPart -> Unknown CAD doc object:'" + pCadObj.GetIdentifyingName(true) + "'", true);
                }
            }

            return OriginalMainCadDocPdmObj;
        }

        /// <summary>
        /// Update of identifying attributes for a part or CAD document
        /// </summary>
        /// <param name="PdmObjToBeUpdated">Part to be updated</param>
        /// <param name="PartInputAttrDict">Dictionary of all attributes of part of the multi doc dialog and identifying attributes of related CAD docs (must be NULL for CAD docs)</param>
        /// <param name="CadDocInputAttrDict">Dictionary of all attributes of all CAD documents of the multi doc dialog (must be NULL for parts)</param>
        /// <returns>Result of update of PDM item (if there are any errors present)</returns>
        private Item UpdateIdAttrsOnPdmNode(PdmObject PdmObjToBeUpdated, IDictionary<string, string> PartInputAttrDict, IDictionary<string, string> CadDocInputAttrDict,
            out PdmObject UpdatedPdmObj)
        {
            Aras.IOM.Item pResultIomItem;
            IDictionary<string, string> pChangedAndOrigObjIdAttrs = null;
            IDictionary<string, string> pChangedAndOrigCadDocIdAttrs = null;

            string pIdAttrForObj = null;

            // A null object is checked before any type test, because IsPart() is called on it
            // next.
            if (PdmObjToBeUpdated == null)
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PdmObjToBeUpdated is 'null' !", "");
            }

            if (PdmObjToBeUpdated.IsPart())
            {
                pIdAttrForObj = _PdmSessionInfoObj.GetBomPartNumberAttr();
                if (PartInputAttrDict == null)
                {
                    throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PartInputAttrDict == null !", "");
                }
                // changes and original attributes of id attributes of the part
                pChangedAndOrigObjIdAttrs = PdmObjToBeUpdated.GetChangedAttributes(PartInputAttrDict, true, false);
                LogDictionaryContent(pChangedAndOrigObjIdAttrs, "ChangedAndOrigObjIdAttrsPart");
            }
            else if (PdmObjToBeUpdated.IsCadDoc())
            {
                pIdAttrForObj = _PdmSessionInfoObj.GetCadFilePartNumberAttr();

                // When a CAD document is updated from part input, an empty CAD dictionary is
                // passed so that only the document's own original identifying attributes are
                // collected.
                if (PartInputAttrDict != null)
                {
                    // changes and original attributes of id attributes of the main CAD doc
                    pChangedAndOrigObjIdAttrs = PdmObjToBeUpdated.GetChangedAttributes(PartInputAttrDict, true, false);
                    LogDictionaryContent(pChangedAndOrigObjIdAttrs, "ChangedAndOrigObjIdAttrsPart");
                    CadDocInputAttrDict = new Dictionary<string, string>();
                    pChangedAndOrigCadDocIdAttrs = PdmObjToBeUpdated.GetChangedAttributes(CadDocInputAttrDict, true, false);
                    LogDictionaryContent(pChangedAndOrigCadDocIdAttrs, "ChangedAndOrigObjIdAttrsCadDoc");
                }
                else if (CadDocInputAttrDict != null)
                {
                    pChangedAndOrigCadDocIdAttrs = PdmObjToBeUpdated.GetChangedAttributes(CadDocInputAttrDict, true, false);
                    LogDictionaryContent(pChangedAndOrigCadDocIdAttrs, "ChangedAndOrigObjIdAttrsCadDoc");
                }
            }
            else
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PdmObjToBeUpdated is neither part nor CAD document !", "");
            }

            PdmNodeUtil pPdmNodeUtilObj = new PdmNodeUtil();
            IDictionary<string, string> pPreProcAttrDict = null;
            // The CreateDialog pre-processing mode is used here even though this is an update.
            bool pCustomMethodCalled = pPdmNodeUtilObj.PreProcessDialogAttributes(GetSessionInfo(), _Innovator, _Log, PdmObjToBeUpdated.GetPdmClass(), null, null,
                pChangedAndOrigObjIdAttrs, pChangedAndOrigCadDocIdAttrs, out pPreProcAttrDict, null, PdmNodeUtil.PreProcessDlg.CreateDialog);

            LogDictionaryContent(pPreProcAttrDict, "InputAttrsForUpdate");

            string pCalledCustMethodVal = pCustomMethodCalled ? "true" : "false";
            this._Log.WriteLine("UpdateItem.UpdateIdAttrsOnPdmNode -> CalledCustomMethod:" + pCalledCustMethodVal, true);

            // The new value of the identifying attribute is required; without it the rename cannot
            // take place, so this throws.
            if (!pPreProcAttrDict.ContainsKey(pIdAttrForObj))
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> !InputAttrsForUpdate.ContainsKey " + pIdAttrForObj, "");
            }

            string pNewId = pPreProcAttrDict[pIdAttrForObj];
            this._Log.WriteLine("CadPartNumberForObj:'" + pNewId + "'", true);

            List<string> pAttrsChanged;
            pResultIomItem = UpdatePdmNode(pPreProcAttrDict, PdmObjToBeUpdated, out pAttrsChanged, out UpdatedPdmObj);
            if (pResultIomItem.isError())
            {
                AddErrorMessageToUser(pResultIomItem);
            }

            return pResultIomItem;
        }

        /// <summary>
        /// Get the modified identifying attributes that are present in the input dictionary
        /// </summary>
        /// <param name="InputAttrDict">Dictionary of attributes to be modified</param>
        /// <param name="OriginalPdmNode">Original object for modification</param>
        /// <param name="ModifiedIdAttrs2D">Changed identifying 2D attributes</param>
        /// <returns>Changed identifying attributes of object</returns>
        private IDictionary<string, string> GetModifiedIdentifyingAttributes(IDictionary<string, string> InputAttrDict, PdmObject OriginalPdmNode, out IDictionary<string, string> ModifiedIdAttrs2D)
        {
            IDictionary<string, string> pModifiedIdAttrs = new Dictionary<string, string>();
            ModifiedIdAttrs2D = new Dictionary<string, string>();

            // only valid for parts and CAD documents
            if (!OriginalPdmNode.IsPart() && !OriginalPdmNode.IsCadDoc())
            {
                return pModifiedIdAttrs;
            }

            List<string> pIdAttrs = _PdmSessionInfoObj.GetIdentifyingAttributes();
            List<string> pIdAttrs2D = this._PdmSessionInfoObj.GetIdentifyingAttributes2D();

            IDictionary<string, string> pChangedAttrs = OriginalPdmNode.GetChangedAttributes(InputAttrDict);
            foreach (var pAttributeValuePair in pChangedAttrs)
            {
                if (pIdAttrs.Contains(pAttributeValuePair.Key))
                {
                    pModifiedIdAttrs.Add(pAttributeValuePair);
                }
                // A single attribute can appear in both the regular and the 2D identifying lists
                // and is then added to both.
                if (pIdAttrs2D.Contains(pAttributeValuePair.Key))
                {
                    ModifiedIdAttrs2D.Add(pAttributeValuePair);
                }
            }

            return pModifiedIdAttrs;
        }
    }
}
