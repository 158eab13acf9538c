/*
 * Builds the expand response for one or more "o" elements. A batch path is used when there are at
 * least two elements, AdditionalInfo is empty, "*" or "AsSaved", and the first element's direction
 * flag is set. It fetches all ids in chunked AML queries using the first element's class, tree
 * definition and config spec, and puts the relationships found into one PdmTreeExpander per chunk.
 * Otherwise each element, and each '|'-separated id inside it, is expanded on its own into a list
 * of expanders. Every expander gets its family-part flags set before being appended to the
 * response.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class ExpandAction : PdmAction
    {
        public ExpandAction(Aras.IOM.Innovator CurrentInnovator, System.Xml.XmlElement CurrentRequestFunctionElement, PdmSessionInfo registeredPreWindchillSettings, ref PwbArasCommon.TempFileWriter Logger) :
            base(CurrentInnovator, CurrentRequestFunctionElement, registeredPreWindchillSettings, ref Logger)
        {

        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("Expand.PerformAction", true);

            bool multipleExpandRequestXmlElements = true;
            System.Collections.Generic.IList<System.Xml.XmlElement> listOfExpandRequestS = XmlQuery.FindChildElements(RequestElement, "o");
            // A null list or fewer than two elements always takes the per-element path.
            if (listOfExpandRequestS == null || listOfExpandRequestS.Count < 2)
            {
                multipleExpandRequestXmlElements = false;
            }

            if (multipleExpandRequestXmlElements)
            {
                // AdditionalInfo is read from the request as a whole, not from a single "o"
                // element.
                string _additionalInfo = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "r", "a" }, "name", "AdditionalInfo");
                // "*" counts as no additional info.
                if (_additionalInfo == "*")
                {
                    _additionalInfo = string.Empty;
                }
                if (!string.IsNullOrEmpty(_additionalInfo)
                    && _additionalInfo != "AsSaved")
                {
                    // multiple "<o>" elements are only expanded together without additional info or with "AsSaved"
                    multipleExpandRequestXmlElements = false;
                }
            }

            if (multipleExpandRequestXmlElements)
            {
                string _Id;
                string _PdmClass;
                string _ViewName;
                bool _definitionOrUsage;
                bool _onlyVariantSpecificData;
                string _TreeDefinitionId;
                string _manualConfigSpec;
                // Only the first element's direction flag decides whether the batch path is used.
                this.GetExpandInformation(out _Id, out _PdmClass, out _ViewName, out _definitionOrUsage, out _onlyVariantSpecificData,
                    out _TreeDefinitionId, out _manualConfigSpec, listOfExpandRequestS[0]);

                if (!_definitionOrUsage)
                {
                    multipleExpandRequestXmlElements = false;    // fall back to expanding each request element on its own
                }
            }

            if (multipleExpandRequestXmlElements)
            {
                // ids from all <o> elements
                System.Collections.Generic.List<string> sourceObjectIdList = new System.Collections.Generic.List<string>();

                // Class, direction, tree definition and config spec of the first element apply to
                // the whole batch. Later elements contribute only their ids.
                bool _firstRequest = true;
                string defClass = "";
                bool defDefinitionOrUsage = true;
                string defTreeDefinitionId = "";
                string defManualConfigSpec = "";

                foreach (System.Xml.XmlElement expandRequestXml in listOfExpandRequestS)
                {
                    string _OId;
                    string _PdmClass;
                    string _ViewName;
                    bool _definitionOrUsage;
                    bool _onlyVariantSpecificData;
                    string _TreeDefinitionId;
                    string _manualConfigSpec;

                    this.GetExpandInformation(out _OId, out _PdmClass, out _ViewName, out _definitionOrUsage, out _onlyVariantSpecificData,
                        out _TreeDefinitionId, out _manualConfigSpec, expandRequestXml);

                    // Only the first element sets these defaults; the flag is cleared afterwards,
                    // so later elements do not overwrite them.
                    if (_firstRequest)
                    {
                        _firstRequest = false;
                        defClass = _PdmClass;
                        defDefinitionOrUsage = _definitionOrUsage;
                        defTreeDefinitionId = _TreeDefinitionId;
                        defManualConfigSpec = _manualConfigSpec;
                    }

                    sourceObjectIdList.Add(_OId);
                }

                // the ids are queried in chunks of at most 1000 ids per AML request
                int masterItemCountLimit = 1000;
                // Ids are numbered, grouped by index divided by 1000, and comma-joined. For
                // example, 2500 ids give three AML requests with 1000, 1000 and 500 ids.
                foreach (string commaSeparatedIds in sourceObjectIdList.Select((id, index) => new { id, index }).GroupBy(entry => entry.index / masterItemCountLimit, entry => entry.id).Select(idChunk => string.Join(",", idChunk)).ToList())
                {
                    // Every inserted value is XML-escaped so that the AML stays well formed
                    // whatever the ids or class names contain.
                    string AmlRequest = "<AML><Item type = \"" + System.Security.SecurityElement.Escape(defClass) + "\" action = \"get\" idlist = \"" + System.Security.SecurityElement.Escape(commaSeparatedIds) + "\" select = \"id\" >" +
                        "<Relationships><Item type = \"" + System.Security.SecurityElement.Escape(defTreeDefinitionId) + "\" action = \"get\" >";

                    if (!string.IsNullOrEmpty(defManualConfigSpec))
                    {
                        // The config spec becomes a classification filter on the relationship
                        // query only when it is non-empty.
                        AmlRequest += "<classification>" + System.Security.SecurityElement.Escape(defManualConfigSpec) + "</classification>";
                    }

                    AmlRequest += "<related_id><Item action = \"get\" /></related_id></Item></Relationships ></Item ></AML>";


                    Item allItemsResponse = Innovator.applyAML(AmlRequest);

                    if (allItemsResponse != null)
                    {
                        // Only the relationship items of all returned parents are used. The
                        // parents are requested with select id only.
                        Item retrievedRelationships = allItemsResponse.getItemsByXPath("//Item/Relationships/Item");
                        if (retrievedRelationships != null)
                        {
                            if ((!retrievedRelationships.isError()) && !retrievedRelationships.isEmpty())
                            {
                                // The expander's source id is the chunk's ids joined by '|'
                                // instead of commas.
                                string NodeIdResponseAttribute = commaSeparatedIds.Replace(',', '|');
                                PdmTreeExpander CustomExpandTree = new PdmTreeExpander(Innovator, SessionInfo, NodeIdResponseAttribute, defClass, string.Empty, ref LogWriter);

                                int retRelCount = retrievedRelationships.getItemCount();
                                bool isCollection = retrievedRelationships.isCollection();
                                int rcIndx = 0;
                                System.Collections.Generic.Dictionary<string, PdmRelation> localPwcLinkObjects = new System.Collections.Generic.Dictionary<string, PdmRelation>();
                                System.Collections.Generic.Dictionary<string, PdmObject2> localPwcPdmObjects = new System.Collections.Generic.Dictionary<string, PdmObject2>();
                                // A single result is not a collection and is used directly.
                                // Otherwise each item is taken by index.
                                while (rcIndx < retRelCount)
                                {

                                    Item relShipItem = null;
                                    if (!isCollection)
                                    {
                                        relShipItem = retrievedRelationships;
                                    }
                                    else
                                    {
                                        relShipItem = retrievedRelationships.getItemByIndex(rcIndx);
                                    }
                                    rcIndx++;

                                    if (relShipItem != null)
                                    {
                                        // Relations are added with Dictionary.Add, which throws on
                                        // a repeated relation id. Related objects are added only
                                        // once per id.
                                        localPwcLinkObjects.Add(relShipItem.getID(), new PdmRelation(Innovator, SessionInfo, relShipItem, defDefinitionOrUsage,
                                            ref LogWriter, "*", "*"));

                                        Item relatedPdmObj = relShipItem.getRelatedItem();
                                        if (relatedPdmObj != null && !localPwcPdmObjects.ContainsKey(relatedPdmObj.getID()))
                                        {
                                            localPwcPdmObjects.Add(relatedPdmObj.getID(), new PdmObject2(Innovator, SessionInfo, ref relatedPdmObj, ref LogWriter));
                                        }
                                    }
                                }

                                // A chunk without any relation adds nothing to the response.
                                if (localPwcLinkObjects.Count > 0)
                                {
                                    CustomExpandTree.SetRelations(localPwcLinkObjects);
                                    CustomExpandTree.SetObjects(localPwcPdmObjects);
                                    CustomExpandTree.SetIsFamilyPartFlags();

                                    bool forExport = false;
                                    bool forCopyAsNew = SessionInfo.IsAlwaysShowNewestVersionInfo();
                                    CustomExpandTree.AppendToXmlCore(forExport, forCopyAsNew, ref ResponseElement, false);

                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // a list of one or more expand treeMergeList objects; one expand treeMerge object is required per "<o>" XML-element in the request
                System.Collections.Generic.IList<PdmTreeExpander> treeMergeList = new List<PdmTreeExpander>();

                foreach (System.Xml.XmlElement expandRequestXml in listOfExpandRequestS)
                {
                    string _Id;
                    string _PdmClass;
                    string _ViewName;
                    bool _definitionOrUsage;
                    bool _onlyVariantSpecificData;
                    string _TreeDefinitionId;
                    string _manualConfigSpec;
                    this.GetExpandInformation(out _Id, out _PdmClass, out _ViewName, out _definitionOrUsage, out _onlyVariantSpecificData,
                        out _TreeDefinitionId, out _manualConfigSpec, expandRequestXml);

                    if (SessionInfo.IsUseCadStructureVariantExpand())
                    {
                        LogWriter.WriteLine("Expand.PerformAction -> 'UseCadStructureVariantExpand' is set -> RelationClass:'" + _TreeDefinitionId + "' / '" +
                           SessionInfo.GetDocStructMainClass() + "'", true);
                    }

                    // Example: one element with the id "ABC" is expanded as a single object. Two
                    // elements, or one id longer than 32 characters, go through the '|' split. In
                    // that case expandSingleObject is false, so messages for failed expansions are
                    // not shown.
                    bool expandSingleObject = listOfExpandRequestS.Count == 1 && _Id.Length <= 32;

                    if (expandSingleObject)
                    {
                        string sourceObjectId = _Id;
                        ExpandSingleSourceOjbectIdAppendResultToProvidedTreesList(treeMergeList, _PdmClass, _ViewName, _definitionOrUsage, _onlyVariantSpecificData, _TreeDefinitionId, _manualConfigSpec,
                            expandSingleObject, sourceObjectId);
                    }
                    else
                    {
                        string[] SourceObjectKeyArray = _Id.Split('|');
                        LogWriter.WriteLine("Expand.PerformAction -> SourceObjectKeyArray.Length:'" + SourceObjectKeyArray.Length.ToString() + "'", true);
                        foreach (string SingleSourceObjectKey in SourceObjectKeyArray)
                        {
                            LogWriter.WriteLine("Expand.PerformAction -> SingleSourceObjectKey:'" + SingleSourceObjectKey + "'", true);

                            ExpandSingleSourceOjbectIdAppendResultToProvidedTreesList(treeMergeList, _PdmClass, _ViewName, _definitionOrUsage, _onlyVariantSpecificData, _TreeDefinitionId, _manualConfigSpec,
                                expandSingleObject, SingleSourceObjectKey);
                        }
                    }
                }

                bool forExport = false;
                bool forCopyAsNew = SessionInfo.IsAlwaysShowNewestVersionInfo();
                // All trees are appended only after every expansion has finished, in the order the
                // ids were processed.
                foreach (PdmTreeExpander treeCleanAndMerge in treeMergeList)
                {
                    treeCleanAndMerge.SetIsFamilyPartFlags();
                    treeCleanAndMerge.AppendToXmlCore(forExport, forCopyAsNew, ref ResponseElement, false);
                }
            }

            return ResponseFunction;
        }

        /// <summary>
        /// Expands one source object and appends its expander to treeMergeList. A PwbException adds
        /// the source id as objectToDelete with an error. Any other failure shows an information
        /// message and returns the bare root object instead of a tree.
        /// </summary>
        private void ExpandSingleSourceOjbectIdAppendResultToProvidedTreesList(System.Collections.Generic.IList<PdmTreeExpander> treeMergeList, string _PdmClass, string _ViewName, bool _definitionOrUsage,
            bool _onlyVariantSpecificData, string _TreeDefinitionId, string _manualConfigSpec, bool expandSingleObject, string sourceObjectId)
        {
            try
            {
                using (TraceScope t = new TraceScope("Expand.PerformAction", SessionInfo, true))
                {
                    // This ApplicationException is caught by the general handler below, so the
                    // user sees the information message and the root object, not this text.
                    if (!_definitionOrUsage && !_onlyVariantSpecificData)
                    {
                        throw new System.ApplicationException("PwbServer.Expand -> relation direction '" + _ViewName + "' is not valid !");
                    }

                    // The expected class and AdditionalInfo come from the whole request, so all
                    // elements share them.
                    string _expectedObjectSearchClass = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "r", "a" }, "name", "ExpectedObjectClass");

                    string _additionalInfo = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "r", "a" }, "name", "AdditionalInfo");
                    if (_additionalInfo == "*")
                    {
                        _additionalInfo = string.Empty;
                    }

                    Item rootItem = Innovator.getItemById(_PdmClass, sourceObjectId);
                    ArasHelper.RequireItem(rootItem, "Object of type '" + _PdmClass + "' does not exist.", null);
                    t.WriteMessage("after getItemById");

                    PdmTreeExpander treeMerge = this.CreateExpansionCollector(ref rootItem, _expectedObjectSearchClass);

                    t.WriteMessage("after GetExpandTree");

                    string expandMessage = "";
                    // Returns false when the expansion produced nothing useful and fills
                    // expandMessage, which is shown only for a single-object expand.
                    bool customExpandTreeResult = treeMerge.Expand(_TreeDefinitionId, _manualConfigSpec, _definitionOrUsage, _expectedObjectSearchClass, _additionalInfo, ref expandMessage, true);

                    t.WriteMessage("after tree.Expand");

                    // As-saved CAD ids are collected only for the document-structure main class
                    // expanded in the definition direction.
                    if (_definitionOrUsage && _TreeDefinitionId == SessionInfo.GetDocStructMainClass())
                    {
                        treeMerge.CollectCadStructureAsSavedIds();
                    }

                    treeMerge.SetSourceType(_TreeDefinitionId);

                    if (!customExpandTreeResult && expandSingleObject)
                    {
                        this.ShowMessage(expandMessage, MessageType.Information);
                    }

                    treeMergeList.Add(treeMerge);

                    t.WriteMessage("done");
                }
            }
            catch (PwbArasCommon.PwbException pwbEx)
            {
                LogWriter.WriteLine("Expand.PerformAction -> caught exception (1): '" + pwbEx.Message + "'", true);
                LogWriter.WriteLine(pwbEx.StackTrace, true);

                // add the source object for deletion
                this.AddCustomTagToResponse("objectToDelete", sourceObjectId);
                this.ShowMessage(pwbEx.Message, MessageType.Error);
            }
            catch (System.Exception e)
            {
                LogWriter.WriteLine("Expand.PerformAction -> caught exception (2): '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);

                this.ShowMessage("No item returned from expand.", MessageType.Information);

                try
                {
                    // The fallback looks up the root again. Its own failure is only logged, so the
                    // response may then hold nothing for this id.
                    Item rootItem = Innovator.getItemById(_PdmClass, sourceObjectId);
                    ArasHelper.RequireItem(rootItem, "Object of type '" + _PdmClass + "' does not exist.", null);
                    PdmObject2 rootObject = new PdmObject2(Innovator, SessionInfo, ref rootItem, ref LogWriter);

                    ResponseBuilder.AppendItem(rootObject, false, ref ResponseElement);
                }
                catch (System.Exception e2)
                {
                    LogWriter.WriteLine("Expand.PerformAction -> caught exception (3): '" + e2.Message + "'", true);
                    LogWriter.WriteLine(e2.StackTrace, true);
                }

            }
        }
    }
}
