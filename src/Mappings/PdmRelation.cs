/*
 * Wraps one Aras relationship item as a node with a left end (the source item) and a right end
 * (the related item), each held as a PdmObject2. The first constructor can re-query the relation
 * to load both ends, and it records whether the source is at its latest generation; CurrentItem
 * later uses that flag to decide whether to look for the same link on the newest source.
 * AddSpecificAttributes and FinishAttributes turn the ends, expand mode and configuration context
 * into PWB attributes. LoadNode sends an AML update and returns a new PdmRelation built from the
 * result. Instance relations are kept both as a raw list and as a dictionary keyed by instance
 * name, and IsLockedByUser2 fills the dictionary lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Aras.IOM;
using Aras.Server.Security;

using CadSync;
using PdmActions;
using PwbServerAddin.Base;

using PwbArasCommon;

namespace Mappings
{
    /// <summary>
    /// Relation node that never allows editing, claiming, check-in or check-out, and that always
    /// reports itself as a new item.
    /// </summary>
    internal class PdmRelation : PdmNodeBase
    {
        /// <summary>
        /// Set through GetItemProperty and read through IsReleased; FinishAttributes writes it as
        /// PwbExpandMode when it is not empty.
        /// </summary>
        private string _PwbExpandMode;
        /// <summary>
        /// Set through GetStaticAttribute. FinishAttributes prefers it to the session source key,
        /// and IsLockedByUser2 passes it to ConfigFilterUtil.
        /// </summary>
        private string _ExpandedInConfigContext;
        /// <summary>
        /// Source item at its latest generation. The constructor fills it only when the source is
        /// not current; otherwise Supersedes fills it on first use.
        /// </summary>
        private Item _SourceObjectWithLatestGeneration;
        private HashSet<string> _ReferencedAttrNames;
        /// <summary>
        /// Set by SetSupersedes and read by Unlock. When it is not empty, FinishAttributes writes
        /// it as PwbAsSavedId and replaces PwbExpandMode.
        /// </summary>
        private string _PriorLatestTargetObj;

        /// <summary>
        /// True when the relation is seen from its source end. It chooses the end that GetItem
        /// deletes through and the end reported as Left/Class1 in AddSpecificAttributes.
        /// </summary>
        private bool _IsLeft;
        private PdmObject2 _LeftPdmObject;
        private PdmObject2 _RightPdmObject;
        /// <summary>
        /// Raw instance-relation items. It may be null. AddInstanceItem empties it, and
        /// BuildExpandMatrices then rebuilds it from the dictionary.
        /// </summary>
        private ICollection<Item> _InstanceRelations;

        /// <summary>
        /// Instance items keyed by instance name. Null means not loaded yet, and IsLockedByUser2
        /// loads it in that case.
        /// </summary>
        private IDictionary<string, Item> _InstanceRelationsDict;

        private IDictionary<string, string> _ProcessedContextConfigs;

        /// <summary>
        /// True when the source generation equals its latest generation. RefreshLockedByOther
        /// returns this flag, and CurrentItem then skips the newer-relation lookup.
        /// </summary>
        private bool _IsLeftLatestGeneration;

        /// <summary>
        /// With the default "*" selects and no session override, the passed item is used as is, so
        /// its source_id and related_id must already be property items.
        /// </summary>
        public PdmRelation(
          Innovator inn,
          PdmSessionInfo exptgt,
          Item item,
          bool isLeft,
           ref TempFileWriter outTempFW,
          string sourceitemProperties = "*",
          string relatedItemProperties = "*") :
          base(inn, exptgt, ref item, ref outTempFW)
        {
            ((ArasUtilities)this.GetArasUtil()).RequireItem(item, "PdmRelation.PdmRelation -> RelationItem", null);
            // A narrower select forces a re-query so that the ends carry the requested properties.
            // IsAlwaysQueryRelInCtr can also force it, but IsNeverQueryRelInCtr blocks the
            // re-query even when the other conditions ask for it.
            bool flag = sourceitemProperties != "*" || relatedItemProperties != "*" || exptgt.IsAlwaysQueryRelInCtr();
            Item input1 = (Item)null;
            if (flag && !exptgt.IsNeverQueryRelInCtr())
            {
                // Fetches the same relation id with only the requested properties of source_id and
                // related_id.
                Item input2 = inn.newItem(item.getType(), "get");
                input2.setID(item.getID());
                input2.setAttribute("select", "source_id(" + sourceitemProperties + "),related_id(" + relatedItemProperties + ")");
                input1 = input2.apply();
            }
            else
                input1 = item;
            ((ArasUtilities)this.GetArasUtil()).RequireItem(input1, "PdmRelation.PdmRelation -> SelectRelationResult", null);
            Item propertyItem1 = input1.getPropertyItem("source_id");
            ((ArasUtilities)this.GetArasUtil()).RequireItem(propertyItem1, "PdmRelation.PdmRelation -> ParentItem", null);
            // Only a current source reports its own generation as the latest one. Otherwise both
            // strings start empty, GetItemGenerationInfo fills them, and the source at its latest
            // generation is cached.
            string Generation = (string)null;
            string GenerationAmlString;
            if (propertyItem1.getProperty("is_current") == "1")
                Generation = propertyItem1.getProperty("generation");
            if (Generation != null)
            {
                GenerationAmlString = Generation;
            }
            else
            {
                Generation = GenerationAmlString = "";
                string AmlString;
                this._SourceObjectWithLatestGeneration = this.GetArasUtil().GetItemGenerationInfo(this.Innovator, propertyItem1.getType(), propertyItem1.getID(), ref Generation, ref GenerationAmlString, out AmlString);
            }
            // A current source gives two equal strings, so the flag is true. A source at
            // generation "3" whose latest generation is "5" gives false.
            this._IsLeftLatestGeneration = Generation == GenerationAmlString;
            this.LogWriter.WriteLine("PdmRelation.PdmRelation (Id:'" + item.getID() + "') -> left object:'" + Generation + "' / '" + GenerationAmlString + "'", true);
            PdmObject2 pdmObject1 = new PdmObject2(this.Innovator, this.GetSessionInfo(), ref propertyItem1, ref outTempFW);
            this._LeftPdmObject = pdmObject1;
            // related_id can be missing, which leaves _RightPdmObject null. AddSpecificAttributes
            // copes with a null right end.
            Item propertyItem2 = input1.getPropertyItem("related_id");
            if (propertyItem2 != null)
            {
                PdmObject2 pdmObject2 = new PdmObject2(this.Innovator, this.GetSessionInfo(), ref propertyItem2, ref outTempFW);
                this._RightPdmObject = pdmObject2;
            }
            this._IsLeft = isLeft;
        }


        /// <summary>
        /// Takes ends that are already built and runs no query. _IsLeftLatestGeneration stays
        /// false, so CurrentItem always runs its lookup for relations made this way.
        /// </summary>
        public PdmRelation(
          Innovator inn,
          PdmSessionInfo exptgt,
          PdmObject2 LeftPdmObj,
          Item item,
          PdmObject2 RightPdmObj,
          bool isLeft,
           ref TempFileWriter outTempFW) :
          base(inn, exptgt, ref item, ref outTempFW)
        {
            this._LeftPdmObject = LeftPdmObj;
            this._RightPdmObject = RightPdmObj;
            this._IsLeft = isLeft;
        }

        /// <summary>
        /// Returns the left end (source).
        /// </summary>
        public new PdmObject2 ClearAttributes()
        {
            return this._LeftPdmObject;
        }

        /// <summary>
        /// Returns the right end (related item). CurrentItem, GetItem and
        /// MoveToDifferentTargetObjGeneration all read the target through this method.
        /// </summary>
        public new PdmObject2 Lock()
        {
            return this._RightPdmObject;
        }

        public void SetRightObject(PdmObject2 RightPdmObj)
        {
            this._RightPdmObject = RightPdmObj;
        }


        /// <summary>
        /// Stores the id of an earlier relation or target; Unlock returns it.
        /// </summary>
        public new void SetSupersedes(string priorLatestTargetObj)
        {
            this._PriorLatestTargetObj = priorLatestTargetObj;
        }

        public new string Unlock()
        {
            return this._PriorLatestTargetObj;
        }

        /// <summary>
        /// The dictionary is rebuilt only when its size differs from the new list, so an equal-size
        /// list with other names keeps the old keys. A rebuild clears the old keys first.
        /// Null names are skipped, and for duplicate names the first item wins.
        /// </summary>
        public void SetInstanceItems(Item item, ICollection<Item> instanceItems)
        {
            base.SetItem(item);
            this._InstanceRelations = instanceItems;
            if (this._InstanceRelationsDict == null || this._InstanceRelationsDict.Count != instanceItems.Count)
            {
                if (this._InstanceRelationsDict == null)
                    this._InstanceRelationsDict = new Dictionary<string, Item>();
                this._InstanceRelationsDict.Clear();
                // The document-structure class keys entries by the CAD instance name attribute,
                // and every other class keys them by the GetCadDocInstanceRelation property.
                // BuildExpandMatrices makes the same choice.
                string propertyName = this.GetClassName().Equals(this.GetSessionInfo().GetDocStructMainClass()) ? this.GetSessionInfo().GetCadInstNameAttr() : this.GetSessionInfo().GetCadDocInstanceRelation();
                foreach (Item instanceItem in instanceItems)
                {
                    string key = instanceItem.getProperty(propertyName);
                    if (key != null && !this._InstanceRelationsDict.ContainsKey(key))
                        this._InstanceRelationsDict.Add(key, instanceItem);
                }
            }
            // Marks the node as changed; a successful LoadNode clears the flag.
            this.IsDirty = true;
        }

        /// <summary>
        /// These overrides report false for editing, claiming, check-in and check-out, and
        /// SetPersisted ignores its flag.
        /// </summary>
        public override bool IsEditable()
        {
            return false;
        }

        public override bool IsClaimable()
        {
            return false;
        }

        public override bool CanCheckIn()
        {
            return false;
        }

        public override void SetPersisted(bool flag)
        {
        }

        public override bool CanCheckOut()
        {
            return false;
        }

        /// <summary>
        /// Deletes the relation through its own end, with a new version when that end has
        /// versioning enabled (ClearAttributes).
        /// </summary>
        public override Item GetItem()
        {
            PdmObject2 pdmObj = (PdmObject2)null;
            if (this._IsLeft)
                pdmObj = this.ClearAttributes();
            else
                pdmObj = this.Lock();
            // Id and type come from the wrapped relation item, not from the end used to delete it.
            string id = base.CurrentItem().getID();
            string type = base.CurrentItem().getType();
            ArasUtil.VersionMode mode = pdmObj.ClearAttributes() ? ArasUtil.VersionMode.NewVersion : ArasUtil.VersionMode.KeepVersion;
            return pdmObj.DeleteRelation2(id, type, mode);
        }

        protected override void InitializeAttributes()
        {
            // Configuration name used for relation nodes.
            this.ConfigName = "r";
        }

        /// <summary>
        /// Returns this node when the source is already at its latest generation. Otherwise it
        /// searches the latest source (Supersedes) for a relation of the same type to the same
        /// right item id. A match comes back as a new PdmRelation, and callers must use that return
        /// value.
        /// </summary>
        public new PdmRelation CurrentItem()
        {
            if (this.RefreshLockedByOther())
                return this;
            // The cast calls PdmNodeBase.CurrentItem, which returns the right end's Item; its id
            // is the key used to match the relation on the newer source.
            string id = ((PdmNodeBase)this.Lock()).CurrentItem().getID();
            ExpandUtil expandUtil = new ExpandUtil(this.ArasHelper);
            Item foundRelation = (Item)null;
            Item foundRelatedItem = (Item)null;
            if (expandUtil.TryFindRelatedItem(this.Innovator, this.Supersedes().getID(), base.CurrentItem().getType(), id, ref foundRelation, ref foundRelatedItem))
            {
                this.LogWriter.WriteLine("PdmRelation.GetLatestRelation -> retrieved current left object", true);
                return new PdmRelation(this.Innovator, this.SessionInfo, foundRelation, true, ref this.LogWriter, "*", "*");
            }
            return this;
        }



        /// <summary>
        /// Left/Right/Class1/Class2 describe the near and far ends as chosen by _IsLeft, while the
        /// log's from/to are always source and related. For example, with _IsLeft false the Left
        /// attribute holds the right end's id and Class1 holds its class.
        /// </summary>
        protected override void AddSpecificAttributes()
        {
            PdmObject2 pdmObject1;
            PdmObject2 pdmObject2;
            if (this._IsLeft)
            {
                pdmObject1 = this._LeftPdmObject;
                pdmObject2 = this._RightPdmObject;
            }
            else
            {
                pdmObject1 = this._RightPdmObject;
                pdmObject2 = this._LeftPdmObject;
            }
            string str1 = "";
            Item masterItem1 = ((PdmNodeBase)this._LeftPdmObject).CurrentItem();
            if (masterItem1 != null)
                str1 = masterItem1.getID();
            string str2 = "";
            // The right end can be null after the first constructor; the null-conditional then
            // leaves str2 empty.
            Item masterItem2 = ((PdmNodeBase)this._RightPdmObject)?.CurrentItem();
            if (masterItem2 != null)
                str2 = masterItem2.getID();
            string str3 = "";
            string str4 = "";
            string str5 = "";
            // A missing end gives empty id, class and description attributes.
            if (pdmObject1 != null)
            {
                str3 = ((PdmNodeBase)pdmObject1).CurrentItem().getID();
                str4 = ((PdmNodeBase)pdmObject1).GetPdmClass();
                str5 = ((PdmNodeBase)pdmObject1).Describe();
            }
            string str6 = "";
            string str7 = "";
            string str8 = "";
            if (pdmObject2 != null)
            {
                str6 = ((PdmNodeBase)pdmObject2).CurrentItem().getID();
                str7 = ((PdmNodeBase)pdmObject2).GetPdmClass();
                str8 = ((PdmNodeBase)pdmObject2).Describe();
            }
            this.Log("PdmRelation.AddSpecificAttributes -> relation begin: from:'" + str1 + "' <-> " + "'" + base.CurrentItem().getID() + "' <-> " + "to:'" + str2 + "'");
            this.Log("PdmRelation.AddSpecificAttributes ->\t\t\t\t left:'" + str3 + "' <-> '" + base.CurrentItem().getID() + "' <-> right:'" + str6 + "' relation end");
            this.AddPdmAttribute("Class1", str4, false);
            this.AddPdmAttribute("Class2", str7, false);
            this.AddPdmAttribute("Left", str3, false);
            this.AddPdmAttribute("Right", str6, false);
            this.AddPdmAttribute("LeftIdName", str5, false);
            this.AddPdmAttribute("RightIdName", str8, false);
        }

        protected override void FinishAttributes()
        {
            // Writes the unit attribute with the fixed value "1.0".
            this.SetAttribute(this.GetSessionInfo().GetCadUnitPwbAttr(), "1.0");
            if (!this.ArasHelper.IsNullOrEmpty(this.IsReleased()))
                this.SetAttribute("PwbExpandMode", this.IsReleased());
            // For BOM structure classes, PwbExpandedInConfigContext is written even when empty:
            // the relation's own context is used first, then the session source key, then "".
            bool IsRelForVariantExpand = this.SessionInfo.IsBomStructureClass(this.GetClassName());
            if (IsRelForVariantExpand)
                this.LogWriter.WriteLine("PdmRelation.AddSpecificPwbInfoAttributes -> IsRelForVariantExpand:'" + IsRelForVariantExpand.ToString() + "', _PdmSessionInfoObj.CurrentExpandConfigurationContext:'" + this.SessionInfo.GetSourceSessionKey() + "', ExpandedInConfigurationContext:'" + this.ExpandedInConfigContext() + "'", true);
            string str = "";
            if (IsRelForVariantExpand)
            {
                if (!this.ArasHelper.IsNullOrEmpty(this.ExpandedInConfigContext()))
                    str = this.ExpandedInConfigContext();
                else if (!this.ArasHelper.IsNullOrEmpty(this.SessionInfo.GetSourceSessionKey()))
                    str = this.SessionInfo.GetSourceSessionKey();
                this.SetAttribute("PwbExpandedInConfigContext", str);
            }
            // For the document-structure class, with the session option on and an XML node
            // present, PwbAsSavedId is taken from the asSavedId attribute of related_id.
            if (this.GetClassName() == this.GetSessionInfo().GetDocStructMainClass() && this.SessionInfo.IsShowCadStructureExpandChildDocGenInfo() && base.CurrentItem().node != null)
            {
                string strValue = this.ClassifierLookup.GetSingleNodeValue(base.CurrentItem().node, "related_id/@asSavedId");
                if (!string.IsNullOrEmpty(strValue))
                    this.SetAttribute("PwbAsSavedId", strValue);
            }
            // Runs last so that a stored prior target replaces the PwbAsSavedId and PwbExpandMode
            // values set above.
            if (string.IsNullOrEmpty(this.Unlock()))
                return;
            this.SetAttribute("PwbAsSavedId", this.Unlock());
            this.SetAttribute("PwbExpandMode", this.SessionInfo.GetCadStructureExpandCurrentValue());
        }

        /// <summary>
        /// Wraps each element in braces and concatenates them: ["a","b"] gives "{a}{b}", and an
        /// empty list gives "". TrimEnd with an empty char array trims trailing whitespace.
        /// </summary>
        protected string JoinBraced(List<string> elements)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string element in elements)
                stringBuilder.Append("{" + element + "}");
            return stringBuilder.ToString().TrimEnd(new char[0]);
        }

        /// <summary>
        /// Builds a rows×cols matrix whose cells join the matching cells of every input in braces.
        /// Two inputs with "1" and "2" in a cell give "{1}{2}" there. An empty list leaves every
        /// cell "".
        /// </summary>
        protected Matrix2 CombineMatrices(
          List<Matrix2> elements,
          int rows,
          int cols)
        {
            Matrix2 pwbMatrix = new Matrix2(rows, cols);
            pwbMatrix.FillAll("");
            foreach (Matrix2 element in elements)
            {
                // An input whose RowCount() differs from rows or whose Rows() differs from cols
                // stops the merge with an ArgumentException.
                if (element.RowCount() != rows || element.Rows() != cols)
                    throw new ArgumentException("Operations not supported between these matrix sizes: Result = [" + rows.ToString() + "," + cols.ToString() + "] Input = [" + element.RowCount().ToString() + "," + element.Rows().ToString() + "]");
                for (int I = 0; I < rows; ++I)
                {
                    for (int J = 0; J < cols; ++J)
                        pwbMatrix.GetCell(I, J).Append("{" + element.GetCell(I, J).ToString() + "}");
                }
            }
            // Trims each finished cell and replaces it with a fresh StringBuilder.
            for (int I = 0; I < rows; ++I)
            {
                for (int J = 0; J < cols; ++J)
                    pwbMatrix.SetCell(I, J, new StringBuilder(pwbMatrix.GetCell(I, J).ToString().Trim()));
            }
            return pwbMatrix;
        }

        /// <summary>
        /// Sends one AML update for this relation and returns a new PdmRelation built from the
        /// result. transformedAttrs lists the keys actually sent. On an error result it returns
        /// this node unchanged, and IsDirty stays set.
        /// </summary>
        public override PdmNodeBase LoadNode(
          IDictionary<string, string> Attrs,
          out Item updateResult,
          out List<string> transformedAttrs,
          bool bLockForEdit = true,
          bool suppressEvents = false)
        {
            this.LogWriter.WriteLine("PdmRelation.UpdateAttributes -> " + this.GetClassName(), true);
            transformedAttrs = new List<string>();
            IDictionary<string, string> attrs;
            // With the session option on, only attributes that differ from the current values are
            // sent.
            if (this.SessionInfo.IsOnlyUpdateChangedAttributes())
                attrs = base.GetChangedAttributes(Attrs);
            else
                attrs = Attrs;
            Item input = this.Innovator.newItem(this.GetClassName(), "update");
            input.setID(base.CurrentItem().getID());
            foreach (KeyValuePair<string, string> attr in attrs)
            {
                input.setProperty(attr.Key, attr.Value);
                transformedAttrs.Add(attr.Key);
            }
            // Locks only when asked to and when the item is unlocked (lock status 0).
            if (bLockForEdit && base.CurrentItem().getLockStatus() == 0)
                base.Lock();
            this.LogWriter.WriteLine(" -> Request:" + input.node.OuterXml + "'", true);
            if (!suppressEvents)
            {
                updateResult = input.apply();
            }
            else
            {
                // With suppressEvents, the update runs under the "Super User" identity. The
                // finally block revokes it only if GrantIdentity reported assigning it, so a grant
                // that already existed is left in place.
                Identity byName = Identity.GetByName("Super User");
                bool isAssigned = this.ArasHelper.GrantIdentity(this.Innovator, byName);
                try
                {
                    updateResult = input.apply();
                }
                catch (Exception ex)
                {
                    this.LogWriter.WriteLine("PdmObject.UpdateAttributes -> exception: " + ex.Message, true);
                    this.LogWriter.WriteLine(ex.StackTrace, true);
                    throw;
                }
                finally
                {
                    if (isAssigned)
                        this.GetArasUtil().RevokeIdentity(this.Innovator, byName);
                }
            }
            if (updateResult.isError())
                return this;
            PdmRelation pdmRelation = new PdmRelation(this.Innovator, this.GetSessionInfo(), updateResult, this._IsLeft, ref this.LogWriter, "*", "*");
            // A different id in the result means the update made a new item. The cast calls
            // PdmNodeBase.SetSupersedes, not the one hidden in this class, so the new relation's
            // _PriorLatestTargetObj is not set here.
            if (base.CurrentItem().getID() != updateResult.getID())
                ((PdmNodeBase)pdmRelation).SetSupersedes(base.CurrentItem().getID());
            this.IsDirty = false;
            return pdmRelation;
        }

        /// <summary>
        /// Always reports true.
        /// </summary>
        public override bool IsNewItem()
        {
            return true;
        }

        public new bool RefreshLockedByOther()
        {
            return this._IsLeftLatestGeneration;
        }

        /// <summary>
        /// Loads and caches the source at its latest generation on first use by re-querying the
        /// relation with both ends. If the lookup gives null, that is only logged and null is
        /// returned, so callers such as CurrentItem must expect it.
        /// </summary>
        public new Item Supersedes()
        {
            if (this._SourceObjectWithLatestGeneration == null)
            {
                Item input = this.Innovator.newItem(base.CurrentItem().getType(), "get");
                input.setID(base.CurrentItem().getID());
                input.setAttribute("select", "source_id(*), related_id(*)");
                Item masterObj = input.apply();
                ((ArasUtilities)this.GetArasUtil()).RequireItem(masterObj, "PdmRelation.PdmRelation -> SelectRelationResult", null);
                Item propertyItem1 = masterObj.getPropertyItem("source_id");
                string Generation = "";
                string GenerationAmlString = "";
                string AmlString;
                this._SourceObjectWithLatestGeneration = this.GetArasUtil().GetItemGenerationInfo(this.Innovator, propertyItem1.getType(), propertyItem1.getID(), ref Generation, ref GenerationAmlString, out AmlString);
                this.LogWriter.WriteLine("PdmRelation.SourceObjectWithLatestGeneration -> AmlString:", true);
                this.LogWriter.WriteLine(AmlString, true);
            }
            if (this._SourceObjectWithLatestGeneration == null)
                this.LogWriter.WriteLine("PdmRelation.SourceObjectWithLatestGeneration -> _SourceObjectWithLatestGeneration == null !", true);
            return this._SourceObjectWithLatestGeneration;
        }

        /// <summary>
        /// Acts only for the document-structure and BOM part-structure classes. A filled dictionary
        /// is kept when bEmptyInstancenamePresent is true; in every other case the dictionary is
        /// dropped and reloaded through IsLockedByUser2.
        /// </summary>
        public new void DescribeDetailed(bool bEmptyInstancenamePresent)
        {
            if (this.GetClassName() != this.GetSessionInfo().GetDocStructMainClass() && this.GetClassName() != this.GetSessionInfo().GetBomPartStructMainClass())
                return;
            if (this._InstanceRelationsDict != null && this._InstanceRelationsDict.Count > 0 && bEmptyInstancenamePresent)
                return;
            if (this._InstanceRelationsDict != null)
                this._InstanceRelationsDict = (IDictionary<string, Item>)null;
            this.IsLockedByUser2();
        }

        /// <summary>
        /// Returns the instance dictionary and loads it on first use. For the document-structure
        /// class without CAD instances, it is replaced by an empty dictionary on every call, so
        /// entries added to it are lost at the next call.
        /// </summary>
        public new IDictionary<string, Item> IsLockedByUser2()
        {
            if (this.GetClassName().Equals(this.GetSessionInfo().GetDocStructMainClass()) && !this.GetSessionInfo().IsUseCadInstance())
                this._InstanceRelationsDict = new Dictionary<string, Item>();
            if (this._InstanceRelationsDict == null)
            {
                string InstanceListPropertyName = this.SessionInfo.GetCadDocInstanceRelation();
                string ItemNumPropName = this.SessionInfo.GetPdmBomInstanceClass();
                // Default names are (CadDocInstanceRelation, PdmBomInstanceClass); the
                // document-structure class uses (CadInstNameAttr, PdmCadInstanceClass), and the
                // part-to-CAD-document relation uses (CadInstNameAttr,
                // PartToCadDocInstanceRelation).
                if (this.GetClassName().Equals(this.GetSessionInfo().GetDocStructMainClass()))
                {
                    InstanceListPropertyName = this.SessionInfo.GetCadInstNameAttr();
                    ItemNumPropName = this.SessionInfo.GetPdmCadInstanceClass();
                }
                if (this.GetClassName().Equals(this.GetSessionInfo().GetPartToCadDocRelation()))
                {
                    InstanceListPropertyName = this.SessionInfo.GetCadInstNameAttr();
                    ItemNumPropName = this.SessionInfo.GetPartToCadDocInstanceRelation();
                }
                ConfigFilterUtil configFilterUtil = new ConfigFilterUtil(this.Innovator, this.SessionInfo, this.LogWriter);
                this._InstanceRelationsDict = configFilterUtil.GetInstanceItems(base.CurrentItem(), InstanceListPropertyName, ItemNumPropName, this.ExpandedInConfigContext());
            }
            return this._InstanceRelationsDict;
        }

        /// <summary>
        /// Removes the first list item whose GetCadDocInstanceRelation property equals the name;
        /// the dictionary is not touched. It returns true when nothing matched. itemsEmpty is true
        /// when the list is empty afterwards.
        /// </summary>
        public bool RemoveInstanceItem(string instancename, out bool itemsEmpty)
        {
            bool flag = true;
            itemsEmpty = false;
            string propertyName = this.GetSessionInfo().GetCadDocInstanceRelation();
            foreach (Item instanceRelation in this._InstanceRelations)
            {
                if (instanceRelation.getProperty(propertyName).Equals(instancename))
                {
                    flag = this._InstanceRelations.Remove(instanceRelation);
                    this.LogWriter.WriteLine("removed InstanceRel: " + instancename, true);
                    // Leaving the loop right after Remove is needed, because changing the
                    // collection inside foreach would make the next iteration throw.
                    break;
                }
            }
            if (this._InstanceRelations.Count == 0)
                itemsEmpty = true;
            return flag;
        }

        /// <summary>
        /// A name already in the dictionary is ignored. Otherwise the item is added, and a
        /// non-empty raw list is cleared so that BuildExpandMatrices rebuilds it from the
        /// dictionary.
        /// </summary>
        public void AddInstanceItem(string instancename, Item relItem)
        {
            if (this.IsLockedByUser2().ContainsKey(instancename))
                return;
            this.IsLockedByUser2().Add(instancename, relItem);
            if (this._InstanceRelations == null || this._InstanceRelations.Count<Item>() <= 0)
                return;
            this._InstanceRelations.Clear();
        }

        /// <summary>
        /// Same as RemoveInstanceItem, but it matches on the CAD instance name attribute.
        /// </summary>
        public bool RemoveInstanceItemByName(
          string itemnumber,
          out bool itemsEmpty)
        {
            bool flag = true;
            itemsEmpty = false;
            string numberPropertyName = this.GetSessionInfo().GetCadInstNameAttr();
            foreach (Item instanceRelation in this._InstanceRelations)
            {
                if (instanceRelation.getProperty(numberPropertyName).Equals(itemnumber))
                {
                    flag = this._InstanceRelations.Remove(instanceRelation);
                    this.LogWriter.WriteLine("removed InstanceRel: " + itemnumber, true);
                    break;
                }
            }
            if (this._InstanceRelations.Count == 0)
                itemsEmpty = true;
            return flag;
        }

        /// <summary>
        /// Returns the raw instance list, which may be null.
        /// </summary>
        public new ICollection<Item> Describe()
        {
            return this._InstanceRelations;
        }

        /// <summary>
        /// Returns one 4×4 transform per instance relation and appends the instance name for each
        /// to RelatedInstnames in the same order, using "" for a missing name. With no instances,
        /// only the relation's own transform is used, and only when it is not blank. Otherwise the
        /// result is empty.
        /// </summary>
        public List<Matrix2> BuildExpandMatrices(
          ref List<string> RelatedInstnames)
        {
            List<Matrix2> resultAmlList = new List<Matrix2>();
            if (this._InstanceRelations == null || this._InstanceRelations.Count == 0)
            {
                // An empty or null list is rebuilt from the dictionary, which may trigger the lazy
                // load in IsLockedByUser2.
                this._InstanceRelations = (ICollection<Item>)new List<Item>();
                foreach (KeyValuePair<string, Item> instanceRelationDict in this.IsLockedByUser2())
                    this._InstanceRelations.Add(instanceRelationDict.Value);
            }
            if (this.Describe().Count > 0)
            {
                string aslocmatrixproperty = this.GetSessionInfo().GetBomInstTrafoAttr();
                if (this.GetClassName() == this.GetSessionInfo().GetDocStructMainClass())
                    aslocmatrixproperty = this.GetSessionInfo().GetCadInstTrafoAttr();
                string instnameproperty = this.GetSessionInfo().GetCadDocInstanceRelation();
                if (this.GetClassName() == this.GetSessionInfo().GetDocStructMainClass())
                    instnameproperty = this.GetSessionInfo().GetCadInstNameAttr();
                foreach (Item instanceRelation in this.Describe())
                {
                    string Value = instanceRelation.getProperty(aslocmatrixproperty);
                    Matrix2 inMatrix = new Matrix2(4, 4);
                    // A blank transform gives the identity matrix, so the instance still yields
                    // one matrix and one name.
                    if (Value == null || Value.Trim().Length == 0)
                    {
                        TransformOps Unitary = new TransformOps();
                        inMatrix = Unitary.CreateIdentity(4);
                    }
                    else
                        inMatrix.ReadFromString(Value, this.SessionInfo.IsUseBomPartStructure());
                    string str = instanceRelation.getProperty(instnameproperty);
                    if (str == null)
                        str = "";
                    RelatedInstnames.Add(str);
                    resultAmlList.Add(inMatrix);
                }
            }
            else
            {
                string property = base.CurrentItem().getProperty(this.GetSessionInfo().GetDocStructTrafoAttr());
                Matrix2 inMatrix = new Matrix2(4, 4);
                if (property != null && property.Trim().Length != 0)
                {
                    inMatrix.ReadFromString(property, this.SessionInfo.IsUseBomPartStructure());
                    resultAmlList.Add(inMatrix);
                    string str = base.CurrentItem().getProperty(this.GetSessionInfo().GetDocStructInstanceNameAttr());
                    if (str == null)
                        str = "";
                    RelatedInstnames.Add(str);
                }
            }
            return resultAmlList;
        }

        /// <summary>
        /// Returns the instance names that identify this relation. For the document-structure class
        /// without CAD instances, it returns the relation's own instance name. Otherwise it uses
        /// the raw instance list, and if that is null or empty it uses the dictionary keys.
        /// </summary>
        public new List<string> GetIdentifyingAttributeValues()
        {
            List<string> From = new List<string>();
            if (!this.GetSessionInfo().IsUseCadInstance() && this.GetClassName() == this.GetSessionInfo().GetDocStructMainClass())
            {
                string property = base.CurrentItem().getProperty(this.GetSessionInfo().GetDocStructInstanceNameAttr());
                if (property == null)
                    property = "";
                From.Add(property);
            }
            else if (this.Describe() != null && this.Describe().Count > 0)
            {
                string numberPropertyName = this.GetSessionInfo().GetCadDocInstanceRelation();
                if (this.GetClassName() == this.GetSessionInfo().GetDocStructMainClass())
                    numberPropertyName = this.GetSessionInfo().GetCadInstNameAttr();
                foreach (Item instanceRelation in this.Describe())
                {
                    string str = instanceRelation.getProperty(numberPropertyName);
                    if (str == null)
                        str = "";
                    this.LogWriter.WriteLine("LocalInstancename: " + str, true);
                    From.Add(str);
                }
            }
            else if (this.IsLockedByUser2() != null && this.IsLockedByUser2().Count > 0)
                From = Enumerable.ToList<string>(this.IsLockedByUser2().Keys);
            return From;
        }

        /// <summary>
        /// Reads every item of the given type whose source_id is this relation and wraps each in a
        /// PdmObject2. A null result gives an empty list.
        /// </summary>
        public new IList<PdmObject2> DescribeByType(
          string InstanceRelationTypeName)
        {
            List<PdmObject2> relationFromDb = new List<PdmObject2>();
            Item input = this.Innovator.newItem(InstanceRelationTypeName, "get");
            input.setProperty("source_id", base.CurrentItem().getID());
            Item input1 = input.apply();
            if (input1 == null)
            {
                this.LogWriter.WriteLine("PdmRelation.InstanceRelationDict -> InstanceItems == null !", true);
                return relationFromDb;
            }
            int itemCount = input1.getItemCount();
            for (int index = 0; index < itemCount; ++index)
            {
                Item itemByIndex = input1.getItemByIndex(index);
                ((ArasUtilities)this.GetArasUtil()).RequireItem(itemByIndex);
                PdmObject2 pdmObject = new PdmObject2(this.Innovator, this.GetSessionInfo(), ref itemByIndex, ref this.LogWriter);
                relationFromDb.Add(pdmObject);
            }
            return relationFromDb;
        }

        /// <summary>
        /// Builds text such as "&lt;left&gt;(3/current) - &lt;rel&gt;id&lt;/rel&gt; -
        /// &lt;right&gt;(2/not-current)". With UseStructIds, the state part is replaced by the
        /// generation of the item that SetReadOnly(false) returns for each end.
        /// </summary>
        public new string GetClassPath(bool UseStructIds = false)
        {
            PdmObject2 pdmObj1 = this.ClearAttributes();
            PdmObject2 pdmObj2 = this.Lock();
            string generation1 = ((PdmNodeBase)pdmObj1).GetItemProperty("generation");
            string generation2 = ((PdmNodeBase)pdmObj2).GetItemProperty("generation");
            string isCurrent1 = ((PdmNodeBase)pdmObj1).GetItemProperty("is_current");
            string isCurrent2 = ((PdmNodeBase)pdmObj2).GetItemProperty("is_current");
            string state1 = isCurrent1 == "1" ? "current" : "not-current";
            string state2 = isCurrent2 == "1" ? "current" : "not-current";
            if (UseStructIds)
            {
                PdmObject2 latestObj1 = pdmObj1.SetReadOnly(false);
                PdmObject2 latestObj2 = pdmObj2.SetReadOnly(false);
                state1 = ((PdmNodeBase)latestObj1).GetItemProperty("generation");
                state2 = ((PdmNodeBase)latestObj2).GetItemProperty("generation");
            }
            string str1 = "(" + generation1 + "/" + state1 + ")";
            string str2 = "(" + generation2 + "/" + state2 + ")";
            return ((PdmNodeBase)pdmObj1).DescribeDetailed(true) + str1 + " - <rel>" + base.CurrentItem().getID() + "</rel> - " + ((PdmNodeBase)pdmObj2).DescribeDetailed(true) + str2;
        }

        /// <summary>
        /// Points related_id at the new target's id through an AML update. A null argument takes
        /// the result of SetReadOnly(true) on the current right end. Failures are logged and
        /// rethrown.
        /// </summary>
        public Item MoveToDifferentTargetObjGeneration(PdmObject2 NewTargetPdmObj)
        {
            PdmObject2 pdmObj = NewTargetPdmObj;
            if (pdmObj == null)
            {
                this.LogWriter.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> NewTargetPdmObj == null -> taking latest target PDM object", true);
                pdmObj = this.Lock().SetReadOnly(true);
            }
            string id = ((PdmNodeBase)pdmObj).CurrentItem().getID();
            this.LogWriter.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> (MoveSingleQtyCadStructureRel) moving from '" + ((PdmNodeBase)this.Lock()).CurrentItem().getID() + "' to '" + id + "'", true);
            Item input = this.Innovator.newItem(base.CurrentItem().getType(), "update");
            input.setID(base.CurrentItem().getID());
            input.setProperty("related_id", id);
            this.LogWriter.WriteLine(input.ToString(), true);
            this.LogWriter.WriteLine("", true);
            Item masterObjUpd = (Item)null;
            try
            {
                masterObjUpd = input.apply();
                this.ArasHelper.RequireItem(masterObjUpd);
            }
            catch (Exception ex)
            {
                this.LogWriter.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> caught exception:'" + ex.Message + "'", true);
                this.LogWriter.WriteLine(ex.StackTrace, true);
                throw;
            }
            return masterObjUpd;
        }

        /// <summary>
        /// Forbids editing when the left end's is_current is present and not "1"; in every other
        /// case the incoming result is returned unchanged.
        /// </summary>
        protected override bool AdjustEditAllowed(bool result)
        {
            PdmObject2 leftPdmObj = this.ClearAttributes();
            if (leftPdmObj != null && ((PdmNodeBase)leftPdmObj).CurrentItem() != null)
            {
                string property = ((PdmNodeBase)leftPdmObj).CurrentItem().getProperty("is_current");
                if (!string.IsNullOrEmpty(property) && property != "1")
                    result = false;
            }
            return result;
        }

        /// <summary>
        /// The accessor pairs below store and return plain fields with no checks:
        /// IsReleased/GetItemProperty, ExpandedInConfigContext/GetStaticAttribute,
        /// PrintAttributes/PropertyNames and GetAttributes/GetChangedAttributes.
        /// </summary>
        public new string IsReleased()
        {
            return this._PwbExpandMode;
        }

        public new void GetItemProperty(string pwbExpandMode)
        {
            this._PwbExpandMode = pwbExpandMode;
        }

        public string ExpandedInConfigContext()
        {
            return this._ExpandedInConfigContext;
        }

        public new void GetStaticAttribute(string expandedInConfigContext)
        {
            this._ExpandedInConfigContext = expandedInConfigContext;
        }

        public new HashSet<string> PrintAttributes()
        {
            return this._ReferencedAttrNames;
        }

        public void PropertyNames(HashSet<string> referencedAttrNames)
        {
            this._ReferencedAttrNames = referencedAttrNames;
        }

        public new IDictionary<string, string> GetAttributes()
        {
            return this._ProcessedContextConfigs;
        }

        public new void GetChangedAttributes(IDictionary<string, string> processedContextConfigs)
        {
            this._ProcessedContextConfigs = processedContextConfigs;
        }
    }
}
