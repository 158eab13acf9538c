/*
 * Turns Aras item lists into PdmObject and PdmRelation nodes, and converts between several
 * pipe-delimited type/id string formats and dictionaries. It also splits "/Main/Sub/..." class
 * paths, and builds and applies method items that call server methods named in the configuration,
 * for dialog pre-processing, autoname, reconnect, sync info, relation creation and post-processing
 * of new items. The class keeps no fields. Every method gets the session, log and helper objects
 * as parameters, so calls can come in any order. Most server-method calls pass through
 * CallCustomServerMethodWithDialogsInternal, which packs scalar values as properties and attribute
 * dictionaries as nested items. The active configuration name is added to the method item before
 * it is applied.
 */
using Aras.IOM;
using PwbArasCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Has no fields and no constructor logic, so one instance can serve any number of calls; all
    /// context comes from the PdmSessionInfo passed to each method.
    /// </summary>
    class PdmNodeUtil
    {
        #region Public methods


        /// <summary>
        /// Works in two passes. The first pass wraps every distinct object item in a PdmObject and
        /// indexes it by id. The second pass builds one PdmRelation per relationship item,
        /// connecting it to the indexed objects when both ends are known. When
        /// UseExpandedRelForToCatia is set, BOM and document-structure relations also receive their
        /// nested instance items.
        /// </summary>
        public void ItemListsToPdmNodes(PdmSessionInfo PdmSessionInfoObj, List<Item> ObjItemList, List<Item> RelItemList, out List<PdmObject> PdmObjList, out List<PdmRelation> PdmRelList, bool UseExpandedRelForToCatia = false)
        {
            // The out lists are created before any work, so the caller gets non-null lists even
            // when both input lists are empty or a later step throws.
            PdmObjList = new List<PdmObject>();
            PdmRelList = new List<PdmRelation>();

            TempFileWriter Log = PdmSessionInfoObj.GetLogObj();
            // Holds only the objects from ObjItemList, so a relation can be linked only when both
            // of its ends were in that list.
            Dictionary<string, PdmObject> IdToObjDict = new Dictionary<string, PdmObject>();
            ArasUtil ArasUtilObj = PdmSessionInfoObj.GetArasUtilObj();
            Innovator InnovatorObj = PdmSessionInfoObj.GetInnovatorObj();

            foreach (Item ObjItem in ObjItemList)
            {
                // A foreach iteration variable cannot be passed by ref, so the item is copied to a
                // local before it goes to the PdmObject constructor.
                Item CurrObjItem = ObjItem;
                string ObjId = CurrObjItem.getID();
                // If an id appears twice, the first item wins and later copies are dropped, so
                // PdmObjList holds each id once.
                if (!IdToObjDict.ContainsKey(ObjId))
                {
                    PdmObject NewPdmObj = new PdmObject(InnovatorObj, PdmSessionInfoObj, ref CurrObjItem, ref Log);
                    IdToObjDict.Add(ObjId, NewPdmObj);
                    PdmObjList.Add(NewPdmObj);
                }
            }

            // Each relationship item is checked in this order: the source id exists, then the
            // source is indexed, then the related id exists, then the related item is indexed. The
            // first check that fails decides the outcome.
            foreach (Item RelItem in RelItemList)
            {
                PdmObject SourcePdmObj = null;
                PdmObject RelatedPdmObj = null;

                // Any PwbException thrown below is caught by the handler after this block, which
                // only logs it. The two endpoint variables then stay null, and the relation is
                // built as a loose relation instead of aborting the whole list.
                try
                {
                    string SourceId = RelItem.getProperty("source_id");
                    if (String.IsNullOrEmpty(SourceId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + RelItem.getID() + "': source_id not found !", "");
                    }
                    if (!IdToObjDict.ContainsKey(SourceId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + RelItem.getID() + "': source_id ('" + SourceId + "') not found in PdmObject dictionary !", "");
                    }

                    string RelatedId = RelItem.getProperty("related_id");
                    if (String.IsNullOrEmpty(RelatedId))
                    {
                        // An empty related_id with is_null="0" marks a related item the current
                        // user cannot read. An empty related_id without that attribute is treated
                        // as a data error.
                        string IsNullAttribute = RelItem.getPropertyAttribute("related_id", "is_null");
                        if ((!String.IsNullOrEmpty(IsNullAttribute)) && (IsNullAttribute == "0"))
                        {
                            //is_null=0 means that the related item is not accessible by the current user
                            PdmSessionInfoObj.WriteLine("PdmNodeUtil.ItemListsToPdmNodes -> no access to related_id of:'" + RelItem.getID() + "': source_id ('" + SourceId + "')", 1);
                            // This continue skips the relation entirely, so it is not added to
                            // PdmRelList. This is the only failure case that leaves no relation
                            // behind.
                            continue;
                        }
                        else
                        {
                            throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + RelItem.getID() + "': related_id not found !", "");
                        }
                    }
                    if (!IdToObjDict.ContainsKey(RelatedId))
                    {
                        throw new PwbException("PdmNodeUtil.ItemListsToPdmNodes -> '" + RelItem.getID() + "': related_id ('" + RelatedId + "') not found in PdmObject dictionary !", "");
                    }

                    // Both endpoints are assigned only after every check has passed. If any check
                    // fails, both stay null and the relation is never half-linked.
                    SourcePdmObj = IdToObjDict[SourceId];
                    RelatedPdmObj = IdToObjDict[RelatedId];
                }
                catch (Exception Ex)
                {
                    PdmSessionInfoObj.WriteLine("PdmNodeUtil.ItemListsToPdmNodes -> caught exception:'" + Ex.Message + "'", 1);
                    PdmSessionInfoObj.WriteLine(Ex.StackTrace, 1);
                }

                PdmRelation NewPdmRelObj = null;

                // Example: a relation with source A and related B, both in ObjItemList, gets a
                // linked PdmRelation. If B was not in the list, the lookup throws, the error is
                // logged, and the else branch builds an unlinked relation.
                if ((SourcePdmObj != null) && (RelatedPdmObj != null))
                {
                    NewPdmRelObj =
                        new PdmRelation(PdmSessionInfoObj.GetInnovatorObj(), PdmSessionInfoObj, SourcePdmObj, RelItem, RelatedPdmObj, true, ref Log);

                    // Expanded instances are gathered only when the caller asks for them and the
                    // relation class is the configured BOM relation type or the configured
                    // document-structure relation type.
                    if ((UseExpandedRelForToCatia) &&
                        (
                        (NewPdmRelObj.GetPdmClass() == PdmSessionInfoObj.GetArasBomRelationType()) ||
                        (NewPdmRelObj.GetPdmClass() == PdmSessionInfoObj.GetDocStructRelationType())
                        )
                    )
                    {
                        // The XPath below starts at the document root, so it selects the Item
                        // children of /Item/Relationships whose type attribute matches the chosen
                        // instance type.
                        XmlDocument RelDom = RelItem.dom;
                        XPathNavigator RelDomNav = RelDom.CreateNavigator();

                        List<Item> ExpandedInstancesList = new List<Item>();
                        XPathNodeIterator NodeIt = null;

                        // BOM relations collect the configured BOM instance type.
                        // Document-structure relations, the only other class that reaches here,
                        // collect the CAD instance type.
                        if (NewPdmRelObj.GetPdmClass() == PdmSessionInfoObj.GetArasBomRelationType())
                        {
                            NodeIt = RelDomNav.Select("/Item/Relationships/Item[@type='" + PdmSessionInfoObj.GetArasBomInstanceType() + "']");
                        }
                        else
                        {
                            NodeIt = RelDomNav.Select("/Item/Relationships/Item[@type='" + PdmSessionInfoObj.GetArasCadInstanceType() + "']");
                        }

                        while (NodeIt.MoveNext())
                        {
                            // Each matching node's outer XML is loaded back into a new Item, which
                            // is appended to ExpandedInstancesList in document order.
                            ArasUtilObj.LoadXmlToItem(NodeIt.Current.OuterXml, InnovatorObj, ref ExpandedInstancesList);
                        }

                        // Runs even when no node matched, in which case the relation gets an empty
                        // instance list.
                        NewPdmRelObj.SetLoadData(RelItem, ExpandedInstancesList);
                    }
                }
                else
                {
                    // Builds a relation that is not attached to PdmObjects, with "*" passed for
                    // both endpoints.
                    NewPdmRelObj =
                        new PdmRelation(PdmSessionInfoObj.GetInnovatorObj(), PdmSessionInfoObj, RelItem, true, ref Log, "*", "*");
                }

                // Every relation that reaches this point is added, whether linked or loose. Only
                // the inaccessible-related case skipped earlier is missing from PdmRelList.
                PdmRelList.Add(NewPdmRelObj);
            }
        }


        /// <summary>
        /// Groups the items by their Aras type and returns the grouped string built by
        /// ItemInputDictToString. For example, items Part/A, Document/B and Part/C give one group
        /// "Part||A|C" and one group "Document||B", joined by "|||".
        /// </summary>
        public string ItemListToString(List<Item> ItemList)
        {
            Dictionary<string, List<string>> InfoDict =
               new Dictionary<string, List<string>>();

            ItemListToDict(ItemList, InfoDict);

            return ItemInputDictToString(InfoDict);
        }


        /// <summary>
        /// Uses the raw getType value as the group key. Ids are appended in list order and are not
        /// de-duplicated, so a repeated item appears twice in its group.
        /// </summary>
        private void ItemListToDict(List<Item> ItemList, Dictionary<string, List<string>> InfoDict)
        {
            foreach (Item AktItem in ItemList)
            {
                string TypeStr = AktItem.getType();
                if (!InfoDict.ContainsKey(TypeStr))
                {
                    InfoDict.Add(TypeStr, new List<string> { AktItem.getID() });
                }
                else
                {
                    InfoDict[TypeStr].Add(AktItem.getID());
                }
            }
        }


        /// <summary>
        /// Same grouping as ItemListToString, but the source is ObjectInputData. The group key is
        /// the main class of each entry's Class, and the id is its Obid.
        /// </summary>
        public string ObjectInputDataListToString(List<ObjectInputData> ObjectInputDataList)
        {
            Dictionary<string, List<string>> InfoDict =
               new Dictionary<string, List<string>>();

            ObjInputDataListToDict(ObjectInputDataList, InfoDict);

            return ItemInputDictToString(InfoDict);
        }


        private void ObjInputDataListToDict(List<ObjectInputData> ObjectInputDataList, Dictionary<string, List<string>> InfoDict)
        {
            foreach (ObjectInputData AktObjectInputData in ObjectInputDataList)
            {
                // Because the class is reduced to its main class, "/Part/Assembly" and "Part" fall
                // into the same "Part" group. A class path with fewer than two segments throws
                // from GetPdmClassInformation.
                string TypeStr = GetPdmMainClass(AktObjectInputData.Class);
                if (!InfoDict.ContainsKey(TypeStr))
                {
                    InfoDict.Add(TypeStr, new List<string> { AktObjectInputData.Obid });
                }
                else
                {
                    InfoDict[TypeStr].Add(AktObjectInputData.Obid);
                }
            }
        }


        /// <summary>
        /// Takes a flat "Type|id||Type|id" string and regroups it into the ItemInputDictToString
        /// format. For example, "Part|A||Document|B||Part|C" gives the groups "Part||A|C" and
        /// "Document||B". If IndexDict is given, it also gets A→"1", B→"2" and C→"3".
        /// </summary>
        public string ItemIdListStringToString(string TypeAndIdListStr, Dictionary<string, string> IndexDict = null)
        {
            Dictionary<string, List<string>> InfoDict =
               new Dictionary<string, List<string>>();

            ItemIdListStringToDict(TypeAndIdListStr, InfoDict, IndexDict);

            return ItemInputDictToString(InfoDict);
        }


        private void ItemIdListStringToDict(string TypeAndIdListStr, Dictionary<string, List<string>> InfoDict, Dictionary<string, string> IndexDict = null)
        {
            // A null or empty input leaves InfoDict empty, so ItemIdListStringToString returns an
            // empty string.
            if (string.IsNullOrEmpty(TypeAndIdListStr))
            {
                return;
            }

            // StringSplitOptions.None keeps empty pieces. A trailing "||" therefore produces an
            // empty entry, which fails the two-part check below and throws.
            string[] TypeAndIdsArray = TypeAndIdListStr.Split(new string[] { "||" }, StringSplitOptions.None);

            int IndexCount = 0;
            foreach (string AktEntryStr in TypeAndIdsArray)
            {
                // The counter is incremented before use, so it holds the 1-based position of the
                // entry in the input, counting every entry.
                IndexCount++;

                string [] SubArray = AktEntryStr.Split('|');

                // Each entry must contain exactly one '|'. An id that contains '|', or an entry
                // with no separator, throws.
                if (SubArray.Length != 2)
                {
                    throw new PwbException("PdmNodeUtil.ItemIdListToDict -> '" + AktEntryStr + "' is not a valid entry!", "");
                }

                string ItemType = SubArray[0];
                string ItemId = SubArray[1];

                // Only the type is reduced to its main class. The id is kept exactly as written.
                string TypeStr = GetPdmMainClass(ItemType);
                if (!InfoDict.ContainsKey(TypeStr))
                {
                    InfoDict.Add(TypeStr, new List<string> { ItemId });
                }
                else
                {
                    InfoDict[TypeStr].Add(ItemId);
                }

                // For an id that occurs more than once, only its first position is recorded. Keys
                // the caller already placed in IndexDict are never overwritten.
                if ((IndexDict != null) && (!IndexDict.ContainsKey(ItemId)))
                {
                    IndexDict.Add(ItemId, IndexCount.ToString());
                }
            }         
        }


        /// <summary>
        /// Writes each group as the key, then "||", then the ids joined by "|". Groups are joined
        /// by "|||" with no trailing separator, and they appear in dictionary enumeration order.
        /// {Part:[A,C], Document:[B]} gives "Part||A|C|||Document||B". A group with no ids gives
        /// "Part||", and an empty dictionary gives "".
        /// </summary>
        private static string ItemInputDictToString(Dictionary<string, List<string>> InfoDict)
        {
            StringBuilder SB = new StringBuilder();

            int DictCount = 0;
            foreach (KeyValuePair<string, List<string>> AktPair in InfoDict)
            {
                SB.Append(AktPair.Key + "||");
                int InnerCount = 0;
                foreach (string AktString in AktPair.Value)
                {
                    SB.Append(AktString);
                    InnerCount++;

                    // The separator is added only between ids, so the last id of a group is not
                    // followed by '|'.
                    if (InnerCount < AktPair.Value.Count)
                    {
                        SB.Append("|");
                    }
                }
                DictCount++;

                // The group separator is added only between groups, so the string never ends with
                // "|||".
                if (DictCount < InfoDict.Count)
                {
                    SB.Append("|||");
                }
            }

            return SB.ToString();
        }

        /// <summary>
        /// Parses the ItemInputDictToString format into type → comma-separated ids. For example,
        /// "Part||A|C|||Document||B" gives {Part:"A,C", Document:"B"}. A null or empty input gives
        /// an empty dictionary.
        /// </summary>
        public Dictionary<string, string> StringToIdListForQueryDict(string InfoStr)
        {
            Dictionary<string, string> InfoDict =
                new Dictionary<string, string>();

            if (String.IsNullOrEmpty(InfoStr))
            {
                return InfoDict;
            }

            // The groups are split on "|||" first. Splitting on "||" first would also cut through
            // the "|||" group separators.
            string[] EntryArray = InfoStr.Split(new string[] { "|||" }, StringSplitOptions.None);

            foreach (string AktEntry in EntryArray)
            {
                string[] TypeAndIdsArray = AktEntry.Split(new string[] { "||" }, StringSplitOptions.None);
                // Each group needs exactly one "||". A group written as "Part||" still splits into
                // two parts and maps Part to an empty id string.
                if (TypeAndIdsArray.Length != 2)
                {
                    throw new PwbException("PdmNodeUtil.StringToIdListForQueryDict -> TypeAndIdsArray.Length == " + TypeAndIdsArray.Length.ToString() + " != 2 !", "");
                }

                string ObjectTypeStr = TypeAndIdsArray[0];
                string IdListStr = TypeAndIdsArray[1];

                // Turns the id list "A|C" into "A,C".
                IdListStr = IdListStr.Replace('|', ',');

                // Dictionary.Add throws ArgumentException if the same type heads two groups.
                // ItemInputDictToString never emits a type twice.
                InfoDict.Add(ObjectTypeStr, IdListStr);
            }

            return InfoDict;
        }


        /// <summary>
        /// Produces the same type → "id1,id2" shape as StringToIdListForQueryDict, but reads the
        /// type and id attributes of XML elements and drops duplicate ids per type.
        /// </summary>
        public Dictionary<string, string> XmlElementListToIdListForQueryDict(ICollection<XmlElement> XmlElemList)
        {
            Dictionary<string, HashSet<string>> TypeIdsDict = new Dictionary<string, HashSet<string>>();

            foreach (XmlElement ParentNode in XmlElemList)
            {
                // XmlElement.GetAttribute returns an empty string when the attribute is absent.
                // Elements without a type are therefore grouped under the key "", and elements
                // without an id are skipped by the check below.
                string TypeStr = ParentNode.GetAttribute("type");
                string IdStr = ParentNode.GetAttribute("id");
                if (!String.IsNullOrEmpty(IdStr))
                {
                    if (!TypeIdsDict.ContainsKey(TypeStr))
                    {
                        HashSet<string> IdsHashSet = new HashSet<string>();
                        TypeIdsDict.Add(TypeStr, IdsHashSet);
                        IdsHashSet.Add(IdStr);
                    }
                    else
                    {
                        HashSet<string> IdsHashSet = TypeIdsDict[TypeStr];
                        // The HashSet keeps each id once per type, so two elements that share type
                        // and id give a single entry.
                        if (!IdsHashSet.Contains(IdStr))
                        {
                            IdsHashSet.Add(IdStr);
                        }
                    }
                }
            }

            //Generate the output in the format of the input parameter of this method
            Dictionary<string, string> ResultDict = new Dictionary<string, string>();
            foreach (KeyValuePair<string, HashSet<string>> AktKeyValuePair in TypeIdsDict)
            {
                StringBuilder SB = new StringBuilder();

                foreach (string AktEntry in AktKeyValuePair.Value)
                {
                    if (!String.IsNullOrEmpty(AktEntry))
                    {
                        // Builds a comma-joined list with no leading or trailing comma: ids {A, B}
                        // give "A,B". The ids appear in HashSet enumeration order.
                        if (SB.Length == 0)
                        {
                            SB.Append(AktEntry);
                        }
                        else
                        {
                            SB.Append("," + AktEntry);
                        }
                    }
                }

                ResultDict.Add(AktKeyValuePair.Key, SB.ToString());
            }

            return ResultDict;
        }


        /// <summary>
        /// Returns the first path segment for a class path and the string unchanged otherwise:
        /// "/Part/Assembly" gives "Part" and "Part" gives "Part". A path with fewer than two
        /// segments throws from GetPdmClassInformation.
        /// </summary>
        public string GetPdmMainClass(string PdmClass)
        {
            if (PdmClass.StartsWith("/"))
            {
                //PdmClass is a path !
                string PdmMainClass = "";
                string PdmSubClass = "";
                string PdmClassInfo = "";
                GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass, ref PdmClassInfo);
                return PdmMainClass;
            }
            else
            {
                return PdmClass;
            }
        }


        /// <summary>
        /// Returns everything after the main class for a class path, so "/Part/Assembly/Bolt" gives
        /// "Assembly/Bolt". A plain name like "Part" gives "".
        /// </summary>
        public string GetPdmSubClass(string PdmClass)
        {
            if (PdmClass.StartsWith("/"))
            {
                //PdmClass is a path !
                string PdmMainClass = "";
                string PdmSubClass = "";
                string PdmClassInfo = "";
                GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass, ref PdmClassInfo);
                return PdmSubClass;
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// Convenience overload for callers that only need the main and sub class. The last-segment
        /// value is computed and then discarded.
        /// </summary>
        public void GetPdmClassInformation(string PdmClass, ref string PdmMainClass, ref string PdmSubClass)
        {
            string PdmClassInfo = "";
            GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass, ref PdmClassInfo);
        }


        /// <summary>
        /// Splits a class string three ways. "/Part/Assembly/Bolt" gives main "Part", sub
        /// "Assembly/Bolt" and info "Bolt". "/Part/Assembly" gives "Part", "Assembly" and
        /// "Assembly". A plain "Part" gives "Part", "" and "".
        /// </summary>
        public void GetPdmClassInformation(string PdmClass, ref string PdmMainClass, ref string PdmSubClass, ref string PdmClassInfo)
        {
            // A null class sets all three outputs to the literal text "null" instead of throwing,
            // so later logging and comparisons still work.
            if (PdmClass == null)
            {
                PdmMainClass = "null";
                PdmSubClass = "null";
                PdmClassInfo = "null";
            }
            else
            if (PdmClass.StartsWith("/"))
            {
                //PdmClass is a path !
                string[] Entries = PdmClass.Split(new char[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);

                // "/" gives no entries and "/Part" gives one. A class path must name at least a
                // main class and a sub class, or it throws.
                if ((Entries.Length == 0) ||
                    (Entries.Length == 1))
                {
                    throw new PwbException("PdmNode.GetPdmMainClass -> Illegal class string:'" + PdmClass + "' !", "");
                }

                PdmMainClass = Entries[0];
                PdmSubClass = Entries[1];

                // A second, unlimited split takes the last non-empty segment as the class info.
                // For a two-level path, this equals the sub class.
                string[] ClassEntries = PdmClass.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                PdmClassInfo = ClassEntries[ClassEntries.Length - 1];
            }
            else
            {
                // A string without a leading slash is taken as the main class alone.
                PdmMainClass = PdmClass;
                PdmSubClass = "";
                PdmClassInfo = "";
            }
        }


        /// <summary>
        /// Selects which configuration setting and context label PreProcessDialogAttributes uses.
        /// The value's name is also passed to the server method as "DialogType".
        /// </summary>
        public enum PreProcessDlg
        {
            CreateDialog,
            UpdateItemDialog
        }

        /// <summary>
        /// This method potentially calls custom code for the create/update Part/document dialog pre-processing
        /// Depending on the configuration setting, this method will only call custom code for the matching types
        /// (i.e. for Part/CAD items)
        /// </summary>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="InnovatorObj"></param>
        /// <param name="Log"></param>
        /// <param name="PdmClass"></param>
        /// <param name="Attributes"></param>
        /// <param name="PreProcDlgType"></param>
        /// <param name="DesignTableReferenceAttrs"></param>
        /// <returns>Result attributes of the custom code. If custom code was not called, the original attributes will be returned</returns>
        public IDictionary<string, string> PreProcDlgIfConfigured(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            string PdmClass,
            IDictionary<string, string> Attributes,
            PreProcessDlg PreProcDlgType,
            IDictionary<string, string> DesignTableReferenceAttrs = null)
        {

            // The class is split before anything is logged, so an illegal class path throws before
            // the "dialog before" log line is written.
            string PdmMainClass = "";
            string PdmSubClass = "";
            GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass);

            Log.WriteLine("PdmNodeUtil.PreProcDlgIfConfigured -> dialog before (" + PreProcDlgType.ToString() + ")", true);
            LogDictionaryContent(Log, Attributes, "PdmClass");

            bool CalledCustomMethodForDlgPreProc = false;
            IDictionary<string, string> ResultAttributes = null;

            // The branches are checked in this order: the BOM object type puts Attributes in the
            // part-dialog slot, the CAD file type puts them in the CAD-document slot, and a design
            // table puts them in both. A design-table class whose main class is the part type
            // therefore takes the first branch.
            if (PdmMainClass == PdmSessionInfoObj.GetArasBomObjectType())
            {
                // The CAD standard and user-defined slots are null here.
                // CallCustomServerMethodWithDialogs therefore fires for this branch only if
                // ShowCreateDialogsDuringUpdate is on or the dialog type is UpdateItemDialog.
                CalledCustomMethodForDlgPreProc = PreProcessDialogAttributes(PdmSessionInfoObj, InnovatorObj, Log, PdmClass, null, null, Attributes, null, out ResultAttributes,null, PreProcDlgType);
            }
            else if (PdmMainClass == PdmSessionInfoObj.GetCadFileType())
            {
                CalledCustomMethodForDlgPreProc = PreProcessDialogAttributes(PdmSessionInfoObj, InnovatorObj, Log, PdmClass, null, null, null, Attributes, out ResultAttributes,null, PreProcDlgType);
            }
            else if (PdmSessionInfoObj.IsDesignTable(PdmClass))
            {
                //We need to call the relevant method so that in the implementation of this method (which is customizable by the Arras implementer)
                //the designer can decide what to do. The problem: This logic needs to be in Arras - but at the moment we do not know if this is
                //a part or a document. Therefore we need to use the PdmClass value from the configuration.
                //The designer can the "unhide" the hidden attributes that are not necesssary anymore
                //(the key is the attribute "IsDesigtTable=true") (This is done by invoking the method that is called next for the designTable)
                string PdmClassForPreProc = PdmClass;
                // A "classification" entry in the attributes replaces PdmClass as the class handed
                // on. Downstream code splits this value as a class string, so a path here needs at
                // least two segments.
                if (Attributes.ContainsKey("classification"))
                {
                    PdmClassForPreProc = Attributes["classification"];
                }

                // DesignTableReferenceAttrs goes into the CadStdAttrs slot. When it is not null,
                // that alone satisfies the gating condition in CallCustomServerMethodWithDialogs.
                CalledCustomMethodForDlgPreProc = PreProcessDialogAttributes(PdmSessionInfoObj, InnovatorObj, Log, PdmClassForPreProc, DesignTableReferenceAttrs, null, Attributes, Attributes, out ResultAttributes, null, PreProcDlgType);
            }
            else
            {
                //To avoid confusion when debugging: in this case CalledCustomMethodForDlgPreProc will be false, but the method for the
                //PreProcessing was not called (obviously, because it would not make sense if the type would de neither a Part nor a CAD document)
                Log.WriteLine("PdmNodeUtil.PreProcDlg -> not calling dialog pre-processing method because the type '" + 
                    PdmMainClass + "' is neither a Part nor a CAD item", true);
            }

            string PrintStr = CalledCustomMethodForDlgPreProc ? "true" : "false";
            Log.WriteLine("PdmNodeUtil.PreProcDlg -> CalledCustomMethodForDlgPreProcStr (" + PdmMainClass + "):" + PrintStr, true);

            //Some implementations do not modify the attributes, but return null
            if ((ResultAttributes == null) || (ResultAttributes.Count == 0))
            {
                // A null or empty result is treated as "no change", so the caller gets its own
                // Attributes back. A custom method cannot clear all attributes by returning an
                // empty set.
                ResultAttributes = Attributes;
            }

            Log.WriteLine("PdmNodeUtil.PreProcDlgIfConfigured -> dialog after (" + PreProcDlgType.ToString() + ")", true);
            LogDictionaryContent(Log, ResultAttributes, "PdmClass");

            return ResultAttributes;
        }


        public bool PreProcessDialogAttributes(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            string PdmClass,
            IDictionary<string, string> CadStdAttrs,
            IDictionary<string, string> UserDefCadAttrs,
            IDictionary<string, string> PartDialogAttributes,
            IDictionary<string, string> CadDocDialogAttributes,
            out IDictionary<string, string> ResultAttributes,
            PdmObject ContextPdmObj,
            PreProcessDlg PreProcessDialogType)
        {
            // The TimeTrace sits in a using block, so it is disposed even when the switch below
            // throws or the server call fails.
            bool DidCallCustomMethodWithDialogs = false;
            using (TimeTrace MainTimeTrace = new TimeTrace("PdmNodeUtil.PreProcessDialogAttributes", PdmSessionInfoObj, true))
            {
                string ContextStr = "";
                string ConfigSettingStr = "";
                // The dialog type chooses both the log label and the configuration setting that
                // names the server method. An integer cast to PreProcessDlg outside its two
                // members is logged and then thrown.
                switch (PreProcessDialogType)
                {
                    case PreProcessDlg.CreateDialog:
                        ContextStr = "PreProcessDialogAttributes-CreateDialog";
                        ConfigSettingStr = PdmSessionInfoObj.PreProcCreDlgAttrsConfigSettingStr;
                        break;
                    case PreProcessDlg.UpdateItemDialog:
                        ContextStr = "PreProcessDialogAttributes-UpdateItemDialog";
                        ConfigSettingStr = PdmSessionInfoObj.PreProcUpdItemDlgAttrsConfigSettingStr;
                        break;
                    default:
                        string ErrorMessage = "PdmNodeUtil.PreProcessDialogAttributes -> invalid value for 'PreProcessDialogType':'" + PreProcessDialogType.ToString() + "'";
                        Log.WriteLine(ErrorMessage, true);
                        throw new PwbException(ErrorMessage, "");
                }

                Log.WriteLine("PdmNodeUtil.PreProcessDialogAttributes -> 'ContextStr':'" + ContextStr + "', 'ConfigSettingStr':'" + ConfigSettingStr + "'", true);

                // Starts as an empty dictionary and stays empty when no server method is called,
                // which PreProcDlgIfConfigured treats as "use the original attributes".
                ResultAttributes = new Dictionary<string, string>();

                //Instead of passing the results via the parameters, the called method uses this method to hand back the results
                //(because then the code is the same that handles the results of the "real" dialog results)
                MainTimeTrace.Log("before CallCustomServerMethodWithDialogs");
                DidCallCustomMethodWithDialogs =
                    CallCustomServerMethodWithDialogs(PdmSessionInfoObj, InnovatorObj, Log, ConfigSettingStr, PdmClass, CadStdAttrs, UserDefCadAttrs, PartDialogAttributes, CadDocDialogAttributes,
                                                        ref ResultAttributes, ContextPdmObj, ContextStr, PreProcessDialogType);
            }
            return DidCallCustomMethodWithDialogs;
        }


        #region CallCustomServerMethodWithDialogs


        /// <summary>
        /// If config seeting is not null, this method calls a custom server method in which dialogs are shown.
        /// The Autoname Source Name can be anything that makes sense in the course of AutonameValue determination.
        /// But: it cannot contain a code value that is also a Part Number Value - only in that case the
        /// AutonameValue functionality is not invoked !
        /// Empty or null types are not supported so the system can identify the method type (i.e. Create_PartCadOrDoc or Get_AutonameValue)
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="CadStdAttrs"></param>
        /// <param name="PdmMainClass">mandatory</param>
        /// <param name="PdmSubClass">optional, can be empty or null</param>
        /// <param name="ResultAttributes">If the custom code was called, this parameter will be set</param>
        /// <param name="CadUserDefAttrs"></param>
        /// <returns>true, if the custom code with dialogs was called</returns>
        private bool CallCustomServerMethodWithDialogs(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            string ConfigSettingStr,
            string PdmClass,
            IDictionary<string, string> CadStdAttrs,
            IDictionary<string, string> UserDefCadAttrs,
            IDictionary<string, string> PartDialogAttributes,
            IDictionary<string, string> CadDocDialogAttributes,
            ref IDictionary<string, string> ResultAttributes,
            PdmObject ContextPdmObj,
            string ContextStr,
            PreProcessDlg PreProcessDialogType)
        {
            // The flag is decided before any call. It becomes true only when a method name is
            // configured, at least one dialog dictionary is given, and one of the extra conditions
            // below holds. If it is true and the call then throws, the exception reaches the
            // caller.
            bool DidCallCustomMethodWithDialogs = false;

            // Returns null when the setting is absent from the configuration, so no call is made.
            string CustomMethodNameStr = PdmSessionInfoObj.GetActiveConfigSetting(ConfigSettingStr);            

            if (CustomMethodNameStr != null) //null if not set in ini-File
            {
                Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogs -> '" + ConfigSettingStr + "' -> '" + CustomMethodNameStr + "'", true);

                // Example: a create dialog for a Part from PreProcDlgIfConfigured has part
                // attributes but null CAD standard and user-defined attributes. It therefore calls
                // the method only when ShowCreateDialogsDuringUpdate is true.
                if ((PartDialogAttributes != null) ||
                  (CadDocDialogAttributes != null))
                {
                    if ((PdmSessionInfoObj.ShowCreateDialogsDuringUpdate()) ||
                        (CadStdAttrs != null) ||
                        (UserDefCadAttrs != null) ||
                        (PreProcessDialogType == PreProcessDlg.UpdateItemDialog))
                    {
                        DidCallCustomMethodWithDialogs = true;
                    }
                }
            }

            string PdmMainClass = "";
            string PdmSubClass = "";
            // The class is split even when no call will be made, because the results are only
            // needed for the properties sent to the method.
            GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass);

            ArasUtil ArasUtilObj = new ArasUtil(PdmSessionInfoObj);

            if (DidCallCustomMethodWithDialogs)
            {
                IDictionary<string, string> AttrsToPassToCustomMethodDict = new Dictionary<string, string>();
                // bool.ToString gives "True" or "False", so the three flag properties use
                // capitalised values, unlike the lower-case "true"/"false" strings built elsewhere
                // in this class.
                AttrsToPassToCustomMethodDict.Add("DialogType", PreProcessDialogType.ToString());
                AttrsToPassToCustomMethodDict.Add("Type", PdmMainClass);
                AttrsToPassToCustomMethodDict.Add("Classification", PdmSubClass);

                string ShowCreateDialogsDuringUpdateStr = PdmSessionInfoObj.ShowCreateDialogsDuringUpdate().ToString();
                AttrsToPassToCustomMethodDict.Add("ShowCreateDialogs", ShowCreateDialogsDuringUpdateStr);

                string CadStdPropsSetStr = (CadStdAttrs != null).ToString();
                AttrsToPassToCustomMethodDict.Add("CadStdPropsSet", CadStdPropsSetStr);

                string CadUserDefPropsSetStr = (UserDefCadAttrs != null).ToString();
                AttrsToPassToCustomMethodDict.Add("CadUserDefPropsSet", CadUserDefPropsSetStr);

                LogDictionaryContent(Log, PartDialogAttributes, "PartDialogAttributes");
                LogDictionaryContent(Log, CadDocDialogAttributes, "CadDocDialogAttributes");

                // No generic input attributes and no multi-value attributes are sent.
                // ContextPdmObj and ContextStr are passed on, so the internal call can refresh the
                // part dialog from the context object.
                Item MethodResultItem = CallCustomServerMethodWithDialogsInternal(InnovatorObj, PdmSessionInfoObj, Log, ArasUtilObj, CustomMethodNameStr,
                                                                                    AttrsToPassToCustomMethodDict, null, CadStdAttrs, UserDefCadAttrs, 
                                                                                    PartDialogAttributes, CadDocDialogAttributes, null, ContextPdmObj, ContextStr);

                // The converted result replaces ResultAttributes entirely. Input values missing
                // from the method's result are not merged back in.
                ResultAttributes = ArasUtilObj.DialogAttrsItemToDictionary(MethodResultItem);
            }

            return DidCallCustomMethodWithDialogs;
        }
        #endregion


        /// <summary>
        /// Perform custom processing of the 'GetCustomSyncInfo' hook (if configured)
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="Log"></param>
        /// <param name="CustomSyncInfoDataList"></param>
        public void ProcessCustomSyncInfoList(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log, List<CustomSyncInfoData> CustomSyncInfoDataList)
        {
            // The counter is pre-incremented in the log text, so entries are logged as "1/3",
            // "2/3" and so on.
            int count = 0;
            foreach (CustomSyncInfoData customSyncInfoData in CustomSyncInfoDataList)
            {
                Log.WriteLine("PdmNodeUtil.ProcessCustomSyncInfoList -> custom sync info " + (++count) + "/" + CustomSyncInfoDataList.Count + " : " + customSyncInfoData.ToString(), true);

                IDictionary<string, string> ResultDict = null;
                // There is no try/catch here, so an exception from one entry stops the loop and
                // the remaining entries are not processed.
                this.CallCustomSyncInfoMethod(PdmSessionInfoObj, InnovatorObj, Log, customSyncInfoData, out ResultDict);

                // if no exception happen just print out the attributes or not found  
                Log.WriteLine("PdmNodeUtil.ProcessCustomSyncInfoList -> custom sync info result attributes:", true);
                // When the sync-info setting is not configured, ResultDict is empty and only the
                // header line is logged for that entry.
                foreach (KeyValuePair<string, string> keyValuePair in ResultDict)
                {
                    Log.WriteLine(keyValuePair.Key + " -> " + keyValuePair.Value, true);
                }
            }
        }


        public void CallCustomSyncInfoMethod(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            CustomSyncInfoData CustomSyncInfoDataObj,
            out IDictionary<string, string> ResultAttributes)
        {

            // The setting name is fixed here rather than read from the session object. It is also
            // passed as the context label for logging in the internal call.
            string ConfigSettingStr = "CustomMethod_SetCustomSyncInfo"; 
            string CustomMethodNameStr = PdmSessionInfoObj.GetActiveConfigSetting(ConfigSettingStr);

            if (CustomMethodNameStr == null) //null if not set in ini-File
            {
                Log.WriteLine("PdmNodeUtil.CallCustomSyncInfoMethod -> setting '" + ConfigSettingStr + "' is not set", true);
                ResultAttributes = new Dictionary<string, string>();
                return;
            }

            Log.WriteLine("PdmNodeUtil.CallCustomSyncInfoMethod -> '" + ConfigSettingStr + "' -> '" + CustomMethodNameStr + "'", true);

            IDictionary<string, string> AttrsToPassToCustomMethodDict = new Dictionary<string, string>();
            // The nine scalar fields become top-level properties of the method item, written
            // exactly as they are held by CustomSyncInfoDataObj.
            AttrsToPassToCustomMethodDict.Add("IsBom", CustomSyncInfoDataObj.IsBom);
            AttrsToPassToCustomMethodDict.Add("IsInstance", CustomSyncInfoDataObj.IsInstance);
            AttrsToPassToCustomMethodDict.Add("ParentPartNumber", CustomSyncInfoDataObj.ParentPartNumber);
            AttrsToPassToCustomMethodDict.Add("InstanceName1", CustomSyncInfoDataObj.InstanceName1);
            AttrsToPassToCustomMethodDict.Add("InstanceName2", CustomSyncInfoDataObj.InstanceName2);
            AttrsToPassToCustomMethodDict.Add("KeyStr", CustomSyncInfoDataObj.KeyStr);
            AttrsToPassToCustomMethodDict.Add("MainType", CustomSyncInfoDataObj.MainType);
            AttrsToPassToCustomMethodDict.Add("SubType", CustomSyncInfoDataObj.SubType);
            AttrsToPassToCustomMethodDict.Add("ExpandedInConfigContext", CustomSyncInfoDataObj.ExpandedInConfigContext);
            
            // The list-valued attributes are sent through the MultiValueAttributes slot and end up
            // under "MultiValueDialogAttrs".
            IDictionary<string, List<string>> AttrsToPassToCustomMethodMultiValueAttributesDict = CustomSyncInfoDataObj.Attributes;

            ArasUtil ArasUtilObj = new ArasUtil(PdmSessionInfoObj);

            Item MethodResultItem = CallCustomServerMethodWithDialogsInternal(InnovatorObj, PdmSessionInfoObj, Log, ArasUtilObj, CustomMethodNameStr,
                                                                                AttrsToPassToCustomMethodDict, null, null, null, null,
                                                                                null, AttrsToPassToCustomMethodMultiValueAttributesDict, null, ConfigSettingStr);

            ResultAttributes = ArasUtilObj.DialogAttrsItemToDictionary(MethodResultItem);
        }


        public void CallPreProcRelCreAttrsMethod(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            IDictionary<string, string> RelationCreationPdmAttrs,
            out IDictionary<string, string> ResultAttributes,
            IDictionary<string, string> AdditionalInfoDict = null,
            IDictionary<string, string> CadDocAttrDict = null,
            IDictionary<string, string> PartAttrDict = null)
        {
            // Unlike the other hooks, the method name comes from a dedicated session getter, while
            // the setting name is used only for logging. A null name gives an empty result without
            // a server call.
            string ConfigSettingStr = PdmSessionInfoObj.PreProcRelCreAttrsConfigSettingStr;
            string CustomMethodNameStr = PdmSessionInfoObj.GetPreProcRelCreAttrsMethodName();

            if (CustomMethodNameStr == null) //null if not set in ini-File
            {
                Log.WriteLine("PdmNodeUtil.CallPreProcRelCreAttrsMethod -> setting '" + ConfigSettingStr + "' is not set", true);
                ResultAttributes = new Dictionary<string, string>();
                return;
            }

            Log.WriteLine("PdmNodeUtil.CallPreProcRelCreAttrsMethod -> '" + ConfigSettingStr + "' -> '" + CustomMethodNameStr + "'", true);

            ArasUtil ArasUtilObj = new ArasUtil(PdmSessionInfoObj);

            // AdditionalInfoDict becomes top-level properties and RelationCreationPdmAttrs goes to
            // "InputPdmAttrs". PartAttrDict goes to "PartDialogAttrs" and CadDocAttrDict to
            // "CadDocDialogAttrs", and any null dictionary is simply omitted.
            Item MethodResultItem = CallCustomServerMethodWithDialogsInternal(InnovatorObj, PdmSessionInfoObj, Log, ArasUtilObj, CustomMethodNameStr,
                                                                                AdditionalInfoDict, RelationCreationPdmAttrs, null, null, PartAttrDict,
                                                                                CadDocAttrDict, null, null, ConfigSettingStr);

            ResultAttributes = ArasUtilObj.DialogAttrsItemToDictionary(MethodResultItem);
        }



        public void CallCustomPostProcNewItemMethod(
            PdmSessionInfo PdmSessionInfoObj,
            Innovator InnovatorObj,
            TempFileWriter Log,
            PdmObject NewPdmObj,
            string CreatedFromId,
            bool IncludePart,
            bool IncludeDrawing,
            string Orig3DGeoIds,
            string ChildNodeInfo,
            string CorrespondingPartId,
            out Item MethodResultItem)
        {
            // When the hook is not configured, MethodResultItem is null and no server call
            // happens, so callers must handle a null item.
            string ConfigSettingStr = PdmSessionInfoObj.PostProcNewItemConfigSettingStr;
            string CustomMethodNameStr = PdmSessionInfoObj.GetPostProcNewItemMethodName();

            if (CustomMethodNameStr == null) //null if not set in ini-File
            {
                Log.WriteLine("PdmNodeUtil.CallCustomPostProcNewItemMethod -> setting '" + ConfigSettingStr + "' is not set", true);
                MethodResultItem = null;
                return;
            }

            Log.WriteLine("PdmNodeUtil.CallCustomPostProcNewItemMethod -> '" + ConfigSettingStr + "' -> '" + CustomMethodNameStr + "'", true);

            // These flags are written as lower-case "true"/"false", not with bool.ToString.
            string IncludePartStr = IncludePart ? "true" : "false";
            string IncludeDrawingStr = IncludeDrawing ? "true" : "false";

            IDictionary<string, string> AttrsToPassToCustomMethodDict = new Dictionary<string, string>();
            string PdmMainClass = "";
            string PdmSubClass = "";
            // The type and classification come from the new object's own class. The id is read
            // from its InternalItem, which must already be set at this point.
            NewPdmObj.GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass);
            string IdStr = NewPdmObj.InternalItem.getID();

            AttrsToPassToCustomMethodDict.Add("Type", PdmMainClass);
            AttrsToPassToCustomMethodDict.Add("Classification", PdmSubClass);
            AttrsToPassToCustomMethodDict.Add("Id",IdStr);
            AttrsToPassToCustomMethodDict.Add("CreatedFromId", CreatedFromId);
            AttrsToPassToCustomMethodDict.Add("IncludePart", IncludePartStr);
            AttrsToPassToCustomMethodDict.Add("IncludeDrawing", IncludeDrawingStr);
            AttrsToPassToCustomMethodDict.Add("Orig3DGeoIds", Orig3DGeoIds);
            AttrsToPassToCustomMethodDict.Add("ChildNodeInfo", ChildNodeInfo);
            AttrsToPassToCustomMethodDict.Add("CorrespondingPartId", CorrespondingPartId);

            ArasUtil ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
            
            // Only scalar properties are sent. Every nested-attribute slot is null, and the
            // method's result item is returned to the caller unchanged.
            MethodResultItem =
                CallCustomServerMethodWithDialogsInternal(InnovatorObj, PdmSessionInfoObj, Log, ArasUtilObj,
                                                            CustomMethodNameStr, AttrsToPassToCustomMethodDict,
                                                            null, null, null, null, null, null, null, ConfigSettingStr);
        }




        /// <summary>
        /// Assembles a method item in a fixed order: scalar properties, generic input attributes,
        /// CAD standard and user-defined attributes, part dialog attributes (refreshed first if
        /// configured), the context object, CAD-document dialog attributes, multi-value attributes,
        /// and last the configuration name. It then applies the item and checks the result.
        /// </summary>
        public Item CallCustomServerMethodWithDialogsInternal(
            Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            TempFileWriter Log,
            ArasUtil ArasUtilObj,
            string MethodName,
            IDictionary<string, string> AttrsToPassToCustomMethodDict,
            IDictionary<string, string> GenericInputPdmAttributes,
            IDictionary<string, string> CadStdAttrs,
            IDictionary<string, string> UserDefCadAttrs,
            IDictionary<string, string> PartDialogAttributes,
            IDictionary<string, string> CadDocDialogAttributes,
            IDictionary<string, List<string>> MultiValueAttributes,
            PdmObject ContextPdmObj,
            string ContextStr)
        {
            Item MethodItem =
                ArasUtilObj.CreateMethodItem(MethodName);

            Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal (" + ContextStr + ") -> attributes to pass:", true);

            Item ResultItem;

            // Each scalar entry is written as a property with the dictionary key as the property
            // name, and each one is logged first.
            if (AttrsToPassToCustomMethodDict != null)
            {
                foreach (KeyValuePair<string, string> KeyValueEntry in AttrsToPassToCustomMethodDict)
                {
                    Log.WriteLine("'" + KeyValueEntry.Key + "' -> '" + KeyValueEntry.Value + "'", true);
                    MethodItem.setProperty(KeyValueEntry.Key, KeyValueEntry.Value);
                }
            }

            if (GenericInputPdmAttributes != null)
            {
                Item GenericInputPdmAttrItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, GenericInputPdmAttributes);
                MethodItem.setPropertyItem("InputPdmAttrs", GenericInputPdmAttrItem);
            }

            if (CadStdAttrs != null)
            {
                Item CadStdPropsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadStdAttrs);
                // The same CAD standard attributes are sent under "CatiaStdProps" or
                // "CadStdProps", depending on the session's CATIA flag, so the server method must
                // read the matching name.
                if (PdmSessionInfoObj.UseCatiaSpecificAttributes())
                {
                    MethodItem.setPropertyItem("CatiaStdProps", CadStdPropsItem);
                }
                else
                {
                    MethodItem.setPropertyItem("CadStdProps", CadStdPropsItem);
                }
            }

            if (UserDefCadAttrs != null)
            {
                Item CadUserDefPropsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, UserDefCadAttrs);
                MethodItem.setPropertyItem("CadUserDefProps", CadUserDefPropsItem);
            }

            if (PartDialogAttributes != null)
            {
                //refresh the part dialog attributes from the context object
                if (PdmSessionInfoObj.RefreshPartDlgAttrsDuringUpdate() && ContextPdmObj != null)
                {
                    RefreshPartCreateDialogWithContextPdmObject(ContextStr, Log, PartDialogAttributes, ContextPdmObj, ArasUtilObj);
                }

                Item PartDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, PartDialogAttributes);
                MethodItem.setPropertyItem("PartDialogAttrs", PartDialogAttrsItem);
            }

            // The context object is attached only when its InternalItem exists. A PdmObject
            // without an internal item is silently left out.
            if ((ContextPdmObj != null) && (ContextPdmObj.InternalItem != null))
            //maybe not existing as Arw item yet (i.e. no 'ContextActualItem' in PdmObject)
            {
                MethodItem.setPropertyItem("ContextObject", ContextPdmObj.InternalItem);
            }

            if (CadDocDialogAttributes != null)
            {
                Item CadDocDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadDocDialogAttributes);
                MethodItem.setPropertyItem("CadDocDialogAttrs", CadDocDialogAttrsItem);
            }

            if (MultiValueAttributes != null)
            {
                // Values are lists here, so a different helper is used than for the string-valued
                // dictionaries.
                Item MultiValueAttributesItem = ArasUtilObj.DialogStringListAttrsDictionaryToItem(InnovatorObj, MultiValueAttributes);
                MethodItem.setPropertyItem("MultiValueDialogAttrs", MultiValueAttributesItem);
            }

            // Written after the caller's dictionary, so a key with the configuration-property name
            // in AttrsToPassToCustomMethodDict is overwritten by the active configuration name.
            MethodItem.setProperty(PdmSessionInfoObj.PwbConfigurationItemNameStr, PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

            Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal -> before calling method -> '" + MethodName + "'", true);
            // The method runs on the server when the item is applied, and its result item passes
            // through CheckItem before it is returned.
            ResultItem = MethodItem.apply();

            ArasUtilObj.CheckItem(ResultItem);
            Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithDialogsInternal -> after calling method -> '" + MethodName + "'", true);

            return ResultItem;
        }


        /// <summary>
        /// A reduced variant of CallCustomServerMethodWithDialogsInternal: it sends only scalar
        /// properties plus the configuration name, and Log may be null, in which case nothing is
        /// logged.
        /// </summary>
        public Item CallCustomServerMethodWithInputDict(
            Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            TempFileWriter Log,
            ArasUtil ArasUtilObj,
            string MethodName,
            IDictionary<string, string> AttrsToPassToCustomMethodDict)
        {
            Item MethodItem =
                ArasUtilObj.CreateMethodItem(MethodName);

            if (Log != null)
            {
                Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> attributes to pass:", true);
            }

            Item ResultItem;

            if (AttrsToPassToCustomMethodDict != null)
            {
                foreach (KeyValuePair<string, string> KeyValueEntry in AttrsToPassToCustomMethodDict)
                {
                    if (Log != null)
                    {
                        Log.WriteLine("'" + KeyValueEntry.Key + "' -> '" + KeyValueEntry.Value + "'", true);
                    }
                    MethodItem.setProperty(KeyValueEntry.Key, KeyValueEntry.Value);
                }
            }

            if (Log != null)
            {
                Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> before calling method -> '" + MethodName + "'", true);
            }

            // Set after the caller's entries, so the active configuration name replaces any value
            // the caller sent under the same property name.
            MethodItem.setProperty(PdmSessionInfoObj.PwbConfigurationItemNameStr, PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);
            ResultItem = MethodItem.apply();

            ArasUtilObj.CheckItem(ResultItem);
            if (Log != null)
            {
                Log.WriteLine("PdmNodeUtil.CallCustomServerMethodWithInputDict -> after calling method -> '" + MethodName + "'", true);
            }

            return ResultItem;
        }


        /// <summary>
        /// Copies the context object's non-empty attribute values into the part dialog dictionary.
        /// It replaces values that differ and adds keys that are missing, and logs the dialog keys
        /// before and after.
        /// </summary>
        private void RefreshPartCreateDialogWithContextPdmObject(string ContextString, TempFileWriter Log, IDictionary<string, string> PartDialogAttributes, PdmObject ContextPdmObj, ArasUtil ArasUtilObj)
        {
            Log.WriteLine("", true);
            Log.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + ContextString + ") -> part create dialog before refresh (only string attributes):", true);

            // This listing shows the context object's value for each dialog key, not the dialog's
            // own value, and skips keys for which GetPdmAttrVal returns null.
            IEnumerator<KeyValuePair<string, string>> IEnum = PartDialogAttributes.GetEnumerator();
            while (IEnum.MoveNext())
            {
                KeyValuePair<string, string> CurrKVP = IEnum.Current;

                string PdmValue = ContextPdmObj.GetPdmAttrVal(CurrKVP.Key);
                if (PdmValue != null)
                {
                    Log.WriteLine("'" + CurrKVP.Key + "' / '" + PdmValue + "'", true);
                }
            }

            Log.WriteLine("", true);
            Log.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + ContextString + ") -> refreshing part create dialog attributes (only string attributes)", true);

            // Example: dialog {name:"old"} and context {name:"new", mass:"5"} give dialog
            // {name:"new", mass:"5"}. Context values that ArasUtilObj.IsNullOrEmpty reports as
            // empty never overwrite or add anything.
            foreach (KeyValuePair<string, PdmAttrValue> CurrKVP in ContextPdmObj.GetPdmAttributes())
            {
                string PdmAttributeName = CurrKVP.Key;
                string PdmAttributeValue = CurrKVP.Value.GetValue();
                if (!ArasUtilObj.IsNullOrEmpty(PdmAttributeValue))
                {
                    if (PartDialogAttributes.ContainsKey(PdmAttributeName))
                    {
                        string CurrentValue = PartDialogAttributes[PdmAttributeName];
                        if (!CurrentValue.Equals(PdmAttributeValue))
                        {
                            Log.WriteLine("replacing '" + PdmAttributeName + "': '" + CurrentValue + "' with '" + PdmAttributeValue + "'", true);
                            PartDialogAttributes[PdmAttributeName] = PdmAttributeValue;
                        }
                        else
                        {
                            Log.WriteLine("not changing  '" + PdmAttributeName + "' / '" + PdmAttributeValue + "'", true);
                        }
                    }
                    else
                    {
                        Log.WriteLine("adding '" + PdmAttributeName + "' / '" + PdmAttributeValue + "'", true);
                        // Keys that exist only on the context object are added, so the dialog
                        // dictionary can grow during the refresh.
                        PartDialogAttributes.Add(PdmAttributeName, PdmAttributeValue);
                    }
                }
            }

            Log.WriteLine("", true);
            Log.WriteLine("PdmNodeUtil.RefreshPartCreateDialogWithContextPdmObject(" + ContextString + ") -> part create dialog after  refresh (only string attributes):", true);

            // The enumerator is taken again after the merge, so the "after" listing includes any
            // keys that were added.
            IEnum = PartDialogAttributes.GetEnumerator();
            while (IEnum.MoveNext())
            {
                KeyValuePair<string, string> CurrKVP = IEnum.Current;

                string PdmValue = ContextPdmObj.GetPdmAttrVal(CurrKVP.Key);
                if (PdmValue != null)
                {
                    Log.WriteLine("'" + CurrKVP.Key + "' / '" + PdmValue + "'", true);
                }
            }
            Log.WriteLine("", true);
        }



        /// <summary>
        /// .
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="AutonameSourceName">The AutonameSourceName should be a code value that cannot appear in the Part Number code catalog</param>
        /// <param name="Classification"></param>
        /// <returns></returns>

         public AutonameResult GetAutonameValue(Innovator InnovatorObj, 
                                                PdmSessionInfo PdmSessionInfoObj, 
                                                TempFileWriter Log,
                                                string AutonameSourceName,
                                                string PdmClassToCreate,
                                                IDictionary<string, string> CadStdProps,
                                                IDictionary<string, string> CadUserDefProps,
                                                IDictionary<string, string> CadDocDialogAttributes,
                                                IDictionary<string, string> PartDialogAttributes,
                                                ArasUtil ArasUtilObj,
                                                ref IDictionary<string, string> OutputAutonameDict,
                                                PdmObject ContextPdmObj,
                                                 IDictionary<string, string> ReferenceAttrsDict = null
                                              )
        {
            // Gets the next autoname value, either by calling a server method named after
            // AutonameSourceName or from a sequence. The ArasUtil created here when none is passed
            // is given the log.
            if (ArasUtilObj == null)
            {
                ArasUtilObj = new ArasUtil(PdmSessionInfoObj,Log);
            }

            string ContextPdmObjStr = "null";
            string ContextObjItemType = "";
            string ContextObjItemNumber = "";
            string ContextObjId = "";
            string ContextObjFilename = "";
            string ContextObjPartNumberValue = "";
            string ContextObjPartNumberAttr = "";
            // Context values come from ContextPdmObj when one is given. Otherwise they come from
            // the "type", "item_number" and "id" keys of ReferenceAttrsDict. With neither, all
            // context properties are sent as empty strings.
            if (ContextPdmObj != null)
            {
                //The attributes for the filename or the PartNumber are optional.
                //Also, if the filename or the PartNumber are empty, we should also handle this
                if (PdmSessionInfoObj.IsCadFileType(ContextPdmObj.GetPdmClass()))
                {
                    ContextObjPartNumberAttr = PdmSessionInfoObj.GetCadFilePartNumberAttr();
                }
                else
                {
                    ContextObjPartNumberAttr = PdmSessionInfoObj.GetBomPartNumberAttr();
                }
                ContextObjPartNumberValue = ContextPdmObj.GetPdmAttrVal(ContextObjPartNumberAttr);

                ContextObjItemType = ContextPdmObj.InternalItem.getType();
                ContextObjId = ContextPdmObj.GetPdmAttrVal("id");
                ContextObjItemNumber = ContextPdmObj.GetPdmAttrVal("item_number");

                // Built only for a context object. When the values come from ReferenceAttrsDict,
                // the log still shows "null".
                ContextPdmObjStr = "'" + ContextObjItemType + "' / '" + ContextObjId + "' / '" + ContextObjItemNumber + "'";                
            }
            else if(ReferenceAttrsDict != null)
            {
                if (ReferenceAttrsDict.ContainsKey("type"))
                {
                    ContextObjItemType = ReferenceAttrsDict["type"];
                }
                if (ReferenceAttrsDict.ContainsKey("item_number"))
                {
                    ContextObjItemNumber = ReferenceAttrsDict["item_number"];
                }
                if (ReferenceAttrsDict.ContainsKey("id"))
                {
                    ContextObjId = ReferenceAttrsDict["id"];
                }
            }

            Log.WriteLine("PdmNodeUtil.GetAutonameValue -> ContextPdmObjStr:\"" + ContextPdmObjStr + "\"", true);

            // The part dialog is refreshed only when the session option is on and both a context
            // object and part dialog attributes exist. The refreshed values are then the ones sent
            // in server-method mode.
            if (PdmSessionInfoObj.RefreshPartDlgAttrsDuringUpdate() && (ContextPdmObj != null) && (PartDialogAttributes != null))
            {
                RefreshPartCreateDialogWithContextPdmObject("GetAutonameValue", Log, PartDialogAttributes, ContextPdmObj, ArasUtilObj);
            }

            string PdmMainClass = "";
            string PdmSubClass = "";
            GetPdmClassInformation(PdmClassToCreate, ref PdmMainClass, ref PdmSubClass);

            Log.WriteLine("GetAutonameValue (" + AutonameSourceName + ") -> '" + PdmMainClass + "'/'" + PdmSubClass + "'", true);
            LogDictionaryContent(Log, CadStdProps, PdmSessionInfoObj.GetStdPropsAttribute());
            LogDictionaryContent(Log, CadUserDefProps, PdmSessionInfoObj.GetUserDefPropsAttribute());
            LogDictionaryContent(Log, CadDocDialogAttributes, "CadDocDialogAttributes");
            LogDictionaryContent(Log, PartDialogAttributes, "PartDialogAttributes");

            AutonameResult AResult = new AutonameResult();

            // Server-method mode sends all context and dialog data to the method. Sequence mode
            // ignores all of it and uses only AutonameSourceName.
            if (PdmSessionInfoObj.UseServerMethodsForAutoname())
            {
                Log.WriteLine("GetAutonameValue -> calling method", true);

                // AutonameSourceName serves both as the method to call and as the "Autoname"
                // property value, so one method can serve several sources only if each source name
                // is itself a method name.
                Item MethodItem = ArasUtilObj.CreateMethodItem(AutonameSourceName);
                MethodItem.setProperty("Autoname", AutonameSourceName);
                MethodItem.setProperty("Type", PdmMainClass);
                MethodItem.setProperty("Classification", PdmSubClass);
                MethodItem.setProperty("UseBomPartStructure", PdmSessionInfoObj.UseBomPartStructure().ToString());
                MethodItem.setProperty("NonBomInBomMode", PdmSessionInfoObj.NonBomInBomMode.ToString());

                MethodItem.setProperty("CtxObjType", ContextObjItemType);
                MethodItem.setProperty("CtxObjId", ContextObjId);
                MethodItem.setProperty("CtxObjItemNumber", ContextObjItemNumber);
                // "Ctx" carries the context object's part-number value. It stays empty when the
                // context comes from ReferenceAttrsDict, because that path does not set it.
                MethodItem.setProperty("Ctx", ContextObjPartNumberValue);

                //Note: we could check if these attributes make sense for the part or cad file context object. But we do not.
                //Therefore these attributes are not needed in the Common package
                if (CadStdProps != null)
                {
                    Item CadStdPropsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadStdProps);
                    // The nested property name comes from the session getter, which is not
                    // necessarily the "CadStdProps"/"CatiaStdProps" naming used by
                    // CallCustomServerMethodWithDialogsInternal.
                    MethodItem.setPropertyItem(PdmSessionInfoObj.GetStdPropsAttribute(), CadStdPropsItem);
                    Log.WriteLine("Setting CadStdProps for Autoname: " + PdmSessionInfoObj.GetStdPropsAttribute(), true);
                }

                if (CadUserDefProps != null)
                {
                    Item CadUserDefPropsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadUserDefProps);
                    MethodItem.setPropertyItem(PdmSessionInfoObj.GetUserDefPropsAttribute(), CadUserDefPropsItem);
                    Log.WriteLine("Setting CadUserDefProps for Autoname: " + PdmSessionInfoObj.GetUserDefPropsAttribute(), true);
                }

                if (CadDocDialogAttributes != null)
                {
                    Item CadDocDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadDocDialogAttributes);
                    MethodItem.setPropertyItem("CadDocDialogAttrs", CadDocDialogAttrsItem);
                }
                if (PartDialogAttributes != null)
                {                    
                    Item PartDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, PartDialogAttributes);
                    MethodItem.setPropertyItem("PartDialogAttrs", PartDialogAttrsItem);
                }

                MethodItem.setProperty(PdmSessionInfoObj.PwbConfigurationItemNameStr, PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);
                MethodItem.setProperty("CadClient", PdmSessionInfoObj.GetCadClient());

                Item ResultItem = MethodItem.apply();
                ArasUtilObj.CheckItem(ResultItem);
                // The result is first checked and handed to the session's result processing. Only
                // then is it converted into the output dictionary, which replaces the caller's
                // OutputAutonameDict.
                PdmSessionInfoObj.ProcessCustomMethodResultItem(ResultItem);
                OutputAutonameDict = ArasUtilObj.CustomMethodOutputItemToDict(ResultItem);

                // "AutonameValue" is mandatory. A method that does not return it causes an
                // exception, even when it returns other entries.
                if (!OutputAutonameDict.ContainsKey("AutonameValue"))
                {
                    throw new PwbException("Problem with the autoname functionality: the method '" + AutonameSourceName + "' does not return the entry 'AutonameValue' !", "");
                }
                AResult.Itemnumber = OutputAutonameDict["AutonameValue"];
                // Example: a result of {AutonameValue:"X1", AutonameValueFilename:"F1"} gives item
                // number "X1". The filename is "F1" only when independent native file names are
                // enabled, and otherwise it is "X1" as well.
                AResult.Filename = AResult.Itemnumber;
                if (PdmSessionInfoObj.UseIndependentNativeFileName() && OutputAutonameDict.ContainsKey("AutonameValueFilename"))
                {
                    AResult.Filename = OutputAutonameDict["AutonameValueFilename"];
                }
                if (OutputAutonameDict.ContainsKey("LogLines"))
                {
                    Log.WriteLine("Log output from autoname server method: ===>", true);
                    // The method can return several log lines in one "LogLines" value, separated
                    // by '|'. Each piece is written as its own log line.
                    foreach (string LogStr in OutputAutonameDict["LogLines"].Split('|'))
                    {
                        Log.WriteLine(LogStr, true);
                    }
                    Log.WriteLine("<=== End of log output from autoname server method", true);
                }
            }
            else
            {
                Log.WriteLine("GetAutonameValue -> using sequence", true);

                // In sequence mode OutputAutonameDict is not touched, so it keeps whatever the
                // caller passed in.
                AResult.Itemnumber = ArasUtilObj.GetNextAutonameSequence(InnovatorObj, AutonameSourceName);
                AResult.Filename = AResult.Itemnumber;
            }

            Log.WriteLine("AutonameValues:'" + AResult.Itemnumber + "'/'" + AResult.Filename + "'", true);
            return AResult;
        }


        /// <summary>
        /// This method calls a custom servver method for each create/checkin.
        /// The method can be used to provide some server-based logic to reconnect documents to prevent
        /// cluttering the database with unused items.
        /// 
        /// The intended use case is to search for a file item with the same name as the file to check in/create
        /// the item for. If such a file item is found, this file item should be returned.
        /// 
        /// The method signature can be found in ArasUtil (and is therefore not duplicated here)
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="Log"></param>
        /// <param name="PdmClassToCreate"></param>
        /// <param name="CadStdProps"></param>
        /// <param name="CadDocDialogAttributes"></param>
        /// <param name="PartDialogAttributes"></param>
        /// <param name="ArasUtilObj"></param>
        /// <param name="ContextPdmObj"></param>
        /// <returns></returns>
        public Item GetReconnectedObject(
                                                Innovator InnovatorObj,
                                                PdmSessionInfo PdmSessionInfoObj,
                                                TempFileWriter Log,
                                                string PdmClassToCreate,
                                                IDictionary<string, string> CadStdProps,                                               
                                                IDictionary<string, string> CadDocDialogAttributes,
                                                IDictionary<string, string> PartDialogAttributes,
                                                ArasUtil ArasUtilObj
                                              )
        {
            // Asks a configured server method for an existing item to reuse instead of creating a
            // new one. A null or empty method name returns null before any logging or server call.
            if (ArasUtilObj == null)
            {
                ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
            }

            string ReconnectMethodName = PdmSessionInfoObj.GetReconnectAtUpdateMethod();

            if (string.IsNullOrEmpty(ReconnectMethodName))
            {
                return null;
            }

            string PdmMainClass = "";
            string PdmSubClass = "";
            GetPdmClassInformation(PdmClassToCreate, ref PdmMainClass, ref PdmSubClass);

            Log.WriteLine("PdmNodeUtil.GetReconnectedObject (" + ReconnectMethodName + ") -> '" + PdmMainClass + "'/'" + PdmSubClass + "'", true);
            LogDictionaryContent(Log, CadStdProps, PdmSessionInfoObj.GetStdPropsAttribute());
            LogDictionaryContent(Log, CadDocDialogAttributes, "CadDocDialogAttributes");
            LogDictionaryContent(Log, PartDialogAttributes, "PartDialogAttributes");

            Log.WriteLine("PdmNodeUtil.GetReconnectedObject -> calling method", true);

            Item MethodItem = ArasUtilObj.CreateMethodItem(ReconnectMethodName);
            MethodItem.setProperty("ReconnectAtUpdate", ReconnectMethodName);
            MethodItem.setProperty("Type", PdmMainClass);
            MethodItem.setProperty("Classification", PdmSubClass);

            //Not every implementaion of 'PdmSessionInfo' containes a method for obtaining the Configuration info,
            //therefore the try..catch here
            try
            {
                string PwbConfigurationName = PdmSessionInfoObj.GetPwbConfigItemName();
                if (PwbConfigurationName != null)
                {
                    MethodItem.setProperty(PdmSessionInfoObj.PwbConfigurationItemNameStr, PwbConfigurationName);
                }
            }
            catch (Exception Ex)
            {
                Log.WriteLine("PdmNodeUtil.GetReconnectedObject (" + ReconnectMethodName + ") -> caught exception: '" + Ex.Message + "'", true);
            }

            MethodItem.setProperty("UseBomPartStructure", PdmSessionInfoObj.UseBomPartStructure().ToString());
            MethodItem.setProperty("NonBomInBomMode", PdmSessionInfoObj.NonBomInBomMode.ToString());

            //Note: we could check if these attributes make sense for the part or cad file context object. But we do not.
            //Therefore these attributes are not needed in the Common package
            if (CadStdProps != null)
            {
                Item CadStdPropsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadStdProps);
                MethodItem.setPropertyItem(PdmSessionInfoObj.GetStdPropsAttribute(), CadStdPropsItem);
                // The log text says "Autoname", but this line is reached only during the reconnect
                // call.
                Log.WriteLine("Setting CadStdProps for Autoname: " + PdmSessionInfoObj.GetStdPropsAttribute(), true);
            }

            if (CadDocDialogAttributes != null)
            {
                Item CadDocDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadDocDialogAttributes);
                MethodItem.setPropertyItem("CadDocDialogAttrs", CadDocDialogAttrsItem);
            }
            if (PartDialogAttributes != null)
            {
                Item PartDialogAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, PartDialogAttributes);
                MethodItem.setPropertyItem("PartDialogAttrs", PartDialogAttrsItem);
            }

            // Set unconditionally and after the try block, so the active configuration name
            // replaces whatever value the try block wrote to the same property.
            MethodItem.setProperty(PdmSessionInfoObj.PwbConfigurationItemNameStr, PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

            // The result is returned without CheckItem, so an error item from the server method
            // reaches the caller as it is.
            return MethodItem.apply();
        }



        /// <summary>
        /// Reads the transformation matrix of an instance relation and appends it to a PwbInfo XML
        /// element as sixteen "v" child elements.
        /// </summary>
        public void AddPwbInfoTrafoMatrixAttrs(PdmSessionInfo PdmSessionInfoObj, bool UseBomPartStructure, string TrafoAttrName, Item InstanceRel, ref XmlElement PwbInfoXmlElement, ref XmlDocument XmlDoc)
        {
            Matrix TrafoMatrix = GetMatrixData(UseBomPartStructure, TrafoAttrName, InstanceRel);

            WriteMatrixDataToXml(PdmSessionInfoObj, TrafoMatrix, ref PwbInfoXmlElement, ref XmlDoc);
        }


        /// <summary>
        /// Same matrix as the XML overload, but the sixteen values go into a name → (value,
        /// direction) dictionary, where repeated names overwrite earlier entries.
        /// </summary>
        public void AddPwbInfoTrafoMatrixAttrs(PdmSessionInfo PdmSessionInfoObj, bool UseBomPartStructure, string TrafoAttrName, Item InstanceRel, ref IDictionary<string, KeyValuePair<string, string>> PwbInfoAttrHashtable)
        {
            Matrix TrafoMatrix = GetMatrixData(UseBomPartStructure, TrafoAttrName, InstanceRel);

            WriteMatrixDataToXml(PdmSessionInfoObj, TrafoMatrix, ref PwbInfoAttrHashtable);
        }


        /// <summary>
        /// A missing or blank matrix property yields a 4×4 identity matrix. Any other value is
        /// parsed by Matrix.ReadFromString, with UseBomPartStructure passed through to it.
        /// </summary>
        private static Matrix GetMatrixData(bool UseBomPartStructure, string TrafoAttrName, Item InstanceRel)
        {
            string TransformationMatrixString = InstanceRel.getProperty(TrafoAttrName);
            Matrix TrafoMatrix = new Matrix(4, 4);
            if ((TransformationMatrixString == null) ||
                (TransformationMatrixString.Trim().Length == 0))
            {
                MatrixUtil MatUtil = new MatrixUtil();
                TrafoMatrix = MatUtil.GetIdentity(4);
            }
            else
            {
                TrafoMatrix.ReadFromString(TransformationMatrixString, UseBomPartStructure);
            }

            return TrafoMatrix;
        }


        /// <summary>
        /// Writes the contents of a CAD matrix in ProductStructure ('SelObj') form to
        /// an XML element to be transferred as outputt to the Aras server side (i.e. as PlWBINFO...)
        /// </summary>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="CadTransformationMatrix"></param>
        /// <param name="PwbInfoXmlElement"></param>
        /// <param name="XmlDoc"></param>
        private void WriteMatrixDataToXml(PdmSessionInfo PdmSessionInfoObj, Matrix CadTransformationMatrix, ref IDictionary<string, KeyValuePair<string, string>> PwbInfoAttrHashtable)
        {
            //This attribute will have a different value depending on the CAD system - i.e. Conti or Catia
            string PwbTransformationMatrixDelPrefix = PdmSessionInfoObj.GetMatrixAttrName();
            // Writes the matrix row by row with 1-based indices in the names. For prefix P, cell
            // [0,0] becomes P11, cell [1,2] becomes P23, and cell [3,3] becomes P44, each with an
            // empty direction.
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    AddPwbInfoAttribute(PwbTransformationMatrixDelPrefix + (row + 1) + (col + 1), CadTransformationMatrix[row, col].ToString(), "", ref PwbInfoAttrHashtable);
                }
            }
        }


        /// <summary>
        /// Writes the contents of a CAD matrix in ProductStructure ('SelObj') form to
        /// an XML element to be transferred as outputt to the Aras server side (i.e. as PlWBINFO...)
        /// </summary>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="CadTransformationMatrix"></param>
        /// <param name="PwbInfoXmlElement"></param>
        /// <param name="XmlDoc"></param>
        private void WriteMatrixDataToXml(PdmSessionInfo PdmSessionInfoObj, Matrix CadTransformationMatrix, ref XmlElement PwbInfoXmlElement, ref XmlDocument XmlDoc)
        {
            //This attribute will have a different value depending on the CAD system - i.e. Conti or Catia
            string PwbTransformationMatrixDelPrefix = PdmSessionInfoObj.GetMatrixAttrName();
            // Same row-by-row naming as the dictionary overload: prefix plus 1-based row and
            // column, giving sixteen elements.
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    AddPwbInfoAttribute(PwbTransformationMatrixDelPrefix + (row + 1) + (col + 1), CadTransformationMatrix[row, col].ToString(), "", ref PwbInfoXmlElement, ref XmlDoc);
                }
            }
        }


        // Purpose of Method: Add PwbInfo
        // parameter: PwbInfoAttribute Name
        // parameter: PwbInfoAttribute value
        // parameter: PwbInfoAttribute Update Direction 
        //        (if not empty ("") then the attribute is used at Update for 
        //         Action: catpconvert and will be set on the created item. "From2Doc" turns the
        //         attribute from the drawing to the item.)
        public void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection, ref XmlElement PwbInfoXmlElement, ref XmlDocument XmlDoc)
        {
            // Produces <v name="Name" direction="UpdateDirection">Value</v> as the last child of
            // PwbInfoXmlElement, created in the document that owns it.
            XmlElement AttNode = XmlDoc.CreateElement("v");

            PwbInfoXmlElement.AppendChild(AttNode);

            AttNode.SetAttribute("name", Name);
            // The direction attribute is written only when UpdateDirection differs from the empty
            // string, so matrix entries, which pass "", carry no direction.
            if (UpdateDirection != String.Empty)
            {
                AttNode.SetAttribute("direction", UpdateDirection);
            }
            // A text node is used, so the XML writer escapes characters such as '<' or '&' in the
            // value.
            XmlText xText = XmlDoc.CreateTextNode(Value);
            AttNode.AppendChild(xText);
        }


        /// <summary>
        /// Stores the value and the direction as a pair under the attribute name. A second call
        /// with the same name replaces the earlier pair, so the last write wins.
        /// </summary>
        public void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection, ref IDictionary<string, KeyValuePair<string, string>> PwbInfoAttrHashtable)
        {
            KeyValuePair<string, string> ValueDirectionPair = new KeyValuePair<string, string>(Value, UpdateDirection);

            if (!PwbInfoAttrHashtable.ContainsKey(Name))
            {
                PwbInfoAttrHashtable.Add(Name, ValueDirectionPair);
            }
            else
            {
                PwbInfoAttrHashtable[Name] = ValueDirectionPair;
            }
        }


        /// <summary>
        /// Null-tolerant: a null dictionary logs "'label' -&gt; null" instead of throwing, and each
        /// entry is written on its own indented line.
        /// </summary>
        public void LogDictionaryContent(TempFileWriter Log, IDictionary<string, string> Dict, string LogString)
        {
            if (Dict == null)
            {
                Log.WriteLine("'" + LogString + "' -> null", true);
            }
            else
            {
                Log.WriteLine("'" + LogString + "':", true);

                IEnumerator<KeyValuePair<string, string>> IEnum = Dict.GetEnumerator();
                while (IEnum.MoveNext())
                {
                    KeyValuePair<string, string> CurrEntry = IEnum.Current;
                    Log.WriteLine("   '" + CurrEntry.Key + "'/'" + CurrEntry.Value + "'", true);
                }
            }
        }


        #region  Update Items

        //Note: This method is public, but the implementation of the specific item version must not use this method if it want to
        //      claim that the overriden standard PDM functionality is not used .

        public Item UpdateAttrs(Dictionary<string, string> Attrs, Item ItemToUpdate, TempFileWriter Log = null)
        {
            // Builds a new update request of the same type and id instead of changing
            // ItemToUpdate. Only the properties in Attrs are sent.
            Item SetSSvItemRequest = ItemToUpdate.getInnovator().newItem(ItemToUpdate.getType(), "update");

            SetSSvItemRequest.setID(ItemToUpdate.getID());

            foreach (var Attr in Attrs)
            {
                SetSSvItemRequest.setProperty(Attr.Key, Attr.Value);
            }

            if (Log != null)
            {
                Log.WriteLine("PdmNodeUtil.UpdateAttrs -> Request:" + SetSSvItemRequest.node.OuterXml + "'", true);
            }

            Item UpdatedItem = SetSSvItemRequest.apply();

            // On error the original, unmodified item is returned. The caller cannot tell failure
            // from success by the return value, and the error text appears only in the log when
            // one is given.
            if (UpdatedItem.isError())
            {
                if (Log != null)
                {
                    Log.WriteLine("PdmNodeUtil.UpdateAttrs -> UpdatedItem.isError:'" + UpdatedItem.getErrorString() + "'", true);
                }
                return ItemToUpdate;
            }
            else
            {
                return UpdatedItem;
            }
        }


        /// <summary>
        /// Changes the action on the caller's own item to "update" and sends the whole item with
        /// all the properties it carries.
        /// </summary>
        public Item UpdateItem(Item ItemToUpdate, TempFileWriter Log = null)
        {
            ItemToUpdate.setAction("update");

            if (Log != null)
            {
                Log.WriteLine("PdmNodeUtil.UpdateItem -> Request:" + ItemToUpdate.node.OuterXml + "'", true);
            }

            Item UpdatedItem = ItemToUpdate.apply();

            // Unlike UpdateAttrs, the error item itself is returned, so callers must check isError
            // on the result.
            if ((UpdatedItem.isError()) &&
                (Log != null))
            {
                Log.WriteLine("PdmNodeUtil.UpdateItem -> UpdatedItem.isError:'" + UpdatedItem.getErrorString() + "'", true);
            }

            return UpdatedItem;
        }
        #endregion
        #endregion
    }
}
