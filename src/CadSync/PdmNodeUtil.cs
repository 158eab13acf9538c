/*
 * Turns server query results into in-memory PDM nodes, encodes and decodes the pipe-delimited
 * type/id strings used to query several item types at once, and routes dialog attributes, sync
 * info, new-item post-processing, autonaming and reconnect requests to configurable server
 * methods. Most server-method calls follow one pattern: read a method name from PdmSessionInfo,
 * stop early when it is unset, build a method item whose plain properties and nested property
 * items carry the inputs, stamp it with the active configuration name, apply it and convert the
 * result back into a dictionary. The class holds no fields, so each call depends only on its
 * arguments and on the session object passed in. Class paths of the form "/Main/Sub" are split by
 * SplitClassPathParts, which the dialog pre-processing, the autoname and reconnect calls and
 * several of the type/id builders rely on to obtain the main type and classification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using Mappings;

/* Functions used to:
 * - create and update entries in the PDM server 
 * - calculate values like autonames for items
 */
namespace CadSync
{
    class PdmNodeUtil
    {
        /// <summary>
        /// Selects which configuration key PreProcessDialogAttributes reads the method name from,
        /// and is sent to the dialog server method as the "DialogType" property text, i.e. "Create"
        /// or "Update".
        /// </summary>
        public enum DialogType { Create, Update }
    
        /// <summary>
        /// Builds PdmObject2 nodes first and PdmRelation nodes second, because every relation looks
        /// up its source and related node by ID in the dictionary filled in the first pass. Both
        /// out lists are assigned before any work starts, so they are empty rather than null for
        /// empty inputs. Relations whose ends cannot be resolved still end up in PdmRelList as
        /// placeholders, except those skipped for lack of access to the related item.
        /// </summary>
        public void ConvertItemListsToPdmNodes(PdmSessionInfo cadOpenConfig, 
                                        List<Item> PdmObjItemList,
                                        List<Item> PdmRelItemList,
                                        out List<PdmObject2> PdmObjList,
                                        out List<PdmRelation> PdmRelList,
                                        bool includeSubObjects = false)
        {
            PdmObjList = new List<PdmObject2>();
            PdmRelList = new List<PdmRelation>();

            // One writer is fetched once and passed by ref into every node constructor below, so
            // all nodes built in this call share it.
            TempFileWriter tempfileWriter = cadOpenConfig.GetTempFileWriter();

            // 1. add PdmObjects to list
            Dictionary<string, PdmObject2> PdmObjDict = new Dictionary<string, PdmObject2>();
            ArasUtil arasUtil = cadOpenConfig.GetArasUtil();
            // This Innovator is handed to each PdmObject2 and to LoadXmlToItem; relations request
            // it again from the session for each construction.
            Innovator inn = cadOpenConfig.GetEnvironmentAttributeValues();
            foreach (Item PdmObjItem in PdmObjItemList)
            {
                // A local copy is needed because a foreach iteration variable is read-only in C#
                // and cannot be passed by ref to the PdmObject2 constructor.
                Item pdmObjItemRef = PdmObjItem;
                string Id = pdmObjItemRef.getID();
                // Repeated IDs keep only their first occurrence, so each server item becomes one
                // node and PdmObjList has no repeats; e.g. items with IDs A, B, A yield two nodes,
                // A and B.
                if (!PdmObjDict.ContainsKey(Id))
                {
                    PdmObject2 pdmObj = new PdmObject2(inn, cadOpenConfig, ref pdmObjItemRef, ref tempfileWriter);
                    PdmObjDict.Add(Id, pdmObj);
                    PdmObjList.Add(pdmObj);
                }
            }

            // 2. add PdmRelationships to list
            foreach (Item PdmRelItem in PdmRelItemList)
            {
                // These stay null when resolution fails; the catch below then flags the relation
                // so the placeholder constructor, which takes no node references, is used instead.
                PdmObject2 sourcePdmObj = null, relatedPdmObj = null;
                bool rightsProblem = false;
                PdmRelation pdmRel;

                // Every failure inside this block, including the PwbExceptions thrown here, is
                // caught by the handler below and turned into a placeholder relation instead of
                // stopping the conversion of the remaining relations.
                try
                {
                    // get source_id 
                    string srcId = PdmRelItem.getProperty("source_id");
                    // A relation without source_id cannot be attached to any node.
                    if (String.IsNullOrEmpty(srcId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + PdmRelItem.getID() + "': source_id not found !", "");
                    }

                    // check if the source item is in the PdmObject dictionary
                    if (!PdmObjDict.ContainsKey(srcId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + PdmRelItem.getID() + "': source_id ('" + srcId + "') not found in PdmObject dictionary !", "");
                    }
                    string relId = PdmRelItem.getProperty("related_id");
                    // An empty related_id is split into two cases by the is_null attribute: the
                    // value "0" leads to the no-access path, any other value or a missing
                    // attribute throws as a missing reference.
                    if (String.IsNullOrEmpty(relId))
                    {
                        string attr_value = PdmRelItem.getPropertyAttribute("related_id", "is_null");

                        // sometimes the access to the related item is not allowed for the current user
                        if (!String.IsNullOrEmpty(attr_value) && attr_value == "0")
                        {
                            string unauthorised_related_id_str = "PdmNodeUtil.ItemListsToPdmNodes -> no access to related_id of:'" + PdmRelItem.getID() + "': source_id ('" + srcId + "')";
                            cadOpenConfig.WriteLog(unauthorised_related_id_str , 1);
                            // continue inside the try skips the catch and the PdmRelList.Add
                            // below, so such relations are dropped entirely instead of becoming
                            // placeholders.
                            continue;
                        }

                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + PdmRelItem.getID() + "': related_id not found !", "");
                    }

                    // check if the related item is in the PdmObject dictionary
                    if (!PdmObjDict.ContainsKey(relId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + PdmRelItem.getID() + "': related_id ('" + relId + "') not found in PdmObject dictionary !", "");
                    }

                    // get the objects
                    sourcePdmObj = PdmObjDict[srcId];
                    relatedPdmObj = PdmObjDict[relId];
                }
                catch (Exception ex)
                {
                    // Only the message and stack trace are logged at level 1; the exception is not
                    // rethrown.
                    cadOpenConfig.WriteLog("PdmNodeUtil.ItemListsToPdmNodes -> caught exception:'" + ex.Message + "'", 1);
                    cadOpenConfig.WriteLog(ex.StackTrace, 1);

                    // Set for every failure in the try block, such as a source_id absent from
                    // PdmObjDict, and selects the placeholder constructor below.
                    rightsProblem = true;
                }

                pdmRel = null;

                if (!rightsProblem)
                {

                    pdmRel = new PdmRelation(cadOpenConfig.GetEnvironmentAttributeValues(), cadOpenConfig, sourcePdmObj, PdmRelItem, relatedPdmObj, true, ref tempfileWriter);

                    // Sub-objects are loaded only for the two relation classes the session names
                    // for BOM part structure and CAD related relations; any other class gets no
                    // instance items even when includeSubObjects is true.
                    if (includeSubObjects && (pdmRel.GetPdmClass() == cadOpenConfig.GetBomPartStructRelType() || pdmRel.GetPdmClass() == cadOpenConfig.GetCadRelatedRelation()))
                    {
                        // load sub-objects (HierarchyLinks, CadPdmBomRels, etc.)
                        XPathNavigator navigator = PdmRelItem.dom.CreateNavigator();
                        List<Item> childRelItems = new List<Item>();
                        XPathNodeIterator iter = null;

                        // BOM part structure relations select children of the BOM instance class,
                        // CAD related relations children of the CAD instance class; the class name
                        // is inserted into the XPath predicate as a literal in single quotes.
                        if (pdmRel.GetPdmClass() == cadOpenConfig.GetBomPartStructRelType())
                        {
                            iter = navigator.Select("/Item/Relationships/Item[@type='" + cadOpenConfig.GetPdmBomInstanceClass() + "']");
                        }
                        else
                        {
                            iter = navigator.Select("/Item/Relationships/Item[@type='" + cadOpenConfig.GetPdmCadInstanceClass() + "']");
                        }
                        // Each matching node's outer XML is loaded into an Item appended to
                        // childRelItems; with no matches the list stays empty and is still handed
                        // to SetInstanceItems.
                        while (iter.MoveNext())
                        {
                            arasUtil.LoadXmlToItem(iter.Current.OuterXml, inn, ref childRelItems);
                        }

                        pdmRel.SetInstanceItems(PdmRelItem, childRelItems);
                    }
                }
                else
                {
                    // Placeholder relation built from the relation item alone, with "*" for both
                    // ends in place of node references.
                    pdmRel = new PdmRelation(cadOpenConfig.GetEnvironmentAttributeValues(), cadOpenConfig, PdmRelItem, true, ref tempfileWriter, "*", "*"); 
                }

                PdmRelList.Add(pdmRel);
            }
        }
        
