/*
 * Handles a request to expand an item's structure and writes the objects and relations found into
 * the response. It can take a space-separated list of attributes to return. It reads the expand
 * parameters from the request root, loads the root item, runs a left-to-right expand and appends
 * the results with a count message. When BOM part structure is configured, it then collects the
 * expanded part IDs and expands their CAD documents. PwbException propagates to the caller. Any
 * other exception is logged and turned into an information message, and the response is still
 * returned.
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
    class GetConfiguredStructureAction : PdmAction
    {
        public GetConfiguredStructureAction(Innovator pInnovator, XmlElement pActionNode, PdmSessionInfo pActionInfo, ref TempFileWriter pDebugFile)
            :base(pInnovator, pActionNode, pActionInfo, ref pDebugFile)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            using (TraceScope bomExpandPerfLog = new TraceScope("GetConfiguredStructure.PerformAction", SessionInfo, true))
            {
                LogWriter.WriteLine("GetConfiguredStructure.PerformAction", true);

                try
                {
                    if (RequestElement.HasAttribute("information"))
                    {
                        string vInfo = RequestElement.GetAttribute("information");
                        LogWriter.WriteLine("GetConfiguredStructure.PerformAction -> Information:'" + vInfo + "'", true);

                        if (!ArasHelper.IsNullOrEmpty(vInfo))
                        {
                            // Example: "name state" yields ["name", "state"]. Repeated spaces
                            // produce empty entries, because Split keeps them.
                            string[] vInfoStringArray = vInfo.Split(' ');
                            LogWriter.WriteLine("GetConfiguredStructure.PerformAction -> InfoStringArray.Length:'" + vInfoStringArray.Length + "'", true);
                            SessionInfo.SetPdmAttrsToReturn(vInfoStringArray);
                        }
                    }

                    string pdmInternalIdStr;
                    string pdmClassNameStr;
                    string pdmDirectionStr;
                    bool dDirectionIud;
                    bool pdmFilterRevisions;
                    string pdmRelationClassStr;
                    string pdmExpandModeStr;


                    GetExpandInformationFromRoot(out pdmInternalIdStr, out pdmClassNameStr, out pdmDirectionStr,
                                                out dDirectionIud, out pdmFilterRevisions, out pdmRelationClassStr,
                                                out pdmExpandModeStr);

                    // This ApplicationException is not a PwbException, so the generic handler
                    // below catches it and it becomes an information message, not an error.
                    if (!dDirectionIud)
                    {
                        throw new System.ApplicationException("GetConfiguredStructure.PerformAction -> relation direction '" + pdmDirectionStr + "' is not valid !");
                    }
                

                    string relationClass = GetRightType(pdmRelationClassStr);

                    // The class filter comes from the "AdditionalInfo" value under the o/r/a path.
                    // "*" means no filter, so it is passed on as an empty string.
                    string pdmClassFilter = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "r", "a" }, "name", "AdditionalInfo");

                    if (pdmClassFilter == "*")
                    {
                        pdmClassFilter = string.Empty;
                    }

                    Item vObj = Innovator.getItemById(pdmClassNameStr, pdmInternalIdStr);
                    ArasHelper.RequireItem(vObj, "Object of type '" + pdmClassNameStr + "' does not exist.", null);


                    var pPdmObject = CreateExpansionCollector(ref vObj, null);
                    bomExpandPerfLog.WriteMessage("after preparation");

                    pPdmObject.LeftToRightExpand(pdmInternalIdStr, pdmClassNameStr, pdmRelationClassStr, pdmExpandModeStr,
                                              relationClass, pdmClassFilter, "", "", "", null);

                    // A root that yields nothing only adds a message. The empty result is still
                    // appended and counted.
                    if (!pPdmObject.ContainsAnySource(pdmInternalIdStr))
                    {
                        ShowMessage("No item returned from multi expand.", MessageType.Information);
                    }

                    bomExpandPerfLog.WriteMessage("after expand");

                    bool appendObjects = true;
                    bool appendRelations = true;
                    // Both objects and relations are written into ResponseElement.
                    pPdmObject.AppendToXmlCore(appendObjects, appendRelations, ref ResponseElement, false);

                    bomExpandPerfLog.WriteMessage("after appending to XML");

                    ICollection<PdmObject2> objectsExpanded = pPdmObject.GetObjects();
                    ICollection<PdmRelation> relationsExpanded = pPdmObject.GetRelations();

                    ShowMessage("Expanded " + objectsExpanded.Count + " Part items and " + relationsExpanded.Count + " Part BOM relations.", MessageType.Information);

                    if (SessionInfo.IsUseBomPartStructure())
                    {
                        List<string> partIdList = new List<string>();

                        foreach (PdmObject2 vPdmObject in pPdmObject.GetObjects())
                        {
                            // Every expanded object must have an item with a non-empty ID.
                            // Otherwise a PwbException is thrown, and it reaches the caller.
                            Item part = ((PdmNodeBase)vPdmObject).CurrentItem();
                            ArasHelper.RequireItem(part);

                            string partInternalId = part.getID();
                            if (string.IsNullOrEmpty(partInternalId))
                            {
                                throw new PwbException("GetConfiguredStructure.PerformAction -> PartInternalItemId:'" + partInternalId + "'", "");
                            }

                            partIdList.Add(partInternalId);
                        }
                        bomExpandPerfLog.WriteMessage("after collecting part items");

                        GetFilteredCadDocsForParts(partIdList, true, null, "", null, "", "", "");
                        bomExpandPerfLog.WriteMessage("after GetFilteredCadDocsForParts");

                        // Flushes messages queued during the CAD expansion so they reach the
                        // response.
                        ProcessPendingMessages();
                    }
                }
                catch (PwbException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    LogWriter.WriteLine("GetConfiguredStructure.PerformAction -> caught exception: '" + e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);

                    // Other failures show the same text as an empty expand, and whatever was
                    // already written to the response is returned.
                    ShowMessage("No item returned from multi expand.", MessageType.Information);
                }

                // The return is inside the using block, so the trace scope is disposed only after
                // the response is returned.
                return ResponseFunction;
            }
        }
    }
}
