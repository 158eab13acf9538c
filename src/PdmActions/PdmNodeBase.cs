/*
 * Wraps one Aras Innovator item as a PDM node and turns its AML XML into two attribute
 * dictionaries. Attributes holds the item's own properties, and StaticAttributes holds the
 * computed "Pwb…" flags covering lock, edit, claim, generation and supersession.
 * BuildAttributeDictionary fills both in a fixed order. It clears them, copies properties from the
 * item's XML, lets the derived class add its own entries, sets the flags, and ends with
 * FinishAttributes. CreateRelation2 and DeleteRelation2 change relations on the server through the
 * Aras helper, log the AML, and turn failures into PwbResponseException messages that name both
 * sides. The class path comes from the item type and its "classification" property, and is
 * resolved once and cached.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using CadSync;
using PwbArasCommon;

namespace PdmActions
{
	internal abstract class PdmNodeBase
	{
		#region Private variables

		/// <summary>
		/// Only stored and returned here; BuildAttributeDictionary publishes it as "PwbSupersedes"
		/// when it is not null.
		/// </summary>
		private string supersedes;

		#endregion

		#region Protected variables

		protected Innovator Innovator;
		protected PdmSessionInfo SessionInfo; // Remark: PdmSessionInfo = PDM pendant to ArasSessionInfo
		protected TempFileWriter LogWriter;
		protected string ConfigName;
		/// <summary>
		/// Keyed by XML child element name, or by the null relation type when embedded items were
		/// collected. It is rebuilt from scratch by each BuildAttributeDictionary call.
		/// </summary>
		protected IDictionary<string, QueryResult> Attributes;
		/// <summary>
		/// Maps a name to a (value, extra) pair. SetAttribute writes here through AttributeMapper,
		/// so every "Pwb…" flag ends up in this dictionary rather than in Attributes.
		/// </summary>
		protected IDictionary<string, KeyValuePair<string, string>> StaticAttributes;

		/// <summary>
		/// These cache fields hold the class path parts. An empty CachedClassRoot means the path is
		/// not resolved yet. Nothing in this class clears them, so the path stays the one from the
		/// first resolution even after SetItem or Reload swap the item.
		/// </summary>
		protected string CachedPdmClass = string.Empty;
		protected string CachedClassRoot = string.Empty;
		protected string CachedClassSub = string.Empty;
		protected string CachedClassSuffix = string.Empty;
		protected PwbServerAddin.Base.ArasUtil ArasHelper;
		protected XmlUtils ClassifierLookup = new XmlUtils();
		protected PdmNodeUtil AttributeMapper = new PdmNodeUtil();
		protected ExpandUtil CustomHandler;

		/// <summary>
		/// The wrapped item. Lock, Unlock, SetItem and Reload replace it, and so can CreateRelation
		/// and DeleteRelation, which receive it by ref.
		/// </summary>
		private Item item;
		/// <summary>
		/// Set true by SetItem and reset to false after a successful relation create or delete, or
		/// after Reload. While it is true, RefreshItem skips ExpandElement.
		/// </summary>
		protected bool IsDirty;
		/// <summary>
		/// Updated only inside BuildAttributeDictionary, from lock status 2.
		/// </summary>
		protected bool IsLockedByOther;
		protected string Placeholder = "";
		protected bool IsReadOnly;

		/// <summary>
		/// Created lazily by GetChildren.
		/// </summary>
		private List<TypedMessage> messages;

		#endregion


		#region Abstract Methods

		public abstract Item GetItem();
		public abstract PdmNodeBase LoadNode(IDictionary<string, string> attributes, out Item loadedItem, out List<string> messageList, bool firstFlag = true, bool secondFlag = false);

		public abstract bool IsNewItem();
		public abstract bool IsEditable();
		public abstract bool IsClaimable();
		public abstract bool CanCheckIn();
		public abstract bool CanCheckOut();

		public abstract void SetPersisted(bool persisted);

		/// <summary>
		/// AddSpecificAttributes runs inside a try block in BuildAttributeDictionary,
		/// FinishAttributes runs last there, and AdjustEditAllowed is consulted only when edit was
		/// already allowed, so it can only change a true value.
		/// </summary>
		protected abstract void AddSpecificAttributes();
		protected abstract void FinishAttributes();
		protected abstract bool AdjustEditAllowed(bool isEditAllowed);

		#endregion


		/// <summary>
		/// Leaves Innovator, item and LogWriter unset, so methods that use them need the other
		/// constructors or later assignment. InitializeAttributes runs here, before any derived
		/// constructor body.
		/// </summary>
		public PdmNodeBase(PdmSessionInfo sessionInfo)
		{
			Attributes = new Dictionary<string, QueryResult>();
			StaticAttributes = new Dictionary<string, KeyValuePair<string, string>>();
			SessionInfo = sessionInfo;
			ArasHelper = new PwbServerAddin.Base.ArasUtil(sessionInfo);
			CustomHandler = new ExpandUtil(ArasHelper);
			InitializeAttributes();
		}

        /// <summary>
        /// Constructor.
        /// </summary>
        public PdmNodeBase(PdmNodeBase source, ref Item sourceItem) : this(source.Innovator, source.SessionInfo, ref sourceItem, ref source.LogWriter)
        {
	        // The chained constructor has already set SessionInfo and built ArasHelper and
	        // CustomHandler from the same session info. These lines replace them with fresh
	        // instances. The log writer is shared with the source node because it is passed by
	        // ref.
	        SessionInfo = source.SessionInfo;
	        ArasHelper = new PwbServerAddin.Base.ArasUtil(source.SessionInfo);
	        CustomHandler = new ExpandUtil(ArasHelper);
        }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <remarks>
		/// Second parameter cast to PDM_SessionInfo
		/// </remarks>
		public PdmNodeBase(Innovator innovator, PdmSessionInfo sessionInfo, ref Item newItem, ref TempFileWriter logWriter)
		{
			// ArasHelper must exist before the RequireItem call below goes through GetArasUtil.
			// Otherwise GetArasUtil would build one while LogWriter is still unset.
			ArasHelper = new PwbServerAddin.Base.ArasUtil(sessionInfo);
			CustomHandler = new ExpandUtil(ArasHelper);
            Innovator = innovator;
			SessionInfo = sessionInfo;
			((ArasUtilities) GetArasUtil()).RequireItem(newItem, "PdmNode.PdmNode(2) -> ItemObj", null);
			// Stored only after newItem has been passed to RequireItem. The ref parameter itself
			// is never reassigned.
			item = newItem;
            LogWriter = logWriter;

            // Created before InitializeAttributes runs at the end, so the derived override finds
            // both dictionaries non-null.
            Attributes = new Dictionary<string, QueryResult>();
            StaticAttributes = new Dictionary<string, KeyValuePair<string, string>>();

			InitializeAttributes();
		}


        /// <summary>
        /// Called from two of the base constructors, so fields assigned in a derived constructor
        /// body are not yet set when the override runs.
        /// </summary>
        protected abstract void InitializeAttributes();


        /// <summary>
        /// BuildAttributeDictionary calls this first so that each build starts from empty
        /// dictionaries.
        /// </summary>
        protected void ClearAttributes()
        {
	        Attributes.Clear();
	        StaticAttributes.Clear();
        }


        public virtual Item Lock()
        {
	        // The item returned by LockItem replaces the held one, so later CurrentItem calls and
	        // lock-status checks see the state after locking.
	        item = GetArasUtil().LockItem(Innovator, item);
	        ((ArasUtilities) GetArasUtil()).RequireItem(item);

	        return item;
        }

        public virtual Item Unlock()
        {
	        // Same as Lock: the held item becomes whatever UnlockItem returns.
	        item = GetArasUtil().UnlockItem(Innovator, item);
	        ((ArasUtilities) GetArasUtil()).RequireItem(item);

	        return item;
        }

		public Item CurrentItem()
        {
	        return item;
        }


        /// <summary>
        /// IsLockedByOther changes only when RefreshItem gets as far as BuildAttributeDictionary.
        /// With no item or no CustomHandler, the previous value is returned unchanged.
        /// </summary>
        public bool RefreshLockedByOther()
        {
            RefreshAttributes();

	        return IsLockedByOther;
        }

        public void SetItem(Item newItem)
        {
	        item = newItem;
	        ((ArasUtilities) GetArasUtil()).RequireItem(item);

	        // Marks the node dirty, so RefreshItem skips ExpandElement until a relation change or
	        // Reload clears the flag.
	        IsDirty = true;
        }


        public string Supersedes()
        {
	        return supersedes;
        }


        public void SetSupersedes(string value)
        {
	        supersedes = value;
        }


		/// <summary>
		/// Creates a relation from this item to rightItem. It first completes the attribute
		/// dictionary with defaults and an optional pre-processing hook, then lets the Aras helper
		/// build and apply it. A non-null attributes argument is changed in place.
		/// </summary>
		public Item CreateRelation2(Item rightItem, string relationType, IDictionary<string, string> attributes, PwbServerAddin.Base.ArasUtil.VersionMode versionMode, IDictionary<string, string> additionalValues = null, IDictionary<string, string> customValues = null, IDictionary<string, string> extraValues = null)
		{
			// Check if there are attributes to add (at least an empty Dictionary).
			if (attributes == null)
			{
				// An empty dictionary lets the Add calls below work when the caller passes null.
				attributes = new Dictionary<string, string>();
			}

			// A missing lock by this user is only logged and does not stop the creation.
			// IsLockedByUser2 throws when there is no item.
			if (!IsLockedByUser2())
			{
				int statusNum = -9999; // BEWARE: lock status may (not) exist -> -1 can be a legal lock status '(??)'
				if (CurrentItem() != null)
				{
					statusNum = CurrentItem().getLockStatus(); // De lock status van de source (left side) van de te maken relatie wordt uitgelezen
				}

				LogWriter.WriteLine("PdmNode.CreateRelation -> '" + Describe() + "': !IsLockedByUser() -> lock status is '" + statusNum + "'");
			}

            // Classification defaults differ by type. The doc structure class always gets the
            // configured sub class when the caller gave none, while the BOM part structure gets
            // one only when its configured sub class is non-empty.
            if (relationType == SessionInfo.GetDocStructMainClass() && !attributes.ContainsKey("classification")) { attributes.Add("classification", SessionInfo.GetDocStructSubClass()); }
            if (relationType == SessionInfo.GetBomPartStructMainClass() && (!string.IsNullOrEmpty(SessionInfo.GetBomPartStructSubClass()) && !attributes.ContainsKey("classification") )) { attributes.Add("classification", SessionInfo.GetBomPartStructSubClass()); }
            // These three relation types get the external owner attribute through Add. Callers
            // must not supply that key already, because Dictionary.Add throws on a duplicate key.
            if (relationType == SessionInfo.GetDocStructMainClass() || relationType == SessionInfo.GetPartToCadDocRelation() || relationType == SessionInfo.GetBomPartStructMainClass()) { attributes.Add(SessionInfo.GetExternalOwnerAttrName(), SessionInfo.GetExternalOwnerAttrValue()); }
			// The custom pre-processing runs only when relation-create attributes are configured,
			// and its result replaces the dictionary used from here on.
			if (SessionInfo.GetPreProcRelationCreateAttrs() != null)
			{
				attributes = PreProcessRelCreAttr(rightItem, relationType, attributes, additionalValues, customValues, extraValues);
			}

			// Stays null unless CreateRelation returns normally.
			Item CreatedRelation = null;

			// item is passed by ref, so the call can replace the held source item. The log line
			// after it reads the id and generation from the item as it is after the call.
			try
			{
				// Attributes of 'Part-BOM' can be changed at same time as create (tried, works also for 'quantity')
				// Good solution is available: tested successfully with:
				// - 'quantity'       (standard property) -> value is 'float'
				// - 'component_mass' (custom property)   -> value is 'string'
				CreatedRelation = GetArasUtil().CreateRelation(Innovator, ref item, rightItem, relationType, attributes, versionMode, SessionInfo.IsCreateDeleteRelsUpdSrcItem(), out var AmlString);

				LogWriter.WriteLine("PdmNode.CreateRelation -> created relation on '" + DescribeDetailed(true) + "'(" + CurrentItem().getID() + "/" + CurrentItem().getProperty("generation") + ") -> '" + relationType + "'/'" + item.getID() + "'");
				if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(AmlString)) { LogWriter.WriteLine("PdmNode.CreateRelation -> LogMsg:[" + AmlString + "]"); }

				((ArasUtilities) GetArasUtil()).RequireItem(CreatedRelation);
			}
			catch (Exception ex)
			{
				// Any exception in the try block ends up here, including one from logging or
				// RequireItem. It is rethrown as PwbResponseException with a message naming both
				// sides, and the original exception is kept as the inner exception.
				string innovatorError = ex.Message;
				string errMsg         = GetCreateRelationErrorString(ref rightItem, relationType, innovatorError);

				throw new Mappings.PwbResponseException(errMsg, ex);
			}

			// Cleared only on success, because an exception leaves this method before reaching it.
			IsDirty = false;

			return CreatedRelation;
		}

		/// <summary>
		/// Method 'PreProcessRelCreAttr' calls the external pre processing event implemented in the Aras VM's (if registered).
		/// </summary>
		IDictionary<string, string> PreProcessRelCreAttr(Item rightItem, string relationType, IDictionary<string, string> attributes, IDictionary<string, string> additionalValues, IDictionary<string, string> customValues, IDictionary<string, string> extraValues)
		{
			// Logs the dictionary before and after the custom method so its changes can be traced
			// in the log.
			LogWriter.WriteLine("PdmNode.PreProcessRelCreAttr -> 'Attributes' before calling custom method:");

			foreach (var Item in attributes) { LogWriter.WriteLine("'" + Item.Key + "' -> '" + Item.Value + "'"); }

			IDictionary<string, string> FinalAttributes = null;

			IDictionary<string, string> AdditionalAttributeDictionary = new Dictionary<string, string>();

			// Context handed to the custom method: the relation type and the type and id of both
			// ends. The right end is given as "-" for both values when rightItem is null.
			AdditionalAttributeDictionary.Add("Type"         , relationType);
			AdditionalAttributeDictionary.Add("LeftObjType"  , CurrentItem().getType());
			AdditionalAttributeDictionary.Add("LeftObjId"    , CurrentItem().getID());

			if (rightItem != null)
			{
				AdditionalAttributeDictionary.Add("RightObjType", rightItem.getType());
				AdditionalAttributeDictionary.Add("RightObjId"  , rightItem.getID());
			}
			else
			{
				AdditionalAttributeDictionary.Add("RightObjType", "-");
				AdditionalAttributeDictionary.Add("RightObjId"  , "-");
			}

            // Adding the additional passed in values to the AdditionalAttributeDictionary
            if (additionalValues != null)
            {
                // Caller values under an existing context key overwrite it, and the overwrite is
                // logged. An exception on one entry is logged and that entry is skipped, so the
                // remaining entries are still merged.
                foreach (var Item in additionalValues)
                {
                    try
                    {
                        if (AdditionalAttributeDictionary.ContainsKey(Item.Key))
                        {
                            string curVal = AdditionalAttributeDictionary[Item.Key];
                            LogWriter.WriteLine("PdmNode.PreProcessRelCreAttr -> overwriting the entry '" + Item.Key + "' from '" + curVal + "' to '" + Item.Value + "'");
                            AdditionalAttributeDictionary[Item.Key] = Item.Value;
                        }
                        else
                        {
                            AdditionalAttributeDictionary.Add(Item);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLine("PdmNode.PreProcessRelCreAttr -> caught exception:'" + ex.Message + "'");
                        LogWriter.WriteLine(ex.StackTrace);
                    }
                }
            }

            // The custom method returns its result through the out parameter FinalAttributes.
            AttributeMapper.CallPreProcRelCreAttrsMethod(SessionInfo, Innovator, LogWriter, attributes, out FinalAttributes, AdditionalAttributeDictionary, customValues, extraValues);

			// A null result keeps the incoming dictionary unchanged.
			if (FinalAttributes != null) { attributes = FinalAttributes; }

			LogWriter.WriteLine("PdmNode.PreProcessRelCreAttr -> 'Attributes' after calling custom method:");

			foreach (var Item in attributes) { LogWriter.WriteLine("'" + Item.Key + "' -> '" + Item.Value + "'"); }

			return attributes;
		}


		/// <summary>
		/// Builds a readable failure message, for example "Could not create relation of type 'T'
		/// between 'A' and 'B' (err)". The "between" part appears only when both descriptions are
		/// non-empty, and the Innovator error is always appended at the end.
		/// </summary>
		string GetCreateRelationErrorString(ref Item rightItem, string relationType, string innovatorError)
		{
			PdmNodeBase _rt = this;

			var Message = new System.Text.StringBuilder("Could not create relation of type '" + relationType + "'");

			try
			{
				var ObjectOne = "";

				// The left side is described only when this node is a Mappings.PdmObject2. For any
				// other node ObjectOne stays empty and the "between" part is dropped.
				if (this is Mappings.PdmObject2)
				{
					ObjectOne = ((PdmNodeBase)_rt).Describe();
				}

				var ObjectTwo = "";

				if (rightItem != null)
				{
					// Wraps the right item in a temporary PdmObject2 only to reuse Describe on it.
					var PdmNode           = new Mappings.PdmObject2(Innovator, GetSessionInfo(), ref rightItem, ref LogWriter);
					ObjectTwo = ((PdmNodeBase)PdmNode).Describe();
				}

				if (!ArasHelper.IsNullOrEmpty(ObjectOne) && !ArasHelper.IsNullOrEmpty(ObjectTwo)) { Message.Append(" between '" + ObjectOne + "' and '" + ObjectTwo + "'"); }
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine("PdmNode.GetCreateRelationErrorString -> caught error:'" + ex.Message + "'");
				LogWriter.WriteLine(ex.StackTrace);
			}

			Message.Append(" (" + innovatorError + ")");

			return Message.ToString();
		}


		/// <summary>
		/// Status 1 means locked by the current user, as noted at the lock status read in
		/// BuildAttributeDictionary. With no item this throws instead of returning false.
		/// </summary>
		public bool IsLockedByUser2()
		{
			if (CurrentItem() == null)
			{
				throw new Exception("PdmNode.IsLockedByUser -> InternalItem == null !");
			}

			// The Item is locked by this user (lock status 1)
			return CurrentItem().getLockStatus() == 1;
		}


		/// <summary>
		/// Short description without the class path suffix.
		/// </summary>
		public string Describe()
		{
			return DescribeDetailed(false);
		}


		public string DescribeDetailed(bool withConfig)
		{
			var className = GetClassName();

			return DescribeTypeValue(className, withConfig);
		}


		public string DescribeByType(string className)
		{
			return DescribeTypeValue(className, false);
		}


		/// <summary>
		/// Picks the property that names the item for its class. The part class uses the CAD part
		/// number attribute, and CAD or design table classes use the file part number attribute.
		/// "File" and the BOM part structure use keyed_name, and everything else uses name.
		/// </summary>
		public string DescribeTypeValue(string className, bool withConfig)
		{
			var Description = new System.Text.StringBuilder();

			if (className.Equals( GetSessionInfo().GetPdmPartClass() ) )
			{
				Description.Append(GetItemProperty(GetSessionInfo().GetCadPartNumberAttr()));
			}
			else if (GetSessionInfo().IsCadClass(className) || GetSessionInfo().IsDesignTableType(className))
			{
				Description.Append(GetItemProperty(GetSessionInfo().GetFilePartNumberAttr()));
			}
			else if (className.Equals("File") || className.Equals( SessionInfo.GetBomPartStructMainClass() ) )
			{
				Description.Append(GetItemProperty("keyed_name"));
			}
			else
			{
				Description.Append(GetItemProperty("name"));
			}

			// The appended pair comes from GetClassParts, which supplies the class root and class
			// sub, not item properties. A path that resolves to root "R" and sub "S" gives "
			// (R/S)".
			if (withConfig)
			{
				// Get Configuration ID (always) and Revision (maybe) of this Design Object.
				// A configuration ID (CID) is a unique, immutable number that specifies a design object.
				// Configuration ID technology provides a method to sufficiently identify a design file that has changed names
				// and/or location.

				var Cid = "";
				var Rev = "";

				GetClassParts(ref Cid, ref Rev);

				// An empty second part shows only the first, as " (R)".
				if (Rev != string.Empty)
				{
					Description.Append(" (" + Cid + "/" + Rev + ")");
				}
				else
				{
					Description.Append(" (" + Cid + ")");
				}
			}

			return Description.ToString();
		}


		/// <summary>
		/// Deletes a relation of this item by id, with the same logging and error wrapping as
		/// CreateRelation2. The item is passed by ref and may be replaced.
		/// </summary>
		public Item DeleteRelation2(string relationId, string relationType, PwbServerAddin.Base.ArasUtil.VersionMode versionMode)
		{
            // Initialised so the catch and finally blocks can log them even when DeleteRelation
            // fails before they are set.
            var AmlString      = "";
            var         LogMsg = "";
            Item        DeletedRelationship = null;

			try
			{
			    DeletedRelationship = GetArasUtil().DeleteRelation(Innovator, ref item, relationId, relationType, versionMode, SessionInfo.IsCreateDeleteRelsUpdSrcItem(), out AmlString, out LogMsg);

			    LogWriter.WriteLine("PdmNode.DeleteRelation -> AmlString:");
			    LogWriter.WriteLine(AmlString);
			    LogWriter.WriteLine("PdmNode.DeleteRelation -> deleted relation on '" + DescribeDetailed(true) + "'(" + CurrentItem().getID() + "/" + CurrentItem().getProperty("generation") + ") -> '" + relationType + "'/'" + relationId + "'");

			    ((ArasUtilities) GetArasUtil()).RequireItem(DeletedRelationship);
            }
			catch (Exception ex)
			{
				string innovatorError = ex.Message;
				string errMsg         = GetDeleteRelationErrorString(relationId, relationType, innovatorError);

				LogWriter.WriteLine("PdmNode.DeleteRelation -> caught exception: '" + innovatorError + "' / '" + errMsg + "'");
				LogWriter.WriteLine("PdmNode.DeleteRelation -> corresponding AML request:" + AmlString);
				LogWriter.WriteLine(ex.StackTrace);

				throw new Mappings.PwbResponseException(errMsg, ex);
			}
			finally
			{
				// Runs on success and on failure, so any helper log message is written either way.
				if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(LogMsg)) { LogWriter.WriteLine("PdmNode.DeleteRelation -> LogMsg:[" + LogMsg + "]"); }
            }

            // Reached only when the delete succeeded.
            IsDirty = false;

			return DeletedRelationship;
		}


        /// <summary>
        /// Builds the failure message for a delete. It reloads the relationship by type and id to
        /// name both ends. Lookup failures are logged and leave only the base text plus the
        /// Innovator error.
        /// </summary>
        string GetDeleteRelationErrorString(string relationId, string relationType, string innovatorError)
		{
			string Message = "Could not delete relation of type '" + relationType + "'";

			Item Relationship = null;

			try
			{
                Relationship = Innovator.getItemById(relationType, relationId);

				if (Relationship != null && !Relationship.isError())
				{
                    // Handle BoM special case: BoMs have @@Relationship ID's, no BoM ID's
                    if (relationType.Equals(GetSessionInfo().GetPdmCadInstanceClass()) || relationType.Equals(GetSessionInfo().GetPdmBomInstanceClass()))
                    {
                        // For the CAD and BOM instance classes, the relationship's source item is
                        // used in place of the relationship when it loads without error.
                        Item parentItem = Relationship.getPropertyItem("source_id");

                        if (parentItem != null && !parentItem.isError())
                        {
                            Relationship = parentItem;
                        }
                    }

			        if (Relationship != null && !Relationship.isError())
                    {
					    // Builds a PdmRelation over the loaded item, then describes the two nodes
					    // returned by its ClearAttributes and Lock calls. They are used as the two
					    // ends in the message.
					    var PdmNode           = new Mappings.PdmRelation(Innovator, GetSessionInfo(), Relationship, true, ref LogWriter, "*", "*");
					    var PdmNodeWithParent = PdmNode.ClearAttributes();
					    var PdmNodeWithChild  = PdmNode.Lock();
					    var ParentString      = ((PdmNodeBase) PdmNodeWithParent).Describe();
					    var ChildString       = ((PdmNodeBase) PdmNodeWithChild).Describe();

					    if (!ArasHelper.IsNullOrEmpty(ParentString) && !ArasHelper.IsNullOrEmpty(ChildString))
					    {
						    Message = Message + " between '" + ParentString + "' and '" + ChildString + "'";
					    }
                    }
				}
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine("PdmNode.GetDeleteRelationErrorString -> caught error:'" + ex.Message + "'");
				LogWriter.WriteLine(ex.StackTrace);
			}

			Message = Message + " (" + innovatorError + ")";

			return Message;
		}

		/// <summary>
		/// Exact string comparison, with no identifying attributes added.
		/// </summary>
		public IDictionary<string, string> GetChangedAttributes(IDictionary<string, string> attributes)
		{
			return CompareAttributes(attributes, false, false);
		}


		// return all attribute keys/values in dictionary which have changed on backend OR
		// if 'addIdentifyingAttributes == true' are part of the PDM identification
		public IDictionary<string, string> CompareAttributes(IDictionary<string, string> attributes, bool addIdentifyingAttributes, bool compareAsFloat = false)
		{
			// Refresh relationship, property update might maybe have executed 'onBeforeUpdate' event methods !
			Item     RefreshRequest = Innovator.newItem(CurrentItem().getType(), "get");
                    // Reloads the item with all properties, because server-side events may have
                    // changed values during an update.
                    RefreshRequest.setID(CurrentItem().getID());
                    RefreshRequest.setAttribute("select", "*");
            Item     RefreshResult = RefreshRequest.apply();

			((ArasUtilities) GetArasUtil()).RequireItem(RefreshResult, "PdmNode.GetChangedAttributes -> RefreshResult");

			IDictionary<string, string> ChangedAttributes = new Dictionary<string, string>();

			// An entry is reported as changed when its value differs from the reloaded one.
			// Matching entries are only logged.
			foreach (var Item in attributes)
			{
				var RelationValue = RefreshResult.getProperty(Item.Key);
				var Match   = false;

				// With compareAsFloat, "2" and "2.0" both parse to 2, so they match and are not
				// reported. If either side fails to parse, the strings are compared exactly.
				// Without the flag the same pair counts as changed.
				if (compareAsFloat)
				{
					var ParserSuccess = float.TryParse(RelationValue, System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var RelationVal);

					var ParserSuccess2 = float.TryParse( Item.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var PassedVal);
					if (ParserSuccess && ParserSuccess2)
					{
						Match = RelationVal == PassedVal;
						if (Match && RelationValue != Item.Value)
						{
							LogWriter.WriteLine("PdmNode.GetChangedAttributes: '" + Item.Key + "' -> '" + Item.Value + "' <-> '" +
							             RelationValue + "' are equal as float values");
						}
					}
					else
					{
						Match =RelationValue == Item.Value;
					}
				}
				else
				{
					Match = RelationValue == Item.Value;
				}

				if( ! Match )
				{
					ChangedAttributes.Add(Item);
				}
				else
				{
					LogWriter.WriteLine("PdmNode.GetChangedAttributes: Ignored attribute [" + Item.Key + "] with value [" + Item.Value + "].");
				}
			}

			// Add identifying attributes if caller requested this
			if (addIdentifyingAttributes)
			{
				// Drawing types use the 2D list of identifying attributes, and every other class
				// uses the normal list.
				if (SessionInfo.IsCatDrawingType(ResolvePdmClass()))
				{
					foreach (var Item in SessionInfo.GetIdentifyingAttributes2D())
					{
						if (!ChangedAttributes.ContainsKey(Item))
						{
							// The sentinel default tells a missing property apart from an empty
							// one. Only properties that exist are added, with the server value,
							// and keys already reported as changed are not overwritten.
							var Key = RefreshResult.getProperty(Item, "@@PropertyNotExisting@@");

							if (!Key.Equals("@@PropertyNotExisting@@"))
							{
								LogWriter.WriteLine("PdmNode.GetChangedAttributes: Added existing identifying 2D attribute:'" + Item + "'/'" + Key + "'", true);

								ChangedAttributes.Add(Item, Key);
							}
						}
					}
				}
				else
				{
					foreach (var Item in SessionInfo.GetIdentifyingAttributes())
					{
						if (!ChangedAttributes.ContainsKey(Item))
						{
							var Key = RefreshResult.getProperty(Item, "@@PropertyNotExisting@@");

							if (!Key.Equals("@@PropertyNotExisting@@"))
							{
								LogWriter.WriteLine("PdmNode.GetChangedAttributes: Added existing identifying attribute:'" + Item + "'/'" + Key + "'", true);

								ChangedAttributes.Add(Item, Key);
							}
						}
					}
				}
			}

			return ChangedAttributes;
		}

		/// <summary>
		/// Reloads the item and returns the configured identifying attributes that have a non-empty
		/// value. Empty or missing ones are left out.
		/// </summary>
		public IDictionary<string, string> GetIdentifyingAttributeValues()
		{
			var IdentAttrKeys = SessionInfo.GetIdentifyingAttributes();

			var RefreshRequest = Innovator.newItem(CurrentItem().getType(), "get");
			RefreshRequest.setID(CurrentItem().getID());
			RefreshRequest.setAttribute("select", "*");
			var RefreshResult = RefreshRequest.apply();

			((ArasUtilities) GetArasUtil()).RequireItem(RefreshResult, "PdmNode.GetIdentifyingAttributeValues -> RefreshResult");

			var IdentAttrValues = new Dictionary<string, string>();

			foreach( var Key in IdentAttrKeys)
			{
				var Value = RefreshResult.getProperty(Key);

				if(!((ArasUtilities) ArasHelper).IsNullOrEmpty(Value))
				{
					IdentAttrValues.Add(Key, Value);
				}
			}

			return IdentAttrValues;
		}


		public bool IsReleased()
		{
			// Only the exact string "1" counts as released.
			if (CurrentItem().getProperty("is_released") == "1")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Build Dictionary of PDM attributes booleans:
		/// - IsEditAllowed
		/// - IsCheckInAllowed
		/// - IsCheckOutAllowed
		/// - IsLatestVersion
		/// - HasLatestVersion
		/// - IsCheckedOutBy
		/// </summary>
		public void BuildAttributeDictionary(IDictionary<string,string> extraAttributes, bool addGenerationInfo)
		{
			// With no item, or an error item, the method returns early without clearing, so the
			// previous dictionaries stay as they were.
			if (item == null)
			{
				Log("PdmNode.BuildAttributeDictionary -> _Item == null !");
				return;
			}
			if (item.isError())
			{
				Log("PdmNode.BuildAttributeDictionary -> _Item.isError() !");
				return;
			}

			ClearAttributes();

			// Copy the data from the item's XML representation to the dictionary
			var useRawWhenLocalizationExists = GetSessionInfo().IsReturnAllPdmAttrs();

			string CurrentAttrName = "";

			// Selects the relationship type whose embedded items are collected from the XML. It
			// stays empty unless config items may be modified, and an empty value makes
			// PdmAttrsAmlToDict skip "Relationships".
			if (GetSessionInfo().IsModifyConfigItems() )
			{
				if (GetPdmClass().Equals(GetSessionInfo().GetBomPartStructMainClass()) )
				{
					CurrentAttrName = GetSessionInfo().GetPdmBomInstanceClass();
				}
				else if (GetClassName().Equals(GetSessionInfo().GetDocStructMainClass()) && GetSessionInfo().IsUseCadStructureVariantExpand())
				{
					CurrentAttrName = GetSessionInfo().GetPdmCadInstanceClass();
				}
			}

			var xmlElement = CurrentItem().node;

			if (xmlElement != null)
			{
				PdmAttrsAmlToDict(xmlElement, useRawWhenLocalizationExists, CurrentAttrName, ref Attributes);
			}
			else
			{
				LogWriter.WriteLine("PdmNode.BuildAttributeDictionary -> ItemXmlElement == null -> can not add PDM attributes!", true);
			}

            // Set IdAttribute
            AddPdmAttribute(GetSessionInfo().GetClassAttribute(), GetPdmClass(), true);

            // Exceptions from the derived class are logged and swallowed so the standard Pwb flags
            // below are still set. The class attribute set just above uses replace mode because
            // the XML may already contain that name.
            try {
                AddSpecificAttributes();
            } catch (Exception ex) {
                LogWriter.WriteLine("PdmNode.BuildAttributeDictionary ('" + CurrentItem().getID() + "') -> caught exception when calling 'AddSpecificAttributes' : '" + ex.Message + "'", true);
                LogWriter.WriteLine("Stack trace:'" + ex.StackTrace + "'", true);
            }

            SetAttribute("PwbKey", CurrentItem().getID());
            SetAttribute("PwbClass", GetPdmClass());
            SetAttribute("PwbConfigId", CurrentItem().getProperty("config_id"));

			int LockStatus = CurrentItem().getLockStatus();// Remark: 0 = Not Locked, 1 = Locked By Me, 2 = Locked By Other
			IsLockedByOther = LockStatus == 2;

            // Remark: Value of 'locked_by_id' = Valid for all types
            if (LockStatus != 0)
            {
                // When the item is locked by this user, the session user's id is used. Otherwise
                // it comes from locked_by_id, and the login name of that user becomes
                // "PwbIsCheckedOutBy".
                string CheckedOutById;

                if (LockStatus == 1)
                {
                    CheckedOutById = Innovator.getUserID();
                }
                else
                {
                    CheckedOutById = CurrentItem().getProperty("locked_by_id");
                }

            var IdentUser = SessionInfo.GetUserItem(CheckedOutById);
            var DynName               = IdentUser.getProperty("login_name");

                SetAttribute("PwbIsCheckedOutBy", DynName);
			}

			// Lifecycle Information
			string SupersededByObjectId = CurrentItem().getProperty( SessionInfo.GetObjSupersededByAttr());

			if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(SupersededByObjectId))
			{
				SetAttribute("PwbSupersededByObject", SupersededByObjectId);
			}

			// Check-in is allowed only when the item is locked by the current user.
			bool IsCheckInAllowed = LockStatus == 1;

			SetAttribute("PwbIsCheckInAllowed", IsCheckInAllowed.ToString().ToLower());

			if (SessionInfo.IsNonBomInBomMode())
			{
				SetAttribute("PwbReconnected", "true");
			}

			if (SessionInfo.IsPermissionFlagTwo())
			{
				SetAttribute("PwbReconnectedStd", "true");
			}

			IDictionary<string, string> CustomAttrDict = new Dictionary<string, string>();

			bool IsEditAllowed;
			bool IsClaimAllowed;
			bool ClaimAsNewGeneration;
			bool CreateNewGenAtUpdate;

			// Edit and claim values come from session-supplied flexible item info when it exists
			// for this id, and from the session's item config otherwise.
			if (!SessionInfo.TryGetFlexibleItemInfo(CurrentItem().getID(), ref CustomAttrDict))
			{
				SessionInfo.GetItemConfigInfo(CurrentItem(),	out CustomAttrDict, out IsEditAllowed, out IsClaimAllowed, out ClaimAsNewGeneration, out CreateNewGenAtUpdate);

				LogWriter.WriteLine("PdmNode.BuildAttributeDictionary ('" + CurrentItem().getID() + "') -> hardcoded edit and claim values: '" + IsEditAllowed + "' / '" + IsClaimAllowed + "' / '" + ClaimAsNewGeneration + "'");
			}
			else
			{
				GetCustomEditAndClaimValues(CustomAttrDict, out IsEditAllowed, out IsClaimAllowed, out ClaimAsNewGeneration, out CreateNewGenAtUpdate);

				LogWriter.WriteLine("PdmNode.BuildAttributeDictionary ('" + CurrentItem().getID() + "') -> custom edit and claim values: '" + IsEditAllowed + "' / '" + IsClaimAllowed + "' / '" + ClaimAsNewGeneration + "'");
			}

			// Check if user has rights to edit content
            if (IsEditAllowed)
			{
				// The derived class gets a chance to turn an allowed edit into false.
				IsEditAllowed = AdjustEditAllowed(IsEditAllowed);
			}

            SetAttribute("PwbClaimAsNewGeneration", ClaimAsNewGeneration.ToString().ToLower() );
            SetAttribute("PwbIsEditAllowed", IsEditAllowed.ToString().ToLower());

			// Latest generation or not ?
			bool IsLatestVersion = CurrentItem().getProperty("is_current") == "1";

			SetAttribute("PwbIsLatestVersion", IsLatestVersion.ToString().ToLower());

			// A non-current generation can never be claimed, whatever the configuration said.
			if (!IsLatestVersion)
			{
				LogWriter.WriteLine("PdmNode.BuildAttributeDictionary ('" + CurrentItem().getID() + ") -> is not the latest generation -> 'claim' is not allowed !", true);
				IsClaimAllowed = false;
			}

			SetAttribute("PwbIsCheckOutAllowed", IsClaimAllowed.ToString().ToLower()); // Remark: Same logic for Aras: Called 'Checkout' for some types and 'claim/release' for other types.

			// The non-short-circuit & evaluates both sides; generation info is only added for the
			// file type or design table class, and only when asked.
			if ((GetClassName() == GetSessionInfo().GetFileTypeAttrValue() || GetClassName() == GetSessionInfo().GetDesignTableMainClass()) & addGenerationInfo)
			{
				AddGenerationInfo();
			}

			// Mirrors the final edit permission, after AdjustEditAllowed.
			SetAttribute("PwbIsUpdateSubCmpRelsAllowed", IsEditAllowed.ToString().ToLower() );

			// Set property 'PwbSupersedes'
			if (Supersedes() != null)
			{
				SetAttribute("PwbSupersedes", Supersedes());
			}

			// Add attributes to dictionary from input parameter
			if (extraAttributes != null)
			{
				// Caller-supplied entries are set after all computed flags and just before
				// FinishAttributes.
				foreach (var Item in extraAttributes)
				{
					SetAttribute(Item.Key, Item.Value);
				}
			}

			FinishAttributes();
		}


		/// <summary>
		/// Both IsEditAllowed and IsClaimAllowed must be present, otherwise a PwbException asks for
		/// the administrator. ClaimAsNewGeneration and CreateNewGenAtUpdate are optional and
		/// default to false. Each value is read with ReadBoolFlag, using false as its default.
		/// </summary>
		private void GetCustomEditAndClaimValues(IDictionary<string, string> customAttrDict, out bool isEditAllowed, out bool isClaimAllowed, out bool claimAsNewGeneration, out bool createNewGenAtUpdate)
		{
			LogWriter.WriteLine("PdmNode.GetCustomEditAndClaimValues -> CustomAttrDict:");
			foreach ( var Entry in customAttrDict ) { LogWriter.WriteLine(" -> '" + Entry.Key + "' -> '" + Entry.Value + "'"); }

			if (!customAttrDict.ContainsKey("IsEditAllowed") || !customAttrDict.ContainsKey("IsClaimAllowed"))
			{
				throw new PwbArasCommon.PwbException("Information is missing (" +
				                                    "'" + GetSessionInfo().GetClaimedIsNewGenAttr()  + "' / " +
				                                    "'" + GetSessionInfo().GetCustomItemInfoKey() + "' / " +
				                                    "'" + GetSessionInfo().GetCustomItemInfo() + "'" +
				                                    "). Please contact your administrator.", "");
			}

			isEditAllowed = ((ArasUtilities) ArasHelper).ReadBoolFlag(customAttrDict["IsEditAllowed"], false);
			isClaimAllowed = ((ArasUtilities) ArasHelper).ReadBoolFlag(customAttrDict["IsClaimAllowed"], false);
			claimAsNewGeneration = false;
			if(customAttrDict.ContainsKey("ClaimAsNewGeneration")) {
			    claimAsNewGeneration = ((ArasUtilities) ArasHelper).ReadBoolFlag( customAttrDict["ClaimAsNewGeneration"], false );
            }
            createNewGenAtUpdate = false;
            if( customAttrDict.ContainsKey("CreateNewGenAtUpdate") )
            {
                createNewGenAtUpdate = ArasHelper.ReadBoolFlag(customAttrDict["CreateNewGenAtUpdate"], false);
            }
        }



		/// <summary>
		/// A current item simply reports its own generation. For an older one, the generation info
		/// query supplies this item's generation and the highest one. Given "3" and "5", it sets
		/// PwbHasVersion "3" and PwbHasLatestVersion "5".
		/// </summary>
		void AddGenerationInfo()
		{
			if (CurrentItem().getProperty("is_current", "") == "1")
			{
				SetAttribute("PwbHasVersion", CurrentItem().getProperty("generation", ""));
			}
			else
			{
				var HighestGenNum = "";
				var HasGenNum = "";

				var Item = GetArasUtil().GetItemGenerationInfo(Innovator, CurrentItem(), ref HasGenNum, ref HighestGenNum, out _, "generation,locked_by_id");

				SetAttribute("PwbHasVersion", HasGenNum);

				if (HasGenNum != HighestGenNum)
				{
					SetAttribute("PwbHasLatestVersion", HighestGenNum);

                    // When enabled, the locker of the newest generation overwrites
                    // "PwbIsCheckedOutBy" that was set from this item's own lock.
                    if (SessionInfo.IsShowNewestVersionLockedBy())
                    {
                        var HighestGenLockerUserId = Item.getProperty("locked_by_id");

                        LogWriter.WriteLine("PdmNode.BuildAttributeDictionary -> NewestGenerationLockedById:'" + HighestGenLockerUserId + "'", true);

                        if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(HighestGenLockerUserId))
                        {
                            var IdentUser = SessionInfo.GetUserItem(HighestGenLockerUserId);
                            var DynName             = IdentUser.getProperty("login_name");

                            LogWriter.WriteLine("PdmNode.BuildPwbXmlDomStructure -> NewestGenLockerUserLoginName:'" + DynName + "'", true);

                            SetAttribute("PwbIsCheckedOutBy", DynName);
                        }
                    }
				}
			}
		}

		/// <summary>
		/// Copies the item's XML child elements into attributeDict. Each value is the keyed name
		/// when one is found, and the inner text otherwise. Children of the chosen relationship
		/// type under "Relationships" are loaded as embedded items.
		/// </summary>
		void PdmAttrsAmlToDict(System.Xml.XmlElement itemElement, bool useRawValues, string nullRelationType, ref IDictionary<string, QueryResult> attributeDict)
		{
			var XsiType = itemElement.GetAttribute("type");

			var TypeStrWhichEmbedElemsCanBeAdded = SessionInfo.GetReturnAttributeItemNames();

			SessionInfo.Log("PdmNode.PdmAttrsAmlToDict -> ItemXmlElement.OuterXml:'" + itemElement.OuterXml + "'", 2);

			var allGenerations = ! IsNewItem();

			var allAttributesAllowed = true;
			var allowedAttributes = new HashSet<string>(); // Set of non restricted attributes
			var restrictionFlag     = false;

			// allAttributesAllowed and allowedAttributes come back from the session for this class
			// and generation scope.
			SessionInfo.GetPdmAttributes(GetClassName(), allGenerations, out allAttributesAllowed, ref allowedAttributes, restrictionFlag);

			var applyKeyedName = SessionInfo.HasKeyedNameForCad(); // -> true (apply keyed name)

			foreach (var ChildObject in itemElement.ChildNodes)
			{
				if (!(ChildObject is System.Xml.XmlElement ChildNode)) continue;

				var Name = ChildNode.Name;

				// && binds tighter than ||. An element is skipped when it is restricted and not in
				// the allowed set, or when raw values are off and the session does not list it for
				// return.
				if (!allAttributesAllowed
				    && !allowedAttributes.Contains(Name)
				    || !useRawValues
				    && !SessionInfo.IsPdmAttrToReturn(Name)
				    )
				{
					continue;
				}

				var embeddedItems = new List<Item>();

				string _AttrText;
				string XChildType;
				string KeyedValue;
				string Checksum;
				string KeyedName;

				// The "Relationships" element is used only when a relation type was given and the
				// first related Item has that type. Every matching Item is then fetched by id,
				// while other types or missing ids are only logged.
				if (Name.Equals("Relationships"))
				{
					if (((ArasUtilities) ArasHelper).IsNullOrEmpty(nullRelationType))
					{
						LogWriter.WriteLine("aPdmNode.PdmAttrsAmlToDict -> this type:'" + XsiType + "', GetNullRelsOfType:'" + nullRelationType + "' -> continuing", true);
						continue;
					}

					var RelatedItems = ChildNode.GetElementsByTagName("Item");

					if (RelatedItems.Count == 0)
					{
						continue;
					}

					var skipRelationships = true;

					var FirstItem = RelatedItems.Item(0);
					if (FirstItem != null)
					{
						var FirstType = FirstItem.Attributes.GetNamedItem("type");
						if (FirstType != null && !((ArasUtilities) ArasHelper).IsNullOrEmpty(FirstType.Value) && FirstType.Value.Equals(nullRelationType))
						{
							skipRelationships = false;
						}
					}

					if (skipRelationships)
					{
						continue;
					}
					for (var Index = 0; Index < RelatedItems.Count; Index++)
					{
						var CurrentNode = RelatedItems.Item(Index);
						if (CurrentNode != null)
						{
							var TypeAttribute = CurrentNode.Attributes.GetNamedItem("type");
							if (TypeAttribute != null && !((ArasUtilities) ArasHelper).IsNullOrEmpty(TypeAttribute.Value))
							{
								var ChildType = TypeAttribute.Value;
									if (ChildType.Equals(nullRelationType))
									{
										LogWriter.WriteLine("PdmNode.PdmAttrsAmlToDict -> adding embedded item of type '" + nullRelationType + "'", true);

										var ChildId = CurrentNode.Attributes.GetNamedItem("id");

										if (ChildId == null)
										{
											LogWriter.WriteLine("PdmNode.PdmAttrsAmlToDict -> (" + Index + "/" + RelatedItems.Count + ") ItemId == null !", true);
										}
										else if (ArasHelper.IsNullOrEmpty(ChildId.Value))
										{
											LogWriter.WriteLine("PdmNode.PdmAttrsAmlToDict -> (" + Index + "/" + RelatedItems.Count + ") IsNullOrEmpty(ItemId.Value) !", true);
										}
										else
										{
                                            Item EmbeddedItem = Innovator.getItemById(ChildType, ChildId.Value);
                                            ArasHelper.RequireItem(EmbeddedItem);

                                            embeddedItems.Add(EmbeddedItem);
                                        }
									}
									else
									{
										LogWriter.WriteLine("PdmNode.PdmAttrsAmlToDict -> expected null relation '" + nullRelationType + "', found '" + ChildType + "' !", true);
									}
							}
						}
						else
						{
							LogWriter.WriteLine("PdmNode.PdmAttrsAmlToDict -> j:'" + Index + "'/'" + RelatedItems.Count + "', CurrentItemXmlNode == null", true);
						}
					}
				}

				// Every element reaching this point, "Relationships" included, gets a value. The
				// keyed name is used if present, together with its key string and, for "File"
				// references, its checksum.
				_AttrText = "";
				XChildType = "";
				Checksum = "";
				KeyedName = GetKeyedNameFromXmlElement(ChildNode, out _AttrText, applyKeyedName);

				if (!ArasHelper.IsNullOrEmpty(KeyedName))
				{
					KeyedValue = KeyedName;
                    XChildType = GetKeyStringFromXmlElement(ChildNode);

					if (_AttrText.Equals("File"))
					{
						Checksum = GetChecksumStringFromXmlElement(ChildNode);
					}
				}
				else
				{
					KeyedValue = ChildNode.InnerText;
				}

				// Types listed by the session also register their key and checksum in the
				// session's configuration dictionary.
				if (TypeStrWhichEmbedElemsCanBeAdded.Contains(_AttrText))
				{
					SessionInfo.AddConfigurationDictionaryEntry(_AttrText, XChildType, Checksum);
				}

                var pdmAttribute = new QueryResult(KeyedValue, _AttrText, XChildType, Checksum);

				// With embedded items, the entry is stored under the relation type name instead of
				// "Relationships".
				if (embeddedItems.Count > 0)
				{
					Name = nullRelationType;
					pdmAttribute.SetItems(embeddedItems);
				}

				// The first occurrence of a name wins. Later duplicates are only logged.
				if (!attributeDict.ContainsKey(Name))
				{
					attributeDict.Add(Name, pdmAttribute);
				}
				else
				{
					var Existing = attributeDict[Name];
					SessionInfo.Log("PdmNode.PdmAttrsAmlToDict -> not adding '" + Name + "' -> '" + pdmAttribute + "' to the dictionary because the entry already exists with the value '" + Existing + "'.", 1);
				}
			}
		}

		/// <summary>
		/// Returns the element's "type" attribute, or "" when it is absent or empty.
		/// </summary>
		string GetTypeStringFromXmlElement(System.Xml.XmlElement element)
		{
			var Type = "";

            try
			{
			    var Xsi = element.Attributes.GetNamedItem("type");
			    if (Xsi != null && !((ArasUtilities) ArasHelper).IsNullOrEmpty(Xsi.Value))
			    {
				    Type = Xsi.Value;
			    }
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine("PdmNode.GetTypeStringFromXmlElement -> caught exception:'" + ex.Message + "'");
				LogWriter.WriteLine(ex.StackTrace);
				LogWriter.WriteLine("PdmNode.GetTypeStringFromXmlElement -> returning '" + Type + "'");
			}

			return Type;
		}

		/// <summary>
		/// Returns the keyed name and passes back the element's type through typeString. When
		/// applyKeyedName is set and the element name equals the first value from
		/// GetKeyedNameForCad, the name is looked up from the referenced object by its key string
		/// and the second value. On error the value found so far is returned.
		/// </summary>
		string GetKeyedNameFromXmlElement(System.Xml.XmlElement element, out string typeString, bool applyKeyedName)
		{
			var Checksum = "";

            typeString = GetTypeStringFromXmlElement(element);

			try
			{
				if (!applyKeyedName)
				{
					Checksum = GetKeyedNameAttribute(element);
				}
				else
				{
					var Cid = "";
					var Rev = "";

					SessionInfo.GetKeyedNameForCad(ref Cid, ref Rev);

					if (element.Name != Cid)
					{
						Checksum = GetKeyedNameAttribute(element);
					}
					else
					{
                        var ConfigId = GetKeyStringFromXmlElement(element);
                        Checksum = SessionInfo.GetKeyedNameOfRefObject(typeString, ConfigId, Rev);
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine("PdmNode.GetKeyedNameFromXmlElement -> caught exception:'" + ex.Message + "'");
				LogWriter.WriteLine(ex.StackTrace);
				LogWriter.WriteLine("PdmNode.GetKeyedNameFromXmlElement -> returning '" + Checksum + "'");
			}

			return Checksum;
		}

		/// <summary>
		/// Returns the keyed_name attribute, or "" when it is absent or empty.
		/// </summary>
		string GetKeyedNameAttribute(System.Xml.XmlElement element)
		{
			var Checksum = "";
            var KeyedName   = "keyed_name";

			var Attribute = element.Attributes.GetNamedItem(KeyedName);
			if (Attribute != null && !((ArasUtilities) ArasHelper).IsNullOrEmpty(Attribute.Value))
			{
				Checksum = Attribute.Value;
			}

			return Checksum;
		}

		/// <summary>
		/// Returns the first non-empty text of a child with no children; a text node qualifies, so
		/// "&lt;x&gt;abc&lt;/x&gt;" gives "abc". Otherwise it returns the first non-empty "id" of a
		/// child element, and as a last resort the element's whole inner text.
		/// </summary>
		string GetKeyStringFromXmlElement(System.Xml.XmlElement element)
		{
			var RelId = "";

            try
			{
				var ChildNodes = element.ChildNodes;


				for (var i = 0; i < ChildNodes.Count; i++)
				{
					var RelationNode = ChildNodes.Item(i);

					// Configuration ID
					if (RelationNode.ChildNodes.Count == 0)
					{
						RelId = RelationNode.InnerText;
						if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(RelId))
							return RelId;

						continue;
					}

                    var RelationElement = RelationNode as System.Xml.XmlElement;
                    if (RelationElement != null)
                    {
                        RelId = RelationElement.GetAttribute("id");
                        if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(RelId))
	                        return RelId;
                    }
                }

				RelId = element.InnerText;
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine("PdmNode.GetKeyStringFromXmlElement -> caught exception:'" + ex.Message + "'");
				LogWriter.WriteLine(ex.StackTrace);
				LogWriter.WriteLine("PdmNode.GetKeyStringFromXmlElement -> returning '" + RelId + "'");
			}

			return RelId;
		}

		/// <summary>
		/// Looks two levels down, at element, then child element, then "checksum". It returns the
		/// first non-empty checksum text, or "" when there is none or on error.
		/// </summary>
		string GetChecksumStringFromXmlElement(System.Xml.XmlElement element)
		{
			var Checksum = "";

            if (element != null)
			{
			    try
			    {
				    var ChildNodes = element.ChildNodes;

				    for (var i = 0; i < ChildNodes.Count; i++)
				    {
					    var RelationNode = ChildNodes.Item(i);

					    // Checksum
					    if (RelationNode.ChildNodes.Count <= 0) continue;
					    var RelationElement = RelationNode as System.Xml.XmlElement;
					    if (RelationElement == null) continue;

					    for (var j = 0; j < RelationElement.ChildNodes.Count; j++)
					    {
						    var stem = RelationElement.ChildNodes.Item(j);

						    if (stem.Name.Equals("checksum"))
						    {
							    Checksum = stem.InnerText;
							    if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(Checksum))
							    {
								    return Checksum;
							    }
						    }
					    }
				    }
			    }
			    catch (Exception ex)
			    {
				    LogWriter.WriteLine("PdmNode.GetChecksumStringFromXmlElement -> caught exception:'" + ex.Message + "'");
				    LogWriter.WriteLine(ex.StackTrace);
				    LogWriter.WriteLine("PdmNode.GetChecksumStringFromXmlElement -> returning '" + Checksum + "'");
			    }
			}

			return Checksum;
		}

		/// <summary>
		/// Print PDM attributes to log file
		/// </summary>
		public void PrintAttributes()
		{
			if (item == null)
			{
				Log("PdmNode.PrintItemAttribtes -> _Item == null !");
				return;
			}
			if (item.isError())
			{
				Log("PdmNode.PrintItemAttribtes -> _Item.isError() !");
				return;
			}

			var ItemXmlElement = CurrentItem().node;

			if (ItemXmlElement == null)
			{
				Log("PdmNode.PrintItemAttribtes -> _Item is not a valid XmlElement !");
				return;
			}

			foreach (var Item in ItemXmlElement.ChildNodes)
			{
				if(!(Item is System.Xml.XmlElement ChildNode)) { continue; }

				var KeyedName = ChildNode.GetAttribute("keyed_name");

				if (((ArasUtilities) ArasHelper).IsNullOrEmpty(KeyedName))
				{
					KeyedName = ChildNode.InnerText;
				}

				Log("Attribute:'" + ChildNode.Name + "' / '" + KeyedName + "'");
			}

			Log("");
		}

		/// <summary>
		/// Add PDM attribute (usually because value was changed by the user).
		/// </summary>
		public void AddPdmAttribute(string name, string value, bool replaceExisting = false)
		{
			if (!replaceExisting)
			{
				Attributes.Add(name, new QueryResult(value));
			}
			else
			{
				if (!Attributes.ContainsKey(name))
				{
					Attributes.Add(name, new QueryResult(value));
				}
				else
				{
                    var PdmReadOnlyAttribute = Attributes[name];

                    if (!string.IsNullOrEmpty(value))
					{
						LogWriter.WriteLine("PdmNode.AddPdmAttribute -> '" + name + "': replacing '" + PdmReadOnlyAttribute + "' with '" + value + "'");
						Attributes[name] = new QueryResult(value);
					}
					else
					{
						LogWriter.WriteLine("PdmNode.AddPdmAttribute -> '" + name + "': keeping existing value '" + PdmReadOnlyAttribute + "' because '" + value + "' is empty.");
					}
				}
			}
		}


		/// <summary>
		/// Return all PDM attributes
		/// </summary>
		public IDictionary<string, QueryResult> GetAttributes()
		{
			BuildAttributeDictionary(null, true);

			return Attributes;
		}

        public string GetItemProperty(string propertyName)
		{
			// Throws when there is no item, because CurrentItem is dereferenced directly.
			return CurrentItem().getProperty(propertyName);
		}


	    /// <summary>
	    /// The class path without a forced config id.
	    /// </summary>
	    public virtual string GetPdmClass()
	    {
	        return GetClassPath(false);
	    }


		// Get declaration of this (current) PDM node as string
		public virtual string GetClassPath(bool withConfigId)
		{
			var Class = string.Empty;
			var Cid   = string.Empty;

			GetClassParts(ref Class, ref Cid);

			// PDM SPECIALITIES: Types which will contain the configuration information within their name string
			bool isFileType = Class == GetSessionInfo().GetFileTypeAttrValue();
			bool isPartClass = Class == GetSessionInfo().GetPdmPartClass();
            bool isDocStruct = Class == GetSessionInfo().GetDocStructMainClass();
            bool isBomPartStruct = Class == GetSessionInfo().GetBomPartStructMainClass() ;
            bool isSClass   = Class == GetSessionInfo().GetDesignTableMainClass();

			// Only the file type, the part class, the two structure classes and the design table class
			// carry the config id in their path, unless the caller asks for it; e.g. class "Part"
			// with config id "ABC" gives "/Part/ABC". Without a config id the bare class is
			// returned.
			if (isFileType || isPartClass || isDocStruct || isSClass || isBomPartStruct     || withConfigId)
			{
				// BEWARE: Configuration information is NOT available for all DM types !
				if (!(Cid == string.Empty))
				{
					return "/" + Class + "/" + Cid;
				}

				return Class;
			}

			return Class;
		}

		/// <summary>
		/// Returns only the class root of the cached class path.
		/// </summary>
		public string GetClassName()
		{
			string Class = string.Empty;
			var Cid = string.Empty;

			GetClassParts(ref Class, ref Cid);

			return Class;
		}



		/// <summary>
		/// Reads the cached parts and drops the suffix.
		/// </summary>
		public void GetClassParts(ref string classRoot, ref string classSub)
		{
			var classSuffix = string.Empty;

			GetCachedClass(ref classRoot, ref classSub, ref classSuffix);
		}

		/// <summary>
		/// Resolves and splits the class path only while the cached root is empty, then serves the
		/// cached values.
		/// </summary>
		public string GetCachedClass(ref string classRoot, ref string classSub, ref string classSuffix)
		{
			if (CachedClassRoot == string.Empty)
			{
				CachedPdmClass = ResolvePdmClass();
				AttributeMapper.SplitClassPathParts(CachedPdmClass   , ref CachedClassRoot, ref CachedClassSub, ref CachedClassSuffix);
			}

			classRoot = CachedClassRoot;
			classSub = CachedClassSub;
			classSuffix = CachedClassSuffix;

			return CachedPdmClass;
		}

		// Return class for Pdm nodes
		protected internal string ResolvePdmClass()
		{
			// Builds the class path from the item XML. A missing XML node throws
			// PwbResponseBuildException.
			var xmlElement = CurrentItem().node;

			if (xmlElement == null)
			{
				Log("GetPdmClassInternal InternalItem:" + CurrentItem().ToString());
				Log("PdmNode.GetPdmClassInternal -> _Item is not a valid XmlElement, returning no type !");
				throw new Mappings.PwbResponseBuildException("Item is not a valid XmlElement, returning no type.");
			}

			var XsiType = xmlElement.GetAttribute("type");

			// Types configured to ignore classification return the bare type.
			if (SessionInfo.IgnoreClassificationForType(XsiType))
			{
				return XsiType;
			}

			var Class = ClassifierLookup.GetElementValue(xmlElement, "classification");

			// A relative classification is prefixed with the type. Type "Part" with "Mech" gives
			// "/Part/Mech", while a value already starting with "/" is kept as it is.
			if (!((ArasUtilities) ArasHelper).IsNullOrEmpty(Class) && !Class.StartsWith("/") )
			{
				Class = "/" + xmlElement.GetAttribute("type") + "/" + Class;
			}

			// No 'classification' property -> return the item type
			if (((ArasUtilities) ArasHelper).IsNullOrEmpty(Class))
			{
				Class = XsiType;
			}

			return Class;
		}

		public KeyValuePair<string, string> GetStaticAttribute(string key)
		{
			if (StaticAttributes.ContainsKey(key))
			{
				return StaticAttributes[key];
			}

			// A missing key returns a default pair whose two strings are null.
			return new KeyValuePair<string, string>();
		}

		protected void SetAttribute(string name, string value)
		{
			AddPwbAttribute(name, value, string.Empty);
		}

		protected void SetStaticAttribute(string key, string value)
		{
			SetStaticAttribute(key, value, string.Empty);
		}

		protected void RemoveStaticAttribute(string key)
		{
			if (StaticAttributes.ContainsKey(key))
			{
				StaticAttributes.Remove(key);
			}
		}

		protected void SetStaticAttribute(string key, string value, string extra)
		{
			if (StaticAttributes.ContainsKey(key))
			{
				StaticAttributes[key] = new KeyValuePair<string, string>(value, extra);
			}
			else
			{
				StaticAttributes.Add(key, new KeyValuePair<string, string>(value, extra));
			}
		}

		protected PwbServerAddin.Base.ArasUtil GetArasUtil()
		{
			// Creates the helper on demand with the current log writer if it was never set.
			return ArasHelper ?? (ArasHelper = new PwbServerAddin.Base.ArasUtil(SessionInfo, LogWriter));
		}

		protected void AddPwbAttribute(string name, string value, string extra)
		{
			AttributeMapper.SetKeyValueEntry(name, value, extra, ref StaticAttributes);
		}

		/// <summary>
		/// Unlike direct LogWriter calls, this is a no-op when no log writer is set.
		/// </summary>
		protected void Log(string message)
		{
			if (LogWriter != null)
			{
				LogWriter.WriteLine(message);
			}
		}

		public PdmSessionInfo GetSessionInfo()
		{
			// The null check itself writes through LogWriter, so it assumes a log writer exists.
			if (SessionInfo == null)
			{
				LogWriter.WriteLine("PdmNode.GetSessionInfo -> _PdmSessionInfo == null !");
				throw new Mappings.PwbResponseBuildException("PdmSessionInfo does not exist.");
			}

			return SessionInfo;
		}

		public void Reload()
		{
			// Refetches by the held item's type and id, dropping any local changes held in the
			// item.
			var reloadedItem = Innovator.getItemById(item.getType(), item.getID());
			((ArasUtilities) GetArasUtil()).RequireItem(reloadedItem, "Object of type '" + item.getType() + "' does not exist.");
			item = reloadedItem;

			IsDirty = false;
		}

		// Get all associated descrendant items
		protected internal void RefreshAttributes()
		{
			// Always rebuilds with generation info and no extra attributes.
			RefreshItem(null, true);
		}

		protected void RefreshItem(IDictionary<string, string> extraAttributes, bool addGenerationInfo)
		{
			// Without an item or a custom handler nothing is refreshed, and the dictionaries keep
			// their old contents.
			if (item == null || CustomHandler == null)
			{
				return;
			}

			// The expand handler runs only when there are no pending changes, then the
			// dictionaries are rebuilt in either case.
			if (!HasPendingChanges())
			{
				CustomHandler.ExpandElement(Innovator, SessionInfo, this);
			}

			BuildAttributeDictionary(extraAttributes, addGenerationInfo);
        }

        public bool HasPendingChanges()
        {
	        return IsDirty;
        }

		void LogDictionary(string title, IDictionary<string, QueryResult> dictionary)
		{
			LogWriter.WriteLine("Dictionary '" + title + "'");

			var enumerator = dictionary.GetEnumerator();

			while (enumerator.MoveNext())
			{
				var entry = enumerator.Current;

				LogWriter.WriteLine("'" + entry.Key + "' -> '" + entry.Value + "'");
			}
		}


		public string ConfigLabel()
		{
			return ConfigName;
		}


		public IEnumerable<KeyValuePair<string, QueryResult>> EnumerateAttributes()
		{
			// Yields the live dictionary entries. Rebuilding the attributes while a caller is
			// still enumerating makes the enumerator throw InvalidOperationException.
			foreach (var entry in Attributes)
			{
				yield return entry;
			}
		}


		public IEnumerable<KeyValuePair<string, KeyValuePair<string, string>>> EnumerateStaticAttributes()
		{
			foreach (var entry in StaticAttributes)
			{
				yield return entry;
			}
		}


		public void SetReadOnly(bool readOnly)
		{
			IsReadOnly = readOnly;
		}


		public bool GetReadOnly()
		{
			return IsReadOnly;
		}

		public List<TypedMessage> GetChildren()
		{
			// Created on first use, and the same list is returned on every later call.
			return messages ?? (messages = new List<TypedMessage>());
		}
	}
}