        /// <summary>
        /// Groups the items' IDs by item type and serializes them with ConvertIdDictToString; e.g.
        /// Parts A and B and a CAD item C give "Part||A|B|||CAD||C" when "Part" is enumerated
        /// first. Types are taken as getType returns them, without GetMainClass.
        /// </summary>
        public string BuildTypeIdStringFromItems(List<Item> itemList)
        {
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            BuildTypeIdStringFromItems(itemList, dict);
            return ConvertIdDictToString(dict);
        }

        /// <summary>
        /// Repeated IDs are kept, so an item listed twice appears twice in its group.
        /// </summary>
        private void BuildTypeIdStringFromItems(List<Item> itemList, Dictionary<string, List<string>> dict)
        {
            foreach (Item item in itemList)
            {
                string type = item.getType();
                if (!dict.ContainsKey(type))
                {
                    dict.Add(type, new List<string>() { item.getID() });
                }
                else
                {
                    dict[type].Add(item.getID());
                }
            }
        }

        /// <summary>
        /// Same output format as the Item overload, but the key is the main class of the artifact's
        /// class path, so "/CAD/Drawing" and "/CAD/Part" artifacts land in one "CAD" group.
        /// </summary>
        public string BuildTypeIdStringFromItems(List<VersionedItemInfo> ArtifactList)
        {
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            BuildTypeIdStringFromItems(ArtifactList, dict);
            return ConvertIdDictToString(dict);
        }

        /// <summary>
        /// ClassName must not return null, because GetMainClass calls StartsWith on it directly.
        /// </summary>
        private void BuildTypeIdStringFromItems(List<VersionedItemInfo> ArtifactList, Dictionary<string, List<string>> dict)
        {
            foreach (VersionedItemInfo artifact in ArtifactList)
            {
                string artType = GetMainClass(artifact.ClassName());
                if (!dict.ContainsKey(artType))
                {
                    dict.Add(artType, new List<string>() { artifact.ObjectId() });
                }
                else
                {
                    dict[artType].Add(artifact.ObjectId());
                }
            }
        }
        
        /// <summary>
        /// Converts the per-entry format "type|id||type|id" into the grouped format
        /// "type||id|id|||type||id". When idListDict is given, it also receives each ID's 1-based
        /// position in the input, which keeps the original order recoverable after grouping.
        /// </summary>
        public string BuildTypeIdStringFromIdList(string ItemIdsStr, Dictionary<string, string> idListDict = null)
        {
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            BuildTypeIdStringFromIdList(ItemIdsStr, dict, idListDict);
            return ConvertIdDictToString(dict);
        }

        private void BuildTypeIdStringFromIdList(string ItemIdsStr, Dictionary<string, List<string>> dict, Dictionary<string, string> idListDict = null)
        {
            // Null or empty input adds nothing, so the public overload returns an empty string.
            if (String.IsNullOrEmpty(ItemIdsStr))
            {
                return;
            }

            // Entries are separated by "||" and each must hold exactly one '|'. Worked example:
            // "Part|A||/CAD/Doc|B||Part|C" groups to Part:[A, C] and CAD:[B], records A→"1",
            // B→"2", C→"3", and serializes as "Part||A|C|||CAD||B".
            string[] idListArray = ItemIdsStr.Split(new string[] { "||" }, StringSplitOptions.None);

            // Counts every entry, including ones whose ID was already recorded, so each position
            // matches the entry's place in the input.
            int ctr = 0;
            foreach (var idListEntryString in idListArray)
            {
                ctr++;

                string[] IdListEntryArray = idListEntryString.Split('|');
                // A trailing "||" leaves an empty entry that splits into one part and throws here,
                // as does an entry such as "Part|A|B" that splits into three.
                if(IdListEntryArray.Length != 2)
                {
                    throw new PwbException("PdmNodeUtil.ItemIdListToDict -> '" + idListEntryString + "' is not a valid entry!", "");
                }

                string type = IdListEntryArray[0];
                string id = IdListEntryArray[1];
                
                // Class paths are collapsed to their main class, e.g. "/CAD/Doc" groups under
                // "CAD", while plain names such as "Part" are kept as they are.
                string mainType = GetMainClass(type);
                
                if (!dict.ContainsKey(mainType))
                {
                    dict.Add(mainType, new List<string>() { id });
                }
                else
                {
                    dict[mainType].Add(id);
                }

                // add list index to ItemIdListDict for item
                if (idListDict != null && !idListDict.ContainsKey(id))
                {
                    idListDict.Add(id, ctr.ToString());
                }
            }
        }
       
        /// <summary>
        /// Writes each group as key, "||", then its IDs joined by "|", and joins groups with "|||";
        /// the counters only suppress the separator after the last ID and after the last group. An
        /// empty dictionary gives "", and group order follows the dictionary's enumeration.
        /// </summary>
        private static string ConvertIdDictToString(Dictionary<string, List<string>> dict)
        {
            StringBuilder retVal = new StringBuilder();

            int MainTypeCtr = 0;
            foreach (var mainType in dict)
            {
                retVal.Append(mainType.Key+"||");

                int IdCtr = 0;
                foreach (var id in mainType.Value)
                {
                    retVal.Append(id);
                    ++IdCtr;
                    if (IdCtr < mainType.Value.Count)
                    {
                        retVal.Append("|");
                    }
                }
                ++MainTypeCtr;
                if (MainTypeCtr < dict.Count)
                {
                    retVal.Append("|||");
                }

            }

            return retVal.ToString();
        }

        // convert from the string format the server uses to query for multiple items of multiple different types to a dictionary
        public Dictionary<string, string> ParseIdListForQueryDict(string idListStr)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            if (String.IsNullOrEmpty(idListStr))
            {
                // Null or empty input yields an empty dictionary rather than an error.
                return retVal;
            }

