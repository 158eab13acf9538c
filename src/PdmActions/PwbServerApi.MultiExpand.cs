/*
 * Expands PDM structures for each "o" element of a request, left to right or right to left along a
 * relationship, and writes the resulting trees into the response. For each object,
 * GetExpandInformation supplies the key, classes and direction, and a PdmTreeExpander is created
 * for it. Each expander is set up with the node count from NbNodesPerResponse and any level count
 * from the "information" attribute. The trees are collected, and only after every object has been
 * handled are they appended in request order. A PwbException aborts the whole request; any other
 * error makes that object fall back to returning only its source item.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
internal class MultiExpandAction : PdmAction
{
    public MultiExpandAction(Innovator arasInnovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref PwbArasCommon.TempFileWriter logWriter)
        : base(arasInnovator, requestElement, sessionInfo, ref logWriter)
    {}

    public override ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("MultiExpand.PerformAction", true);
        using (var openTimer = new TraceScope("MultiExpand.PerformAction", SessionInfo, true))
        {
            // This is -1 when the "information" attribute does not carry a level count, and only
            // values above zero are passed to the expander.
            int expandLevelsFromInfo = CheckForExpandLevels();
            LogWriter.WriteLine("MultiExpand.PerformAction -> ExpandLevels:" + expandLevelsFromInfo.ToString(), true);

            // workaround for old *.pwb version which don't send NbNodesPerResponse
            string sVal = RequestElement.GetAttribute("NbNodesPerResponse");
            // maxCount stays 0 when the attribute is missing or is not an integer. A parse failure
            // is only logged.
            int maxCount = 0;
            if(!this.ArasHelper.IsNullOrEmpty(sVal))
            {
                try
                {
                    maxCount = int.Parse(sVal);
                }
                catch (Exception e)
                {
                    LogWriter.WriteLine("MultiExpand.PerformAction -> caught exception:", true);
                    LogWriter.WriteLine(e.Message, true);
                    LogWriter.WriteLine(e.StackTrace, true);
                }
            }
            LogWriter.WriteLine("MultiExpand.Performaction -> number of nodes per response: '" + sVal + "' / '" + maxCount.ToString() + "'", true);

            var objectNodes = XmlQuery.FindChildElements(RequestElement, "o");
            var expandedMultiLevels = new List<PdmTreeExpander>();

            foreach (XmlElement node in objectNodes)
            {
                string srcObjectKey;
                string srcClass;
                string zbemTransform;
                bool leftToRight, rightToLeft;
                string relationShip;
                string dstObjClass;
                GetExpandInformation(out srcObjectKey, out srcClass, out zbemTransform, out leftToRight, out rightToLeft, out relationShip, out dstObjClass, node);

                if(SessionInfo.IsUseCadStructureVariantExpand())
                {
                    LogWriter.WriteLine("MultiExpand.PerformAction -> 'UseCadStructureVariantExpand' is set -> RelationClass:'" + relationShip + "' / '" + SessionInfo.GetDocStructMainClass() + "'", true);
                }

                // Only a request with exactly one object and a key of at most 32 characters loads
                // the source item by id. Two objects always use the part-based collector, even
                // with short keys.
                bool useExpandFix = ((objectNodes.Count == 1) && (srcObjectKey.Length <= 32));

                try
                {
                    // only LRME and RLME supported ...
                    if(!leftToRight && !rightToLeft)
                    {
                        throw new System.ApplicationException("MultiExpand.PerformAction -> relation direction '" + zbemTransform + "' is not valid !");
                    }

                    string dstClass = "";
                    if(leftToRight)
                    {
                        dstClass = GetRightType(relationShip);
                    }
                    else
                    {
                        // For the right-to-left direction, the target class comes from the
                        // object's ExpectedObjectClass instead of from the relationship.
                        dstClass = XmlQuery.GetElementValue(node, new List<string>(new string[]{"r", "a"}), "name", "ExpectedObjectClass");  // default is deprecated (PDM object)
                        dstClass = ClassNameMapper.GetMainClass(dstClass);
                    }

                    // "*" is treated the same as no AdditionalInfo at all.
                    string relFixedProps = XmlQuery.GetElementValue(node, new List<string>(new string[]{"r", "a"}), "name", "AdditionalInfo");  // default is PDM object without *any* flexible attributes
                    if(relFixedProps == "*")
                    {
                        relFixedProps = string.Empty;
                    }

                    openTimer.WriteMessage("after getting expand information");

                    PdmTreeExpander multiExpand = null;

                    LogWriter.WriteLine("SourceObjectKey:'" + srcObjectKey + "', length:" + srcObjectKey.Length.ToString(), true);
                    if(useExpandFix)
                    {
                        Item pdmItem = Innovator.getItemById(srcClass, srcObjectKey);
                        ArasHelper.RequireItem(pdmItem, "Object of type '" + srcClass + "' does not exist.", null);
                        multiExpand = CreateExpansionCollector(ref pdmItem, null);
                    }
                    else
                    {
                        multiExpand = CreateExpansionCollectorForPart(srcObjectKey, srcClass, null);
                    }
                    // This is always set, even when maxCount is 0.
                    multiExpand.SetMinExpandedObjects(maxCount);
                    if(expandLevelsFromInfo > 0)
                    {
                        multiExpand.SetNumberOfLevels(expandLevelsFromInfo);
                    }
                    openTimer.WriteMessage("after GetExpandTree");

                    // In the single-object mode, the expansion starts from the given key, and a
                    // message is added when that key yields no source. Otherwise every root of
                    // srcClass is expanded. A document-structure relationship additionally
                    // collects as-saved ids.
                    if(leftToRight)
                    {
                        if(useExpandFix)
                        {
                            multiExpand.LeftToRightExpand(srcObjectKey, srcClass, relationShip, dstObjClass, dstClass, relFixedProps, SessionInfo.GetPdmAttributesString(dstClass, true, false), SessionInfo.GetPdmAttributesString(relationShip, false, false), "", null);
                        }
                        else
                        {
                            multiExpand.LeftToRightExpandAllRoots(srcClass, relationShip, dstObjClass, dstClass, relFixedProps, SessionInfo.GetPdmAttributesString(dstClass, true, false), SessionInfo.GetPdmAttributesString(relationShip, false, false), "");
                        }
                        openTimer.WriteMessage("after tree.LeftToRightMultiExpand");

                        if(useExpandFix)
                        {
                            if(!multiExpand.ContainsAnySource(srcObjectKey))
                            {
                                ShowMessage("No item returned from multi expand.", MessageType.Information);
                            }
                        }

                        if(relationShip == SessionInfo.GetDocStructMainClass())
                        {
                            multiExpand.CollectCadStructureAsSavedIds();
                        }
                    }
                    else
                    {
                        string sourceObjId = "";
                        // sourceObjId is filled by the call and is shown as the message when
                        // nothing is found. The early return loses nothing, because single-object
                        // mode means this is the only object.
                        bool foundAtleastPdmObj = multiExpand.RightToLeftMultiExpand(relationShip, dstObjClass, dstClass, relFixedProps, ref sourceObjId);
                        openTimer.WriteMessage("after tree.RightToLeftMultiExpand");

                        if(useExpandFix)
                        {
                            if(!foundAtleastPdmObj)
                            {
                                ShowMessage(sourceObjId, MessageType.Information);
                                return ResponseFunction;
                            }
                        }
                    }

                    expandedMultiLevels.Add(multiExpand);
                    openTimer.WriteMessage("after ExpandedTreeList.Add(Tree)");
                }
                catch (PwbArasCommon.PwbException e)
                {
                    LogWriter.WriteLine("MultiExpand.PerformAction -> caught exception (1): '" + e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);
                    throw;
                }
                catch (Exception e)   // in case of exception, the CAD model is added
                {
                    LogWriter.WriteLine("MultiExpand.PerformAction -> caught exception (2): '" + e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);

                    ShowMessage("No item returned from multi expand.", MessageType.Information);

                    // The fallback lookup is guarded on its own. If the item cannot be fetched
                    // either, this object contributes only the "No item returned" message.
                    try
                    {
                        Item pdmItem = this.Innovator.getItemById(srcClass, srcObjectKey);
                        this.ArasHelper.RequireItem(pdmItem, "Object of type '" + srcClass + "' does not exist.", null);
                        PdmObject2 pdmObj = new PdmObject2(Innovator, SessionInfo, ref pdmItem, ref LogWriter);
                        ResponseBuilder.AppendItem(pdmObj, false, ref ResponseElement);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLine("Expand.PerformAction -> caught exception (3): '" + ex.Message + "'", true);
                        LogWriter.WriteLine(ex.StackTrace, true);
                    }
                }
            }

            // addPdmOids is fixed to false, and addZbemTransform comes from the
            // AlwaysShowNewestVersionInfo setting.
            bool addPdmOids = false;
            bool addZbemTransform = SessionInfo.IsAlwaysShowNewestVersionInfo();

            openTimer.WriteMessage("before tree.AppendToXML loop");
            foreach (PdmTreeExpander tree in expandedMultiLevels)
            {
                // Family-part flags are set on each tree just before it is appended.
                tree.SetIsFamilyPartFlags();
                openTimer.WriteMessage("before single tree.AppendToXML");
                tree.AppendToXmlCore(addPdmOids, addZbemTransform, ref ResponseElement, false);
                openTimer.WriteMessage("after single tree.AppendToXML");
            }
            openTimer.WriteMessage("after tree.AppendToXML loop");

            return ResponseFunction;
        }
    }

    /// <summary>
    /// Looks for the string "ExpandLevels=" in attribute "information" inside the client request.  Returns -1 if not found.
    /// </summary>
    private int CheckForExpandLevels()
    {
        // Returns -1 when the attribute is missing, empty or "-", or when splitting on '=' does
        // not give exactly two parts (for example "A=1=2"), or when the key is not "ExpandLevels".
        int expandLevels = -1;

        if (RequestElement.HasAttribute("information"))
        {
            string info = RequestElement.GetAttribute("information");
            LogWriter.WriteLine("MultiExpand.CheckForExpandLevels -> Information:'" + info + "'", true);

            if(!this.ArasHelper.IsNullOrEmpty(info)
                && (!info.Equals("-")))
            {
                var strArr = info.Split('=');
                if(strArr.Length == 2)
                {
                    if(strArr[0].Equals("ExpandLevels"))
                    {
                        // "ExpandLevels=3" gives 3. "ExpandLevels=x" fails TryParse, which sets
                        // the result to 0, so 0 is returned rather than -1, and the caller then
                        // does not apply it.
                        bool parseResult = int.TryParse(strArr[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expandLevels);
                        LogWriter.WriteLine("MultiExpand.CheckForExpandLevels -> ExpandLevels:" + expandLevels.ToString() + ", ParseResult:" + parseResult.ToString(), true);
                    }
                }
                else
                {
                    LogWriter.WriteLine("MultiExpand.CheckForExpandLevels -> StringArray.Length == " + strArr.Length.ToString() + " != 2 !", true);
                }
            }
        }

        return expandLevels;
    }
}
}
