using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PwbServerAddin.BomConfig;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// class representing a Relationship
    /// </summary>
    class PdmRelation: PdmNode
    {
        /// <summary>
        /// internal class member for storing instance data
        /// </summary>
        private ICollection<Aras.IOM.Item> _BomInstances;
        /// <summary>
        /// internal class member for storing the handle for accessing left and right object from outside
        /// the handles are evaluated in dependence of expand direction
        /// </summary>
        private PdmObject _SourcePdmObject;
        /// <summary>
        /// internal member handle for 'accessing' target object of relation
        /// </summary>
        private PdmObject _TargetPdmObject;

        private string _AsSavedTargetId;

        private string _ExpandMode;
        public string ExpandMode
        {
            get { return _ExpandMode; }
            set { _ExpandMode = value; }
        }

        private string _ExpandedInConfigurationContext;
        public string ExpandedInConfigurationContext
        {
            get { return _ExpandedInConfigurationContext; }
            set { _ExpandedInConfigurationContext = value; }
        }
        /// <summary>
        /// Filtered instance names in this relation
        /// </summary>
        private HashSet<string> _InstanceNamesAfterFiltering;
        public HashSet<string> InstanceNamesAfterFiltering
        {
            get { return _InstanceNamesAfterFiltering; }
            set { _InstanceNamesAfterFiltering = value; }
        }
        private bool _SourceObjectHasLatestGeneration;
        private Aras.IOM.Item _SourceObjectWithLatestGeneration;
        /// <summary>
        /// to store the relation between instance name and relation item
        /// </summary>
        private IDictionary<string, Aras.IOM.Item> _InstanceRelationDict;
        /// <summary>
        /// the origianl instance names
        /// </summary>
        private IDictionary<string, string> _OriginalInstanceNameDict;
        public IDictionary<string, string> OriginalInstanceNameDict
        {
            get { return _OriginalInstanceNameDict; }
            set { _OriginalInstanceNameDict = value; }
        }

        /// <summary>
        /// internal member indicating if expand is left to right or right to left
        /// </summary>
        private bool _IsLeftToRightExpand;
        /// <summary>
        /// constructor for relation item, gets 'fat' item from PLM server with extended information about parent and child object
        /// </summary>
        /// <param name="InnovatorObj">reference to Innovator session</param>
        /// <param name="RelationItem">IOM item (relation) for fat item retrieval from PLM DB</param>
        /// <param name="IsLeftToRightExpand">indicates if expand is left to right or right to left</param>
        /// <param name="sourceColumns">colums of expand 'parent' object retrieved in constructor</param>
        /// <param name="relatedColumns">colums of expand 'child' object retrieved in constructor</param>
        /// <param name="PdmSessionInfoObj">properties and session related parameters</param>
        /// <param name="Log">reference to log file handle</param>
        public PdmRelation(Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, Aras.IOM.Item RelationItem, Boolean IsLeftToRightExpand, ref PwbArasCommon.TempFileWriter Log, string sourceColumns = "*", string relatedColumns = "*") : base(InnovatorObj, PdmSessionInfoObj, ref RelationItem, ref Log)
        {
            _ArasUtilObj.CheckItem(RelationItem, "PdmRelation.PdmRelation -> RelationItem");
            // Any narrowed column list forces a fresh query, because the passed-in item may lack
            // the requested source and related properties.
            Boolean RefreshItem = (sourceColumns != "*" ||
                                   relatedColumns != "*");
            // alway select insted of relying on the edit context data!!
            if (PdmSessionInfoObj.AlwaysQueryRelInCtr())
            {
                RefreshItem = true;
            }
            // allow to omit children query for faster initial load
            if (PdmSessionInfoObj.NeverQueryRelInCtr())
            {
                RefreshItem = false;
            }
            Aras.IOM.Item SelectRelationResult;
            if (RefreshItem)
            {
                Aras.IOM.Item SelectRelationQuery = InnovatorObj.newItem(RelationItem.getType(), "get");
                SelectRelationQuery.setID(RelationItem.getID());
                // With the default "*" the select fetches every column of both ends, e.g.
                // "source_id(*),related_id(*)".
                SelectRelationQuery.setAttribute("select", "source_id(" + sourceColumns + "),related_id(" + relatedColumns + ")");
                SelectRelationResult = SelectRelationQuery.apply();
            }
            else
            {
                SelectRelationResult = RelationItem;
            }
            _ArasUtilObj.CheckItem(SelectRelationResult, "PdmRelation.PdmRelation -> SelectRelationResult");
            Aras.IOM.Item ParentItem = SelectRelationResult.getPropertyItem("source_id");
            _ArasUtilObj.CheckItem(ParentItem, "PdmRelation.PdmRelation -> ParentItem");
            string ActGeneration = null;
            string MaxGeneration = null;

            // A current parent's own generation is taken as the maximum, which saves a server
            // round trip. Only a non-current parent is looked up for its latest generation.
            if (ParentItem.getProperty("is_current") == "1")
            {
                ActGeneration = ParentItem.getProperty("generation");
            }
            if (ActGeneration != null)
            {
                MaxGeneration = ActGeneration;
            }
            else
            {
                // The generations start as empty strings and are filled by GetItemGenerationInfo
                // through ref. If the lookup fills neither, both stay "" and the source still
                // counts as latest.
                ActGeneration = "";
                MaxGeneration = "";
                string AmlString;
                _SourceObjectWithLatestGeneration = _ArasUtilObj.GetItemGenerationInfo(_Innovator, ParentItem.getType(), ParentItem.getID(), ref ActGeneration, ref MaxGeneration, out AmlString);
            }
            // Generations are compared as strings, so "3" and "03" would count as different.
            _SourceObjectHasLatestGeneration = (bool)(ActGeneration == MaxGeneration);
            _Log.WriteLine("PdmRelation.PdmRelation (Id:'" + RelationItem.getID() + "') -> left object:'" + ActGeneration + "' / '" + MaxGeneration + "'");
            PdmObject FromPdmObject = new PdmObject(_Innovator, GetSessionInfoObj(), ref ParentItem, ref Log);
            _SourcePdmObject = FromPdmObject;
            Aras.IOM.Item ChildItem = SelectRelationResult.getPropertyItem("related_id");
            // related_id can be missing, for example when the related item isn't readable. The
            // target then stays null and callers must check it.
            if (ChildItem != null)
            {
                PdmObject ToPdmObject = new PdmObject(_Innovator, GetSessionInfoObj(), ref ChildItem, ref Log);
                _TargetPdmObject = ToPdmObject;
            }
            _IsLeftToRightExpand = IsLeftToRightExpand;
        }
        /// <summary>
        /// internal constructor for building a 'relation' for a 'virtual' relation inside a relation (where multiple instances are representated by one occurence)
        /// </summary>
        /// <param name="InnovatorObj">reference to Innovator session</param>
        /// <param name="SourcePdmObject">object representing left component</param>
        /// <param name="TargetPdmObject">object representing right component</param>
        /// <param name="RelationItem">IOM item (relation) for fat item retrieval from PLM DB</param>
        /// <param name="IsLeftToRightExpand">indicates if expand is left to right or right to left</param>
        /// <param name="PdmSessionInfoObj">properties and session related parameters</param>
        /// <param name="Log">reference to log file handle</param>
        public PdmRelation(Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmObject SourcePdmObject, Aras.IOM.Item RelationItem, PdmObject TargetPdmObject, Boolean IsLeftToRightExpand, ref PwbArasCommon.TempFileWriter Log) : base(InnovatorObj, PdmSessionInfoObj, ref RelationItem, ref Log)
        {
            _SourcePdmObject = SourcePdmObject;
            _TargetPdmObject = TargetPdmObject;
            _IsLeftToRightExpand = IsLeftToRightExpand;
        }
        /// <summary>
        /// public class member for accessing left component object representation
        /// </summary>
        /// <returns>PdmObject referenced by left handle - the handle is adapted in dependency of expand direction</returns>
        public PdmObject GetSourcePdmObject()
        {
            return _SourcePdmObject;
        }
        /// <summary>
        /// public class member for accessing right component object representation
        /// </summary>
        /// <returns>PdmObject referenced by right handle - the handle is adapted in dependency of expand direction</returns>
        public PdmObject GetTargetPdmObject()
        {
            return _TargetPdmObject;
        }
        /// <summary>
        /// sets the right component object representation
        /// </summary>
        /// <param name="TargetPdmObject">object representing right component</param>
        public void SetTargetPdmObject(PdmObject TargetPdmObject)
        {
            _TargetPdmObject = TargetPdmObject;
        }

        public void SetAsSavedTargetId(string AsSavedTargetId)
        {
            _AsSavedTargetId = AsSavedTargetId;
        }

        public string GetAsSavedTargetId()
        {
            return (_AsSavedTargetId);
        }
        /// <summary>
        /// in case of expand with Bom relation query set configuration instance, the instances are handled in
        /// a dedicated instance properties, re-overwriting the instances for the 'as saved' item information 
        /// relation represetation 
        /// </summary>
        /// <param name="LoadedItem">refetched item, possibly with all instances</param>
        /// <param name="BomInstances">instances of the bom</param>
        public void SetLoadData(Aras.IOM.Item LoadedItem, ICollection<Aras.IOM.Item> BomInstances)
        {
            // The base load runs first so that the instance data set below is not reset by it.
            SetLoadData(LoadedItem);
            _BomInstances = BomInstances;
            // The dictionary is only rebuilt when its size differs from the new instance list. A
            // list of the same size with other names keeps the old entries.
            if (_InstanceRelationDict == null || _InstanceRelationDict.Count != BomInstances.Count)
            {
                if (_InstanceRelationDict == null)
                {
                    _InstanceRelationDict = new Dictionary<string, Aras.IOM.Item>();
                }
                _InstanceRelationDict.Clear();
                // CAD document structures key instances by the CAD instance name attribute, and
                // every other class uses the BOM one.
                string InstanceNameAttribute = GetPdmMainClass().Equals(GetSessionInfoObj().GetCadDocStructMainClass()) ? GetSessionInfoObj().GetCadInstNameAttr() : GetSessionInfoObj().GetBomInstNameAttr();
                foreach (Aras.IOM.Item Instance in BomInstances)
                {
                    string InstanceName = Instance.getProperty(InstanceNameAttribute);
                    // Instances without a name are skipped. For duplicate names the first instance
                    // wins.
                    if (InstanceName != null)
                    {
                        if (!_InstanceRelationDict.ContainsKey(InstanceName))
                        {
                            _InstanceRelationDict.Add(InstanceName, Instance);
                        }
                    }
                }
            }
            // This marks the node as loaded even when the dictionary was left untouched.
            _IsDataLoaded = true;
        }
        /// <summary>
        /// relations are never stardard parts
        /// </summary>
        /// <returns>always false</returns>
        public override bool IsStandardPart()
        {
            return (false);
        }
        /// <summary>
        /// relations are never family parts
        /// </summary>
        /// <returns>always false</returns>
        public override bool IsFamilyPart()
        {
            return(false);
        }
        /// <summary>
        /// relations are never family part templates
        /// </summary>
        /// <returns>always false</returns>
        public override bool IsFamilyTemplate()
        {
            return (false);
        }
        /// <summary>
        /// relations are never family part templates
        /// </summary>
        /// <param name="IsFamilyPart">information if node should represent family part structure (always false here)</param>
        public override void SetFamilyPartInfoFlag(bool IsFamilyPart)
        {
            ;
        } 
        /// <summary>
        /// relations are never template files
        /// </summary>
        /// <returns>always false</returns>
        public override bool IsTemplateFile()
        {
            return(false);
        }
        /// <summary>
        /// delete current relation
        /// </summary>
        /// <returns></returns>
        public override Aras.IOM.Item Delete()
        {
            PdmObject PdmObj = null;
            if (this._IsLeftToRightExpand)
            {
                PdmObj = GetSourcePdmObject();
            }
            else
            {
                PdmObj = GetTargetPdmObject();
            }
            string ItemId = InternalItem.getID();
            string PdmClass = InternalItem.getType();
            ArasUtil.Versioning Modeify = (Boolean)(PdmObj.IsVersioningEnabled()) ? ArasUtil.Versioning.NewGeneration : ArasUtil.Versioning.NoNewGeneration;
            return (PdmObj.DeleteRelation(ItemId, PdmClass, Modeify));
        }
        /// <summary>
        /// initialize XML tag for representing brick in PwbInformation
        /// </summary>
        protected override void InitXml()
        {
            _MainXmlTag = "r";
        }

        public PdmRelation GetLatestRelation()
        {
            // A source that is already at its latest generation needs no lookup, so this relation
            // is returned as it is.
            if (SourceObjectHasLatestGeneration)
            {
                return (this);
            }
            string Id = GetTargetPdmObject().InternalItem.getID();
            ExpandUtil BuiltInExpandObj = new ExpandUtil(_ArasUtilObj);
            Aras.IOM.Item SourceItem = null, RemainingRelation = null;
            // The relation of the same type is looked up from the latest source generation to the
            // same target id. This needs the target to be set.
            bool RelationFound = BuiltInExpandObj.GetRelatedObjectWithId(_Innovator, SourceObjectWithLatestGeneration.getID(), InternalItem.getType(), Id, ref SourceItem, ref RemainingRelation);
            PdmRelation LatestRelation = null;
            if (RelationFound)
            {
                _Log.WriteLine("PdmRelation.GetLatestRelation -> retrieved current left object");
                // The new relation is always built left-to-right, whatever direction this one was
                // expanded in.
                LatestRelation = new PdmRelation(_Innovator, _PdmSessionInfo, SourceItem, true, ref _Log);
            }
            else
            {
                // If the latest source generation no longer points to this target, the caller gets
                // this old relation back instead of null.
                LatestRelation = this;
            }
            return (LatestRelation);
        }
        /// <summary>
        /// method comprising all CAD structure specific attributes
        /// </summary>
        protected override void AddSpecificAttributes()
        {
            PdmObject SourcePdmObj, TargetPdmObj;
            // Left and right are swapped for right-to-left expands, so "Left" in the output is
            // always the structural parent from the client's point of view.
            if (_IsLeftToRightExpand)
            {
                SourcePdmObj = this._SourcePdmObject;
                TargetPdmObj = this._TargetPdmObject;
            }
            else
            {
                SourcePdmObj = this._TargetPdmObject;
                TargetPdmObj = this._SourcePdmObject;
            }

            string FromItemID = "";
            // From and To always use the stored handles, without swapping, and are only written to
            // the log. _SourcePdmObject must not be null here.
            Aras.IOM.Item FromItem = _SourcePdmObject.InternalItem;
            if (FromItem != null)
            {
                FromItemID = FromItem.getID();
            }
            string ToItemID = "";
            Aras.IOM.Item ToItem = null;
            if (_TargetPdmObject != null)
            {
                ToItem = _TargetPdmObject.InternalItem;
            }
            if (ToItem != null)
            {
                ToItemID = ToItem.getID();
            }

            string MasterItemId = "";
            string MasterPdmClass = "";
            string MasterPdmName = "";
            if (SourcePdmObj != null)
            {
                MasterItemId = SourcePdmObj.InternalItem.getID();
                MasterPdmClass = SourcePdmObj.GetPdmClass();
                MasterPdmName = SourcePdmObj.GetIdentifyingName();
            }
            string SlaveItemId = "";
            string SlavePdmClass = "";
            string SlavePdmName = "";
            if (TargetPdmObj != null)
            {
                SlaveItemId = TargetPdmObj.InternalItem.getID();
                SlavePdmClass = TargetPdmObj.GetPdmClass();
                SlavePdmName = TargetPdmObj.GetIdentifyingName();
            }
            Log("PdmRelation.AddSpecificAttributes -> relation begin: from:'" + FromItemID + "' <-> '" + InternalItem.getID() + "' <-> to:'" + ToItemID + "'");
            Log("PdmRelation.AddSpecificAttributes ->\t\t\t\t left:'" + MasterItemId + "' <-> '" + InternalItem.getID() + "' <-> right:'" + SlaveItemId + "' relation end");
            AddPdmAttribute("Class1", MasterPdmClass);
            AddPdmAttribute("Class2", SlavePdmClass);
            AddPdmAttribute("Left", MasterItemId);
            AddPdmAttribute("Right", SlaveItemId);
            AddPdmAttribute("LeftIdName", MasterPdmName);
            AddPdmAttribute("RightIdName", SlavePdmName);
        }
        /// <summary>
        /// method comprising all CAD structure specific attributes
        /// </summary>
        protected override void AddSpecificPwbInfoAttributes()
        {
            // The unit factor is always sent as "1.0" for relations.
            AddPwbInfoAttribute(GetSessionInfoObj().GetCadUnitPwbAttr(), "1.0");
            if (!_ArasUtilObj.IsNullOrEmpty(this.ExpandMode))
            {
                AddPwbInfoAttribute("PwbExpandMode", this.ExpandMode);
            }
            bool IsRelForVariantExpand = _PdmSessionInfo.IsReferenceRelationTypeForVariantExpand(GetPdmMainClass());
            if (IsRelForVariantExpand)
            {
                _Log.WriteLine("PdmRelation.AddSpecificPwbInfoAttributes -> IsRelForVariantExpand:'" + IsRelForVariantExpand.ToString() + "', _PdmSessionInfoObj.CurrentExpandConfigurationContext:'" + _PdmSessionInfo.CurrentExpandConfigurationContext + "', ExpandedInConfigurationContext:'" + ExpandedInConfigurationContext + "'");
            }
            string ConfigContext = "";
            // For variant expand relation types, the context the relation was expanded in wins
            // over the current session context. If neither is set, an empty value is still sent.
            if (IsRelForVariantExpand)
            {
                if (!_ArasUtilObj.IsNullOrEmpty(ExpandedInConfigurationContext))
                {
                    ConfigContext = ExpandedInConfigurationContext;
                }
                else if (!_ArasUtilObj.IsNullOrEmpty(_PdmSessionInfo.CurrentExpandConfigurationContext))
                {
                    ConfigContext = _PdmSessionInfo.CurrentExpandConfigurationContext;
                }
                AddPwbInfoAttribute("PwbExpandedInConfigContext", ConfigContext);
            }
            // The asSavedId XML attribute on related_id is only read for CAD document structures
            // when the session option asks for child generation info.
            if (GetPdmMainClass() == GetSessionInfoObj().GetCadDocStructMainClass() &&
               _PdmSessionInfo.ShowCadStrcExpResChildDocGenInfo() && InternalItem.node != null)
            {
                // set argument for editor expand to directly fetch newest related_id version (independent if source or related id is bound as Part ...='')
                string AsSavedId = this._XmlUtilObj.GetNodeValueByXPath(InternalItem.node, "related_id/@asSavedId");
                if (!String.IsNullOrEmpty(AsSavedId))
                {
                    AddPwbInfoAttribute("PwbAsSavedId", AsSavedId);
                }
            }
            // An explicit as-saved target id overrides any PwbAsSavedId set above, and also
            // replaces the expand mode with the session's current value.
            if (!String.IsNullOrEmpty(GetAsSavedTargetId()))
            {
                AddPwbInfoAttribute("PwbAsSavedId", GetAsSavedTargetId());
                AddPwbInfoAttribute("PwbExpandMode", _PdmSessionInfo.GetCadStructureExpandCurrentValue());
            }
        }
        /// <summary>
        /// builds a ";" separated string from given string list
        /// </summary>
        /// <param name="AttrList">attributes to combine to a multi quantity string</param>
        /// <returns>";" separted list or multi quantity definition</returns>
        protected string ToMultiQuantityString(List<string> AttrList)
        {
            // Each value is wrapped in braces with no separator between them, e.g. ["a","b"] gives
            // "{a}{b}". An empty list gives "".
            StringBuilder sb = new StringBuilder();
            foreach (string Attr in AttrList)
            {
                sb.Append("{" + Attr + "}");
            }
            return (sb.ToString().TrimEnd());
        }
        /// <summary>
        /// builds a new matrix of same size as single matrices where the entries are concatenated from the provided
        /// matrix list, elements are separated by ';'
        /// </summary>
        /// <param name="AttrList">attributes to combine to a multi quantity string</param>
        /// <param name="Rows">amount of rows of the single matrices, result is of the same size</param>
        /// <param name="Cols">amount of columns of the single matrices, result is of the same size</param>
        /// <returns>";" separted list or multi quantity definition</returns>
        protected Matrix ToMultiQuantityString(List<Matrix> AttrList, int Rows, int Cols)
        {
            Matrix MatrixBuilder = new Matrix(Rows, Cols);
            MatrixBuilder.Initialize("");
            foreach (Matrix MatSingle in AttrList)
            {
                // All inputs must match the requested size. One that doesn't throws before any
                // later matrix is added, leaving the partly built result unused.
                if (MatSingle.Rows != Rows || MatSingle.Cols != Cols)
                {
                    throw new ArgumentException("Operations not supported between these matrix sizes: Result = [" + Rows.ToString() + "," + Cols.ToString() + "] Input = [" + MatSingle.Rows.ToString() + "," + Cols.ToString() + "]");
                }
                for (int RowCount = 0; RowCount < Rows; RowCount++)
                {
                    for (int ColCount = 0; ColCount < Cols; ColCount++)
                    {
                        MatrixBuilder[RowCount, ColCount].Append("{" + MatSingle[RowCount, ColCount].ToString() + "}");
                    }
                }
            }
            for (int RowCount = 0; RowCount < Rows; RowCount++)
            {
                for (int ColCount = 0; ColCount < Cols; ColCount++)
                {
                    // Trimming happens once at the end, so spaces inside the concatenated values
                    // stay as they are.
                    MatrixBuilder[RowCount, ColCount] = new StringBuilder(MatrixBuilder[RowCount, ColCount].ToString().Trim());
                }
            }
            return (MatrixBuilder);
        }
        /// <summary>
        /// method to update all atts of a relation (if calc attribtes are set before)
        /// </summary>
        /// <param name="Attributes">attributes to be updated at AML json target</param>
        /// <param name="UpdatedItem">plm item representing updated relation</param>
        /// <param name="AttrsChanged">list of case sensitive attribute names that have been updated</param>
        /// <param name="GetLockIfNeeded">if PLM item is not locked, try to lock it</param>
        /// <param name="UpdateAsSuperUser">switch for super user access previleges</param>
        /// <returns>updated relation, or this relation if the update returned an error</returns>
        public override PdmNode UpdateAttributes(IDictionary<string, string> Attributes, out Aras.IOM.Item UpdatedItem, out List<string> AttrsChanged, Boolean GetLockIfNeeded = true, Boolean UpdateAsSuperUser = false)
        {
            _Log.WriteLine("PdmRelation.UpdateAttributes -> " + GetPdmMainClass());
            AttrsChanged = new List<string>();
            IDictionary<string, string> ChangedAttributes = null;
            // With the session option set, only attributes that differ from the current values are
            // sent. An empty result still sends an update that has only the id.
            if (_PdmSessionInfo.OnlyUpdateChangedAttributes())
            {
                ChangedAttributes = GetChangedAttributes(Attributes);
            }
            else
            {
                ChangedAttributes = Attributes;
            }
            Aras.IOM.Item ApplyRelationItem = _Innovator.newItem(GetPdmMainClass(), "update");
            ApplyRelationItem.setID(InternalItem.getID());
            foreach (KeyValuePair<string, string> kvp in ChangedAttributes)
            {
                ApplyRelationItem.setProperty(kvp.Key, kvp.Value);
                AttrsChanged.Add(kvp.Key);
            }
            // A lock is only taken when the item is unlocked (status 0). An item locked by another
            // user is left alone and the apply may fail.
            if (GetLockIfNeeded && InternalItem.getLockStatus() == 0)
            {
                BasicLock();
            }

            _Log.WriteLine(" -> Request:" + ApplyRelationItem.node.OuterXml + "'");
            if (!UpdateAsSuperUser)
            {
                UpdatedItem = ApplyRelationItem.apply();
            }
            else
            {
                // Super user rights are granted only for this one apply. The finally block revokes
                // them only when this call actually granted them, so a grant that was already
                // there is kept.
                Aras.Server.Security.Identity SuperuserIdentity = Aras.Server.Security.Identity.GetByName("Super User");
                bool IsGranted = _ArasUtilObj.GrantIdentity(_Innovator, SuperuserIdentity);
                try
                {
                    UpdatedItem = ApplyRelationItem.apply();
                }
                catch (Exception exc)
                {
                    _Log.WriteLine("PdmObject.UpdateAttributes -> exception: " + exc.Message);
                    _Log.WriteLine(exc.StackTrace);
                    throw;
                }
                finally
                {
                    if (IsGranted)
                    {
                        ArasUtilObj.RevokeIdentity(_Innovator, SuperuserIdentity);
                    }
                }
            }
            // On an error result the caller gets this unchanged relation, and UpdatedItem carries
            // the error.
            if (UpdatedItem.isError())
            {
                return (this);
            }
            PdmRelation RetPdmObject = new PdmRelation(_Innovator, GetSessionInfoObj(), UpdatedItem, _IsLeftToRightExpand, ref _Log);
            // A changed id means the server made a new version. PwbSupersedes lets the client
            // replace the old id.
            if (InternalItem.getID() != UpdatedItem.getID())
            {
                RetPdmObject.PwbSupersedes = InternalItem.getID();
            }
            // The old node is marked stale so its cached data is reloaded if it is used again.
            _IsDataLoaded = false;
            return (RetPdmObject);
        }

        public override bool IsRelation()
        {
            return true;
        }

        public bool SourceObjectHasLatestGeneration
        {
            get { return _SourceObjectHasLatestGeneration; }
        }

        public Aras.IOM.Item SourceObjectWithLatestGeneration
        {
            get
            {
                // The latest source is fetched once and cached. A lookup that fails stays null and
                // is retried on the next access.
                if (_SourceObjectWithLatestGeneration == null)
                {
                    // fetch this relation and mark source object as rejected for meta structure...
                    Aras.IOM.Item RelationItem = _Innovator.newItem(InternalItem.getType(), "get");
                    RelationItem.setID(InternalItem.getID());
                    RelationItem.setAttribute("select", "source_id(*), related_id(*)");
                    Aras.IOM.Item SelectRelationResult = RelationItem.apply();
                    _ArasUtilObj.CheckItem(SelectRelationResult, "PdmRelation.PdmRelation -> SelectRelationResult");
                    Aras.IOM.Item ParentItem = SelectRelationResult.getPropertyItem("source_id");
                    string ActGeneration = "";
                    string MaxGeneration = "";
                    string AmlString;
                    _SourceObjectWithLatestGeneration = _ArasUtilObj.GetItemGenerationInfo(_Innovator, ParentItem.getType(), ParentItem.getID(), ref ActGeneration, ref MaxGeneration, out AmlString);
                    _Log.WriteLine("PdmRelation.SourceObjectWithLatestGeneration -> AmlString:");
                    _Log.WriteLine(AmlString);
                }
                if (_SourceObjectWithLatestGeneration == null)
                {
                    _Log.WriteLine("PdmRelation.SourceObjectWithLatestGeneration -> _SourceObjectWithLatestGeneration == null !");
                }
                return _SourceObjectWithLatestGeneration;
            }
        }
        /// <summary>
        /// public refresh method to update list of BOM or CAD instances to current PLM DB state
        /// typically explcitly executed
        /// </summary>
        public void ReloadInstanceList(bool IgnoreInstanceReload)
        {
            // Only CAD document structures and BOM part structures have instance lists. Other
            // relation types are left untouched.
            if(GetPdmMainClass() != GetSessionInfoObj().GetCadDocStructMainClass() &&
               GetPdmMainClass() != GetSessionInfoObj().GetArasBomPartStructMainClass())
            {
                return;
            }
            // With IgnoreInstanceReload set, an already filled dictionary is kept. An empty one is
            // still reloaded.
            if (_InstanceRelationDict != null && _InstanceRelationDict.Count > 0 &&
                IgnoreInstanceReload)
            {
                return;
            }
            if (_InstanceRelationDict != null)
            {
                _InstanceRelationDict = null;
            }
            // re-init for other values
            var dummy = InstanceRelationDict; 
        }
        /// <summary>
        /// reads instances of a bom relation item 
        /// </summary>
        /// <returns>dictionary with of instance name and bom instance item</returns>
        public IDictionary<string, Aras.IOM.Item> InstanceRelationDict
        {
            get
            {
                // When CAD instances are turned off, CAD document structures always get a fresh
                // empty dictionary, and no server query is made.
                if (GetPdmMainClass().Equals(GetSessionInfoObj().GetCadDocStructMainClass()) && !GetSessionInfoObj().UseCadInstance())
                {
                    _InstanceRelationDict = new Dictionary<string, Aras.IOM.Item>();
                }
                if (_InstanceRelationDict == null)
                {
                    // The default is the BOM names and type. CAD document structures and
                    // part-to-CAD relations switch to the CAD instance name attribute with their
                    // own instance type. If both checks match, the later one wins.
                    string NameAttr = _PdmSessionInfo.GetBomInstNameAttr();
                    string InstanceType = _PdmSessionInfo.GetArasBomInstanceType();
                    if (GetPdmMainClass().Equals(GetSessionInfoObj().GetCadDocStructMainClass()))
                    {
                        NameAttr = _PdmSessionInfo.GetCadInstNameAttr();
                        InstanceType = _PdmSessionInfo.GetArasCadInstanceType();
                    }
                    if (GetPdmMainClass().Equals(GetSessionInfoObj().GetPartToCadDocRelation()))
                    {
                        NameAttr = _PdmSessionInfo.GetCadInstNameAttr();
                        InstanceType = _PdmSessionInfo.GetPartToCadDocInstanceRel();
                    }
                    ConfigFilterUtil ConfigFilterUtilObj = new ConfigFilterUtil(_Innovator, _PdmSessionInfo, _Log);
                    _InstanceRelationDict = ConfigFilterUtilObj.GetInstanceItems(InternalItem, NameAttr, InstanceType, ExpandedInConfigurationContext);
                }
                return (this._InstanceRelationDict);
            }
        }
        /// <summary>
        /// remove a single bom instance (bom relation with bom instance object) from list. 
        /// information about emptiness of bom item list will be provided as output
        /// </summary>
        /// <param name="Key">value of instance type attribute which will be used as key</param>
        /// <param name="isLast">information about emptiness of bom relations after removal of instance</param>
        /// <returns>removal success status</returns>
        public Boolean RemoveBomInstance(string Key, out Boolean isLast)
        {
            Boolean retVal = true;
            isLast = false;
            string InstanceNameAttr = GetSessionInfoObj().GetBomInstNameAttr();
            // This needs SetLoadData to have set _BomInstances first. Instances without the name
            // attribute would throw on Equals.
            foreach (Aras.IOM.Item ChildInstanceItem in _BomInstances)
            {
                if (ChildInstanceItem.getProperty(InstanceNameAttr).Equals(Key))
                {
                    // The loop breaks right after Remove, so changing the collection doesn't break
                    // the enumeration. Only the first match is removed.
                    retVal = _BomInstances.Remove(ChildInstanceItem);
                    _Log.WriteLine("removed InstanceRel: " + Key);
                    break;
                }
            }
            // isLast is true whenever the list ends up empty, even when the key was not found.
            if (_BomInstances.Count == 0)
            {
                isLast = true;
            }
            return (retVal);
        }
        /// <summary>
        /// add additional bom instance to list of instances changes represented in 'PwbInformation.InstanceRel'
        /// </summary>
        /// <param name="InstanceName">value of instance name attribute</param>
        /// <param name="InstanceRelation">instance bom item from DB query</param>
        public void AddInstance(string InstanceName, Aras.IOM.Item InstanceRelation) 
        {
            // The dictionary getter may query the server the first time. Duplicate names are
            // ignored.
            if (!InstanceRelationDict.ContainsKey(InstanceName))
            {
                InstanceRelationDict.Add(InstanceName, InstanceRelation);
                if (_BomInstances != null && _BomInstances.Count() > 0)
                {
                    // Clearing the loaded instance list makes GetLocalTransformations rebuild it
                    // from the dictionary, so the new instance is included.
                    _BomInstances.Clear();
                }
            }
        }
        /// <summary>
        /// remove a single cad instance (bom relation with bom instance object) from list. 
        /// information about emptiness of bom item list will be provided as output
        /// </summary>
        /// <param name="Key">value of instance type attribute which will be used as key</param>
        /// <param name="isLast">information about emptiness of bom relations after removal of instance</param>
        /// <returns>removal success status</returns>
        public Boolean RemoveCadInstance(string Key, out Boolean isLast)
        {
            Boolean retVal = true;
            isLast = false;
            string InstanceNameAttr = GetSessionInfoObj().GetCadInstNameAttr();
            foreach (Aras.IOM.Item ChildInstanceItem in _BomInstances)
            {
                if (ChildInstanceItem.getProperty(InstanceNameAttr).Equals(Key))
                {
                    retVal = _BomInstances.Remove(ChildInstanceItem);
                    _Log.WriteLine("removed InstanceRel: " + Key);
                    break;
                }
            }
            if (_BomInstances.Count == 0)
            {
                isLast = true;
            }
            return (retVal);
        }
        /// <summary>
        /// retrieve list of bom instance items
        /// </summary>
        public ICollection<Aras.IOM.Item> Instances
        {
            get
            {
                return(_BomInstances);
            }
        }
        /// <summary>
        /// method to derive transformation from a relation item; in case of bom items, the transformation is stored as bom instance attribute
        /// if no transformation is retrieved via bom instance attributes (this is set at BOMs derived from CADs)
        /// the transfromation is retrieve via docstructure relation attribute
        /// </summary>
        /// <returns>Transformation matrix either retrieved from bom instance or from levacy docstructure item attribute</returns>
        public List<Matrix> GetLocalTransformations(ref List<string> instanceNames)
        {
            List<Matrix> trafoList = new List<Matrix>();
            // With no loaded instances, the list is filled from the instance dictionary, which may
            // query the server.
            if (_BomInstances == null || _BomInstances.Count == 0)
            {
                _BomInstances = new List<Aras.IOM.Item>();
                foreach (KeyValuePair<string, Aras.IOM.Item> kvp in this.InstanceRelationDict)
                {
                    _BomInstances.Add(kvp.Value);
                }
            }
            // instanceNames and the returned list are appended in step, so index i of one matches
            // index i of the other. The caller's list is not cleared first.
            if (Instances.Count > 0)
            {
                string TrafoAttrName = GetSessionInfoObj().GetBomInstTrafoAttr();
                if (GetPdmMainClass() == GetSessionInfoObj().GetCadDocStructMainClass())
                {
                    TrafoAttrName = GetSessionInfoObj().GetCadInstTrafoAttr();
                }
                string InstanceNameAttrName = GetSessionInfoObj().GetBomInstNameAttr();
                if (GetPdmMainClass() == GetSessionInfoObj().GetCadDocStructMainClass())
                {
                    InstanceNameAttrName = GetSessionInfoObj().GetCadInstNameAttr();
                }
                foreach (Aras.IOM.Item BomInstance in Instances)
                {
                    string TrafoString = BomInstance.getProperty(TrafoAttrName);
                    Matrix TrafoMatrix = new Matrix(4,4);
                    // An instance with a missing or blank transformation gets the 4x4 identity, so
                    // every instance still gets a matrix.
                    if (TrafoString == null || TrafoString.Trim().Length == 0)
                    {
                        MatrixUtil MatrixUtilObj = new MatrixUtil();
                        TrafoMatrix = MatrixUtilObj.GetIdentity(4);
                    }
                    else
                    {
                        TrafoMatrix.ReadFromString(TrafoString, _PdmSessionInfo.UseBomPartStructure());
                    }
                    string InstanceName = BomInstance.getProperty(InstanceNameAttrName);
                    if (InstanceName == null)
                    {
                        InstanceName = "";
                    }
                    instanceNames.Add(InstanceName);
                    trafoList.Add(TrafoMatrix);
                }
            }
            else
            {
                // The document structure attribute is only used when no instances exist, and it
                // gives at most one matrix. If it is blank, both lists stay empty.
                string DocStructTrafoString = this.InternalItem.getProperty(GetSessionInfoObj().GetDocStructTrafoAttr());
                Matrix DocStructTrafoMatrix = new Matrix(4, 4);
                if (DocStructTrafoString != null && DocStructTrafoString.Trim().Length != 0)
                {
                    DocStructTrafoMatrix.ReadFromString(DocStructTrafoString, _PdmSessionInfo.UseBomPartStructure());
                    trafoList.Add(DocStructTrafoMatrix);
                    string docStructInstNames = this.InternalItem.getProperty(GetSessionInfoObj().GetDocStructInstanceNameAttr());
                    if (docStructInstNames == null)
                    {
                        docStructInstNames = "";
                    }
                    instanceNames.Add(docStructInstNames);
                }
            }
            return (trafoList);
        }
        /// <summary>
        /// retrieves the instance names of the relation, either from the docstructure relation attribute,
        /// from the instance items or from the instance dictionary
        /// </summary>
        /// <returns>list of local instance names</returns>
        public List<string> GetLocalInstancenames()
        {
            List<string> localInstanceNames = new List<string>();
            // The order of preference is: the single document structure attribute, then the loaded
            // instances, then the dictionary keys. An empty list is returned if none of them has
            // data.
            if(!GetSessionInfoObj().UseCadInstance() && GetPdmMainClass() == GetSessionInfoObj().GetCadDocStructMainClass())
            {
                // in case of PWB pure DocStructure, there is just one instance
                string DocStructInstancename = this.InternalItem.getProperty(GetSessionInfoObj().GetDocStructInstanceNameAttr());
                if (DocStructInstancename == null)
                {
                    DocStructInstancename = "";
                }
                localInstanceNames.Add(DocStructInstancename);
            }
            else if(Instances != null && Instances.Count > 0)
            {
                string InstanceNameAttrName = GetSessionInfoObj().GetBomInstNameAttr();
                if (GetPdmMainClass() == GetSessionInfoObj().GetCadDocStructMainClass())
                {
                    InstanceNameAttrName = GetSessionInfoObj().GetCadInstNameAttr();
                }
                foreach (Aras.IOM.Item BomInstance in Instances)
                {
                    string InstanceName = BomInstance.getProperty(InstanceNameAttrName);
                    if (InstanceName == null)
                    {
                        InstanceName = "";
                    }
                    this._Log.WriteLine("LocalInstancename: " + InstanceName);
                    localInstanceNames.Add(InstanceName);
                }
            }
            else if(InstanceRelationDict != null && InstanceRelationDict.Count > 0)
            {
                localInstanceNames = InstanceRelationDict.Keys.ToList();
            }
            return (localInstanceNames);
        }
        /// <summary>
        /// Every item of the given type whose source_id is this relation is wrapped as a PdmObject.
        /// </summary>
        public IList<PdmObject> GetValueObjectAttributeList(string AttrTypeName)
        {
            List<PdmObject> RetList = new List<PdmObject>();
            Aras.IOM.Item AttributeItem = _Innovator.newItem(AttrTypeName, "get");
            AttributeItem.setProperty("source_id", InternalItem.getID());
            AttributeItem = AttributeItem.apply();
            if (AttributeItem == null)
            {
                _Log.WriteLine("PdmRelation.InstanceRelationDict -> InstanceItems == null !");
                return (RetList);
            }
            int AttributeItemCount = AttributeItem.getItemCount();
            for (int AttributeCount = 0; AttributeCount < AttributeItemCount; AttributeCount++)
            {
                Aras.IOM.Item AtttributeItem = AttributeItem.getItemByIndex(AttributeCount);
                _ArasUtilObj.CheckItem(AtttributeItem);
                PdmObject AttributePdmObject = new PdmObject(_Innovator, GetSessionInfoObj(), ref AtttributeItem, ref _Log);
                RetList.Add(AttributePdmObject);
            }
            return (RetList);
        }
        /// <summary>
        /// builds an info string describing left object, relation and right object with generation and status
        /// </summary>
        /// <returns>info string of the related objects</returns>
        public string GetRelatedObjectsInfoString(bool NewestVersionInfo = false)
        {
            // Both ends must be set. A missing target throws here.
            PdmObject SourcePdmObject = GetSourcePdmObject();
            PdmObject TargetPdmObject = GetTargetPdmObject();
            string SourceGen = SourcePdmObject.GetPdmAttrVal("generation");
            string TargetGen = TargetPdmObject.GetPdmAttrVal("generation");
            string SourceStatus = SourcePdmObject.GetPdmAttrVal("is_current")=="1" ? "current": "not-current";
            string TargetStatus = TargetPdmObject.GetPdmAttrVal("is_current") == "1" ? "current": "not-current"; ;
            // With NewestVersionInfo set, the status part shows the latest generation instead of
            // "current"/"not-current", e.g. "(2/4)" means generation 2 with 4 as the latest.
            if (NewestVersionInfo)
            {
                PdmObject SourceLatest = SourcePdmObject.GetLatest(false);
                PdmObject TargetLatest = TargetPdmObject.GetLatest(false);
                SourceStatus = SourceLatest.GetPdmAttrVal("generation");
                TargetStatus = TargetLatest.GetPdmAttrVal("generation");
            }
            string SourceStatusBrace = "";
            string TargetStatusBrace = "";
            SourceStatusBrace = "(" + SourceGen + "/" + SourceStatus + ")";
            TargetStatusBrace = "(" + TargetGen + "/" + TargetStatus + ")";
            string InfoString = SourcePdmObject.GetIdentifyingName(true) 
                                + SourceStatusBrace 
                                + " - <rel>" + InternalItem.getID() + "</rel> - " 
                                + TargetPdmObject.GetIdentifyingName(true) 
                                + TargetStatusBrace;
            return (InfoString);
        }

        public Aras.IOM.Item MoveToDifferentTargetObjGeneration(PdmObject DiffGenPdmObj)
        {
            PdmObject NewTargetPdmObj = DiffGenPdmObj;
            // A null argument moves the relation to the latest generation of its current target.
            if (NewTargetPdmObj == null)
            {
                _Log.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> NewTargetPdmObj == null -> taking latest target PDM object");
                NewTargetPdmObj = GetTargetPdmObject().GetLatest(true);
            }
            string LatestRelTargetId = NewTargetPdmObj.InternalItem.getID();
            _Log.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> (MoveSingleQtyCadStructureRel) moving from '" + GetTargetPdmObject().InternalItem.getID() + "' to '" + LatestRelTargetId + "'");
            Aras.IOM.Item ApplyRelationItem = _Innovator.newItem(InternalItem.getType(), "update");
            ApplyRelationItem.setID(InternalItem.getID());
            // This repoints related_id on the existing relation row and does not create a new
            // relation.
            ApplyRelationItem.setProperty("related_id", LatestRelTargetId);
            _Log.WriteLine(ApplyRelationItem.ToString());
            _Log.WriteLine("");
            Aras.IOM.Item UpdatedRelationItem = null;
            try
            {
                UpdatedRelationItem = ApplyRelationItem.apply();
                _ArasUtilObj.CheckItem(UpdatedRelationItem);
            }
            catch (Exception exc)
            {
                _Log.WriteLine("PdmRelation.MoveToDifferentTargetObjGeneration -> caught exception:'" + exc.Message + "'");
                _Log.WriteLine(exc.StackTrace);
                throw;
            }
            return (UpdatedRelationItem);
        }

        protected override Boolean CheckEditAllowedInContext(Boolean IsEditAllowed)
        {
            // A relation whose parent is a non-current generation is read-only. A missing or empty
            // is_current flag leaves the incoming decision unchanged.
            PdmObject SourcePdmObject = GetSourcePdmObject();
            if (SourcePdmObject != null && SourcePdmObject.InternalItem != null)
            {
                string IsCurrent = SourcePdmObject.InternalItem.getProperty("is_current");
                if (!String.IsNullOrEmpty(IsCurrent) && IsCurrent != "1")
                {
                    IsEditAllowed = false;
                }
            }
            return (IsEditAllowed);
        }
    }
}