            // Reverses ConvertIdDictToString except that each ID list becomes comma separated:
            // "Part||A|B|||CAD||C" gives Part→"A,B" and CAD→"C".
            string[] TypeAndIdsArray = idListStr.Split(new string[] { "|||" }, StringSplitOptions.None);
            foreach (var TypeAndIdsString in TypeAndIdsArray)
            {
                string[] TypeAndIdsStringsArray = TypeAndIdsString.Split(new string[] { "||" }, StringSplitOptions.None);
                // Each group needs exactly one "||"; an entry in the per-entry format, such as
                // "Part|A", has a single part and throws.
                if (TypeAndIdsStringsArray.Length != 2)
                {
                    throw new PwbException("PdmNodeUtil.StringToIdListForQueryDict -> TypeAndIdsArray.Length == " + TypeAndIdsStringsArray.Length.ToString() + " != 2 !", "");
                }
                string Type = TypeAndIdsStringsArray[0];
                string IdListForType = TypeAndIdsStringsArray[1];
                IdListForType = IdListForType.Replace('|', ',');
                // Add throws ArgumentException if the same type appears in two groups, which
                // ConvertIdDictToString does not produce because its keys come from a dictionary.
                retVal.Add(Type, IdListForType);
            }
            return retVal;
        }

        // structure:
        // Dictionary with key: type/class and value: list of id's of items of the type/class
        public Dictionary<string, string> GetIdListsByTypeFromXml(ICollection<XmlElement> thirdPartyArtifacts)
        {
            // step 1: create dictionary where value for key 'type' is a hashset with all references for the type
            Dictionary<string, HashSet<string>> typeRefsDict = new Dictionary<string, HashSet<string>>();
            // Elements without an id attribute, or with an empty one, are skipped; a missing type
            // attribute reads as the empty string from GetAttribute and so forms its own "" group.
            foreach (XmlElement artifact in thirdPartyArtifacts)
            {
                string type = artifact.GetAttribute("type");
                string id = artifact.GetAttribute("id");

                if (!String.IsNullOrEmpty(id))
                {
                    // The HashSet drops repeated IDs per type, so an artifact listed twice is
                    // queried once.
                    if (!typeRefsDict.ContainsKey(type))
                    {
                        HashSet<string> idHs = new HashSet<string>();
                        typeRefsDict.Add(type, idHs);
                        idHs.Add(id);
                    }
                    else
                    {
                        HashSet<string> idHs = typeRefsDict[type];
                        if (!idHs.Contains(id))
                        {
                            idHs.Add(id);
                        }
                    }
                }
            }

            // step 2: convert hashset to commaseparated string, create dict where key 'type' and value are the comma separated ids
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            // Each set is joined with commas, e.g. IDs A and B under "Part" give "A,B"; the order
            // follows the HashSet's enumeration, not the input order.
            foreach (var typeRefPair in typeRefsDict)
            {
                StringBuilder sb = new StringBuilder();

                foreach (var id in typeRefPair.Value)
                {
                    if (!String.IsNullOrEmpty(id))
                    {
                        if (sb.Length == 0)
                        {
                            sb.Append(id);
                        }
                        else
                        {
                            sb.Append("," + id);
                        }
                    }
                }

                retVal.Add(typeRefPair.Key, sb.ToString());
            }

            return retVal;
        }

        // returns the type of a client item path
        // e.g. "/CAD/Part" -> "CAD"
        // or "Part" -> "Part"
        public string GetMainClass(string str)
        {
            // str must not be null, because StartsWith is called on it directly, unlike
            // SplitClassPathParts, which maps null to "null"; a path with fewer than two segments
            // such as "/CAD" throws inside SplitClassPathParts.
            if (str.StartsWith("/"))
            {
                string mainType = "";
                string subType = "";
                string actualType = "";
                SplitClassPathParts(str, ref mainType, ref subType, ref actualType);
                return mainType;
            }
            else
            {
                return str; // e.g. 'Part', 'CAD'
            }
        }

        // returns the classification of a client item path
        // e.g. "/CAD/Document" -> "Document"
        // or "Part" -> "" 
        public string GetSubClass(string str)
        {
            // A plain name without a leading '/' has no classification and returns "", while paths
            // such as "/CAD" throw in SplitClassPathParts.
            if (str.StartsWith("/"))
            {
                string mainType = "";
                string subType = "";
                string actualType = "";
                SplitClassPathParts(str, ref mainType, ref subType, ref actualType);
                return subType;
            }
            else
            {
                return "";
            }
        }
        
        /// <summary>
        /// Same split as SplitClassPathParts with actualType discarded.
        /// </summary>
        public void SplitClassPath(string str, ref string mainType, ref string subType)
        {
            string actualType = "";
            SplitClassPathParts(str, ref mainType, ref subType, ref actualType);
        }

        public void SplitClassPathParts(string str, ref string mainType, ref string subType, ref string actualType)
        {
            // Null input sets all three outputs to the literal text "null" instead of throwing.
            if (str == null)
            {
                mainType = "null";
                subType = "null";
                actualType = "null";
                return;
            }

            if (str.StartsWith("/"))
            {
                // With a limit of two parts and empty entries removed, the leading '/' does not
                // produce a part; "/" or "/CAD" leave fewer than two parts and throw below.
                string[] TypeAndIdsStringsArray = str.Split(new char[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (TypeAndIdsStringsArray.Length == 0 || TypeAndIdsStringsArray.Length == 1)
                {
                    throw new PwbException("PdmNode.GetPdmMainClass -> Illegal class string:'" + str + "' !", "");
                }
                mainType = TypeAndIdsStringsArray[0];
                subType = TypeAndIdsStringsArray[1];

                // "/CAD/x/Part":
                //  - mainType='CAD'
                //  - subType='x/Part'
                //  - actualType='Part'
                //
                string[] typeHierArray = str.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // actualType is the last non-empty segment, so for a two-level path such as
                // "/CAD/Part" it equals subType.
                actualType = typeHierArray[typeHierArray.Length - 1];
            }
            else
            {
                mainType = str;    // e.g. Part, CAD
                subType = "";
                actualType = "";
            }
        }

        // call any dialog (e.g. create, update) configured with the custom server method
        public IDictionary<string, string> PreProcessConfiguredDialog(PdmSessionInfo cadOpenConfig, 
                                                                  Innovator inn, 
                                                                  TempFileWriter tfw,
                                                                  string TypeHierString,
                                                                  IDictionary<string, string> dialogCadStdAttrs,
                                                                  DialogType PreProcessDialogType,
                                                                  IDictionary<string, string> dialogCadUserDefAttrs = null)
        {
            // Only the main class decides which branch below runs; the classification part of
            // TypeHierString is not used for the choice.
            string mainType = "";
            string subType = "";
            SplitClassPath(TypeHierString, ref mainType, ref subType);
            tfw.WriteLine("PdmNodeUtil.PreProcDlgIfConfigured -> dialog before (" + PreProcessDialogType.ToString() + ")", true);
            LogDictionary(tfw, dialogCadStdAttrs, "PdmClass");
            bool methodCalled = false;
            IDictionary<string, string> dialogCadStdAttrsAfter = null;
            // For Part classes the incoming attributes are handed over as part dialog attributes,
            // for CAD file types as document attributes; the positional nulls leave the other
            // slots empty, which decides whether CallCustomServerMethodWithDialogs actually calls
            // the method.
            if (mainType == cadOpenConfig.GetPdmPartClass())
            {
                methodCalled = PreProcessDialogAttributes(cadOpenConfig, inn, tfw, TypeHierString, null, null, dialogCadStdAttrs, null, out dialogCadStdAttrsAfter, null, PreProcessDialogType);
            }
            else if (mainType == cadOpenConfig.GetFileTypeAttrValue())
            {
                methodCalled = PreProcessDialogAttributes(cadOpenConfig, inn, tfw, TypeHierString, null, null, null, dialogCadStdAttrs, out dialogCadStdAttrsAfter, null, PreProcessDialogType);
            }
            // the following was added for supporting Catia props set object - but it could also work for other types (SW, Inv, etc.)
            else if (cadOpenConfig.IsDesignTableType(TypeHierString))
            {
                // The design-table branch prefers the dialog's own "classification" entry over the
                // full path; the caller's user-defined attributes travel in the CAD standard slot,
                // and the standard attributes are sent as both part and document attributes.
                // dialogCadStdAttrs must not be null here, because ContainsKey is called on it.
                string classification = TypeHierString;
                if (dialogCadStdAttrs.ContainsKey("classification"))
                {
                    classification = dialogCadStdAttrs["classification"];
                }
                
                methodCalled = PreProcessDialogAttributes(cadOpenConfig, inn, tfw, classification, dialogCadUserDefAttrs, null, dialogCadStdAttrs, dialogCadStdAttrs, out dialogCadStdAttrsAfter, null, PreProcessDialogType);
            }
            else
            {
                tfw.WriteLine("PdmNodeUtil.PreProcDlg -> not calling dialog pre-processing method because the type '" + mainType + "' is neither a Part nor a CAD item", true);
            }

            string methodCalledStr = methodCalled ? "true" : "false";
            tfw.WriteLine("PdmNodeUtil.PreProcDlg -> CalledCustomMethodForDlgPreProcStr (" + mainType + "):" + methodCalledStr, true);
            // When no method ran, or it returned nothing, the input dictionary itself is returned.
            // Example: a Part class with the show-create-dialogs setting off and DialogType.Create
            // skips the call and returns dialogCadStdAttrs as passed in.
            if(dialogCadStdAttrsAfter == null || dialogCadStdAttrsAfter.Count == 0)
            {
                dialogCadStdAttrsAfter = dialogCadStdAttrs;
            }
            tfw.WriteLine("PdmNodeUtil.PreProcDlgIfConfigured -> dialog after (" + PreProcessDialogType.ToString() + ")", true);
            LogDictionary(tfw, dialogCadStdAttrsAfter, "PdmClass");
            return dialogCadStdAttrsAfter;
        }
        
        /// <summary>
        /// Chooses the configuration key and log context from the dialog type, then delegates.
        /// dialogCadStdPropsAfter is assigned a fresh empty dictionary before the delegate runs, so
        /// it is empty rather than null when no method is called.
        /// </summary>
        public bool PreProcessDialogAttributes( PdmSessionInfo cadOpenConfig,
                                                Innovator inn,
                                                TempFileWriter tfw,
                                                string TypeHierString,
                                                IDictionary<string, string> dialogCadStdAttrs,
                                                IDictionary<string, string> dialogCadUserDefAttrs,
                                                IDictionary<string, string> partDialogAttrs,
                                                IDictionary<string, string> dialogDocStdAttrs,
                                                out IDictionary<string, string> dialogCadStdPropsAfter, 
                                                PdmObject2 contextPdmObj,
                                                DialogType PreProcessDialogType)
        {
            bool methodCalled = false;

            // The using block disposes the trace scope when the block ends, also when the
            // exception below is thrown.
            using (TraceScope AzTrace = new TraceScope("PdmNodeUtil.PreProcessDialogAttributes", cadOpenConfig, true))
            {
                string contextStr = "";
                string configSettingStr = "";
                if (PreProcessDialogType == DialogType.Create)
                {
                    contextStr = "PreProcessDialogAttributes-CreateDialog";
                    configSettingStr = cadOpenConfig.GetPreProcCreateDialogAttrsKey();
                }
                else if (PreProcessDialogType == DialogType.Update)
                {
                    contextStr = "PreProcessDialogAttributes-UpdateItemDialog";
                    configSettingStr = cadOpenConfig.GetPreProcUpdateItemDialogAttrsKey();
                }
                else
                {
                    // Reachable only with a DialogType value cast from an integer outside the two
                    // named members.
                    string exceptionStr = "PdmNodeUtil.PreProcessDialogAttributes -> invalid value for 'PreProcessDialogType':'" + PreProcessDialogType.ToString() + "'";
                    tfw.WriteLine(exceptionStr, true);
                    throw new PwbException(exceptionStr, "");
                }

                tfw.WriteLine("PdmNodeUtil.PreProcessDialogAttributes -> 'ContextStr':'" + contextStr + "', 'ConfigSettingStr':'" + configSettingStr + "'", true);

                dialogCadStdPropsAfter = new Dictionary<string, string>();
                AzTrace.WriteMessage("before CallCustomServerMethodWithDialogs");

                methodCalled = CallCustomServerMethodWithDialogs(cadOpenConfig,
                                                                 inn,
                                                                 tfw,
                                                                 configSettingStr,
                                                                 TypeHierString,
                                                                 dialogCadStdAttrs,
                                                                 dialogCadUserDefAttrs,
                                                                 partDialogAttrs,
                                                                 dialogDocStdAttrs,
                                                                 ref dialogCadStdPropsAfter,
                                                                 contextPdmObj,
                                                                 contextStr,
                                                                 PreProcessDialogType);
            }
            return methodCalled;
        }
        
        /// <summary>
        /// Returns true only when a method name is configured, part or document attributes are
        /// present, and one of these holds: the show-create-dialogs setting is on, CAD standard or
        /// user-defined attributes are present, or the dialog is an update. Example: a create
        /// dialog with only part attributes and the setting off returns false without a server
        /// call, even though a method is configured.
        /// </summary>
        private bool CallCustomServerMethodWithDialogs( PdmSessionInfo cadOpenConfig,
                                                        Innovator inn,
                                                        TempFileWriter tfw,
                                                        string configSettingStr,
                                                        string TypeHierString,
                                                        IDictionary<string, string> dialogCadStdAttrs, 
                                                        IDictionary<string, string> dialogCadUserDefAttrs,
                                                        IDictionary<string, string> partDialogAttrs,
                                                        IDictionary<string, string> dialogDocStdAttrs,
                                                        ref IDictionary<string, string> dialogCadStdPropsAfter, 
                                                        PdmObject2 contextPdmObj,
                                                        string contextStr,
                                                        DialogType PreProcessDialogType)
        {
            bool methodCalled = false;

            string methodName = cadOpenConfig.GetConfigValue(configSettingStr);
            if (methodName != null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogs -> '" + configSettingStr + "' -> '" + methodName + "'", true);

                if ((partDialogAttrs != null 
                     || dialogDocStdAttrs != null) 
                    && (cadOpenConfig.IsShowCreateDialogsDuringUpdate() 
                      || dialogCadStdAttrs != null
                      || dialogCadUserDefAttrs != null
                      || PreProcessDialogType == DialogType.Update)) // only do this if the setting is enabled
                {
                    methodCalled = true;
                }
            }

            // get type and classification
            string mainType = "";
            string subType = "";
            SplitClassPath(TypeHierString, ref mainType, ref subType);
            ArasUtil aras_util = new ArasUtil(cadOpenConfig);

            if (methodCalled)
            {
                // These flags become plain properties of the method item; the booleans use
                // bool.ToString, so the server receives "True" or "False" with a capital letter.
                IDictionary<string, string> autonamePropsClass = new Dictionary<string, string>();
                autonamePropsClass.Add("DialogType", PreProcessDialogType.ToString());
                autonamePropsClass.Add("Type", mainType);
                autonamePropsClass.Add("Classification", subType);
                string showCreateDialogsStr = cadOpenConfig.IsShowCreateDialogsDuringUpdate().ToString();
                autonamePropsClass.Add("ShowCreateDialogs", showCreateDialogsStr);
                string cadStdPropsSetStr = (dialogCadStdAttrs != null).ToString();
                autonamePropsClass.Add("CadStdPropsSet", cadStdPropsSetStr);
                string cadUserDefPropsSetStr = (dialogCadUserDefAttrs != null).ToString();
                autonamePropsClass.Add("CadUserDefPropsSet", cadUserDefPropsSetStr);

                LogDictionary(tfw, partDialogAttrs, "PartDialogAttributes");
                LogDictionary(tfw, dialogDocStdAttrs, "CadDocDialogAttributes");

                // The call carries no InputPdmAttrs or multi-value attributes; the context node is
                // forwarded so part attributes can be refreshed from it when the session enables
                // that.
                Item itmOut = CallCustomServerMethodWithDialogsInternal(inn, cadOpenConfig, tfw, aras_util, methodName, autonamePropsClass, null, dialogCadStdAttrs, dialogCadUserDefAttrs, partDialogAttrs, dialogDocStdAttrs, null, contextPdmObj, contextStr);

                // The converted server result replaces the empty dictionary set by
                // PreProcessDialogAttributes; an empty result makes PreProcessConfiguredDialog
                // fall back to the input attributes.
                dialogCadStdPropsAfter = aras_util.DialogAttrsItemToDictionary(itmOut);

                return true;
            }
            else
            {
                return false;
            }
            
        }
        
        /// <summary>
        /// Calls the sync-info method once per entry in list order and only logs the returned
        /// attributes; nothing is kept or returned.
        /// </summary>
        public void ProcessCustomSyncInfoList(Innovator inn,
                                              PdmSessionInfo cadOpenConfig,
                                              TempFileWriter tfw,
                                              List<BomInstance> customSyncInfoList)
        {
            int ctr = 0;
            foreach (var customSyncInfo in customSyncInfoList)
            {
                // The pre-increment makes the counter 1-based, e.g. "2/5" for the second of five
                // entries.
                tfw.WriteLine("PdmNodeUtil.ProcessCustomSyncInfoList -> custom sync info " + ++ctr + "/" + customSyncInfoList.Count + " : " + customSyncInfo.ToString(), true);

                IDictionary<String, String> dictMethodRetVal;

                this.CallCustomSyncInfoMethod(cadOpenConfig, inn, tfw, customSyncInfo, out dictMethodRetVal);
                tfw.WriteLine("PdmNodeUtil.ProcessCustomSyncInfoList -> custom sync info result attributes:", true);
                foreach (var attr in dictMethodRetVal)
                {
                    tfw.WriteLine(attr.Key + " -> " + attr.Value, true);
                }
            }
        }

        /// <summary>
        /// Uses the fixed key "CustomMethod_SetCustomSyncInfo"; when it is unset the result is an
        /// empty dictionary, not null, so ProcessCustomSyncInfoList can iterate it either way.
        /// </summary>
        public void CallCustomSyncInfoMethod(PdmSessionInfo cadOpenConfig,
                                             Innovator inn,
                                             TempFileWriter tfw,
                                             BomInstance customSyncInfo,
                                             out IDictionary<string, string> dictMethodRetVal)
        {
            string configSettingStr = "CustomMethod_SetCustomSyncInfo";

            string methodName = cadOpenConfig.GetConfigValue(configSettingStr);
            if (methodName == null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomSyncInfoMethod -> setting '" + configSettingStr + "' is not set", true);

                dictMethodRetVal = new Dictionary<String, String>();
                return;
            }

            tfw.WriteLine("PdmNodeUtil.CallCustomSyncInfoMethod -> '" + configSettingStr + "' -> '" + methodName + "'", true);

            // Each BomInstance field becomes a plain property of the method item through the
            // autonamePropsClass slot; "KeyStr" carries RelationKey and "ExpandedInConfigContext"
            // carries ExpandedInConfig. The keys are distinct literals, so Add cannot collide.
            IDictionary<string, string> customSyncInfoDict = new Dictionary<string, string>();
            customSyncInfoDict.Add("IsBom", customSyncInfo.IsBom);
            customSyncInfoDict.Add("IsInstance", customSyncInfo.IsInstance);
            customSyncInfoDict.Add("ParentPartNumber", customSyncInfo.ParentPartNumber);
            customSyncInfoDict.Add("InstanceName1", customSyncInfo.InstanceName1);
            customSyncInfoDict.Add("InstanceName2", customSyncInfo.InstanceName2);
            customSyncInfoDict.Add("KeyStr", customSyncInfo.RelationKey);
            customSyncInfoDict.Add("MainType", customSyncInfo.MainType);
            customSyncInfoDict.Add("SubType", customSyncInfo.SubType);
            customSyncInfoDict.Add("ExpandedInConfigContext", customSyncInfo.ExpandedInConfig);

            // Dialogs holds several values per key, so it goes through the multi-value slot and
            // arrives as the MultiValueDialogAttrs property item.
            IDictionary<string, List<string>> customSyncInfoMultiValueDict = customSyncInfo.Dialogs;

            ArasUtil aras_util = new ArasUtil(cadOpenConfig);
            Item outItem = CallCustomServerMethodWithDialogsInternal(inn, cadOpenConfig, tfw, aras_util, methodName, customSyncInfoDict, null, null, null, null, null, customSyncInfoMultiValueDict, null, configSettingStr);
            dictMethodRetVal = aras_util.DialogAttrsItemToDictionary(outItem);
        }

        public void CallPreProcRelCreAttrsMethod(PdmSessionInfo cadOpenConfig,
                                                 Innovator inn,
                                                 TempFileWriter tfw,
                                                 IDictionary<string, string> inputPdmAttrs,
                                                 out IDictionary<string, string> dialogAttrsAfter,
                                                 IDictionary<string, string> inputProps = null,
                                                 IDictionary<string, string> dialogDocStdAttrs = null, 
                                                 IDictionary<string, string> partDialogAttrs = null)
        {
            // The key is read only for log messages; the method name itself comes from
            // GetPreProcRelationCreateAttrs, and an unset name yields an empty dictionary without
            // a server call.
            string configSettingStr = cadOpenConfig.GetPreProcRelationCreateAttrsKey();
            string customMethodString = cadOpenConfig.GetPreProcRelationCreateAttrs();
            
            if (customMethodString == null)
            {
                tfw.WriteLine("PdmNodeUtil.CallPreProcRelCreAttrsMethod -> setting '" + configSettingStr + "' is not set", true);

                dialogAttrsAfter = new Dictionary<string, string>();
                return;
            }
            
            tfw.WriteLine("PdmNodeUtil.CallPreProcRelCreAttrsMethod -> '" + configSettingStr + "' -> '" + customMethodString + "'", true);

            ArasUtil aras_util = new ArasUtil(cadOpenConfig);
            // inputProps become plain properties while inputPdmAttrs become the nested
            // InputPdmAttrs item; no context node is passed, so no part attribute refresh happens
            // here.
            Item outItem = CallCustomServerMethodWithDialogsInternal(inn, cadOpenConfig, tfw, aras_util, customMethodString, inputProps, inputPdmAttrs, null, null, partDialogAttrs, dialogDocStdAttrs, null, null, configSettingStr);
            dialogAttrsAfter = aras_util.DialogAttrsItemToDictionary(outItem);
        }

        
        //------------------------------------------------
        // CallCustomPostProcNewItemMethod
        //------------------------------------------------
        public void CallCustomPostProcNewItemMethod(PdmSessionInfo cadOpenConfig,
                                                    Innovator inn,
                                                    TempFileWriter tfw,
                                                    PdmObject2 pdmObj,
                                                    string CreatedFromId,
                                                    bool includePart,
                                                    bool includeDrawing,
                                                    string Orig3DGeoIds,
                                                    string childNodeInfo,
                                                    string CorrespondingPartId,
                                                    out Item outItem)
        {
            // The key is read only for log messages; the method name comes from
            // GetPostProcNewItem, and when it is null outItem is null and nothing is sent.
            string configSettingStr = cadOpenConfig.GetPostProcNewItemKey();
            string customMethodString = cadOpenConfig.GetPostProcNewItem();

            if (customMethodString == null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomPostProcNewItemMethod -> setting '" + configSettingStr + "' is not set", true);
                
                outItem = null;
                return;
            }

            tfw.WriteLine("PdmNodeUtil.CallCustomPostProcNewItemMethod -> '" + configSettingStr + "' -> '" + customMethodString + "'", true);

            // Lowercase "true"/"false" are written here, whereas the dialog and autoname calls
            // send bool.ToString values "True"/"False", so the text of a flag differs between
            // these server methods.
            string includePartStr = includePart ? "true" : "false";
            string includeDrawingStr = includeDrawing ? "true" : "false";

            IDictionary<string, string> inputDict = new Dictionary<string, string>();
            string type = "";
            string classification = "";
            // Type and classification come from the node's own class path and Id from its current
            // item, which must not be null here because getID is called on it directly.
            pdmObj.GetClassParts(ref type, ref classification);
            string pdmObjId = ((PdmActions.PdmNodeBase)pdmObj).CurrentItem().getID();
            inputDict.Add("Type", type);
            inputDict.Add("Classification", classification);
            inputDict.Add("Id", pdmObjId);
            inputDict.Add("CreatedFromId", CreatedFromId);
            inputDict.Add("IncludePart", includePartStr);
            inputDict.Add("IncludeDrawing", includeDrawingStr);
            inputDict.Add("Orig3DGeoIds", Orig3DGeoIds);
            inputDict.Add("ChildNodeInfo", childNodeInfo);
            inputDict.Add("CorrespondingPartId", CorrespondingPartId);
            ArasUtil aras_util = new ArasUtil(cadOpenConfig);
            // All inputs are plain properties; the result Item is handed back without conversion
            // to a dictionary.
            outItem = CallCustomServerMethodWithDialogsInternal(inn, cadOpenConfig, tfw, aras_util, customMethodString, inputDict, null, null, null, null, null, null, null, configSettingStr);
        }
        
        /// <summary>
        /// Shared builder for the dialog, sync-info, relation and post-processing calls:
        /// autonamePropsClass entries become plain properties, every other non-null input becomes a
        /// nested property item under a fixed name, then the method is applied and the result
        /// returned.
        /// </summary>
        public Item CallCustomServerMethodWithDialogsInternal(Innovator inn,
                                                              PdmSessionInfo cadOpenConfig,
                                                              TempFileWriter tfw,
                                                              ArasUtil aras_util,
                                                              string methodName,
                                                              IDictionary<string, string> autonamePropsClass,
                                                              IDictionary<string, string> inputPdmAttrs,
                                                              IDictionary<string, string> dialogCadStdAttrs,
                                                              IDictionary<string, string> dialogCadUserDefAttrs,
                                                              IDictionary<string, string> partDialogAttrs,
                                                              IDictionary<string, string> dialogDocStdAttrs,
                                                              IDictionary<string, List<string>> multiValueDialogAttrs,
                                                              PdmObject2 contextPdmObj,
                                                              string contextStr)
        {
            Item method = aras_util.CreateMethodItem(methodName);

            tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal (" + contextStr + ") -> attributes to pass:", true);

            if (autonamePropsClass != null)
            {
                foreach (KeyValuePair<string, string> kvp in autonamePropsClass)
                {
                    tfw.WriteLine("'" + kvp.Key + "' -> '" + kvp.Value + "'", true);
                    // Plain properties are set first, so an entry whose key matches the
                    // configuration name key is replaced by the setProperty near the end.
                    method.setProperty(kvp.Key, kvp.Value);
                }
            }

            if (inputPdmAttrs != null)
            {
                Item inputPdmAttrsItem = aras_util.DialogAttrsDictionaryToItem(inn, inputPdmAttrs);
                method.setPropertyItem("InputPdmAttrs", inputPdmAttrsItem);
            }

            if (dialogCadStdAttrs != null)
            {
                Item cadStdProps = aras_util.DialogAttrsDictionaryToItem(inn, dialogCadStdAttrs);

                // The same attributes are sent under "CatiaStdProps" or "CadStdProps" depending on
                // the session setting, so the server method receives only one of the two names in
                // a given session.
                if(cadOpenConfig.IsUseCatiaSpecificAttributes())
                {
                    method.setPropertyItem("CatiaStdProps", cadStdProps);
                }
                else
                {
                    method.setPropertyItem("CadStdProps", cadStdProps);
                }
            }

            if (dialogCadUserDefAttrs != null)
            {
                Item cadStdProps = aras_util.DialogAttrsDictionaryToItem(inn, dialogCadUserDefAttrs);
                // User-defined attributes are always sent as "CadUserDefProps", regardless of the
                // Catia setting.
                method.setPropertyItem("CadUserDefProps", cadStdProps);
            }

            if (partDialogAttrs != null)
            {
                // Part Attribute Refresh
                if (cadOpenConfig.IsRefreshPartDlgAttrsDuringUpdate() && contextPdmObj != null)
                {
                    DoPartAttrsContextUpdate(contextStr, tfw, partDialogAttrs, contextPdmObj, aras_util);
                }

                Item partDialogAttrsItem = aras_util.DialogAttrsDictionaryToItem(inn, partDialogAttrs);
                method.setPropertyItem("PartDialogAttrs", partDialogAttrsItem);
            }

            // The context node's current item is attached as ContextObject only when both the node
            // and its item exist.
            if (contextPdmObj != null && ((PdmActions.PdmNodeBase)contextPdmObj).CurrentItem() != null)
            {
                method.setPropertyItem("ContextObject", ((PdmActions.PdmNodeBase)contextPdmObj).CurrentItem());
            }

            if (dialogDocStdAttrs != null)
            {
                Item docStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogDocStdAttrs);
                method.setPropertyItem("CadDocDialogAttrs", docStdPropsItem);
            }

            if (multiValueDialogAttrs != null)
            {
                Item multiValueAttrs = aras_util.DialogStringListAttrsDictionaryToItem(inn, multiValueDialogAttrs);
                method.setPropertyItem("MultiValueDialogAttrs", multiValueAttrs);
            }

            // Every call carries the active configuration name under the configured property name,
            // so the custom method can see the originating configuration.
            method.setProperty(cadOpenConfig.GetConfigurationItemNameKey(), cadOpenConfig.GetSessionData().SessionState.Name);

            tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal -> before calling method -> '" + methodName + "'", true); // print to log-file here , calling the method can take a long time...
            // The result passes through RequireItem before it is returned to the caller.
            Item outItem = method.apply();
            aras_util.RequireItem(outItem);
            tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal -> after calling method -> '" + methodName + "'", true);

            return outItem;
        }

        public Item CallCustomServerMethodWithInputDict(Innovator inn,
                                                        PdmSessionInfo cadOpenConfig,
                                                        TempFileWriter tfw,
                                                        ArasUtil aras_util,
                                                        string methodName,
                                                        IDictionary<string, string> inputDict)
        {
            // Flat variant: every inputDict entry becomes a plain property, no nested items are
            // built, and tfw may be null to run without logging. The configuration name is set
            // after the input entries, so it replaces an input entry with the same key.
            Item method = aras_util.CreateMethodItem(methodName);

            if (tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> attributes to pass:", true);
            }

            if (inputDict != null)
            {
                foreach(var elem in inputDict)
                {
                    if (tfw != null)
                    {
                        tfw.WriteLine("'" + elem.Key + "' -> '" + elem.Value + "'", true);
                    }

                    method.setProperty(elem.Key, elem.Value);
                }
            }

            if (tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> before calling method -> '" + methodName + "'", true); // print to log-file here , calling the method can take a long time...
            }

            method.setProperty(cadOpenConfig.GetConfigurationItemNameKey(), cadOpenConfig.GetSessionData().SessionState.Name);

            Item outItem = method.apply();
            aras_util.RequireItem(outItem);

            if (tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> after calling method -> '" + methodName + "'", true);
            }

            return outItem;
        }
        
        /// <summary>
        /// Overwrites or adds entries of partDialogAttrs from the context node's attributes, in
        /// place. Entries whose new value is empty, and keys present only in partDialogAttrs, stay
        /// as they are.
        /// </summary>
        private void DoPartAttrsContextUpdate(string currentState, TempFileWriter tfw, IDictionary<string, string> partDialogAttrs, PdmObject2 contextPdmObj, ArasUtil aras_util)
        {
            tfw.WriteLine("", true);
            tfw.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + currentState + ") -> part create dialog before refresh (only string attributes):", true);

            // The before and after listings print the context node's property value for each
            // dialog key and skip keys the node lacks, so they show the node's values for the
            // overlapping keys rather than the dialog values.
            foreach (KeyValuePair<string, string> tmpAttr in partDialogAttrs)
            {
                string refValue = contextPdmObj.GetItemProperty(tmpAttr.Key);
                if (refValue != null)
                {
                    tfw.WriteLine("'" + tmpAttr.Key + "' / '" + refValue + "'", true);
                }
            }
            tfw.WriteLine("", true);

            tfw.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + currentState + ") -> refreshing part create dialog attributes (only string attributes)", true);

            foreach (var refAttr in ((PdmActions.PdmNodeBase)contextPdmObj).GetAttributes())
            {
                string attrKey = refAttr.Key;
                string newValue = refAttr.Value.TypeName();

                // Attributes whose value is empty are left out of the
                // refresh, both for replacement and for addition.
                if (!aras_util.IsNullOrEmpty(newValue))
                {
                    if (partDialogAttrs.ContainsKey(attrKey))
                    {
                        string oldValue = partDialogAttrs[attrKey];
                        // Worked example: dialog {name:"A", rev:"1"} and context values name→"B",
                        // desc→"x", rev→"" give {name:"B", rev:"1", desc:"x"}: name is replaced,
                        // desc added, and rev kept because its new value is empty.
                        if (!oldValue.Equals(newValue))
                        {
                            tfw.WriteLine("replacing '" + attrKey + "': '" + oldValue + "' with '" + newValue + "'", true);
                            partDialogAttrs[attrKey] = newValue;
                        }
                        else
                        {
                            tfw.WriteLine("not changing  '" + attrKey + "' / '" + newValue + "'", true);
                        }
                    }
                    else
                    {
                        tfw.WriteLine("adding '" + attrKey + "' / '" + newValue + "'", true);
                        partDialogAttrs.Add(attrKey, newValue);
                    }
                }
            }
            tfw.WriteLine("", true);

            tfw.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + currentState + ") -> part create dialog after  refresh (only string attributes):", true);
            foreach (KeyValuePair<string, string> tmpAttr in partDialogAttrs)
            {
                string refValue = contextPdmObj.GetItemProperty(tmpAttr.Key);
                if (refValue != null)
                {
                    tfw.WriteLine("'" + tmpAttr.Key + "' / '" + refValue + "'", true);
                }
            }
            tfw.WriteLine("", true);
        }

        /// <summary>
        /// Produces the primary and secondary autoname either from a server method or from a
        /// sequence, chosen by IsUseServerMethodsForAutoname; methodName serves as the method name
        /// in one mode and as the sequence name in the other. A null aras_util is replaced by one
        /// created with tfw.
        /// </summary>
        public TextPair GetAutonameValue(Innovator inn,
                                          PdmSessionInfo cadOpenConfig,
                                          TempFileWriter tfw,
                                          string methodName,
                                          string TypeHierString,
                                          IDictionary<string, string> dialogCadStdAttrs,
                                          IDictionary<string, string> dialogCadUserDefAttrs,
                                          IDictionary<string, string> dialogDocStdAttrs,
                                          IDictionary<string, string> partDialogAttrs,
                                          ArasUtil aras_util,
                                          ref IDictionary<string, string> methodRetDict,
                                          PdmObject2 contextPdmObj,
                                          IDictionary<string, string> contextPropDictForAutoname = null)
        {
            if (aras_util == null)
            {
                aras_util = new ArasUtil(cadOpenConfig, tfw);
            }

            string refPartNumberItem = "null";
            string contextPartType = "";
            string contextPartId = "";
            string contextPartNumber = "";
            string refPartCtxStr = "";
            string attributeNameForContext = "";
            // A context node takes precedence over contextPropDictForAutoname; the dictionary is
            // read only when no node is given, and its missing keys leave the values empty.
            if (contextPdmObj != null)
            {
                // For a CAD context node the file part number attribute is read, otherwise the CAD
                // part number attribute; the value is sent as the "Ctx" property.
                if (cadOpenConfig.IsCadClass(((PdmActions.PdmNodeBase)contextPdmObj).GetPdmClass()))
                {
                    attributeNameForContext = cadOpenConfig.GetFilePartNumberAttr();
                }
                else
                {
                    attributeNameForContext = cadOpenConfig.GetCadPartNumberAttr();
                }
                
                refPartCtxStr = contextPdmObj.GetItemProperty(attributeNameForContext);

                contextPartType = ((PdmActions.PdmNodeBase)contextPdmObj).CurrentItem().getType(); // "Part"
                contextPartId = contextPdmObj.GetItemProperty("id");
                contextPartNumber = contextPdmObj.GetItemProperty("item_number");

                // Only the node path fills this log text; on the dictionary path it stays "null"
                // even though context values were read.
                refPartNumberItem = "'" + contextPartType + "' / '" + contextPartId + "' / '" + contextPartNumber + "'";
            }
            else if (contextPropDictForAutoname != null)
            {
                if (contextPropDictForAutoname.ContainsKey("type"))
                {
                    contextPartType = contextPropDictForAutoname["type"];
                }
                if (contextPropDictForAutoname.ContainsKey("item_number"))
                {
                    contextPartNumber = contextPropDictForAutoname["item_number"];
                }
                if (contextPropDictForAutoname.ContainsKey("id"))
                {
                    contextPartId = contextPropDictForAutoname["id"];
                }
            }
            tfw.WriteLine("PdmNodeUtil.GetAutonameValue -> ContextPdmObjStr:\"" + refPartNumberItem + "\"", true);


            // Part Attribute Refresh
            if (cadOpenConfig.IsRefreshPartDlgAttrsDuringUpdate() && contextPdmObj != null && partDialogAttrs != null)
            {
                // Runs only when a context node and part attributes exist and the session enables
                // it, and rewrites partDialogAttrs in place before they are logged and sent.
                DoPartAttrsContextUpdate("GetAutonameValue", tfw, partDialogAttrs, contextPdmObj, aras_util);
            }

            string mainType = "";
            string subType = "";
            SplitClassPath(TypeHierString, ref mainType, ref subType);
            tfw.WriteLine("GetAutonameValue (" + methodName + ") -> '" + mainType + "'/'" + subType + "'", true);

            LogDictionary(tfw, dialogCadStdAttrs, cadOpenConfig.GetStdPropsAttribute());
            LogDictionary(tfw, dialogCadUserDefAttrs, cadOpenConfig.GetUserDefPropsAttribute());
            LogDictionary(tfw, dialogDocStdAttrs, "CadDocDialogAttributes");
            LogDictionary(tfw, partDialogAttrs, "PartDialogAttributes");

            TextPair autonameValues = new TextPair();

            if (cadOpenConfig.IsUseServerMethodsForAutoname())
            {
                tfw.WriteLine("GetAutonameValue -> calling method", true);

                Item method = aras_util.CreateMethodItem(methodName);
                // The method item carries its own name in "Autoname" plus type, classification,
                // BOM mode flags and the context values; context fields stay empty strings when no
                // context was given.
                method.setProperty("Autoname", methodName);
                method.setProperty("Type", mainType);
                method.setProperty("Classification", subType);
                method.setProperty("UseBomPartStructure", cadOpenConfig.IsUseBomPartStructure().ToString());
                method.setProperty("NonBomInBomMode", cadOpenConfig.IsNonBomDerivedMode().ToString());
                method.setProperty("CtxObjType", contextPartType);
                method.setProperty("CtxObjId", contextPartId);
                method.setProperty("CtxObjItemNumber", contextPartNumber);
                method.setProperty("Ctx", refPartCtxStr);

                if (dialogCadStdAttrs != null)
                {
                    Item cadStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogCadStdAttrs);
                    // Unlike the dialog calls, the nested item names for CAD standard and
                    // user-defined attributes come from the session, not from fixed names.
                    method.setPropertyItem(cadOpenConfig.GetStdPropsAttribute(), cadStdPropsItem);
                    tfw.WriteLine("Setting CadStdProps for Autoname: " + cadOpenConfig.GetStdPropsAttribute(), true);
                }
                if (dialogCadUserDefAttrs != null)
                {
                    Item docStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogCadUserDefAttrs);
                    method.setPropertyItem(cadOpenConfig.GetUserDefPropsAttribute(), docStdPropsItem); 
                    tfw.WriteLine("Setting CadUserDefProps for Autoname: " + cadOpenConfig.GetUserDefPropsAttribute(), true);
                }
                if (dialogDocStdAttrs != null)
                {
                    Item docStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogDocStdAttrs);
                    method.setPropertyItem("CadDocDialogAttrs", docStdPropsItem);
                }
                if (partDialogAttrs != null)
                {
                    Item cadStdPropsItemPart = aras_util.DialogAttrsDictionaryToItem(inn, partDialogAttrs);
                    method.setPropertyItem("PartDialogAttrs", cadStdPropsItemPart);
                }
                method.setProperty(cadOpenConfig.GetConfigurationItemNameKey(), cadOpenConfig.GetSessionData().SessionState.Name);
                // The configuration name is set after all dialog items, so it is present on every
                // autoname call regardless of which inputs were null.
                method.setProperty("CadClient", cadOpenConfig.GetCadClient());

                Item outItem = method.apply();
                aras_util.RequireItem(outItem);

                // The autoname result is handed to the session for processing of custom results.
                cadOpenConfig.ProcessCustomMethodResultItem(outItem);

                methodRetDict = aras_util.CustomMethodOutputItemToDict(outItem);
                // AutonameValue is mandatory; without it the whole call fails with a PwbException
                // instead of returning an empty name.
                if (!methodRetDict.ContainsKey("AutonameValue"))
                {
                    throw new PwbException("Problem with the autoname functionality: the method '" + methodName + "' does not return the entry 'AutonameValue' !", "");
                }
                else
                {
                    autonameValues.PrimaryText = methodRetDict["AutonameValue"];
                    autonameValues.SecondaryText = autonameValues.PrimaryText;
                    // SecondaryText defaults to the primary value and takes AutonameValueFilename
                    // only for independent native files when the server returns it; e.g. "P-100"
                    // and "P-100_A" give P-100/P-100_A in that mode and P-100/P-100 otherwise.
                    if (cadOpenConfig.IsIndependentNativeFile() && methodRetDict.ContainsKey("AutonameValueFilename"))
                    {
                        autonameValues.SecondaryText = methodRetDict["AutonameValueFilename"];
                    }
                }

                if (methodRetDict.ContainsKey("LogLines"))
                {
                    tfw.WriteLine("Log output from autoname server method: ===>", true);

                    // The server sends its log as one '|'-separated string, so "start|done" is
                    // written as two lines.
                    string[] logLinesArr = methodRetDict["LogLines"].Split('|');
                    foreach (var logLine in logLinesArr)
                    {
                        tfw.WriteLine(logLine, true);
                    }

                    tfw.WriteLine("<=== End of log output from autoname server method", true);
                }
            }
            else
            {
                tfw.WriteLine("GetAutonameValue -> using sequence", true);

                // In sequence mode no context or dialog data is sent, methodRetDict is left as
                // passed in, and both texts get the next sequence value.
                string nextSeqVal = aras_util.GetNextAutonameSequence(inn, methodName);

                autonameValues.PrimaryText = nextSeqVal;
                autonameValues.SecondaryText = autonameValues.PrimaryText;
            }

            tfw.WriteLine("AutonameValues:'" + autonameValues.PrimaryText + "'/'" + autonameValues.SecondaryText + "'", true);

            return autonameValues;
        }

        /// <summary>
        /// Returns null without any server call when no reconnect method is configured.
        /// </summary>
        public Item GetReconnectedObject(Innovator inn,
                                                   PdmSessionInfo cadOpenConfig,
                                                   TempFileWriter tfw,
                                                   string TypeHierString,
                                                   IDictionary<string, string> dialogCadStdAttrs,
                                                   IDictionary<string, string> dialogDocStdAttrs,
                                                   IDictionary<string, string> partDialogAttrs,
                                                   ArasUtil aras_util)
        {
            if (aras_util == null)
            {
                aras_util = new ArasUtil(cadOpenConfig);
            }

            // The configured value is the server method's name; it is used both as the method to
            // apply and as the "ReconnectAtUpdate" property.
            string ctxId = cadOpenConfig.GetReconnectAtUpdateMethod();
            if (string.IsNullOrEmpty(ctxId))
            {
                return null;
            }

            string mainType = "";
            string subType = "";
            SplitClassPath(TypeHierString, ref mainType, ref subType);
            tfw.WriteLine("PdmNodeUtil.GetReconnectedObject (" + ctxId + ") -> '" + mainType + "'/'" + subType + "'", true);

            LogDictionary(tfw, dialogCadStdAttrs, cadOpenConfig.GetStdPropsAttribute());
            LogDictionary(tfw, dialogDocStdAttrs, "CadDocDialogAttributes");
            LogDictionary(tfw, partDialogAttrs, "PartDialogAttributes");

            tfw.WriteLine("PdmNodeUtil.GetReconnectedObject -> calling method", true);

            Item method = aras_util.CreateMethodItem(ctxId);
            method.setProperty("ReconnectAtUpdate", ctxId);
            method.setProperty("Type", mainType);
            method.setProperty("Classification", subType);

            try
            {
                // Failures while reading the location value are logged and do not stop the call.
                string dmsLocation = cadOpenConfig.GetConfigurationItemAttrValue();

                if (dmsLocation != null)
                {
                    // The same property name is set again from the active configuration further
                    // down, and that later setProperty call replaces this value.
                    method.setProperty(cadOpenConfig.GetConfigurationItemNameKey(), dmsLocation);
                }
            }
            catch (Exception ex)
            {
                tfw.WriteLine("PdmNodeUtil.GetReconnectedObject (" + ctxId + ") -> caught exception: '" + ex.Message + "'", true);
            }

            method.setProperty("UseBomPartStructure", cadOpenConfig.IsUseBomPartStructure().ToString());
            method.setProperty("NonBomInBomMode", cadOpenConfig.IsNonBomDerivedMode().ToString());

            if (dialogCadStdAttrs != null)
            {
                Item cadStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogCadStdAttrs);
                method.setPropertyItem(cadOpenConfig.GetStdPropsAttribute(), cadStdPropsItem);
                tfw.WriteLine("Setting CadStdProps for Autoname: " + cadOpenConfig.GetStdPropsAttribute(), true);
            }
            if (dialogDocStdAttrs != null)
            {
                Item docStdPropsItem = aras_util.DialogAttrsDictionaryToItem(inn, dialogDocStdAttrs);
                method.setPropertyItem("CadDocDialogAttrs", docStdPropsItem);
            }
            if (partDialogAttrs != null)
            {
                Item docStdPropsItemPart = aras_util.DialogAttrsDictionaryToItem(inn, partDialogAttrs);
                method.setPropertyItem("PartDialogAttrs", docStdPropsItemPart);
            }
            method.setProperty(cadOpenConfig.GetConfigurationItemNameKey(), cadOpenConfig.GetSessionData().SessionState.Name);

            // The result of apply is returned as is, without the RequireItem check the other calls
            // perform, so an error item reaches the caller.
            return method.apply();
        }

        #region helper functions

        /// <summary>
        /// Reads a 4×4 matrix property from previousProperties and writes its 16 cells as "v" child
        /// elements of uniVPropItemElem.
        /// </summary>
        public void WriteMatrixToXmlElement(PdmSessionInfo cadOpenConfig, bool isMatrix, string propName, Item previousProperties, ref XmlElement uniVPropItemElem, ref XmlDocument outXMLDoc)
        {
            Matrix2 prevMatrix = GetMatrixPropFromItem(isMatrix, propName, previousProperties);
            GenMatrixPropXmlElement(cadOpenConfig, prevMatrix, ref uniVPropItemElem, ref outXMLDoc);
        }

        /// <summary>
        /// Same as WriteMatrixToXmlElement but stores the 16 cells as dictionary entries,
        /// overwriting existing keys.
        /// </summary>
        public void WriteMatrixToDictionary(PdmSessionInfo cadOpenConfig, bool isMatrix, string propName, Item previousProperties, ref IDictionary<string, KeyValuePair<string, string>> uniVPropItemDict)
        {
            Matrix2 prevMatrix = GetMatrixPropFromItem(isMatrix, propName, previousProperties);
            GenMatrixPropDict(cadOpenConfig, prevMatrix, ref uniVPropItemDict);
        }

        private static Matrix2 GetMatrixPropFromItem(bool isMatrix, string propName, Item previousProperties)
        {
            // previousProperties must not be null, because getProperty is called on it directly.
            string previousProperty = previousProperties.getProperty(propName);
            Matrix2 prevMatrix = new Matrix2(4, 4);
            // A missing or blank property yields the 4×4 identity; otherwise ReadFromString parses
            // the stored text, with isMatrix passed through.
            if (previousProperty == null || previousProperty.Trim().Length == 0)
            {
                TransformOps matrixFactory = new TransformOps();
                prevMatrix = matrixFactory.CreateIdentity(4);
            }
            else
            {
                prevMatrix.ReadFromString(previousProperty, isMatrix);
            }
            return prevMatrix;
        }

        private void GenMatrixPropDict(PdmSessionInfo cadOpenConfig, Matrix2 matrix, ref IDictionary<string, KeyValuePair<string, string>> uniVPropItemDict)
        {
            string keyStrPrefix = cadOpenConfig.GetMatrixAttrName();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // Keys are the prefix followed by the 1-based row and column digits, row by
                    // row: with prefix "M" the order is M11, M12, M13, M14, M21 up to M44.
                    string keyStr = keyStrPrefix + (row + 1).ToString() + (col + 1).ToString();
                    string valueStr = matrix.GetCell(row, col).ToString();
                    // An empty direction makes AppendValueElement omit the attribute, and
                    // SetKeyValueEntry stores it as the empty string.
                    string direction = "";
                    SetKeyValueEntry(keyStr, valueStr, direction, ref uniVPropItemDict);
                }
            }
        }
        
        private void GenMatrixPropXmlElement(PdmSessionInfo cadOpenConfig, Matrix2 matrix, ref XmlElement uniVPropItemElem, ref XmlDocument outXMLDoc)
        {
            string keyStrPrefix = cadOpenConfig.GetMatrixAttrName();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    string keyStr = keyStrPrefix + (row + 1).ToString() + (col + 1).ToString();
                    string valueStr = matrix.GetCell(row, col).ToString();
                    string direction = "";
                    AppendValueElement(keyStr, valueStr, direction, ref uniVPropItemElem, ref outXMLDoc);
                }
            }
        }

        public void AppendValueElement(string keyStr, string valueStr, string direction, ref XmlElement uniVPropItemElem, ref XmlDocument outXMLDoc)
        {
            // The element is attached before its attributes and text are set; the ref parameters
            // are never reassigned, only the referenced objects change.
            XmlElement newElem = outXMLDoc.CreateElement("v");
            uniVPropItemElem.AppendChild(newElem);

            newElem.SetAttribute("name", keyStr);
            if (direction != string.Empty)
                newElem.SetAttribute("direction", direction);

            XmlText inTextNode = outXMLDoc.CreateTextNode(valueStr);
            newElem.AppendChild(inTextNode);
        }

        public void SetKeyValueEntry(string keyStr, string valueStr, string direction, ref IDictionary<string, KeyValuePair<string, string>> uniVPropItemDict)
        {
            // The pair holds the value first and the direction second; an existing key is
            // overwritten, so writing the same matrix twice still leaves 16 entries.
            KeyValuePair<string, string> tmpKVP = new KeyValuePair<string, string>(valueStr, direction);
            if (!uniVPropItemDict.ContainsKey(keyStr))
            {
                uniVPropItemDict.Add(keyStr, tmpKVP);
            }
            else
            {
                uniVPropItemDict[keyStr] = tmpKVP;
            }
        }

        #endregion helper functions

        public void LogDictionary(TempFileWriter tfw, IDictionary<string, string> attrDict, string msg)
        {
            // A null dictionary is logged as "'msg' -> null" instead of throwing, so callers can
            // pass optional attribute sets directly.
            if (attrDict == null)
            {
                tfw.WriteLine("'" + msg + "' -> null", true);
                return;
            }

            tfw.WriteLine("'" + msg + "':", true);
            foreach (var attr in attrDict)
            {
                tfw.WriteLine("   '" + attr.Key + "'/'" + attr.Value + "'", true);
            }
        }

        public Item UpdateItemAttributes(Dictionary<string, string> attributesAndValues, Item PdmObjectItem, TempFileWriter tfw = null)
        {
            Innovator inn = PdmObjectItem.getInnovator();
            // A fresh update request for the item's type and ID carries only the given properties,
            // so the item's other properties are not part of the request.
            Item request = inn.newItem(PdmObjectItem.getType(), "update");
            request.setID(PdmObjectItem.getID());
            foreach (KeyValuePair<string, string> keyValuePair in attributesAndValues)
            {
                request.setProperty(keyValuePair.Key, keyValuePair.Value);
            }

            if (tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.UpdateAttrs -> Request:" + request.node.OuterXml + "'", true);
            }

            Item UpdatedItem = request.apply();

            // On an error result the original item is returned unchanged, and the error text is
            // logged only when tfw is given.
            if (UpdatedItem.isError())
            {
                if (tfw != null)
                {
                    tfw.WriteLine("PdmNodeUtil.UpdateAttrs -> UpdatedItem.isError:'" + UpdatedItem.getErrorString() + "'", true);
                }
                return PdmObjectItem;
            }
            
            return UpdatedItem;
        }

        public Item UpdateItem(Item itemModified, TempFileWriter tfw = null)
        {
            // Unlike UpdateItemAttributes, this sets the action on the passed item itself and
            // applies it as it is, returning the server result even when it is an error.
            itemModified.setAction("update");
            if (tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.UpdateItem -> Request:" + itemModified.node.OuterXml + "'", true);
            }

            Item UpdatedItem = itemModified.apply();
            if (UpdatedItem.isError() && tfw != null)
            {
                tfw.WriteLine("PdmNodeUtil.UpdateItem -> UpdatedItem.isError:'" + UpdatedItem.getErrorString() + "'", true);
            }

            return UpdatedItem;
        }
    }
}
