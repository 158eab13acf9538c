/*
 * Turns request elements into the IDs of parts that exist on the server, and expands those parts
 * through their Part CAD relations. Each relation is passed to a caller-supplied handler that
 * fills the result dictionary. GetFilteredModels can also gather a bomChildren value per part.
 * GetFilteredCadDocsForParts uses that per-part dictionary to carry the value over to each CAD ID
 * linked to the part.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;
using Mappings;

namespace PdmActions
{
    internal class FilteredPartsCadAction : CadPartsActionBase
    {
        public FilteredPartsCadAction(Innovator innovator, ArasUtil arasUtil, TempFileWriter logWriter) : base(innovator, arasUtil, logWriter)
        { }

        /// <summary>
        /// Collects the IDs of the existing parts given by the elements and stores their BOM children information.
        /// </summary>
        public override List<string> GetFilteredModels(IList<XmlElement> elements, ref IDictionary<string, string> additionalInfo)
        {
            List<string> partIdList = new List<string>();
            foreach (XmlElement elemIdTypeAttr in elements)
            {
                string part_id = null;
                string part_type = null;
                this.ReadIdentity(elemIdTypeAttr, ref part_id, ref part_type);
                // Each element is checked against the server one at a time. A part that is not
                // found is only logged and skipped, so one bad element does not stop the others.
                if (this.Innovator.getItemById(part_type, part_id) != null)
                {
                    partIdList.Add(part_id);
                    if (additionalInfo != null)
                    {
                        // store additional attributes
                        string addAttrString = this.ReadBomChildren(elemIdTypeAttr);
                        if (addAttrString != null && addAttrString.Length > 0)
                        {
                            // With a standard Dictionary, a second element with the same part ID
                            // and a bomChildren value makes Add throw. The ID list itself accepts
                            // the repeat.
                            additionalInfo.Add(part_id, addAttrString);
                        }
                    }
                }
                else
                {
                    this.LogWriter.WriteLine("GetFilteredModelsForParts.PerformAction -> " + part_type + " with ID " + part_id + " does not exist.", true);
                }
            }

            // The method throws only when no element resolved to an existing part. A partly valid
            // request still returns the IDs it found.
            if (partIdList.Count == 0)
            {
                throw new PwbException("Object to be loaded does not exist.", "");
            }
            return partIdList;
        }

        /// <summary>
        /// Expands the given parts to their CAD documents and passes each part, CAD and part CAD item to the handler.
        /// </summary>
        public override IDictionary<string, PdmObject2> GetFilteredCadDocsForParts(List<string> partIds, bool expandOption, HashSet<string> filterIds, PartItemHandler handler, IDictionary<string, string> partInfoDict, out IDictionary<string, string> resultInfoDict, out int itemCount)
        {
            using (TraceScope trace = new TraceScope("PdmAction.GetFilteredCadDocsForParts", this.Config, true))
            {
                trace.WriteMessage("regular expand method start");
                // resultInfoDict is created only when the caller supplies per-part info. Otherwise
                // it stays null and the lookup below is skipped.
                if (partInfoDict != null)
                {
                    resultInfoDict = new Dictionary<string, string>();
                }
                else
                {
                    resultInfoDict = null;
                }

                IDictionary<string, PdmObject2> compListDict = new Dictionary<string, PdmObject2>();
                ExpandUtil itemProcessor = new ExpandUtil(this.Utility);
                Item result = itemProcessor.GetExpandPartCadRelations(this.Innovator, this.Config, partIds, expandOption, filterIds);
                this.Utility.RequireItem(result);

                // A negative count is reported as zero. The loop below also runs zero times in
                // that case, because its bound is the same raw count.
                itemCount = result.getItemCount() < 0 ? 0 : result.getItemCount();

                for (int i = 0; i < result.getItemCount(); i++)
                {
                    Item item = result.getItemByIndex(i);
                    string part_cad_id = item.getProperty("id");
                    string part_id = item.getProperty("source_id");
                    string cad_id = item.getProperty("expanded_id");

                    // Each relation row gives three IDs. The Part CAD, Part and CAD items are each
                    // fetched separately, and any missing one aborts the whole expansion through
                    // RequireItem.
                    Item partCad = this.Innovator.getItemById("Part CAD", part_cad_id);
                    this.Utility.RequireItem(partCad, "Object of type 'Part CAD' does not exist.", null);

                    Item part = this.Innovator.getItemById("Part", part_id);
                    this.Utility.RequireItem(part, "Object of type 'Part' does not exist.", null);

                    Item cad = this.Innovator.getItemById("CAD", cad_id);
                    this.Utility.RequireItem(cad, "Object of type 'CAD' does not exist.", null);

                    handler(ref part, ref cad, ref partCad, ref compListDict);

                    if (partInfoDict != null && resultInfoDict != null)
                    {
                        string key = null;
                        // If several parts link to the same CAD, the first relation processed
                        // wins. For example, if P1 maps to "a", P2 maps to "b", and both link C1,
                        // then C1 gets "a" when P1's row comes first.
                        if (partInfoDict.TryGetValue(part_id, out key) && !resultInfoDict.ContainsKey(cad_id))
                        {
                            resultInfoDict.Add(cad_id, key);
                        }
                    }
                }
                trace.WriteMessage("regular expand method end");

                return compListDict;
            }
        }
    }
}
