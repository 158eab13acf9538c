/*
 * Carries one PDM node of a CAD-to-PDM sync from request XML to created or updated PDM items and
 * back to response XML. The first constructor reads status, class, ids and flags from a request
 * element, and the second wraps an existing item. CreatePdmNode layers autoname, custom-method,
 * CAD-mapped, dialog and configured values into one attribute dictionary, then creates a locked
 * item or reuses a standard part. CreateNewVersion moves an item to a new generation and relinks
 * its relations. Status text and ModeF value are kept in step, and most status changes reload
 * PdmObjectId, so ids are always set after the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using CadSync;
using PdmActions;
using PwbArasCommon;

namespace Mappings
{
    /// <summary>
    /// Adds the sync-specific state to PdmFileNode. The members used here but not declared in this
    /// class, such as rootElement, itemWrapper, Element, Document, Innovator, Context, TempWriter
    /// and messages, come from the base class.
    /// </summary>
    class PdmNodeForSync : PdmFileNode
    {
        /// <summary>
        /// Custom attributes of the item, filled through the ref argument of TryGetFlexibleItemInfo
        /// in the first constructor when the object id is not empty. Otherwise it stays null, and
        /// GetCreateNewVersionValue and CreateNewVersion test for null before reading it.
        /// </summary>
        protected IDictionary<string, string> customAttributes;

        /// <summary>
        /// Builds the node from a request element, and the order of steps matters. StatusText runs
        /// UpdatePdmStatusEnum, which throws for an unknown or empty pdmStatus and, for every
        /// status but NOT_IN_PDM, already loads PdmObjectId from the OBID child. The reads that
        /// follow then override class and id from the pdmNode children.
        /// </summary>
        public PdmNodeForSync(XmlElement nodeElement, Innovator innovator, PdmSessionInfo sessionInfo, ref XmlElement responseElement, ref List<TypedMessage> messageList, ref TempFileWriter tempWriter)
            : base(nodeElement, innovator, sessionInfo, ref responseElement, ref messageList, ref tempWriter)
        {
            // WriteLog stores the element name in nodeName; RootElement returns it later and
            // CreatePdmXmlNode uses it as the name of the response element.
            this.WriteLog(nodeElement.Name);
            this.PdmClass(this.rootElement.GetAttribute("pdmClass"));
            this.PdmInfo(this.rootElement.GetAttribute("pdmInfo"));
            // Kept raw here and interpreted at the end of the constructor: 'true' requests a new
            // version, 'check' defers to the custom attributes, and any other text leaves the
            // request false.
            string createNewVersionStr = this.rootElement.GetAttribute("createNewVersion");
            this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> '" + this.RootElement() + "', '" + this.PdmClass() + "' -> _PdmInfo:'" + this.PdmInfo() + "', CreateNewVersionStr:'" + createNewVersionStr + "'", true);

            // Used in this constructor only for its IsNullOrEmpty checks.
            PwbServerAddin.Base.ArasUtil localUtilObjLocal = new PwbServerAddin.Base.ArasUtil(sessionInfo);

            string prevStepSupersedesStr = this.rootElement.GetAttribute("PwbNewlyCreatedInPrevStepSupersedes");
            // An empty attribute counts as "no value": the supersedes flag is
            // set only when the attribute is not empty, and then the raw string is kept as the
            // value.
            if (localUtilObjLocal.IsNullOrEmpty(prevStepSupersedesStr))
            {
                this.SupersedesPrevStep(false);
            }
            else
            {
                this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> NewlyCreatedInPrevStepSupersedesStr: '" + prevStepSupersedesStr + "'", true);
                this.SupersedesPrevStep(true);
                this.PrevStepSupersedesValue(prevStepSupersedesStr);
            }

            // Same rule as for the previous step: the earlier-step flag becomes true only for a
            // non-empty attribute, and its raw text is then kept for EarlierStepSupersedesValue.
            string earlierStepSupersedesStr = this.rootElement.GetAttribute("PwbNewlyCreatedInEarlierStepSupersedes");
            if (localUtilObjLocal.IsNullOrEmpty(earlierStepSupersedesStr))
            {
                this.SupersedesEarlierStep(false);
            }
            else
            {
                this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> NewlyCreatedInEarlierStepSupersedesStr: '" + earlierStepSupersedesStr + "'", true);
                this.SupersedesEarlierStep(true);
                this.EarlierStepSupersedesValue(earlierStepSupersedesStr);
            }

            // Must come before the status test below, because it sets both the status string and
            // the ModeF value. A missing attribute reads as an empty string, which makes
            // UpdatePdmStatusEnum throw PwbResponseBuildException.
            this.StatusText(this.rootElement.GetAttribute("pdmStatus"));

            // UpdatePdmStatusEnum maps EXISTING, NEW_IN_TRANSACTION and TO_BE_DELETED to
            // ModeF.Third, Second and Fourth. Only for these statuses is the pdmNode child read.
            // NOT_IN_PDM and TO_BE_MOVED nodes keep the class from the pdmClass attribute and get
            // none of the fields set in this block.
            if (this.PdmStatus() == ModeF.Third || this.PdmStatus() == ModeF.Second || this.PdmStatus() == ModeF.Fourth)
            {
                XmlUtils xmlUtilsLocal = new XmlUtils();
                // Re-reads OBID, which UpdatePdmKey already loaded through StatusText; the
                // relation-key swap below may then replace it.
                this.PdmObjectId(xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"OBID\"]"));
                // Overwrites the class taken from the pdmClass attribute, so for these statuses
                // the Class child wins.
                this.PdmClass(xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"Class\"]"));
                this.PdmPartNumber(xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"PdmPartNumber\"]"));
                // These fields are readonly, so they can only be set in a constructor. For other
                // statuses, and in the second constructor, they stay null.
                this.leftNodeId = xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"Left\"]");
                this.rightNodeId = xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"Right\"]");

                // The relation check needs a class name. An empty Class child therefore skips the
                // relation-key swap, and OBID stays the id.
                if (!localUtilObjLocal.IsNullOrEmpty(this.PdmClass()))
                {
                    PdmNodeUtil localPdmNodeUtil = new PdmNodeUtil();
                    // For relation classes, per IsUseSeparateRelationsForInstances, the object id becomes the relation key, and the
                    // id read first is kept as the relation owner; this happens only when the
                    // relation key is not empty.
                    if (this.Context.IsUseSeparateRelationsForInstances(localPdmNodeUtil.GetMainClass(this.PdmClass())))
                    {
                        string relationKey = xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"PwbRelationKey\"]");
                        if (!localUtilObjLocal.IsNullOrEmpty(relationKey))
                        {
                            this.relationOwnerId = this.PdmObjectId();
                            this.PdmObjectId(relationKey);
                        }
                    }
                }

                // Read for every status in this branch. Otherwise it stays null, and
                // CadInstanceName returns it as it is.
                this.cadInstanceName = xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/cadProperties/a[@name=\"CadInstanceName\"]");

                // The dictionary is created only when attributes are configured. With an empty
                // list CopiedAttributes stays null and the loop below does not run.
                List<string> attrsToCopy = this.Context.GetCadStructureAttrsToCopyToNewGen();
                if (attrsToCopy.Count > 0)
                {
                    this.CopiedAttributes(new Dictionary<string, string>());
                }

                foreach (string attrToCopy in attrsToCopy)
                {
                    // Each configured name is looked up as an a child of pdmNode with a matching
                    // name attribute. A name listed twice keeps its first value, and the repeat is
                    // only logged.
                    string attrToCopyValue = xmlUtilsLocal.GetSingleNodeValue(this.rootElement, "pdmNode/a[@name=\"" + attrToCopy + "\"]");
                    this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> attr to copy: '" + attrToCopy + "' -> '" + attrToCopyValue + "'", true);
                    if (!this.CopiedAttributes().ContainsKey(attrToCopy))
                    {
                        this.CopiedAttributes().Add(attrToCopy, attrToCopyValue);
                    }
                    else
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> duplicate attribute!", true);
                    }
                }
            }

            // The base prefix is needed because this class's own GetContext returns the status
            // string. An empty id skips the lookup and leaves customAttributes null. On success
            // the attributes are logged here and used later by the version checks.
            if (!string.IsNullOrEmpty(this.PdmObjectId()) && base.GetContext().TryGetFlexibleItemInfo(this.PdmObjectId(), ref this.customAttributes))
            {
                this.TempWriter.WriteLine("PdmNodeForSync.PdmNodeForSync -> _CustomAttrDict:", true);
                foreach (KeyValuePair<string, string> customAttr in this.customAttributes)
                {
                    this.TempWriter.WriteLine(" -> '" + customAttr.Key + "' -> '" + customAttr.Value + "'", true);
                }
            }

            // Defaults to false. ToLower makes the test case-insensitive, so 'TRUE' also requests
            // a new version, and the early return skips the 'check' test.
            this.NewVersionRequested(false);
            if (createNewVersionStr.ToLower() == "true")
            {
                this.NewVersionRequested(true);
                return;
            }
            // For 'check', GetCreateNewVersionValue reads CreateNewGenAtUpdate from
            // customAttributes, so the custom-attribute lookup above must run first.
            if (createNewVersionStr.ToLower() == "check")
            {
                this.NewVersionRequested(this.GetCreateNewVersionValue(createNewVersionStr));
            }
        }

        /// <summary>
        /// Builds the node around an existing wrapped item instead of request XML. itemWrapper is
        /// assigned first because PdmStatus calls UpdatePdmStatusString, whose UpdatePdmKey falls
        /// back to itemWrapper when rootElement is null and throws when both are null. CAD
        /// attribute mapping is switched off for these nodes.
        /// </summary>
        public PdmNodeForSync(PdmActions.PdmNodeBase pdmNode, ModeF status, string nodeName, Innovator innovator, PdmSessionInfo sessionInfo, ref XmlElement responseElement, ref List<TypedMessage> messageList, ref TempFileWriter tempWriter)
            : base(pdmNode, innovator, sessionInfo, ref responseElement, ref messageList, ref tempWriter)
        {
            this.itemWrapper = pdmNode;
            this.PdmStatus(status);
            this.WriteLog(nodeName);
            this.PdmClass(this.itemWrapper.GetPdmClass());
            // Here PdmInfo holds the item id, while the first constructor takes it from the
            // pdmInfo attribute.
            this.PdmInfo(this.itemWrapper.CurrentItem().getID());
            this.UseCadAttributeMapping(false);
        }

        /// <summary>
        /// The node name. WriteLog sets it and RootElement returns it, so both accessors work on
        /// this one field.
        /// </summary>
        private string nodeName;
        public string RootElement()
        {
            return nodeName;
        }
        public void WriteLog(string value)
        {
            nodeName = value;
        }

        private string pdmClass;
        public string PdmClass()
        {
            return pdmClass;
        }
        public void PdmClass(string value)
        {
            pdmClass = value;
        }

        private string pdmInfo;
        public string PdmInfo()
        {
            return pdmInfo;
        }
        public void PdmInfo(string value)
        {
            pdmInfo = value;
        }

        private string pdmObjectId;
        public string PdmObjectId()
        {
            return pdmObjectId;
        }
        public void PdmObjectId(string value)
        {
            pdmObjectId = value;
        }

        private string pdmPartNumber;
        public string PdmPartNumber()
        {
            return pdmPartNumber;
        }
        public void PdmPartNumber(string value)
        {
            pdmPartNumber = value;
        }

        /// <summary>
        /// Status as text. StatusText sets it and this class's GetContext returns it. Setting it
        /// runs UpdatePdmStatusEnum so that pdmStatus follows, and GetSummary reports it under
        /// Status.
        /// </summary>
        private string pdmStatusString;
        public string GetContext()
        {
            return pdmStatusString;
        }
        public void StatusText(string value)
        {
            pdmStatusString = value;
            UpdatePdmStatusEnum();
        }

        /// <summary>
        /// ModeF form of the status. PdmStatus(value) runs UpdatePdmStatusString, the mirror
        /// mapping, so both setters keep the pair in step and, except for ModeF.First, reload
        /// PdmObjectId.
        /// </summary>
        private ModeF pdmStatus;
        public ModeF PdmStatus()
        {
            return pdmStatus;
        }
        public void PdmStatus(ModeF value)
        {
            pdmStatus = value;
            UpdatePdmStatusString();
        }

        /// <summary>
        /// Set only in the first constructor, when the relation-key swap happens. It then holds the
        /// OBID that PwbRelationKey replaced as the object id.
        /// </summary>
        private readonly string relationOwnerId;
        public string RelationOwnerId()
        {
            return relationOwnerId;
        }
        /// <summary>
        /// Left and Right children of pdmNode, read only for EXISTING, NEW_IN_TRANSACTION and
        /// TO_BE_DELETED request nodes; null in every other case.
        /// </summary>
        private readonly string leftNodeId;
        public string LeftNodeId()
        {
            return leftNodeId;
        }
        private readonly string rightNodeId;
        public string RightNodeId()
        {
            return rightNodeId;
        }

        private readonly string cadInstanceName;
        public string CadInstanceName()
        {
            return cadInstanceName;
        }

        /// <summary>
        /// The second constructor sets this to false. When it is true, CreatePdmNode writes the
        /// standard part attribute and value of the main class into the attributes before creation.
        /// </summary>
        private bool useCadAttributeMapping;
        public bool UseCadAttributeMapping()
        {
            return useCadAttributeMapping;
        }
        public void UseCadAttributeMapping(bool value)
        {
            useCadAttributeMapping = value;
        }

        /// <summary>
        /// Whether a new version is requested; the first constructor decides it from the
        /// createNewVersion attribute.
        /// </summary>
        private bool newVersionRequested;
        public bool NewVersionRequested()
        {
            return newVersionRequested;
        }
        public void NewVersionRequested(bool value)
        {
            newVersionRequested = value;
        }

        /// <summary>
        /// Set from the PwbNewlyCreatedIn...Supersedes attributes. Each value is set only together
        /// with a true flag, so it stays null while its flag is false.
        /// </summary>
        private bool supersedesPrevStep;
        public bool SupersedesPrevStep()
        {
            return supersedesPrevStep;
        }
        public void SupersedesPrevStep(bool value)
        {
            supersedesPrevStep = value;
        }

        private string prevStepSupersedesValue;
        public string PrevStepSupersedesValue()
        {
            return prevStepSupersedesValue;
        }
        public void PrevStepSupersedesValue(string value)
        {
            prevStepSupersedesValue = value;
        }

        private bool supersedesEarlierStep;
        public bool SupersedesEarlierStep()
        {
            return supersedesEarlierStep;
        }
        public void SupersedesEarlierStep(bool value)
        {
            supersedesEarlierStep = value;
        }

        private string earlierStepSupersedesValue;
        public string EarlierStepSupersedesValue()
        {
            return earlierStepSupersedesValue;
        }
        public void EarlierStepSupersedesValue(string value)
        {
            earlierStepSupersedesValue = value;
        }

        /// <summary>
        /// Builds a new three-entry dictionary on each call. Status comes from this class's
        /// GetContext, so it is the status string, and Type or Id can be null when they are not set
        /// yet.
        /// </summary>
        public IDictionary<string, string> GetSummary()
        {
            IDictionary<string, string>
                resultDict = new Dictionary<string, string>()
                {
                    {"Type", this.PdmClass()},
                    {"Id", this.PdmObjectId()},
                    {"Status", this.GetContext()}
                };
            return resultDict;
        }

        /// <summary>
        /// Null unless the first constructor found configured attributes to copy, so callers must
        /// test for null.
        /// </summary>
        private Dictionary<string, string> copiedAttributes;
        public Dictionary<string, string> CopiedAttributes()
        {
            return copiedAttributes;
        }
        public void CopiedAttributes(Dictionary<string, string> value)
        {
            copiedAttributes = value;
        }

        /// <summary>
        /// Cached PDM object. GetPdmObject loads it on first use, while CreatePdmNode,
        /// QueryExistingStandardPart, GetPdmNodeForExistingItem, AttachToCadDocument and
        /// AssignPdmObject replace it directly.
        /// </summary>
        private PdmObject2 pdmObject;
        /// <summary>
        /// Loads the item lazily by the main class of PdmClass and by PdmObjectId, and RequireItem
        /// rejects a missing item with the given message. Later calls return the cached object, so
        /// a later change of PdmObjectId does not reload it.
        /// </summary>
        public PdmObject2 GetPdmObject()
        {
            if (pdmObject == null)
            {
                PwbServerAddin.Base.ArasUtil localUtilObjLocal = new PwbServerAddin.Base.ArasUtil(this.Context);

                PdmNodeUtil localPartExportGeneratorPipObjLocal = new PdmNodeUtil();
                string itemTypeOfPdmObj = localPartExportGeneratorPipObjLocal.GetMainClass(this.PdmClass());

                this.TempWriter.WriteLine("PdmNodeForSync.GetPdmObject -> trying to get PDM object '" + itemTypeOfPdmObj + "'/'" + this.PdmObjectId() + "'", true);

                Item attrTableItem = this.Innovator.getItemById(itemTypeOfPdmObj, this.PdmObjectId());
                localUtilObjLocal.RequireItem(attrTableItem, "Object of type '" + itemTypeOfPdmObj + "' does not exist.");

                this.pdmObject = new PdmObject2(this.Innovator, base.GetContext(), ref attrTableItem, ref this.TempWriter);
                this.pdmObject.DescribeDetailed(false);
            }
            return pdmObject;
        }
        public void AssignPdmObject(ref PdmObject2 value)
        {
            pdmObject = value;
        }

        /// <summary>
        /// Creates the PDM item for this node, or reuses a standard part, and returns the autoname
        /// result, which keeps its default TextPair when no rule is set. The attribute dictionary
        /// is built in layers: custom-method output, filtered customAttrs, CAD mapping, dialog
        /// values, classification, environment and archive values. Later layers overwrite earlier
        /// ones unless noted. A null psnNode skips every CAD-derived step.
        /// </summary>
        public TextPair CreatePdmNode(PsnNodeForSync psnNode, ref List<PdmObject2> createdObjects, ref HashSet<RefCadFileNodeForSync> refTuples, ref TempFileWriter tempWriter, IDictionary<string, string> partDialogAttrs, IDictionary<string, string> docDialogAttrs, IDictionary<string, string> otherDialogAttrs, IDictionary<string, string> inputAttrs, IDictionary<string, string> additionalAttrs, ref IDictionary<string, string> customAttrs, PdmObject2 parentObject, StructurePsnNodeForSync structureNode = null)
        {
            // The using block disposes the trace scope on every exit, including the exceptions
            // thrown below. The WriteMessage calls mark the numbered stages.
            using (TraceScope localTimerObj = new TraceScope("PdmNodeForSync.CreatePdmNode", this.Context, true))
            {
                PdmNodeUtil localPartExportGeneratorPipObjLocal = new PdmNodeUtil();
                PwbServerAddin.Base.ArasUtil localUtilObjLocal = new PwbServerAddin.Base.ArasUtil(this.Context, this.TempWriter);

                // The attribute name for the original CAD part number. It is written near the end
                // only when both this name and the number are non-empty.
                string origCadPartnumberAttr = this.Context.GetOrigCadPartnumberAttr();
                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> OrigCadPartnumberAttr: " + origCadPartnumberAttr, true);

                // Stays empty without a PSN node, which later skips the original part number
                // attribute.
                string origCadPartnumber = "";
                if (psnNode != null)
                {
                    origCadPartnumber = psnNode.RootElement();
                    this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> OrigCadPartnumber: " + origCadPartnumber, true);

                    this.Context.SetServerApiName("CadPartNumber=" + psnNode.RootElement());
                }

                TextPair localAutoNameResultObjLocal = new TextPair();

                localTimerObj.WriteMessage("1");
                // The autoname rule is optional. An empty rule skips naming, and the TextPair that
                // is returned keeps its default values.
                string pdmTypeDieserNode = this.Context.GetAutonameRule();
                if (!localUtilObjLocal.IsNullOrEmpty(pdmTypeDieserNode))
                {
                    localAutoNameResultObjLocal = localPartExportGeneratorPipObjLocal.GetAutonameValue(this.Innovator,
                        this.Context, this.TempWriter, pdmTypeDieserNode, this.PdmClass(), inputAttrs, additionalAttrs, docDialogAttrs, partDialogAttrs, localUtilObjLocal,
                        ref customAttrs, parentObject);

                    // An empty primary name aborts the whole creation with a PwbResponseException
                    // before any item exists.
                    if (localAutoNameResultObjLocal.PrimaryText.Length == 0)
                    {
                        throw new PwbResponseException("Part number does not fit to convention");
                    }

                    this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> autoname value '" + localAutoNameResultObjLocal.PrimaryText + "' for PDM type '" + this.PdmClass() + "'", true);

                    // use autoname result for corresponding attribute
                    string toAddAttr = "-";
                    // The class chooses the target. A part class writes under the CAD part number
                    // attribute into partDialogAttrs, a CAD class under the file part number
                    // attribute into docDialogAttrs, and the design table type under its doc
                    // number attribute into otherDialogAttrs. Any other class keeps the '-' name
                    // and this local dictionary, so the write below does not reach the caller.
                    IDictionary<string, string> toAddOriginDialog = new Dictionary<string, string>();
                    if (this.Context.IsPartClass(this.PdmClass()))
                    {
                        toAddAttr = this.Context.GetCadPartNumberAttr();
                        toAddOriginDialog = partDialogAttrs;
                    }
                    else if (this.Context.IsCadClass(this.PdmClass()))
                    {
                        toAddAttr = this.Context.GetFilePartNumberAttr();
                        toAddOriginDialog = docDialogAttrs;
                    }
                    else if (this.Context.GetDesignTableType() == this.PdmClass())
                    {
                        toAddAttr = this.Context.GetDesignTableFileDocNumberAttr();
                        toAddOriginDialog = otherDialogAttrs;
                    }
                    else
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> autoname ('" + localAutoNameResultObjLocal.PrimaryText + "'/'" + localAutoNameResultObjLocal.SecondaryText + "') only valid for part and CAD document items.", true);
                    }

                    // Writing into the caller's dialog dictionary lets the later MergeAttributes
                    // step carry the autoname value into the item attributes when no custom method
                    // ran.
                    if (toAddOriginDialog.ContainsKey(toAddAttr))
                    {
                        toAddOriginDialog[toAddAttr] = localAutoNameResultObjLocal.PrimaryText;
                    }
                    else
                    {
                        toAddOriginDialog.Add(toAddAttr, localAutoNameResultObjLocal.PrimaryText);
                    }

                    // if part number attr from config file exists in origin dictionary use autoname for it too
                    if (inputAttrs.ContainsKey(this.Context.GetPartNumberPwbAttribute()))
                    {
                        // The input value under the part number attribute is itself used as a key
                        // in GetPdmAttrsToReturn. For example, when inputAttrs holds 'ItemNo'
                        // under that attribute and the autoname is 'P-100', the entry 'ItemNo' ->
                        // 'P-100' is stored, replacing any older one.
                        string itemNumber = inputAttrs[this.Context.GetPartNumberPwbAttribute()];
                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> item number:'" + itemNumber + "' -> '" + localAutoNameResultObjLocal.PrimaryText + "'", true);
                        if (this.Context.GetPdmAttrsToReturn().ContainsKey(itemNumber))
                        {
                            this.Context.GetPdmAttrsToReturn()[itemNumber] = localAutoNameResultObjLocal.PrimaryText;
                        }
                        else
                        {
                            this.Context.GetPdmAttrsToReturn().Add(itemNumber, localAutoNameResultObjLocal.PrimaryText);
                        }
                    }
                }

                localTimerObj.WriteMessage("2");
                // call custom method before creation of object
                IDictionary<string, string> customDictPre;
                // Reports whether a custom method ran and returns the starting dictionary through
                // customDictPre. The flag later decides whether PSN values overwrite existing keys
                // and whether dialog values are merged.
                bool calledCustomMethodForDlgPreProc = localPartExportGeneratorPipObjLocal.PreProcessDialogAttributes(base.GetContext(), this.Innovator, this.TempWriter,
                    this.PdmClass(), inputAttrs, additionalAttrs, partDialogAttrs, docDialogAttrs, out customDictPre,
                    parentObject, PdmNodeUtil.DialogType.Create);


                localTimerObj.WriteMessage("3");
                // customAttrs was passed by ref to GetAutonameValue above. Its entries overwrite
                // or extend customDictPre, except the autoname and log keys and any key containing
                // 'Cad'. That test is case-sensitive, so 'CadName' is skipped but 'cadname' is
                // copied.
                foreach (var customAttr in customAttrs)
                {
                    if (customAttr.Key == "AutonameValue" ||
                        customAttr.Key == "AutonameValueFilename" ||
                        customAttr.Key == "LogLines" ||
                        customAttr.Key.Contains("Cad"))
                    {
                        continue;
                    }

                    if (customDictPre.ContainsKey(customAttr.Key))
                    {
                        customDictPre[customAttr.Key] = customAttr.Value;
                    }
                    else
                    {
                        customDictPre.Add(customAttr);
                    }
                }

                string calledCustomMethodForDlgPreProcStr = calledCustomMethodForDlgPreProc ? "true" : "false";
                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> CalledCustomMethodForDlgPreProcStr:" + calledCustomMethodForDlgPreProcStr, true);
                // Logging only: the dictionary is dumped only when a custom method ran.
                if (calledCustomMethodForDlgPreProc && customDictPre != null)
                {
                    this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> after custom method:", true);
                    foreach (var customAttr in customDictPre)
                    {
                        this.TempWriter.WriteLine("'" + customAttr.Key + "' / '" + customAttr.Value + "'", true);
                    }
                }

                string calleeClassForPipObj = "";
                string calleeSubClassForPipObj = "";

                // Splits PdmClass into the main class, which the class tests below compare, and
                // the sub class, which only the archive tests use.
                localPartExportGeneratorPipObjLocal.SplitClassPath(this.PdmClass(), ref calleeClassForPipObj, ref calleeSubClassForPipObj);

                if (this.UseCadAttributeMapping())
                {
                    // The indexer assignment adds the standard part attribute, or overwrites
                    // whatever an earlier layer put under that name.
                    string cadInstanceNameAttrName = this.Context.GetStandardPartAttributeForType(calleeClassForPipObj);
                    string cadInstanceNameAttrVal = this.Context.GetStandardPartAttributeValueForType(calleeClassForPipObj);

                    customDictPre[cadInstanceNameAttrName] = cadInstanceNameAttrVal;
                }

                localTimerObj.WriteMessage("4");
                IDictionary<string, string> pdmToCadAttrs;
                IDictionary<string, string> pdmToCadAttrsForCadDoc;
                // Collects the CAD-to-PDM mapped values split by target: pdmToCadAttrs for parts
                // and pdmToCadAttrsForCadDoc for files. Both come back empty when psnNode is null.
                this.GetMappedAttributes(psnNode, out pdmToCadAttrs, out pdmToCadAttrsForCadDoc);

                // Part branch. The CAD part number from the PSN node is added when it is missing;
                // an existing value is overwritten only if no custom method ran, so a custom
                // method's value wins. Mapped part attributes are added only for absent keys and
                // never overwrite.
                if (calleeClassForPipObj == base.GetContext().GetPdmPartClass())
                {
                    // part
                    if (psnNode != null)
                    {
                        if (!customDictPre.ContainsKey(base.GetContext().GetCadPartNumberAttr()))
                        {
                            customDictPre.Add(base.GetContext().GetCadPartNumberAttr(), psnNode.RootElement());
                        }
                        else if (!calledCustomMethodForDlgPreProc)
                        {
                            customDictPre[base.GetContext().GetCadPartNumberAttr()] = psnNode.RootElement();
                        }

                        foreach (var customAttr in pdmToCadAttrs)
                        {
                            if (!customDictPre.ContainsKey(customAttr.Key))
                            {
                                customDictPre.Add(customAttr.Key, customAttr.Value);
                                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (Part): '" + customAttr.Key + "'/'" + customAttr.Value + "'", true);
                            }
                        }
                    }
                }
                else
                {
                    // File branch, with the same rules for the file part number attribute and the
                    // file mapping. The archive block below applies only to archive subclasses.
                    if (calleeClassForPipObj == base.GetContext().GetFileTypeAttrValue() && psnNode != null)
                    {
                        if (!customDictPre.ContainsKey(base.GetContext().GetFilePartNumberAttr()))
                        {
                            customDictPre.Add(base.GetContext().GetFilePartNumberAttr(), psnNode.RootElement());
                        }
                        else if (!calledCustomMethodForDlgPreProc)
                        {
                            customDictPre[base.GetContext().GetFilePartNumberAttr()] = psnNode.RootElement();
                        }

                        foreach (var customAttr in pdmToCadAttrsForCadDoc)
                        {
                            if (!customDictPre.ContainsKey(customAttr.Key))
                            {
                                customDictPre.Add(customAttr.Key, customAttr.Value);
                                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (CAD doc): '" + customAttr.Key + "'/'" + customAttr.Value + "'", true);
                            }
                        }

                        // Session values name the target attributes, so which attribute is written
                        // depends on configuration. Each block is skipped when its session key is
                        // absent.
                        if (base.GetContext().IsArchiveType(calleeClassForPipObj, calleeSubClassForPipObj))
                        {
                            // archive root part number
                            if (base.GetContext().HasSessionValue(base.GetContext().GetInstanceNameAttrKey()))
                            {
                                // write attr name to attr for PDM archive
                                string archiveRootPartNumberAttr = base.GetContext().GetRequiredSessionValue(base.GetContext().GetInstanceNameAttrKey());
                                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumber: '" + archiveRootPartNumberAttr + "'/'" + psnNode.CadArchiveRootPartNumber() + "'", true);
                                if (customDictPre.ContainsKey(archiveRootPartNumberAttr))
                                {
                                    // An existing archive root value is replaced only when the new
                                    // value is not empty; otherwise the old value
                                    // stays.
                                    if (!localUtilObjLocal.IsNullOrEmpty(psnNode.CadArchiveRootPartNumber()))
                                    {
                                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumber'" + archiveRootPartNumberAttr + "' already exists in table, overwriting the old value '" + customDictPre[archiveRootPartNumberAttr] + "'", true);
                                        customDictPre[archiveRootPartNumberAttr] = psnNode.CadArchiveRootPartNumber();
                                    }
                                    else
                                    {
                                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumberAttr'" + archiveRootPartNumberAttr + "' already exists in table, not overwriting the existing value '" + customDictPre[archiveRootPartNumberAttr] + "' because 'PsnNode.CadArchiveRootPartNumber' is null or empty", true);
                                    }
                                }
                                else
                                {
                                    customDictPre.Add(archiveRootPartNumberAttr, psnNode.CadArchiveRootPartNumber());
                                }
                            }

                            // CadArchiveContentFileName
                            if (base.GetContext().HasSessionValue(base.GetContext().GetFileNameAttrKey()))
                            {
                                // write attr name to attr for file name
                                string contentFileNameAttr = base.GetContext().GetRequiredSessionValue(base.GetContext().GetFileNameAttrKey());
                                this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName: '" + contentFileNameAttr+"'/'"+psnNode.CadArchiveContentFileName()+"'", true);

                                if (customDictPre.ContainsKey(contentFileNameAttr))
                                {
                                    if (!localUtilObjLocal.IsNullOrEmpty(psnNode.CadArchiveRootPartNumber()))
                                    {
                                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName'" + contentFileNameAttr + "' already exists in table, overwriting the old value '" + customDictPre[contentFileNameAttr] + "'", true);
                                        customDictPre[contentFileNameAttr] = psnNode.CadArchiveRootPartNumber();
                                    }
                                    else
                                    {
                                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName'" + contentFileNameAttr + "' already exists in table, not overwriting the existing value '" + customDictPre[contentFileNameAttr] + "' because 'PsnNode.CadArchiveRootPartNumber' is null or empty", true);
                                    }
                                }
                                else
                                {
                                    // A new entry takes the PSN node's content file name.
                                    customDictPre.Add(contentFileNameAttr, psnNode.CadArchiveContentFileName());
                                }
                            }
                        }
                    }
                }

                // if not called custom post process method: setting of classification and filename
                if (!calledCustomMethodForDlgPreProc)
                {
                    // Dialog values are merged only when no custom method ran, and after the CAD
                    // values, so they overwrite them. MergeAttributes skips null values, so a null
                    // dialog entry keeps the earlier value.
                    this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> main class:'" + calleeClassForPipObj + "', sub class:'" + calleeSubClassForPipObj + "'", true);
                    if (calleeClassForPipObj == base.GetContext().GetPdmPartClass())
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from part creation dialog", true);
                        if (partDialogAttrs != null)
                        {
                            this.MergeAttributes(ref customDictPre, partDialogAttrs);
                        }
                    }
                    else if (calleeClassForPipObj == base.GetContext().GetFileTypeAttrValue())
                    {
                        // A document skips the dialog merge only when both flags hold. For
                        // example, a document that is both derived and an archive skips it, while
                        // one that is only derived or only an archive merges.
                        bool isCadDocDeriv = this.Context.IsUseBomPartStructure();
                        bool isCadDocArch = this.Context.IsArchiveType(calleeClassForPipObj, calleeSubClassForPipObj);
                        // The document dialog is skipped only for documents that are both derived
                        // (IsUseBomPartStructure) and archives.
                        if (!(isCadDocDeriv && isCadDocArch))
                        {
                            this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from document creation dialog.", true);
                            if (docDialogAttrs != null)
                            {
                                this.MergeAttributes(ref customDictPre, docDialogAttrs);
                            }
                        }
                    }
                    else if (base.GetContext().IsDesignTableType(calleeClassForPipObj))
                    {
                        if (otherDialogAttrs != null) // could be null for empty custom PreProc method
                        {
                            this.MergeAttributes(ref customDictPre, otherDialogAttrs);
                        }
                    }
                }

                // A main class that differs from PdmClass means PdmClass carried a sub class. The
                // full class path then goes to 'classification', unless an earlier layer already
                // set it.
                if (calleeClassForPipObj != this.PdmClass())
                {
                    // use type from node for attr 'classification' if not set already
                    if (!customDictPre.ContainsKey("classification"))
                    {
                        customDictPre.Add("classification", this.PdmClass());
                    }
                }

                // set attrs from 'origin' Cad Properties
                if (!base.GetContext().IsDesignTableType(calleeClassForPipObj) &&
                    !string.IsNullOrEmpty(origCadPartnumberAttr) && !string.IsNullOrEmpty(origCadPartnumber))
                {
                    // Requires that no earlier layer used this attribute name, because Add rejects
                    // a key that already exists.
                    customDictPre.Add(origCadPartnumberAttr, origCadPartnumber);
                }

                bool otherCadPropertyAttrsSet;
                string[] otherCadPropertyAttrsNames;
                string[] otherCadPropertyAttrsVals;
                // Names and values come as two arrays matched by index, so entry i of the names
                // receives entry i of the values.
                this.Context.GetEnvironmentAttributes(out otherCadPropertyAttrsSet, out otherCadPropertyAttrsNames, out otherCadPropertyAttrsVals);
                if (otherCadPropertyAttrsSet)
                {
                    for (int i = 0; i < otherCadPropertyAttrsNames.Length; i++)
                    {
                        customDictPre.Add(otherCadPropertyAttrsNames[i], otherCadPropertyAttrsVals[i]);
                    }
                }


                // Runs after the other layers, so it reads the archive root part number as
                // assembled up to this point.
                if (this.Context.IsArchiveType(calleeClassForPipObj, calleeSubClassForPipObj))
                {
                    // set ArchiveContentFileName if CAD archive
                    this.SetArchiveContentFileName(customDictPre);
                }

                // The legacy value is read from the PSN node's request XML, under its properties
                // tag, in the a child named by the data version attribute.
                if (this.Context.IsNxUseLegacyMatrixTrafos())
                {
                    string legacyTrafoValue = "";
                    if (psnNode != null && ((PdmFileNode)psnNode).RootElement != null)
                    {
                        XmlUtils xmlUtilsLocal = new XmlUtils();
                        legacyTrafoValue = xmlUtilsLocal.GetSingleNodeValue(((PdmFileNode)psnNode).RootElement, base.GetContext().GetPropertiesTag() + "/a[@name=\"" + this.Context.GetPwbDataVersionAttr() + "\"]");
                    }
                    // The legacy transform is written only when it is not empty,
                    // and Add throws if the key exists.
                    if (!localUtilObjLocal.IsNullOrEmpty(legacyTrafoValue))
                    {
                        customDictPre.Add(this.Context.GetPwbDataVersionAttr(), legacyTrafoValue);
                    }
                }

                if (customDictPre != null)
                {
                    foreach (var customAttr in customDictPre)
                    {
                        this.TempWriter.WriteLine("Attributes: '" + customAttr.Key + "' / '" + customAttr.Value + "'", true);
                    }
                }


                localTimerObj.WriteMessage("5");
                // Decides the createEmptyRev argument that is passed to CreateLockedItem.
                bool createEmptyRev = this.Context.IsCheckAttributeValueLength();
                bool usingExistingStdPart = false;

                // Only a CAD file node with a PSN node and a structure node marked as a standard
                // part tries to reuse an existing item. The permission flag is raised just for the
                // query and lowered right after it.
                if (psnNode != null && structureNode != null && calleeClassForPipObj == base.GetContext().GetFileTypeAttrValue() && structureNode.IsStandardPart())
                {
                    // check if standard part exists having same part number (from autoname)

                    this.Context.SetPermissionFlagTwo(true);
                    // On success QueryExistingStandardPart has already set pdmObject, the status
                    // and the id, so the creation block below is skipped.
                    usingExistingStdPart = this.QueryExistingStandardPart(psnNode, psnNode.RootElement(), null);
                    this.Context.SetPermissionFlagTwo(false);
                }

                if (!usingExistingStdPart)
                {
                    // create new PDM item
                    Item pdmItem = null;

                    string createErrorMsg;
                    // Creates the item of the main class from the finished dictionary, and
                    // RequireItem rejects a missing result.
                    pdmItem = localUtilObjLocal.CreateLockedItem(this.Innovator, this.Context.GetFileTypeAttrValue(), this.Context.GetPdmPartClass(),
                        this.Context.GetDocAuthoringTool(), this.Context.GetExternalOwnerAttrName(), this.Context.GetExternalOwnerAttrValue(), calleeClassForPipObj, customDictPre, out createErrorMsg, createEmptyRev, this.Context.GetItemLoader());
                    localUtilObjLocal.RequireItem(pdmItem);
                    localTimerObj.WriteMessage("5 - after ArasUtilObj.CreateItem");

                    
                    // The new item replaces any cached PDM object, so GetPdmObject returns it from
                    // now on.
                    this.pdmObject = new PdmObject2(this.Innovator, base.GetContext(), ref pdmItem, ref tempWriter);
                    this.pdmObject.DescribeDetailed(false);

                    // Document info is stored only when a post-processing method is configured (it
                    // is not empty), a structure node is given and the lock check
                    // holds.
                    if (!localUtilObjLocal.IsNullOrEmpty(this.Context.GetPostProcNewItem()))
                    {
                        if (structureNode != null)
                        {
                            if (this.pdmObject.RefreshLockedByOther())
                            {
                                this.pdmObject.StoreDocInfo(structureNode.CreatedFromId2(), "", structureNode.IncludePart2(), structureNode.IncludeDrawing());
                            }
                        }
                        else
                        {
                            this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> StructurePsnNodeForSyncObj is null, not calling PdmNodeUtilObj.CallCustomPostProcNewItemMethod", true);
                        }
                    }
                }

                // setting result of autoname for cad file 
                if (!calledCustomMethodForDlgPreProc)
                {
                    // Without a custom method, the autoname's secondary text is passed to
                    // RemoveStaticAttribute. This also runs for a reused standard part, whose
                    // pdmObject the query set.
                    this.pdmObject.RemoveStaticAttribute(localAutoNameResultObjLocal.SecondaryText);
                    this.TempWriter.WriteLine("PdmNodeForSync.CreatePdmNode -> set PdmObject.FilenameOfCad from autoname:'" + this.pdmObject.DocObjectName() + "'", true);
                }

                // A reused standard part is not reported as created.
                if (!usingExistingStdPart)
                {
                    createdObjects.Add(this.pdmObject);
                }

                // Each call with a PSN node adds a new tuple; unlike AddSyncEntry, it does not
                // first look for a matching one.
                if (psnNode != null)
                {
                    RefCadFileNodeForSync newTupl = new RefCadFileNodeForSync(psnNode, this, this.Element, this.messages, this.TempWriter, this.Context);
                    refTuples.Add(newTupl);
                }


                // the following is also done in GetExisting
                string createdPdmAutoAttr = this.Context.GetCadPartNumberAttr();
                // The name in the message is read from the item's CAD part number attribute, for
                // new and reused items alike.
                string createdPdmAutoName = ((PdmActions.PdmNodeBase)this.pdmObject).GetItemProperty(createdPdmAutoAttr);
                if (usingExistingStdPart)
                {
                    this.messages.Add(new TypedMessage("Using existing standard Part '" + this.PdmClass() + "' with name '" + createdPdmAutoName + "'.", PwbServerAddin.Base.MessageType.Information));
                }
                else
                {
                    this.messages.Add(new TypedMessage("Created '" + this.PdmClass() + "' with name '" + createdPdmAutoName + "'.", PwbServerAddin.Base.MessageType.Information));
                }
                // the preceeding is also done in GetExisting

                this.StatusText("NEW_IN_TRANSACTION");
                // Must follow the status change, because StatusText reloads PdmObjectId from OBID
                // or the wrapped item. This line then puts the id of the created or reused item in
                // its place.
                this.PdmObjectId(((PdmActions.PdmNodeBase)this.GetPdmObject()).CurrentItem().getID());

                return localAutoNameResultObjLocal;

            }
        }

        /// <summary>
        /// Logs a custom method's output dictionary and expands two entries, each a '|'-separated
        /// string. LogLines go only to the log, while UserLines go to the log and to the user
        /// messages. For example, 'a|b' under UserLines adds two information messages. A null
        /// dictionary does nothing.
        /// </summary>
        private void ProcessCustomMethodOutputInfo(PwbServerAddin.Base.ArasUtil arasUtil, IDictionary<string, string>
            outputDict)
        {
            if (outputDict != null)
            {
                this.TempWriter.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> after custom method:", true);
                foreach (var customAttr in outputDict)
                {
                    this.TempWriter.WriteLine("'" + customAttr.Key + "' / '" + customAttr.Value + "'", true);
                }

                string customDictLogLinesName = "LogLines";
                if (outputDict.ContainsKey(customDictLogLinesName))
                {
                    var customDictLogLines = outputDict[customDictLogLinesName];
                    this.TempWriter.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> LogLinesValueStr:'" + customDictLogLines + "'", true);
                    if (!arasUtil.IsNullOrEmpty(customDictLogLines))
                    {
                        string[] pwbMethodLogLines = customDictLogLines.Split('|');
                        foreach (string logLine in pwbMethodLogLines)
                        {
                            this.TempWriter.WriteLine(logLine, true);
                        }
                    }
                }

                string customDictUserLinesName = "UserLines";
                if (outputDict.ContainsKey(customDictUserLinesName))
                {
                    var customDictUserLines = outputDict[customDictUserLinesName];
                    this.TempWriter.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> UserLinesValueStr:'" + customDictUserLines + "'", true);
                    if (!arasUtil.IsNullOrEmpty(customDictUserLines))
                    {
                        string[] pwbMethodLogLines = customDictUserLines.Split('|');
                        foreach (string logLine in pwbMethodLogLines)
                        {
                            this.TempWriter.WriteLine(logLine, true);
                            this.messages.Add(new TypedMessage(logLine, PwbServerAddin.Base.MessageType.Information));
                        }
                    }
                }
            }
        }

        // set the archive content file name attribute from the archive root part number
        private void SetArchiveContentFileName(IDictionary<string, string> customDictInner)
        {
            // A missing attribute is shown as '<null>' in the log, and that fallback also feeds
            // the result. Without a root part number entry the content file name becomes
            // '<null>.xml'; with root 'P100' it becomes 'P100.xml'.
            string archRootPartForPdmAttrName = this.Context.GetArchiveRootPartNumberAttr();
            string archRootPartForPdmAttrVal = "<null>";
            if (customDictInner.ContainsKey(archRootPartForPdmAttrName))
            {
                archRootPartForPdmAttrVal = customDictInner[archRootPartForPdmAttrName];
            }

            string archContentFileNameAttrName = this.Context.GetArchiveContentFileNameAttr();
            string archContentFileNameAttrVal = "<null>";
            if (customDictInner.ContainsKey(archContentFileNameAttrName))
            {
                archContentFileNameAttrVal = customDictInner[archContentFileNameAttrName];
            }
            this.TempWriter.WriteLine("PdmNodeForSync.SetArchiveContentFileName -> archive root part number:'" + archRootPartForPdmAttrName + "'/'" + archRootPartForPdmAttrVal + "', content file name:'" + archContentFileNameAttrName + "'/'" + archContentFileNameAttrVal + "'", true);
            this.TempWriter.WriteLine("PdmNodeForSync.SetArchiveContentFileName -> setting ContentFileNameAttrValue to '" + archRootPartForPdmAttrVal + ".xml'", true);

            // The content file name is rewritten whatever value earlier layers gave it.
            if (customDictInner.ContainsKey(archContentFileNameAttrName))
            {
                customDictInner[archContentFileNameAttrName] = archRootPartForPdmAttrVal + ".xml";
            }
            else
            {
                customDictInner.Add(archContentFileNameAttrName, archRootPartForPdmAttrVal + ".xml");
            }
        }

        /// <summary>
        /// Copies dialog entries into the target and overwrites keys that are already present.
        /// Entries with a null value are skipped, so they never erase an earlier value.
        /// </summary>
        private void MergeAttributes(ref IDictionary<string, string> customDictInner, IDictionary<string, string> dialogAttrs)
        {
            foreach (var dlgAttr in dialogAttrs)
            {
                string attrNameLocal = dlgAttr.Key;
                string attrValueLocal = dlgAttr.Value;
                if (attrValueLocal != null)
                {
                    if (customDictInner.ContainsKey(attrNameLocal))
                    {
                        customDictInner[attrNameLocal] = attrValueLocal;
                    }
                    else
                    {
                        customDictInner.Add(attrNameLocal, attrValueLocal);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the existing item to a new generation and prepares it for new CAD data. The
        /// relation id mapping is taken from the old object before GetChangedAttributes returns the
        /// object logged as the new generation, whose relations are then linked back to the old
        /// relation ids. File attributes and version are cleared, and the object is reloaded,
        /// cached and reported as created.
        /// </summary>
        public void CreateNewVersion(PsnNodeForSync psnNode, ref List<PdmObject2> createdObjects, ref IDictionary<string, PdmRelation> relationBackup, ref HashSet<RefCadFileNodeForSync> refTuples, ref TempFileWriter tempWriter, IDictionary<string, string> docDialogAttrs)
        {
            PdmObject2 localPdmObjLocal = this.GetPdmObject();

            if (psnNode != null)
            {
                this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion of '" + psnNode.RootElement() + "'", true);
            }
            else
            {
                this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion of PDM object '" + ((PdmActions.PdmNodeBase)localPdmObjLocal).DescribeDetailed(true) + "'", true);
            }

            this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (before creating new generation): '" + ((PdmActions.PdmNodeBase)localPdmObjLocal).DescribeDetailed(true) + " / gen " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("generation") + " / " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("id") + "'", true);


            localPdmObjLocal.GetAttributes();
            IDictionary<string, string> parameters = null;
            // The parameter is passed only when the object reports the lock state, the node
            // carries custom attributes, the flag CreateNewGenAtUpdate is among them and the
            // context check IsClaimAsNewGenerationEnabled passes; otherwise parameters stays null.
            if (localPdmObjLocal.RefreshLockedByOther() && this.customAttributes != null)
            {
                if (this.customAttributes.ContainsKey("CreateNewGenAtUpdate"))
                {
                    if (this.Context.IsClaimAsNewGenerationEnabled())
                    {
                        parameters = new Dictionary<string, string>();
                        parameters.Add(this.Context.GetClaimedIsNewGenAttr(), "1");
                    }
                }
            }
            

            // get mapping config_id to part relationship ids here
            IDictionary<string, string> relIdMapping = this.GetRelationIdMapping(localPdmObjLocal);

            // Replaces the local reference, so every later step works on the returned object.
            // this.pdmObject keeps the old object until AssignPdmObject.
            localPdmObjLocal = localPdmObjLocal.GetChangedAttributes(parameters);

            this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (after creating new generation): '" + ((PdmActions.PdmNodeBase)localPdmObjLocal).DescribeDetailed(true) + " / gen " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("generation") + " / " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("id") + "'", true);

            // Relation handling runs only when RefreshLockedByOther holds on the new object;
            // otherwise the relations are neither mapped nor backed up.
            if (localPdmObjLocal.RefreshLockedByOther())
            {
                // With CAD instances, each relation gets its supersedes id, is backed up and
                // indexed by instance name, and is then locked unless IsLockedByUser2 holds. An
                // exception is logged and swallowed: relations handled before it stay done and the
                // rest are left untouched.
                if (base.GetContext().IsUseCadInstance())
                {
                    try
                    {
                        ExpandUtil moverObj = new ExpandUtil(new PwbServerAddin.Base.ArasUtil(base.GetContext()));
                        string pdmObjName = "'" + ((PdmActions.PdmNodeBase)localPdmObjLocal).DescribeDetailed(true) + "'/'" + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("generation") + "'/'" + ((PdmActions.PdmNodeBase)localPdmObjLocal).CurrentItem().getID() + "'";
                        foreach (PdmRelation singlePdmRelOldVerLocal in localPdmObjLocal.GetSessionInfo())
                        {
                            this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> not deleting existing CAD Structure relation: " + singlePdmRelOldVerLocal.GetClassPath(false), true);
                            this.ApplyRelationIdMapping(singlePdmRelOldVerLocal, relIdMapping);
                            this.SaveCurrentRelForPdmObj(moverObj, pdmObjName, singlePdmRelOldVerLocal, localPdmObjLocal, relationBackup);
                            if (!((PdmActions.PdmNodeBase)singlePdmRelOldVerLocal).IsLockedByUser2())
                            {
                                ((PdmActions.PdmNodeBase)singlePdmRelOldVerLocal).Lock();
                            }
                        }
                    }
                    catch (Exception crnvExceLocal)
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> caught exception: '" + crnvExceLocal.Message + "'", true);
                        this.TempWriter.WriteLine(crnvExceLocal.StackTrace, true);
                    }
                }
                else
                {
                    // backup of single PDM-rels for dumb single qty objects versus single PDM-rel objects

                    foreach (PdmRelation singlePdmRelOldVerLocal in localPdmObjLocal.GetSessionInfo())
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> (MoveSingleQtyCadStructureRel) not deleting CAD Structure relation: " + singlePdmRelOldVerLocal.GetClassPath(false), true);
                        // Without CAD instances the relations are only backed up, keyed by
                        // relation id, and a repeated id replaces the earlier entry.
                        if (relationBackup.ContainsKey(((PdmActions.PdmNodeBase)singlePdmRelOldVerLocal).CurrentItem().getID()))
                        {
                            relationBackup[((PdmActions.PdmNodeBase)singlePdmRelOldVerLocal).CurrentItem().getID()] = singlePdmRelOldVerLocal;
                        }
                        else
                        {
                            relationBackup.Add(((PdmActions.PdmNodeBase)singlePdmRelOldVerLocal).CurrentItem().getID(), singlePdmRelOldVerLocal); // for backup
                        }
                    }
                }
            }

            // clear PartNumber attribute of gen 0
            Item toDoItem = ((PdmActions.PdmNodeBase)localPdmObjLocal).CurrentItem();
            // These properties are set on the underlying item and saved by apply('update'), and
            // the update happens before Reload and before the object is cached.
            toDoItem.setProperty(this.Context.GetNativeFileAttribute(), "");
            toDoItem.setProperty(this.Context.GetViewableFileAttribute(), "");
            toDoItem.setProperty("version", "0");
            toDoItem.apply("update");
            ((PdmActions.PdmNodeBase)localPdmObjLocal).Reload();

            // Caching the object here makes GetPdmObject and the message below use the
            // new-generation object.
            this.AssignPdmObject(ref localPdmObjLocal);

            if (psnNode != null)
            {
                // The CAD file name is passed to RemoveStaticAttribute only when a PSN node
                // exists.
                localPdmObjLocal.RemoveStaticAttribute(psnNode.CadFileName());
                this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> set PdmObject.FilenameOfCad from PsnNode.CadFileName:'" + localPdmObjLocal.DocObjectName() + "'", true);
            }

            this.TempWriter.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (after processing): '" + ((PdmActions.PdmNodeBase)localPdmObjLocal).DescribeDetailed(true) + " / gen " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("generation") + " / " + ((PdmActions.PdmNodeBase)localPdmObjLocal).GetItemProperty("id") + "'", true);


            createdObjects.Add(localPdmObjLocal);

            // Added without a null test, so a null psnNode also yields a tuple, unlike in
            // CreatePdmNode.
            RefCadFileNodeForSync newTupl = new RefCadFileNodeForSync(psnNode, this, this.Element, this.messages, this.TempWriter, this.Context);
            refTuples.Add(newTupl);


            // the following is also done in GetExisting
            string createdPdmAutoAttr = this.Context.GetCadPartNumberAttr();
            string createdPdmAutoName = ((PdmActions.PdmNodeBase)this.pdmObject).GetItemProperty(createdPdmAutoAttr);
            this.messages.Add(new TypedMessage("Created new version for '" + this.PdmClass() + "' with name '" + createdPdmAutoName + "'.", PwbServerAddin.Base.MessageType.Information));
            // the preceeding is also done in GetExisting

            this.PdmObjectId(((PdmActions.PdmNodeBase)this.GetPdmObject()).CurrentItem().getID());

        }

        /// <summary>
        /// Records a relation in two places: relationBackup, keyed by relation id, and the owner's
        /// RelationsByKey under each identifying value, read after ExpandElement. In both places
        /// the latest relation wins; for example, two relations sharing the instance 'A' leave the
        /// second one in RelationsByKey, and the replacement is logged.
        /// </summary>
        private void SaveCurrentRelForPdmObj(ExpandUtil moverObj, string pdmObjName, PdmRelation relation, PdmObject2 ownerObject, IDictionary<string, PdmRelation> relationBackup)
        {
            if (relationBackup.ContainsKey(((PdmActions.PdmNodeBase)relation).CurrentItem().getID()))
            {
                relationBackup[((PdmActions.PdmNodeBase)relation).CurrentItem().getID()] = relation;
            }
            else
            {
                relationBackup.Add(((PdmActions.PdmNodeBase)relation).CurrentItem().getID(), relation); // for backup
            }

            moverObj.ExpandElement(this.Innovator, this.Context, relation);

            List<string> pdmRelInstanceNames = relation.GetIdentifyingAttributeValues();
            this.TempWriter.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> PdmRelInstanceNames.Count:" + pdmRelInstanceNames.Count.ToString(), true);
            foreach (string singlePdmRelInstanceName in pdmRelInstanceNames)
            {
                this.TempWriter.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> saving instance:'" + singlePdmRelInstanceName + "' in data structure for object '" + pdmObjName + "'", true);

                if (!ownerObject.RelationsByKey().ContainsKey(singlePdmRelInstanceName))
                {
                    ownerObject.RelationsByKey().Add(singlePdmRelInstanceName, relation);
                }
                else
                {
                    PdmRelation existingRelInDa = ownerObject.RelationsByKey()[singlePdmRelInstanceName];
                    string existingRelDescription = "'" + ((PdmActions.PdmNodeBase)existingRelInDa).Describe() + "/" + ((PdmActions.PdmNodeBase)existingRelInDa).GetItemProperty("id") + "'";

                    string newRelDescription = "'" + ((PdmActions.PdmNodeBase)relation).Describe() + "/" + ((PdmActions.PdmNodeBase)relation).GetItemProperty("id") + "'";

                    this.TempWriter.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> entry '" + singlePdmRelInstanceName + "' already exists, replacing it ('" + existingRelDescription + "' -> " + newRelDescription + ") .", true);
                    
                    ownerObject.RelationsByKey()[singlePdmRelInstanceName] = relation;
                }
            }
        }

        /// <summary>
        /// Adds a tuple only when no tuple in the set has a PdmKey2 equal to the PSN node's
        /// RootElement, which takes a linear scan of the set. A null psnNode adds nothing.
        /// </summary>
        public void AddSyncEntry(PsnNodeForSync psnNode, ref HashSet<RefCadFileNodeForSync> refTuples)
        {
            if (psnNode != null)
            {
                // check if tuple with this PSN node already exists
                bool alreadyExists = false;
                foreach (RefCadFileNodeForSync newTuplPsnnode in refTuples)
                {
                    if (newTuplPsnnode.PdmKey2() == psnNode.RootElement())
                    {
                        alreadyExists = true;
                        break;
                    }
                }
                if (!alreadyExists)
                {
                    RefCadFileNodeForSync localTupl = new RefCadFileNodeForSync(psnNode, this, this.Element, this.messages, this.TempWriter, this.Context);
                    refTuples.Add(localTupl);
                }
            }
        }

        /// <summary>
        /// Looks for an existing standard part with the given number. Without a configured standard
        /// part method it runs a get query on the main class by CAD part number and optional
        /// classification; with one, it calls that method. A null or error result returns false and
        /// changes nothing. A hit wraps the item, appends it to the response element and marks the
        /// node NEW_IN_TRANSACTION.
        /// </summary>
        internal bool QueryExistingStandardPart(PsnNodeForSync psnNode, string partNumber, string classification = null)
        {
            Item tableItem;

            string complPartAttrName = this.Context.GetStandardPartMethod();
            if (string.IsNullOrEmpty(complPartAttrName))
            {
                string autoNameAttr = this.Context.GetCadPartNumberAttr();

                string singleTable = "";
                string singleConfigField = "";

                PdmNodeUtil localPartExportGeneratorPipObjLocal = new PdmNodeUtil();

                // Only the main class part of PdmClass is used as the item type to query.
                localPartExportGeneratorPipObjLocal.SplitClassPath(this.PdmClass(), ref singleTable, ref singleConfigField);
                string itemTypeOfPdmObj = singleTable;

                Item attrTableItem = this.Innovator.newItem(itemTypeOfPdmObj, "get");

                attrTableItem.setProperty(autoNameAttr, partNumber);

                if (classification != null)
                {
                    attrTableItem.setProperty("classification", classification);
                }

                tableItem = attrTableItem.apply();
            }
            else
            {
                // This branch reads the PSN node's attribute dictionaries, so unlike the query
                // branch it needs a non-null psnNode.
                PwbServerAddin.Base.ArasUtil localUtilObjLocal = new PwbServerAddin.Base.ArasUtil(this.Context, this.TempWriter);
                Item methodItem = localUtilObjLocal.CreateMethodItem(complPartAttrName);

                methodItem.setProperty("PartNumber", partNumber);

                // The method always receives a Classification property, which is empty when no
                // classification is given.
                if (classification != null)
                {
                    methodItem.setProperty("Classification", classification);
                }
                else
                {
                    methodItem.setProperty("Classification", "");
                }

                // set passed attrs from dialog here
                if (psnNode.PdmAttributes() != null)
                {
                    Item dlgCadStdParamItem = localUtilObjLocal.DialogAttrsDictionaryToItem(this.Innovator, psnNode.PdmAttributes());
                    methodItem.setPropertyItem("CadStdAttrs", dlgCadStdParamItem);
                }

                if (psnNode.UserDefinedAttributes() != null)
                {
                    Item dlgUserDefCadParamItem = localUtilObjLocal.DialogAttrsDictionaryToItem(this.Innovator, psnNode.UserDefinedAttributes());
                    methodItem.setPropertyItem("UserDefCadAttrs", dlgUserDefCadParamItem);
                }


                // The configuration name comes from the current session state.
                methodItem.setProperty(this.Context.GetConfigurationItemNameKey(), this.Context.GetSessionData().SessionState.Name);


                tableItem = methodItem.apply();
            }


            // Both a null result and an error item count as not found, so the caller goes on to
            // create a new item.
            if (tableItem == null || tableItem.isError())
            {
                this.TempWriter.WriteLine("PdmNodeForSync.QueryExistingStandardPart -> did not find standard part '" + partNumber + "'", true);
                return false;
            }

            this.TempWriter.WriteLine("PdmNodeForSync.QueryExistingStandardPart -> found standard part '" + partNumber + "'", true);


            this.pdmObject = new PdmObject2(this.Innovator, base.GetContext(), ref tableItem, ref this.TempWriter);

            XmlDocument parentXmlDocument = this.Element.OwnerDocument;
            XmlResponseFactory psetObj = new XmlResponseFactory(this.Innovator, this.Context, this.TempWriter, parentXmlDocument);
            psetObj.AppendNode(this.pdmObject, ref this.Element);

            // Status first, then id, as in CreatePdmNode, because StatusText reloads PdmObjectId.
            this.StatusText("NEW_IN_TRANSACTION");
            this.PdmObjectId(((PdmActions.PdmNodeBase)this.pdmObject).CurrentItem().getID());

            return true;
        }

        /// <summary>
        /// Binds the node to an item found elsewhere. A null or error item returns false without
        /// changes; otherwise the item is wrapped, appended to the response element, and the status
        /// and id are set as in QueryExistingStandardPart.
        /// </summary>
        internal bool GetPdmNodeForExistingItem(Item existingItem)
        {
            if (existingItem == null || existingItem.isError())
            {
                this.TempWriter.WriteLine("PdmNodeForSync.GetPdmNodeForExistingItem -> ExistingPdmItem = null ", true);
                return false;
            }

            this.pdmObject = new PdmObject2(this.Innovator, base.GetContext(), ref existingItem, ref this.TempWriter);

            // set Cad Props and relationship attributes, need XmlDocument where the XmlElements are created
            // reached here also for stndard parts with no derived cad file
            XmlDocument parentXmlDocument = this.Element.OwnerDocument;
            XmlResponseFactory psetObj = new XmlResponseFactory(this.Innovator, this.Context, this.TempWriter, parentXmlDocument);
            psetObj.AppendNode(this.pdmObject, ref this.Element);

            this.StatusText("NEW_IN_TRANSACTION");
            this.PdmObjectId(((PdmActions.PdmNodeBase)this.pdmObject).CurrentItem().getID());

            return true;
        }

        /// <summary>
        /// Expands the source node's PDM object along the part-to-CAD-document relation and takes
        /// the first related object whose class differs from the session's CATDrawingType value.
        /// That object becomes this node's PDM object, and both it and its relation are appended to
        /// the response element. If the expansion fails or only drawings are found, the node stays
        /// unchanged.
        /// </summary>
        internal void AttachToCadDocument(PdmNodeForSync sourceNode)
        {
            PdmTreeExpander cadDocFilterLocal = new PdmTreeExpander(this.Innovator, this.Context, sourceNode.GetPdmObject(), ref this.TempWriter);

            string searchType = this.Context.GetPartToCadDocRelation();
            string docTypeFilterStr = "";

            if (cadDocFilterLocal.ExpandWithDefaults(searchType, true, "", ref docTypeFilterStr))
            {
                ICollection<PdmRelation> conBomLongDoc = cadDocFilterLocal.GetRelations();

                string discardingDoctype = this.Context.GetSessionValues()["CATDrawingType"];
                foreach (PdmRelation conBomObj in conBomLongDoc)
                {
                    // discard drawing -> not 100% accurate, sheet could have same name scheme without 'CATDrawing' in it
                    PdmObject2 conBomPdmObj = conBomObj.Lock();

                    string conBomPdmObjType = ((PdmActions.PdmNodeBase)conBomPdmObj).GetPdmClass();
                    if (conBomPdmObjType != discardingDoctype)
                    {
                        XmlDocument parentXmlDocument = this.Element.OwnerDocument;
                        XmlResponseFactory psetObj = new XmlResponseFactory(this.Innovator, this.Context, this.TempWriter, parentXmlDocument);
                        psetObj.AppendNode(conBomPdmObj, ref this.Element);


                        this.pdmObject = conBomPdmObj;

                        // Status first, then id, because StatusText reloads PdmObjectId.
                        this.StatusText("NEW_IN_TRANSACTION");
                        this.PdmObjectId(((PdmActions.PdmNodeBase)this.pdmObject).CurrentItem().getID());

                        psetObj.AppendNode(conBomObj, ref this.Element);

                        // Only the first non-drawing document is attached.
                        return;


                    }
                }
            }
        }

        /// <summary>
        /// Writes the node as a response element named by RootElement, with status, class and info
        /// attributes. A pdmNode child with class and key is added whenever PdmObjectId is not
        /// null, even when it is empty. For an instance of a relation class that uses separate
        /// relations per instance, the key becomes the id of the item found under instanceName.
        /// </summary>
        public XmlElement CreatePdmXmlNode(string instanceName, IDictionary<string, PdmRelation> relations)
        {
            XmlElement localXmlElement = this.Document.CreateElement(this.RootElement());

            PwbServerAddin.Base.ArasUtil localUtilObjLocal = new PwbServerAddin.Base.ArasUtil(this.Context);

            localXmlElement.SetAttribute("pdmStatus", this.pdmStatusString);
            localXmlElement.SetAttribute("pdmClass", this.PdmClass());
            localXmlElement.SetAttribute("pdmInfo", this.PdmInfo());

            if (this.PdmObjectId() != null)
            {
                XmlElement PDMnodeChildObj = this.Document.CreateElement("pdmNode");
                localXmlElement.AppendChild(PDMnodeChildObj);

                AppendNamedElement(base.GetContext().GetClassAttribute(), this.PdmClass(), ref PDMnodeChildObj);

                string idAsKey = this.PdmObjectId();
                // An empty id falls back to the wrapped item's id, when a
                // wrapper item exists.
                if (localUtilObjLocal.IsNullOrEmpty(idAsKey) && this.itemWrapper != null && this.itemWrapper.CurrentItem() != null)
                {
                    idAsKey = this.itemWrapper.CurrentItem().getID();
                }

                // relations is read only for a non-empty instanceName, and must then be non-null.
                if (!localUtilObjLocal.IsNullOrEmpty(instanceName))
                {
                    // for relationhip node get parent id that is in 'related_id' attr
                    if (relations.ContainsKey(idAsKey))
                    {
                        PdmRelation bomLongObj = relations[idAsKey];
                        if (this.Context.IsUseSeparateRelationsForInstances(bomLongObj.GetClassName()))
                        {
                            // The item for this instance is looked up by instanceName in what
                            // IsLockedByUser2 returns, and its id replaces the key.
                            Item bomLongItem = bomLongObj.IsLockedByUser2()[instanceName];
                            localUtilObjLocal.RequireItem(bomLongItem);
                            idAsKey = bomLongItem.getID();
                        }
                    }
                }


                AppendNamedElement(base.GetContext().GetKeyAttribute(), idAsKey, ref PDMnodeChildObj);
            }

            return localXmlElement;

        }

        /// <summary>
        /// Builds CAD-to-PDM attribute values for a PSN node, split into part and file targets.
        /// Each configured list is a comma-separated session value whose entries give direction,
        /// PDM name and target type. The part number list takes only CadToPdm entries, while the
        /// other lists take any entry not marked PdmToCad. Any exception is logged and swallowed,
        /// so the dictionaries keep what was collected before it.
        /// </summary>
        public void GetMappedAttributes(PsnNodeForSync psnNode, out IDictionary<string, string> partAttrs, out IDictionary<string, string> fileAttrs)
        {
            partAttrs = new Dictionary<string, string>();
            fileAttrs = new Dictionary<string, string>();

            try
            {
                if (psnNode == null)
                {
                    this.TempWriter.WriteLine("PdmNodeForSync.GetMappedAttributes -> PsnNode == null -> returning", true);
                    return;
                }

                string aIdsStr = base.GetContext().GetPartNumberPwbAttribute();

                if (base.GetContext().HasSessionValue(aIdsStr))
                {
                    // Every entry of this list gets the PSN node's RootElement as its value. The
                    // later lists supply CadDefinition, the node's GetContext value,
                    // CadDescriptionReference and CadComponentName in turn.
                    string[] PdmAttrs = base.GetContext().GetRequiredSessionValue(aIdsStr).Split(',');
                    foreach (string pAs in PdmAttrs)
                    {
                        if (base.GetContext().GetAttrUpdateDirectionFromValue(pAs) == "CadToPdm")
                        {
                            string pdmAttrNameLocal = base.GetContext().GetMappedAttrNameFromValue(pAs);
                            string cadAttrNameLocal = base.GetContext().GetReferencedTypeFromValue(pAs);

                            this.AddToAttrDictionary(pdmAttrNameLocal, psnNode.RootElement(), cadAttrNameLocal, ref partAttrs, ref fileAttrs);
                        }
                    }
                }

                string aIdsStrP = base.GetContext().GetDefinitionAttr();

                if (base.GetContext().HasSessionValue(aIdsStrP))
                {

                    string[] PdmAttrsP = base.GetContext().GetRequiredSessionValue(aIdsStrP).Split(',');

                    foreach (string pAs in PdmAttrsP)
                    {
                        if (base.GetContext().GetAttrUpdateDirectionFromValue(pAs) != "PdmToCad")
                        {
                            string pdmAttrNameLocal = base.GetContext().GetMappedAttrNameFromValue(pAs);
                            string cadAttrNameLocal = base.GetContext().GetReferencedTypeFromValue(pAs);

                            this.AddToAttrDictionary(pdmAttrNameLocal, psnNode.CadDefinition(), cadAttrNameLocal, ref partAttrs, ref fileAttrs);
                        }
                    }
                }

                string aIdsStrC = base.GetContext().GetRevisionAttr();

                if (base.GetContext().HasSessionValue(aIdsStrC))
                {
                    string[] PdmAttrsC = base.GetContext().GetRequiredSessionValue(aIdsStrC).Split(',');
                    foreach (string pAs in PdmAttrsC)
                    {
                        if (base.GetContext().GetAttrUpdateDirectionFromValue(pAs) != "PdmToCad")
                        {
                            string pdmAttrNameLocal = base.GetContext().GetMappedAttrNameFromValue(pAs);
                            string cadAttrNameLocal = base.GetContext().GetReferencedTypeFromValue(pAs);

                            this.AddToAttrDictionary(pdmAttrNameLocal, psnNode.GetContext(), cadAttrNameLocal, ref partAttrs, ref fileAttrs);
                        }
                    }
                }

                string aIdsStrUDCF = base.GetContext().GetDescriptionReferenceAttr();

                if (base.GetContext().HasSessionValue(aIdsStrUDCF))
                {
                    string[] PdmAttrsUDCF = base.GetContext().GetRequiredSessionValue(aIdsStrUDCF).Split(',');
                    foreach (string pAs in PdmAttrsUDCF)
                    {
                        if (base.GetContext().GetAttrUpdateDirectionFromValue(pAs) != "PdmToCad")
                        {
                            string pdmAttrNameLocal = base.GetContext().GetMappedAttrNameFromValue(pAs);
                            string cadAttrNameLocal = base.GetContext().GetReferencedTypeFromValue(pAs);

                            this.AddToAttrDictionary(pdmAttrNameLocal, psnNode.CadDescriptionReference(), cadAttrNameLocal, ref partAttrs, ref fileAttrs);
                        }
                    }
                }

                string aIdsStrUDCD = base.GetContext().GetNomenclatureAttr();

                if (base.GetContext().HasSessionValue(aIdsStrUDCD))
                {
                    string[] PdmAttrsUDCD = base.GetContext().GetRequiredSessionValue(aIdsStrUDCD).Split(',');
                    foreach (string pAs in PdmAttrsUDCD)
                    {
                        if (base.GetContext().GetAttrUpdateDirectionFromValue(pAs) != "PdmToCad")
                        {
                            string pdmAttrNameLocal = base.GetContext().GetMappedAttrNameFromValue(pAs);
                            string cadAttrNameLocal = base.GetContext().GetReferencedTypeFromValue(pAs);

                            this.AddToAttrDictionary(pdmAttrNameLocal, psnNode.CadComponentName(), cadAttrNameLocal, ref partAttrs, ref fileAttrs);
                        }
                    }
                }

                // User-defined properties come as two lists matched by index, PDM names and CAD
                // display names. A pair is taken only when the PSN node's user-defined attributes
                // hold the display name; for example, names 'A,B' with display names 'x,y' map the
                // value under 'x' to 'A'.
                if (base.GetContext().HasSessionValue(base.GetContext().GetUdpNamesAttribute()))
                {
                    string[] PdmDlgAttrs = base.GetContext().GetRequiredSessionValue(base.GetContext().GetUdpNamesAttribute()).Split(',');
                    if (base.GetContext().HasSessionValue(base.GetContext().GetUdpDisplayNamesAttribute()))
                    {
                        string[] CadDlgAttrs = base.GetContext().GetRequiredSessionValue(base.GetContext().GetUdpDisplayNamesAttribute()).Split(',');
                        for (int i = 0; i < PdmDlgAttrs.Length; i++)
                        {
                            string pAs = PdmDlgAttrs[i];
                            string cAs = CadDlgAttrs[i];

                            if (base.GetContext().GetAttrUpdateDirection(pAs) != "PdmToCad")
                            {
                                if (psnNode.UserDefinedAttributes().ContainsKey(cAs))
                                {
                                    string pdmAttrNameLocal = base.GetContext().GetReferencedType(pAs);

                                    // Here the PDM name is the key and the value from GetReferencedType is the
                                    // target; with other lists the GetReferencedTypeFromValue result is the target type.
                                    this.AddToAttrDictionary(pAs, psnNode.UserDefinedAttributes()[cAs], pdmAttrNameLocal, ref partAttrs, ref fileAttrs);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception cpExceLocal)
            {
                this.TempWriter.WriteLine("PdmNodeForSync.GetMappedAttributes -> '" + cpExceLocal.Message + "'", true);
                this.TempWriter.WriteLine(cpExceLocal.StackTrace, true);
            }
            return;

        }

        /// <summary>
        /// Routes a value by target type: exactly 'Part' goes to partAttrs, and any other value,
        /// null included, goes to fileAttrs. The first value for a name wins and later ones are
        /// logged and dropped, so the order of the lists in GetMappedAttributes sets precedence.
        /// </summary>
        private void AddToAttrDictionary(string attrName, string attrValue, string targetType, ref IDictionary<string, string> partAttrs, ref IDictionary<string, string> fileAttrs)
        {
            this.TempWriter.WriteLine("PdmNodeForSync.AddToAttrDictionary -> '" + attrName + "'/'" + attrValue + "' - '" + targetType + "'", true);

            if (targetType == "Part")
            {
                if (partAttrs.ContainsKey(attrName))
                {
                    this.TempWriter.WriteLine("PdmNodeForSync.AddToAttrDictionary (Part) -> '" + attrName + "' was already added, ignoring it.", true);
                }
                else
                {
                    partAttrs.Add(attrName, attrValue);
                }
            }
            else
            {
                if (fileAttrs.ContainsKey(attrName))
                {
                    this.TempWriter.WriteLine("PdmNodeForSync.AddToAttrDictionary (File) -> '" + attrName + "' was already added, ignoring it.", true);
                }
                else
                {
                    fileAttrs.Add(attrName, attrValue);
                }
            }
        }

        /// <summary>
        /// Maps the text to ModeF: NOT_IN_PDM to First, NEW_IN_TRANSACTION to Second, EXISTING to
        /// Third, TO_BE_DELETED to Fourth and TO_BE_MOVED to Fifth. Matching is exact and
        /// case-sensitive, and any other text, empty included, throws. It writes the field rather
        /// than calling PdmStatus, so UpdatePdmStatusString is not re-entered, and every status but
        /// NOT_IN_PDM reloads PdmObjectId.
        /// </summary>
        private void UpdatePdmStatusEnum()
        {
            switch (this.pdmStatusString)
            {
                case "NOT_IN_PDM":
                    {
                        this.pdmStatus = ModeF.First;
                        break;
                    }
                case "NEW_IN_TRANSACTION":
                    {
                        this.pdmStatus = ModeF.Second;

                        this.UpdatePdmKey();
                        break;
                    }
                case "EXISTING":
                    {
                        this.pdmStatus = ModeF.Third;

                        this.UpdatePdmKey();
                        break;
                    }
                case "TO_BE_DELETED":
                    {
                        this.pdmStatus = ModeF.Fourth;

                        this.UpdatePdmKey();
                        break;
                    }
                case "TO_BE_MOVED":
                    {
                        this.pdmStatus = ModeF.Fifth;

                        this.UpdatePdmKey();
                        break;
                    }
                default:
                    {
                        throw (new PwbResponseBuildException("PdmNodeForSync.UpdatePdmStatusEnum -> _PdmStatusString has invalid value '" + this.pdmStatusString + "'"));
                    }
            }
        }

        /// <summary>
        /// Mirror of UpdatePdmStatusEnum. It writes the string field directly, so the two updates
        /// never call each other, and an undefined ModeF value throws.
        /// </summary>
        private void UpdatePdmStatusString()
        {
            switch (this.pdmStatus)
            {
                case ModeF.First:
                    {
                        this.pdmStatusString = "NOT_IN_PDM";
                        break;
                    }
                case ModeF.Second:
                    {
                        this.pdmStatusString = "NEW_IN_TRANSACTION";

                        this.UpdatePdmKey();
                        break;
                    }
                case ModeF.Third:
                    {
                        this.pdmStatusString = "EXISTING";

                        this.UpdatePdmKey();
                        break;
                    }
                case ModeF.Fourth:
                    {
                        this.pdmStatusString = "TO_BE_DELETED";

                        this.UpdatePdmKey();
                        break;
                    }
                case ModeF.Fifth:
                    {
                        this.pdmStatusString = "TO_BE_MOVED";

                        this.UpdatePdmKey();
                        break;
                    }
                default:
                    {
                        throw (new PwbResponseBuildException("PdmNodeForSync.UpdatePdmStatusString -> _PdmStatus has invalid value '" + this.pdmStatus.ToString() + "'"));
                    }
            }
        }

        /// <summary>
        /// Reloads PdmObjectId from the request XML's OBID child when a root element exists,
        /// otherwise from the wrapped item's id, and throws when neither exists. It overwrites any
        /// id set before, which is why callers set the id after the status.
        /// </summary>
        private void UpdatePdmKey()
        {
            if (rootElement != null)
            {
                XmlUtils xmlUtilsLocal = new XmlUtils();
                this.PdmObjectId(xmlUtilsLocal.GetSingleNodeValue(rootElement, "pdmNode/a[@name=\"OBID\"]"));
            }
            else if (itemWrapper != null)
            {
                this.PdmObjectId(itemWrapper.CurrentItem().getID());
            }
            else
            {
                throw (new PwbResponseBuildException("PdmNodeForSync.UpdatePdmKey -> _PdmNode == null !"));
            }
        }

        /// <summary>
        /// Decides a version request from a flag string. 'true' in any case gives true. 'check'
        /// reads CreateNewGenAtUpdate from customAttributes, accepts 'true' or 'false' in any case,
        /// and gives false for any other value or a missing entry. Any other string gives false.
        /// For example, 'Check' with the attribute 'TRUE' returns true.
        /// </summary>
        public bool GetCreateNewVersionValue(string createNewVersionStr)
        {
            this.TempWriter.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> CreateNewVersionStr:'" + createNewVersionStr + "'", true);

            bool cnvLocal = false;

            if (createNewVersionStr.ToLower() == "true")
            {
                cnvLocal = true;
            }
            else if (createNewVersionStr.ToLower() == "check")
            {
                string createNewVersionFlagAttrName = "CreateNewGenAtUpdate";
                if (this.customAttributes != null && this.customAttributes.ContainsKey(createNewVersionFlagAttrName))
                {
                    string customAttrValue = this.customAttributes[createNewVersionFlagAttrName];
                    if (customAttrValue.ToLower() == "true")
                    {
                        cnvLocal = true;
                    }
                    else if (customAttrValue.ToLower() == "false")
                    {
                        cnvLocal = false;
                    }
                    else
                    {
                        this.TempWriter.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> CreateNewGenAttrVal from _CustomAttrDict:'" + customAttrValue + "' -> returning default value.", true);
                        return cnvLocal;
                    }
                }
                else
                {
                    this.TempWriter.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> no CreateNewGenAttrVal from _CustomAttrDict-> returning default value.", true);
                    return cnvLocal;
                }
            }
            else
            {
                this.TempWriter.WriteLine("BaseSynchNode.GetCreateNewVersionValue -> CreateNewVersionStr has invalid value:'" + createNewVersionStr + "' -> returning default value.", true);
            }
            return cnvLocal;
        }

        /// <summary>
        /// Maps each relation to its id under a key made of the child generation name followed by
        /// the config_id of the object returned by Lock, so the relation can be matched again on
        /// the new generation. The combined keys must be unique, because Add rejects a repeated
        /// key.
        /// </summary>
        private IDictionary<string, string> GetRelationIdMapping(PdmObject2 pdmObj)
        {
            ICollection<PdmRelation> preventedRelsLocal = pdmObj.GetSessionInfo();
            Dictionary<string, string> resultDictLocal = new Dictionary<string, string>();
            foreach (var preventedRelLocal in preventedRelsLocal)
            {
                string relIdLocal = ((PdmActions.PdmNodeBase)preventedRelLocal).CurrentItem().getID();
                string relNameLocal = null;
                string childGenNameLocal = null;

                preventedRelLocal.GetClassParts(ref relNameLocal, ref childGenNameLocal);

                string configIdLocal = ((PdmActions.PdmNodeBase)preventedRelLocal.Lock()).CurrentItem().getProperty("config_id");

                resultDictLocal.Add(childGenNameLocal + configIdLocal, relIdLocal);
            }
            return resultDictLocal;
        }

        /// <summary>
        /// Builds the same key for a relation of the new generation; for example, child 'X' with
        /// config_id 'C1' gives 'XC1'. When the mapping holds that key, the old relation id goes to
        /// SetSupersedes, and a key that is not found leaves the relation unchanged.
        /// </summary>
        private void ApplyRelationIdMapping(PdmRelation relation, IDictionary<string, string> relIdMapping)
        {
            string relNameLocal = null;
            string childGenNameLocal = null;

            relation.GetClassParts(ref relNameLocal, ref childGenNameLocal);

            string configIdLocal = ((PdmActions.PdmNodeBase)relation.Lock()).CurrentItem().getProperty("config_id");

            string relIdLocal = null;

            relIdMapping.TryGetValue(childGenNameLocal + configIdLocal, out relIdLocal);

            if (relIdLocal != null)
            {
                ((PdmActions.PdmNodeBase)relation).SetSupersedes(relIdLocal);
            }
        }
    }
}
