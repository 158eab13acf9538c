/*
 * Wraps an Aras Innovator item that is a part or a CAD document so the CAD integration can update
 * its properties, build the PwbInfo attributes sent to the CAD client, and run lifecycle actions
 * on it. PerformAction is the hub: Lock, Unlock, Delete, Purge, Promote, Revise and new generation
 * all route through it, and it cascades the action from a part to its related CAD documents, from
 * CAD documents to their part, and from family templates to their members. Results come back not
 * as one value but in lazily created lists (ids, descriptions, new objects, changed relation ids,
 * new relations) that callers read after the action; nested calls merge their lists into the
 * caller's. The related CAD document and part are cached in fields after the first lookup. Many
 * members hide base members of the same name, so inside the class base.X() and an unqualified X()
 * reach different code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Aras.IOM;
using Aras.Server.Security;
using CadSync;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace Mappings
{
	/// <summary>
	/// PDM object (part or CAD document) handled by the CAD integration.
	/// </summary>
	internal class PdmObject2 : PdmNodeBase
	{
		#region Properties

		/// <summary>
		/// Ids of relations to remove; only created and handed out by GetReadOnly, nothing in this
		/// class fills it.
		/// </summary>
		private List<string> _removeRelationIdList;
		/// <summary>
		/// Handed out by GetChildren; the TypedMessage warnings in this class go to
		/// base.GetChildren(), which is a different list.
		/// </summary>
		private List<string> _relatedBackIdList;
		/// <summary>
		/// Set by RemoveStaticAttribute; when non-empty, FinishAttributes uses it in place of the
		/// title read from the item XML for documents without a file.
		/// </summary>
		private string _docObjectName;
		/// <summary>
		/// Cached related CAD document, read through FileItem(); filled by GetFileItemOfPart,
		/// SetStaticAttribute and SetFileAndItem. Once it is non-null, GetFileItemOfPart stops
		/// searching.
		/// </summary>
		private Item _fileItem;
		/// <summary>
		/// Related part used by SetStaticAttribute for Part-typed mappings outside BOM mode.
		/// </summary>
		private Item _partItem;
		/// <summary>
		/// Document details kept by StoreDocInfo and handed back by GetStoredDocInfo;
		/// _hasStoredDocInfo tells whether StoreDocInfo ran, since the other fields default to null
		/// and false.
		/// </summary>
		private string _storedDocName;
		private string _storedDocType;
		private bool _storedIsNewDoc;
		private bool _storedIsChangedDoc;
		private bool _hasStoredDocInfo;
		/// <summary>
		/// Holds the value passed to DescribeDetailed only when ClearAttributes allows versioning;
		/// read back by Lock and mirrored into a static attribute and, in FinishAttributes, into a
		/// PwbInfo attribute.
		/// </summary>
		private bool _createNewVersion;
		/// <summary>
		/// Id of the item produced by GetChangedAttributes when the revision changed; a non-empty
		/// value makes this class's IsReleased true. Stays null while versioning is disabled.
		/// </summary>
		private string _createdNewRevision;
		/// <summary>
		/// Last InfoString returned by the configured pre-delete method, readable through
		/// CurrentItem(); it keeps its previous value when the method returns none.
		/// </summary>
		private string _infoString;
		/// <summary>
		/// Ids of the items an action was applied to, exposed through Reload().
		/// </summary>
		private List<string> _IdList;
		/// <summary>
		/// Descriptions (DescribeDetailed(true)) of acted-on items, exposed through
		/// RefreshAttributes().
		/// </summary>
		private List<string> _ValueList;
		/// <summary>
		/// Ids of relations deleted or created by an action, exposed through HasPendingChanges().
		/// </summary>
		private List<string> _RelationIdList;
		/// <summary>
		/// New wrappers of the items returned by lock, unlock, promote or new generation, exposed
		/// through EnumerateAttributes().
		/// </summary>
		private List<PdmObject2> _objectsOfInterest;
		/// <summary>
		/// Relations created by a revise on an NX client or by UpdateFamilyRelations, exposed
		/// through ConfigLabel().
		/// </summary>
		private List<PdmRelation> _newRelations;
		/// <summary>
		/// Related objects kept for later steps; PerformAction adds NX family template CAD
		/// documents here during a new generation so UpdateFamilyRelations can reach the template
		/// through a part.
		/// </summary>
		private List<PdmObject2> _ConnectedObjects;
		/// <summary>
		/// Flag mirrored into the static and PwbInfo attributes named by the
		/// IsObjRefAttrTargetPwbInfoAttribute session value.
		/// </summary>
		private bool _isObjRefAttrTarget;
		/// <summary>
		/// Only SetIsFamilyTemplate changes it, and only for CAD classes; FinishAttributes checks
		/// it to pick the target class and to drop attribute names ending with the part class.
		/// </summary>
		private bool _isFamilyTemplate;
		/// <summary>
		/// Result of the last successful GetPartItemOfFile search; _partSearched tells whether a
		/// search ran, so a null cache after a search means no single related part was found.
		/// </summary>
		private Item _cachedPartItem;
		private bool _partSearched;
		/// <summary>
		/// Exposed through RelationsByKey(); nothing in this class adds to it.
		/// </summary>
		private readonly IDictionary<string, PdmRelation> _relationsByKey = new Dictionary<string, PdmRelation>();

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor of class PdmObject2.
		/// </summary>
		/// <param name="sessionInfo">Session information.</param>
		public PdmObject2(PdmSessionInfo sessionInfo)
			: base(sessionInfo)
		{
		}

		/// <summary>
		/// Constructor of class PdmObject2, taking the settings of another object.
		/// </summary>
		/// <param name="srcObject">Object whose connection, session and trace writer are used.</param>
		/// <param name="item">IOM Item.</param>
		public PdmObject2(PdmObject2 srcObject, ref Item item)
			: this(srcObject.Innovator, srcObject.SessionInfo, ref item, ref srcObject.LogWriter)
		{
		}

		/// <summary>
		/// Constructor of class PdmObject2.
		/// </summary>
		/// <param name="innovator">Aras innovator object.</param>
		/// <param name="sessionInfo">Session information.</param>
		/// <param name="item">IOM Item.</param>
		/// <param name="traceDeamon">Trace writer.</param>
		public PdmObject2(Innovator innovator, PdmSessionInfo sessionInfo, ref Item item, ref TempFileWriter traceDeamon)
			: base(innovator, sessionInfo, ref item, ref traceDeamon)
		{
			_createNewVersion = false;
			_createdNewRevision = null;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Is the user allowed to set the 'CreateNewVersionPwbInfoAttribute'.
		/// </summary>
		/// <returns>True if the user is allowed, false otherwise.</returns>
		public new bool ClearAttributes()
		{
			// Starts from the general versioning switch; part-class items replace it with the
			// BOM-object setting, e.g. versioning off but BOM versioning not disabled gives true
			// for a part and false for a CAD document.
			bool bRetVal = SessionInfo.IsVersioningEnabled();
			if (base.CurrentItem().getType() == SessionInfo.GetPdmPartClass())
			{
				bRetVal = !SessionInfo.IsVersioningBomObjectsDisabled();
			}
			return bRetVal;
		}

		/// <summary>
		/// Getter of the 'CreateNewVersion' property.
		/// </summary>
		public new bool Lock()
		{
			return _createNewVersion;
		}

		/// <summary>
		/// Setter of the 'CreateNewVersion' property.
		/// </summary>
		/// <param name="value">Desired boolean value of the 'CreateNewVersion' property.</param>
		public new void DescribeDetailed(bool value)
		{
			// A requested true becomes false when versioning isn't allowed, and the stored value,
			// not the requested one, is written to the static attribute so the client sees what
			// actually applies.
			_createNewVersion = (ClearAttributes()) ? value : false;

			string createNewVersionPwbInfoAttribute = SessionInfo.GetSessionValues()["CreateNewVersionPwbInfoAttribute"];
			base.SetStaticAttribute(createNewVersionPwbInfoAttribute, Lock().ToString());
		}

		/// <summary>
		/// Getter of the 'CreatedNewRevision' property.
		/// </summary>
		public new string Unlock()
		{
			return _createdNewRevision;
		}

		/// <summary>
		/// Setter of the 'CreatedNewRevision' property.
		/// </summary>
		/// <param name="value">Desired string value of the 'CreatedNewRevision' property.</param>
		public new void SetSupersedes(string value)
		{
			// With versioning off any value is dropped to null. A null or empty value then removes
			// the static attribute instead of writing an empty one; e.g. "abc" with versioning on
			// is written, "" removes the attribute.
			_createdNewRevision = (SessionInfo.IsVersioningEnabled()) ? value : null;

			string createdNewRevisionPwbInfoAttribute = SessionInfo.GetSessionValues()["CreatedNewRevisionPwbInfoAttribute"];

			if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(Unlock()))
			{
				base.RemoveStaticAttribute(createdNewRevisionPwbInfoAttribute);
				return;
			}

			base.SetStaticAttribute(createdNewRevisionPwbInfoAttribute, Unlock());
		}

		/// <summary>
		/// Gets the info string returned by the pre-delete method.
		/// </summary>
		public new string CurrentItem()
		{
			// Inside this class an unqualified CurrentItem() returns this string, while
			// base.CurrentItem() returns the wrapped Item used everywhere else.
			return (_infoString);
		}

		public override bool IsNewItem()
		{
			// Every PdmObject2 reports itself as not new, whatever the state of its item.
			return (false);
		}

		/// <summary>
		/// Updates the attributes of a PDM object and returns the PDM object of the updated item.
		/// </summary>
		/// <param name="updatedAttributes">The attributes to be updated.</param>
		/// <param name="updatedObject">The updated item.</param>
		/// <param name="versionMode">Version mode of the update.</param>
		/// <param name="lockItem">Lock the item first, if it is not locked.</param>
		/// <param name="updateAsSuperUser">Update directly in the database as super user.</param>
		/// <returns>The PDM object representing the updated item.</returns>
		public PdmObject2 UpdateAttributes(IDictionary<string, string> updatedAttributes, out Item updatedObject, ArasUtil.VersionMode versionMode, bool lockItem = true, bool updateAsSuperUser = false)
		{
			List<string> changedAttributeNames;
			// Discards the list of updated attribute names for callers that don't need it.
			return UpdateAttributes(updatedAttributes, out updatedObject, out changedAttributeNames, versionMode, lockItem, updateAsSuperUser);
		}

		public override PdmNodeBase LoadNode(IDictionary<string, string> updatedAttributes, out Item updatedObject, out List<string> changedAttributeNames, bool lockItem = true, bool updateAsSuperUser = false)
		{
			// A forced new-version setting makes every update through this entry create a new
			// version; otherwise the current version is kept.
			ArasUtil.VersionMode versionMode = base.GetSessionInfo().IsCreateNewVersionForced() ? ArasUtil.VersionMode.NewVersion : ArasUtil.VersionMode.KeepVersion;
			return UpdateAttributes(updatedAttributes, out updatedObject, out changedAttributeNames, versionMode, lockItem, updateAsSuperUser);
		}

		/// <summary>
		/// Updates the attributes of a PDM object and returns the PDM object of the updated item.
		/// </summary>
		/// <param name="updatedAttributes">The attributes to be updated.</param>
		/// <param name="updatedObject">The updated item.</param>
		/// <param name="changedAttributeNames">Names of the attributes, which have been updated.</param>
		/// <param name="versionMode">Version mode of the update.</param>
		/// <param name="lockItem">Lock the item first, if it is not locked.</param>
		/// <param name="updateAsSuperUser">Update directly in the database as super user.</param>
		/// <returns>The PDM object representing the updated item.</returns>
		public PdmObject2 UpdateAttributes(IDictionary<string, string> updatedAttributes, out Item updatedObject, out List<string> changedAttributeNames, ArasUtil.VersionMode versionMode, bool lockItem = true, bool updateAsSuperUser = false)
		{
			// Picks the attribute set, handles the empty case, prepares locks, then hands off
			// either to the update-request path or to the direct SQL path.
			LogWriter.WriteLine("PdmObject.UpdateAttributes -> " + base.GetClassName(), true);

			changedAttributeNames = new List<string>();
			IDictionary<string, string> changedAttributes = null;

			// With the option on, base.GetChangedAttributes compares against the item and drops
			// unchanged values; otherwise every passed attribute is written.
			if (SessionInfo.IsOnlyUpdateChangedAttributes())
			{
				changedAttributes = base.GetChangedAttributes(updatedAttributes);
			}
			else
			{
				changedAttributes = updatedAttributes;
			}

			// Nothing to write: no lock or request is issued and the caller gets this object and
			// its current item unchanged.
			if (changedAttributes.Count == 0)
			{
				LogWriter.WriteLine("PdmObject.UpdateAttributes -> no changed attributes, returning.", true);
				updatedObject = base.CurrentItem();
				return (this);
			}

			// For a new version the item is checked to exist, then unlocked and locked again
			// before the update request runs.
			if (versionMode == ArasUtil.VersionMode.NewVersion)
			{
				((ArasUtilities)base.GetArasUtil()).RequireItem(base.CurrentItem(), "PdmObject.UpdateAttributes -> _Item", null);
				base.GetArasUtil().UnlockItem(Innovator, base.CurrentItem().getType(), base.CurrentItem().getID());
				base.GetArasUtil().LockItem(Innovator, base.CurrentItem().getType(), base.CurrentItem().getID());
			}

			// Lock status 0 means unlocked. PrintAttributes runs the Lock action through
			// PerformAction, so the lock cascades as it does there, e.g. to related CAD documents
			// or parts; its result isn't checked here.
			if (lockItem && base.CurrentItem().getLockStatus() == 0)
			{
				PrintAttributes();
			}

			// updateAsSuperUser switches to the SQL path, which skips the length checks, the
			// version mode and the item update request.
			if (!updateAsSuperUser)
			{
				return (UpdateAttributes(changedAttributeNames, versionMode, changedAttributes, out updatedObject));
			}

			return (UpdateAttributes(changedAttributes, out updatedObject));
		}

		/// <summary>
		/// Updates the attributes of a PDM object by an update request.
		/// </summary>
		/// <param name="updatedAttributes">List of the attribute names, which have been updated.</param>
		/// <param name="versionMode">Version mode of the update.</param>
		/// <param name="changedAttributes">Dictionary of the changed attributes that are to be updated.</param>
		/// <param name="updatedObject">The updated item.</param>
		/// <returns>The PDM object representing the updated item.</returns>
		private PdmObject2 UpdateAttributes(List<string> updatedAttributes, ArasUtil.VersionMode versionMode,
			IDictionary<string, string> changedAttributes, out Item updatedObject)
		{
			// Builds an "update" request of the item's class; it carries only the changed
			// properties and the item id.
			Item result = Innovator.newItem(base.GetClassName(), "update");

			if (versionMode == ArasUtil.VersionMode.KeepVersion)
			{
				// Version "0" on the update request stops the server from creating a new version
				// when the version is to be kept.
				result.setAttribute("version", "0");
			}

			result.setID(base.CurrentItem().getID());

			LogWriter.WriteLine("PdmObject.UpdateAttributesInternalDefault -> ChangedAttributes.Count:" + changedAttributes.Count.ToString(), true);

			// Attributes are checked and set one by one, so with length checks on, the first value
			// that fails stops the loop and returns the validation error item before anything is
			// applied; names of attributes set before the failure stay in updatedAttributes.
			foreach (KeyValuePair<string, string> attribute in changedAttributes)
			{
				if (SessionInfo.IsCheckAttributeValueLength())
				{
					Item errorItem = null;
					if (SessionInfo.GetItemLoader().ValidateStringLength(result, attribute.Key, attribute.Value, changedAttributes, out errorItem) == false)
					{
						updatedObject = errorItem;
						return (this);
					}
				}

				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalDefault -> '" + attribute.Key + "' / '" + attribute.Value + "'", true);

				result.setProperty(attribute.Key, attribute.Value);
				// Fills the caller's out list, so it names exactly the attributes put into the
				// request.
				updatedAttributes.Add(attribute.Key);
			}

			if (changedAttributes.Count > 0)
			{
				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalDefault -> Request:'" + result.ToString(), true);
				// The server applies the update; in NewVersion mode it may return an item with a
				// new id.
				updatedObject = result.apply();
				((ArasUtilities)base.GetArasUtil()).RequireItem(updatedObject);

				// The caller gets a new wrapper around the returned item, not this object.
				PdmObject2 updatedPdmObject = new PdmObject2(Innovator, base.GetSessionInfo(), ref updatedObject, ref LogWriter);
				// A differing id means a new version was created, so the new wrapper records the
				// old id. The cast calls the base-class SetSupersedes, not the one declared here
				// that writes the created-new-revision attribute.
				if (base.CurrentItem().getID() != updatedObject.getID())
				{
					((PdmNodeBase)updatedPdmObject).SetSupersedes(base.CurrentItem().getID());
				}

				// Clears the dirty flag of this (old) object after a successful apply.
				IsDirty = false;
				return updatedPdmObject;
			}

			LogWriter.WriteLine("PdmObject.UpdateAttributesInternalDefault -> Not updating any attributes", true);
			updatedObject = base.CurrentItem();
			return (this);
		}

		/// <summary>
		/// Updates the attributes of a PDM object directly in the database as super user.
		/// </summary>
		/// <param name="changedAttributes">Dictionary of the changed attributes that are to be updated.</param>
		/// <param name="updatedObject">The updated item.</param>
		/// <returns>The PDM object representing the updated item.</returns>
		private PdmObject2 UpdateAttributes(IDictionary<string, string> changedAttributes, out Item updatedObject)
		{
			// Super User identity is granted for the SQL update; the finally block revokes it only
			// if GrantIdentity reported true.
			Identity superUser = Identity.GetByName("Super User");
			bool identitySet = ((ArasUtilities)base.GetArasUtil()).GrantIdentity(Innovator, superUser);
			if (identitySet)
			{
				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalAsSuperUser -> set super user identity '" + superUser.Id + "'", true);
			}

			try
			{
				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalAsSuperUser -> ChangedAttributes.Count:" + changedAttributes.Count.ToString(), true);

				StringBuilder sqlBuilder = new StringBuilder();

				// Builds one UPDATE on the innovator.<class> table setting every changed column,
				// e.g. {a: "x", b: "it's"} becomes update innovator.<class> set [a] = 'x', [b] =
				// 'it''s' where id = '<id>'.
				sqlBuilder.Append("update innovator." + base.GetClassName() + " set ");
				int i = 0;
				foreach (KeyValuePair<string, string> attribute in changedAttributes)
				{
					LogWriter.WriteLine(" -> '" + attribute.Key + "' -> '" + attribute.Value + "'", true);

					// Names go through QuoteSqlIdentifier; values have single quotes doubled, and
					// a null value is written as an empty string.
					sqlBuilder.Append(QuoteSqlIdentifier(attribute.Key) + " = '" + (attribute.Value ?? string.Empty).Replace("'", "''") + "'");
					// The counter puts a comma after every pair except the last: with three
					// attributes, commas follow the first and second only.
					if (++i < changedAttributes.Count)
					{
						sqlBuilder.Append(", ");
					}
				}

				sqlBuilder.Append(" where id = '" + base.CurrentItem().getID().Replace("'", "''") + "'");

				string sqlCommand = sqlBuilder.ToString();
				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalAsSuperUser -> SqlStr: '" + sqlCommand + "'", true);

				// An error from the SQL call is handed back as updatedObject, with this object
				// returned unchanged.
				Item item = Innovator.applySQL(sqlCommand);
				if (item.isError())
				{
					updatedObject = item;
					return (this);
				}

				// The returned item is the in-memory current item, so its properties still show
				// the values from before the SQL update.
				updatedObject = base.CurrentItem();
			}
			catch (Exception exc)
			{
				LogWriter.WriteLine("PdmObject.UpdateAttributesInternalAsSuperUser -> exception: " + exc.Message, true);
				LogWriter.WriteLine(exc.StackTrace, true);
				// Logged, then rethrown so the caller sees the failure; the finally still revokes
				// the identity.
				throw;
			}
			finally
			{
				if (identitySet)
				{
					base.GetArasUtil().RevokeIdentity(Innovator, superUser);
					LogWriter.WriteLine("PdmObject.UpdateAttributesInternalAsSuperUser -> revoked super user identity '" + superUser.Id + "'", true);
				}
			}

			IsDirty = false;
			return (this);
		}

		/// <summary>
		/// Quotes a column name as a delimited SQL identifier.
		/// </summary>
		/// <param name="name">Column name.</param>
		/// <returns>The delimited identifier.</returns>
		private static string QuoteSqlIdentifier(string name)
		{
			// Wraps a name in square brackets and doubles any closing bracket: "a]b" becomes
			// "[a]]b]", and null becomes "[]".
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Determines if object is a standard part object.
		/// </summary>
		/// <returns><c>true</c> if a standard part object; otherwise, <c>false</c>.</returns>
		public override bool IsEditable()
		{
			// Delegates to the session's standard-part check on the wrapped item.
			return (base.GetSessionInfo().IsStandardPart(base.CurrentItem()));
		}

		/// <summary>
		/// Determines if object is a family part object.
		/// In order to determine that we search for a 'CAD Structure' relation of classification 'Family'.
		/// </summary>
		/// <returns><c>true</c> if a family part object; otherwise, <c>false</c>.</returns>
		public override bool IsClaimable()
		{
			LogWriter.WriteLine("PdmObject.IsFamilyPart -> search for family relation for :" + base.CurrentItem().getID(), true);

			ICollection<PdmRelation> targetRelationships = null;

			// For a part the check runs on its CAD document from GetFileItemOfPart; without one
			// the relations stay null and the result is false.
			if (Supersedes())
			{
				Item cadItem = GetFileItemOfPart();
				if (cadItem != null)
				{
					PdmObject2 cadDoc = new PdmObject2(Innovator, SessionInfo, ref cadItem, ref LogWriter);
					targetRelationships = cadDoc.ExpandDocStructure("CAD Structure", "Family");
				}
			}
			else
			{
				targetRelationships = ExpandDocStructure("CAD Structure", "Family");
			}

			// Any relation of type CAD Structure with classification Family is enough, whatever
			// their number.
			if (targetRelationships != null && targetRelationships.Count > 0)
			{
				LogWriter.WriteLine("PdmObject.IsFamilyPart -> CADStructure/ Family relation found for" + base.CurrentItem().getID(), true);
				return (true);
			}

			LogWriter.WriteLine("PdmObject.IsFamilyPart -> no CADStructure/ Family relation found for" + base.CurrentItem().getID(), true);
			return (false);
		}

		/// <summary>
		/// Sets 'IsFamilyPart' attribute.
		/// </summary>
		public override void SetPersisted(bool value)
		{
			// Placeholder keeps the value so FinishAttributes on an NX client can reuse it instead
			// of querying the family relations again.
			if (value)
			{
				base.SetAttribute("PwbIsFamilyPart", "true");
				Placeholder = "true";
			}
			else
			{
				base.SetAttribute("PwbIsFamilyPart", "false");
				Placeholder = "false";
			}
		}

		/// <summary>
		/// Determines if object is of a family template class.
		/// </summary>
		/// <returns><c>true</c> if a family template; otherwise, <c>false</c>.</returns>
		public override bool CanCheckIn()
		{
			// The class path from base.GetClassPath(true) is matched against the configured family
			// template types.
			string classPath = base.GetClassPath(true);

			if (SessionInfo.IsFamilyTemplateType(classPath))
			{
				return (true);
			}

			return (false);
		}

		/// <summary>
		/// Determines if the PDM object may be checked out.
		/// </summary>
		public override bool CanCheckOut()
		{
			// Delegates to the session's template-file check on the wrapped item.
			return (base.GetSessionInfo().IsTemplateFile(base.CurrentItem()));
		}

		/// <summary>
		/// Determines if PDM object is a CAD document.
		/// </summary>
		/// <returns><c>true</c> if a CAD object; otherwise, <c>false</c>.</returns>
		public new bool RefreshLockedByOther()
		{
			string documentClassification = "";
			string pdmSubClass = "";
			GetClassParts(ref documentClassification, ref pdmSubClass);

			// Compares the classification part from GetClassParts with the configured file type
			// value, the CAD document class.
			if (SessionInfo.GetFileTypeAttrValue().Equals(documentClassification))
			{
				return (true);
			}

			return (false);
		}

		/// <summary>
		/// Determines if object is a part object.
		/// </summary>
		/// <returns><c>true</c> if a part object; otherwise, <c>false</c>.</returns>
		public new bool Supersedes()
		{
			string documentClassification = "";
			string pdmSubClass = "";
			GetClassParts(ref documentClassification, ref pdmSubClass);

			// Same comparison as RefreshLockedByOther, but against the configured part class.
			if (SessionInfo.GetPdmPartClass().Equals(documentClassification))
			{
				return (true);
			}

			return (false);
		}

		/// <summary>
		/// Determines if PDM object is 2D related to part.
		/// </summary>
		/// <returns><c>true</c> if a 2D related object; otherwise, <c>false</c>.</returns>
		public new bool IsLockedByUser2()
		{
			// Returns false unless non-BOM CAD documents are enabled and both the attribute name
			// and the expected value are configured.
			if (!base.GetSessionInfo().IsUseNonBomCadDocs())
			{
				return false;
			}

			string is2DCatPrdAttr = base.GetSessionInfo().GetDocumentSupersedeAttr();
			if (ArasHelper.IsNullOrEmpty(is2DCatPrdAttr))
			{
				Log("PdmObject.Is2DCatPrd -> Is2DCatPrdAttr is null or empty -> false !");
				return false;
			}

			string is2DCatPrdAttrValue = base.GetSessionInfo().GetDocumentSupersedeValue();
			if (ArasHelper.IsNullOrEmpty(is2DCatPrdAttrValue))
			{
				Log("PdmObject.Is2DCatPrd -> Is2DCatPrdAttrValue is null or empty -> false !");
				return false;
			}

			bool is2DCatPrd = false;
			try
			{
				// Plain string equality with the configured value; a failure reading the property
				// is logged and treated as false.
				is2DCatPrd = (base.GetItemProperty(is2DCatPrdAttr) == is2DCatPrdAttrValue);
			}
			catch (Exception e)
			{
				Log("PdmObject.Is2DCatPrd -> caught exception:'" + e.Message + "'");
				Log(e.StackTrace);
				is2DCatPrd = false;
			}

			return is2DCatPrd;
		}

		/// <summary>
		/// Gets the revision and generation of the item.
		/// </summary>
		/// <returns>The version string.</returns>
		public new string Describe()
		{
			string itemVersionAttribute = base.GetSessionInfo().GetRevisionAttribute();
			// Joins the configured revision property and the generation with a dot, e.g. revision
			// "B" and generation "3" give "B.3".
			return base.GetItemProperty(itemVersionAttribute) + "." + base.GetItemProperty("generation");
		}

		/// <summary>
		/// Getter of the 'IsObjRefAttrTarget' property.
		/// </summary>
		public new bool GetIdentifyingAttributeValues()
		{
			return (_isObjRefAttrTarget);
		}

		/// <summary>
		/// Setter of the 'IsObjRefAttrTarget' property.
		/// </summary>
		/// <param name="value">Desired boolean value.</param>
		public new void GetClassPath(bool value)
		{
			// Stores the flag and at once mirrors it as "True" or "False" into the static
			// attribute named by the session value.
			_isObjRefAttrTarget = value;

			string isObjRefAttrTargetPwbInfoAttribute = SessionInfo.GetSessionValues()["IsObjRefAttrTargetPwbInfoAttribute"];
			base.SetStaticAttribute(isObjRefAttrTargetPwbInfoAttribute, _isObjRefAttrTarget.ToString());
		}

		protected override void InitializeAttributes()
		{
			ConfigName = "o";
		}

		/// <summary>
		/// Add additional attributes calculated by the configured post processing server method.
		/// </summary>
		protected override void AddSpecificAttributes()
		{
			// Runs only when a post-processing server method is configured; it receives the
			// current Attributes and the configuration name and can return attributes to add.
			string postProcNodeAttrsMethod = SessionInfo.GetConfigValue("CustomMethod_PostProcNodeAttrs");

			if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(postProcNodeAttrsMethod))
			{
				return;
			}

			LogWriter.WriteLine("PdmObject.AddSpecificAttributes -> calling CustomMethod_PostProcNodeAttrs method '" + postProcNodeAttrsMethod + "'", true);

			Item serverMethod = base.GetArasUtil().CreateMethodItem(postProcNodeAttrsMethod);

			// prepare parameter
			Item dialogAttrsItem = base.GetArasUtil().DialogAttrsDictionaryToItem(Innovator, Attributes);

			serverMethod.setPropertyItem("PdmAttrs", dialogAttrsItem);

			serverMethod.setProperty(
				SessionInfo.GetConfigurationItemNameKey(),
				SessionInfo.GetSessionData().SessionState.Name
			);

			Item serverResult = null;

			try
			{
				// If apply throws, serverResult stays null and an empty dictionary is used below,
				// so no attributes are added and only the exception is logged.
				serverResult = serverMethod.apply();
				((ArasUtilities)base.GetArasUtil()).RequireItem(serverResult);
			}
			catch (Exception exc)
			{
				LogWriter.WriteLine("PdmObject.AddSpecificAttributes -> caught exception '" + exc.Message + "'", true);
				LogWriter.WriteLine(exc.StackTrace, true);
			}

			IDictionary<string, string> attrsFromServerMethod = (serverResult != null) ? base.GetArasUtil().DialogAttrsItemToDictionary(serverResult) : new Dictionary<string, string>();

			if (attrsFromServerMethod.ContainsKey("LogLines"))
			{
				LogWriter.WriteLine("Log output from postproc server method: ===>", true);
				// The method's log output comes back as one string with lines separated by '|'.
				foreach (string line in attrsFromServerMethod["LogLines"].Split('|'))
				{
					LogWriter.WriteLine(line, true);
				}
				LogWriter.WriteLine("<=== End of log output from postproc server method", true);
			}

			// Both the name and the value list are needed; if either key is missing nothing is
			// added.
			if (!attrsFromServerMethod.ContainsKey("AttrNamesToAdd") || !attrsFromServerMethod.ContainsKey("AttrValuesToAdd"))
			{
				return;
			}

			string[] attributeNames = attrsFromServerMethod["AttrNamesToAdd"].Split('|');
			string[] attributeValues = attrsFromServerMethod["AttrValuesToAdd"].Split('|');

			// Names and values are paired by position, so counts must match: "a|b" with "1|2" adds
			// a=1 and b=2, while "a|b" with "1" throws.
			if (attributeNames.Length != attributeValues.Length)
			{
				throw new PwbException("PdmObject.AddSpecificAttributes -> AttrNamesToAdd.Length (" + attributeNames.Length.ToString() + ") != AttrValuesToAdd.Length (" + attributeValues.Length.ToString() + ") !", "");
			}

			for (int i = 0; i < attributeNames.Length; i++)
			{
				// Empty names are skipped but still use up their value slot: "a||c" with "1|2|3"
				// adds a=1 and c=3.
				if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(attributeNames[i]))
				{
					LogWriter.WriteLine("PdmObject.AddSpecificAttributes -> adding PDM attribute '" + attributeNames[i] + "' / '" + attributeValues[i] + "'", true);
					AddPdmAttribute(attributeNames[i], attributeValues[i], false);
				}
			}
		}

		/// <summary>
		/// Add additional PwbInfo attributes needed by the CAD client.
		/// </summary>
		protected override void FinishAttributes()
		{
			// Builds the PwbInfo attributes for the CAD client in steps: version and lifecycle,
			// promote and revise flags, part number and file data, standard-part, template and
			// family flags, user-defined and inertia attributes, versioning flags, the instance
			// matrix, multishape info and tree icon data. The early return for a document without
			// an XML node skips every step after it.
			PdmNodeUtil nodeUtil = new PdmNodeUtil();

			((ArasUtilities)base.GetArasUtil()).RequireItem(base.CurrentItem(), "PdmObject.AddSpecificPwbInfoAttributes -> _Item", null);

			base.SetAttribute("PwbVersion", Describe());

			string lifeCycleState = base.GetItemProperty("state");

			base.SetAttribute("PwbLifecycleState", lifeCycleState);

			bool isPromoteAllowed = false;
			string partLabelValue = "";
			try
			{
				// Promote is offered only for an unlocked item (lock status 0) with a non-empty
				// state that is a key of the promote map; e.g. state "In Work" in a map holding
				// "In Work" allows it.
				if (base.CurrentItem().getLockStatus() == 0
						&& !((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(lifeCycleState))
				{
					Dictionary<string, string> lcMap = null;

					// Parts use the "Part" map and CAD documents the "CAD" map; if that yields
					// nothing, the generic map (empty key) is used.
					if (Supersedes())
					{
						SessionInfo.GetPromoteStates(out lcMap, "Part");
					}
					else if (RefreshLockedByOther())
					{
						SessionInfo.GetPromoteStates(out lcMap, "CAD");
					}

					if (lcMap == null || lcMap.Count == 0)
					{
						SessionInfo.GetPromoteStates(out lcMap, "");
					}

					// Any exception while reading the maps is logged below and leaves promote
					// disallowed.
					isPromoteAllowed = lcMap.ContainsKey(lifeCycleState);
				}
			}
			catch (Exception exc)
			{
				LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> Exception: '" + exc.Message + "'", true);
				LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> Stack Trace:", true);
				LogWriter.WriteLine(exc.StackTrace, true);
			}

			// Standard parts may be promoted only by standard-part admins.
			if (IsEditable() && !base.GetSessionInfo().IsUserStandardPartAdmin())
			{
				isPromoteAllowed = false;
			}

			if (isPromoteAllowed)
			{
				base.SetAttribute("PwbIsPromoteAllowed", "true");
			}
			else
			{
				base.SetAttribute("PwbIsPromoteAllowed", "false");
			}

			// Uses base.IsReleased(), the item's released state, not this class's IsReleased(),
			// which reports whether a new revision was recorded.
			if (base.IsReleased())
			{
				base.SetAttribute("PwbIsReviseAllowed", "true");
			}
			else
			{
				base.SetAttribute("PwbIsReviseAllowed", "false");
			}

			string documentClassification = "";
			string pdmSubClass = "";
			string pdmClassType = "";
			// Splits the cached class into classification, subclass and class type, which the
			// steps below branch on.
			GetCachedClass(ref documentClassification, ref pdmSubClass, ref pdmClassType);

			if (documentClassification == base.GetSessionInfo().GetPdmPartClass())
			{
				// For parts the part number attribute gets base.DescribeByType of the
				// classification, and PwbPdmFileObjInfo joins it with the PDM class as
				// "<value>/<class>".
				string revision = base.DescribeByType(documentClassification);

				base.SetAttribute(base.GetSessionInfo().GetPartNumberPwbAttribute(), revision);
				base.SetAttribute("PwbPdmFileObjInfo", revision + "/" + base.GetPdmClass());
			}

			if (base.GetSessionInfo().IsCadClass(documentClassification) || base.GetSessionInfo().IsDesignTableType(documentClassification))
			{
				string revision = base.DescribeByType(documentClassification);

				base.SetAttribute(base.GetSessionInfo().GetPartNumberPwbAttribute(), revision);
				base.SetAttribute("PwbPdmFileObjInfo", revision + "/" + base.GetPdmClass());

				List<DrawingAttribute> pdmModelItemsToUse = base.GetSessionInfo().GetDrawingAttributeMappings();

				// Drawing documents also get the configured drawing attributes, read either from
				// the single related part or from the drawing item itself.
				if (pdmClassType.Equals("Drawing"))
				{
					// The arrays are sized for all configured mappings; a mapping whose source
					// item is missing leaves its slot null and doesn't advance configuredCount.
					string[] configuredAttributePropertyNames = new string[pdmModelItemsToUse.Count];
					string[] configuredAttributeModelItemValues = new string[pdmModelItemsToUse.Count];
					int configuredCount = 0;

					foreach (DrawingAttribute configuredAttribute in pdmModelItemsToUse)
					{
						Item modelItem = null;

						if (configuredAttribute.RelationType == "Part")
						{
							// Reuses a previous part search; the part's group attribute value is
							// kept in partLabelValue for the user-defined attribute mappings
							// further down.
							modelItem = GetPartItemOfFile(false);

							if (modelItem != null)
							{
								partLabelValue = modelItem.getProperty(base.GetSessionInfo().GetGroupAttributeNameForUserAttributes(), "");
							}
						}
						else
						{
							modelItem = base.CurrentItem();
						}

						if (modelItem != null)
						{
							string keyedName = modelItem.getPropertyAttribute(configuredAttribute.InnovatorName, "keyed_name");

							// For item-valued properties the keyed_name is used; plain properties
							// and the id itself use the raw value.
							if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(keyedName) || configuredAttribute.InnovatorName.Equals("id"))
							{
								configuredAttributeModelItemValues[configuredCount] = modelItem.getProperty(configuredAttribute.InnovatorName);
							}
							else
							{
								configuredAttributeModelItemValues[configuredCount] = keyedName;
							}

							configuredAttributePropertyNames[configuredCount] = configuredAttribute.CadName;

							configuredCount++;
						}
					}

					// The array length equals the number of configured mappings, so both lists are
					// written whenever any mapping exists, in the form "{name1}{name2}".
					if (configuredAttributePropertyNames.Length != 0)
					{
						base.SetAttribute(base.GetSessionInfo().GetDrwAttrNamesPwbAttr(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", configuredAttributePropertyNames.ToArray()) + "}");
						base.SetAttribute(base.GetSessionInfo().GetDrwAttrValuesPwbAttr(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", configuredAttributeModelItemValues) + "}");
					}
				}

				Item file = null;

				if (!base.GetSessionInfo().IsDesignTableType(documentClassification))
				{
					// The native file comes from the item property; a file item without config_id
					// isn't fully loaded, so GetFileOfCadDoc fetches it. Design tables always go
					// through GetFileOfCadDoc.
					file = base.CurrentItem().getPropertyItem(SessionInfo.GetNativeFileAttribute());

					if (file != null && ((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(file.getProperty("config_id")))
					{
						// prop value could not be resolved, search file of CAD document instead
						LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> FileItem ('" + file.getID() + "') not loaded, trying to load.", true);
						file = base.GetArasUtil().GetFileOfCadDoc(Innovator, base.CurrentItem());
					}
				}
				else
				{
					file = base.GetArasUtil().GetFileOfCadDoc(Innovator, base.CurrentItem());
				}

				string nameOfInnovatorItem = base.DescribeDetailed(true) + " / " + base.CurrentItem().getID();

				if (file != null)
				{
					LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> '" + nameOfInnovatorItem + "' has a file.", true);

					base.SetAttribute("PwbHasFile", "true");

					// A file name without extension gets the one configured for the class and
					// subclass, e.g. "shaft" with "prt" becomes "shaft.prt".
					StringBuilder fileName = new StringBuilder(file.getProperty("filename"));
					string ext = Path.GetExtension(fileName.ToString());

					if (ArasHelper.IsNullOrEmpty(ext))
					{
						string ftExt = SessionInfo.GetExtensionByClass(documentClassification, pdmSubClass);

						if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(ftExt))
							fileName.Append("." + ftExt);
					}

					base.SetAttribute(base.GetSessionInfo().GetFileNamePwbAttr(), fileName.ToString());

					string modifiedOn = file.getProperty("modified_on");
					// modified_on is converted from the server's neutral format to UTC in the
					// given pattern.
					modifiedOn = Innovator.getI18NSessionContext().ConvertNeutralToUtcDateTime(modifiedOn, "yyyy-MM-ddTHH:mm:ss");

					base.SetAttribute("PwbLastUpdate", modifiedOn);
					base.SetAttribute("PwbFileObjectId", file.getID());
					base.SetAttribute("PwbFileChecksum", file.getProperty("checksum"));

					// The file creator's login name is added only with overwrite prevention on and
					// only if the user item is found.
					if (SessionInfo.IsPreventOverwritingFilesOfOtherUsers())
					{
						string userId = file.getProperty("created_by_id");
						Item userItem = SessionInfo.GetUserItem(userId);
						if (userItem != null)
						{
							string name = userItem.getProperty("login_name");

							base.SetAttribute("PwbFileCreatedBy", name);
						}
					}
				}
				else
				{
					LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> '" + nameOfInnovatorItem + "' does not have a file.", true);

					base.SetAttribute("PwbHasFile", "false");

					XmlElement node = base.CurrentItem().node;

					if (node == null)
					{
						LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> Item is not a valid XmlElement!", true);
						// Without an XML node the method ends here, so the remaining attributes,
						// including the standard-part and versioning flags below, are not set.
						return;
					}

					LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> ItemXmlElem:'" + node.OuterXml + "'", true);

					string configuredTitleAttributeName = SessionInfo.GetFilePartNumberAttr();
					string actualDocTitle = ClassifierLookup.GetElementValue(node, configuredTitleAttributeName);

					// A name given through RemoveStaticAttribute overrides the title read from the
					// item XML.
					if (!string.IsNullOrEmpty(DocObjectName()))
					{
						LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> changing DocObjName from '" + actualDocTitle + "' to '" + DocObjectName() + "'", true);
						actualDocTitle = DocObjectName();
					}

					if (pdmSubClass != "")
					{
						string ftExt = SessionInfo.GetExtensionByClass(documentClassification, pdmSubClass);

						if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(ftExt))
						{
							// The extension is added only if ".ext" isn't already in the title:
							// "shaft" becomes "shaft.prt", "shaft.prt" stays.
							if (!actualDocTitle.Contains("." + ftExt))
								actualDocTitle = actualDocTitle + "." + ftExt;

							base.SetAttribute(base.GetSessionInfo().GetFileNamePwbAttr(), actualDocTitle);
						}
					}
					else if (!SessionInfo.IgnoreClassificationForType(documentClassification))
					{
						// A missing subclass only produces a log line, and no file name attribute
						// is set.
						LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> PdmSubClass of '" + base.GetPdmClass() + "' is \"\"!", true);
					}
				}

				string specificCadFilesAttr = SessionInfo.GetRequiredSessionValue("SpecificCadFilesAttr");
				string specificCadFilesAttrValue = base.CurrentItem().getProperty(specificCadFilesAttr);
				LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> '" + specificCadFilesAttr + "' / '" + specificCadFilesAttrValue + "'", true);

				// "1" in the configured flag property marks items with specific CAD files, whose
				// list and info come from GetSpecificCADFiles.
				if (specificCadFilesAttrValue == "1")
				{
					string specificCadFilesInfo;
					string specificCadFiles = GetSpecificCADFiles(out specificCadFilesInfo);

					base.SetAttribute("PwbSpecificCadFiles", specificCadFiles);
					base.SetAttribute("PwbSpecificCadFileInfos", specificCadFilesInfo);
				}

				// Attached native File information
				string externalCadFormat = SessionInfo.GetSessionValues()["ImportExternalCadFormat"];
				string externalCadFormatAttribute = SessionInfo.GetSessionValues()["ExternalCadFormatAttr"];

				// External format data is added only when both settings exist and the item's
				// authoring tool differs from the session's cadClient value.
				if (!string.IsNullOrEmpty(externalCadFormat)
					&& !string.IsNullOrEmpty(externalCadFormatAttribute)
					&& SessionInfo.GetSessionValues()["cadClient"] != base.GetItemProperty("authoring_tool"))
				{
					Item attachedNativeFile = base.CurrentItem().getPropertyItem(externalCadFormatAttribute);

					if (attachedNativeFile != null)
					{
						// Same reload rule as for the native file: a missing config_id triggers a
						// fetch through GetExternalFileOfCadDoc.
						if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(attachedNativeFile.getProperty("config_id")))
						{
							attachedNativeFile = base.GetArasUtil().GetExternalFileOfCadDoc(base.CurrentItem());
						}

						base.SetAttribute("PwbExternalFileObjectId", attachedNativeFile.getID());
						base.SetAttribute("PwbExternalFileChecksum", attachedNativeFile.getProperty("checksum"));
					}
				}

				if (base.GetSessionInfo().IsArchiveType(documentClassification, pdmSubClass))
				{
					string pdmDocNumAttrName = base.GetSessionInfo().GetArchiveRootPartNumberAttr();
					string pdmFileNameAttrName = base.GetSessionInfo().GetArchiveContentFileNameAttr();

					string pdmDocNum = base.CurrentItem().getProperty(pdmDocNumAttrName);
					string pdmFileName = base.CurrentItem().getProperty(pdmFileNameAttrName);

					// If either archive property is empty on the loaded item, both are fetched
					// with a get restricted to those two properties.
					if (string.IsNullOrEmpty(pdmDocNum) || string.IsNullOrEmpty(pdmFileName))
					{
						Item getRequest = Innovator.newItem(base.CurrentItem().getType(), "get");
						getRequest.setID(base.CurrentItem().getID());
						getRequest.setAttribute("select", pdmDocNumAttrName + "," + pdmFileNameAttrName);

						Item refreshResult = getRequest.apply();
						((ArasUtilities)base.GetArasUtil()).RequireItem(refreshResult, "PdmNode.GetChangedAttributes -> RefreshResult", null);

						pdmDocNum = refreshResult.getProperty(pdmDocNumAttrName);
						pdmFileName = refreshResult.getProperty(pdmFileNameAttrName);
					}

					base.SetAttribute(base.GetSessionInfo().GetInstanceNameAttrKey(), pdmDocNum);
					LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> archive root part number info:'" + base.GetSessionInfo().GetInstanceNameAttrKey() + "' / '" + pdmDocNumAttrName + "' / '" + pdmDocNum + "'", true);

					base.SetAttribute(base.GetSessionInfo().GetFileNameAttrKey(), pdmFileName);
					LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> archive content file name info:'" + base.GetSessionInfo().GetFileNameAttrKey() + "' / '" + pdmFileNameAttrName + "' / '" + pdmFileName + "'", true);
				}
			}

			if (documentClassification == SessionInfo.GetFileTypeAttrValue())
			{
				bool cadDocInfoEnabled;
				string[] cadDocInfoNames, cadDocInfoValues;
				SessionInfo.GetEnvironmentAttributes(out cadDocInfoEnabled, out cadDocInfoNames, out cadDocInfoValues);

				// Environment attributes are written only when enabled and when names and values
				// pair up one to one.
				if (cadDocInfoEnabled && cadDocInfoNames.Length == cadDocInfoValues.Length)
				{
					for (int i = 0; i < cadDocInfoNames.Length; i++)
					{
						base.SetAttribute(cadDocInfoNames[i], cadDocInfoValues[i]);
					}
				}
			}

			bool isStandardPart = IsEditable();
			if (isStandardPart)
			{
				base.SetAttribute("PwbIsStandardPart", "true");
			}
			else
			{
				base.SetAttribute("PwbIsStandardPart", "false");
			}

			if (CanCheckOut())
			{
				base.SetAttribute("PwbIsTemplateFile", "true");
			}
			else
			{
				base.SetAttribute("PwbIsTemplateFile", "false");
			}

			if (base.GetSessionInfo().IsNxClient())
			{
				// A value set by SetPersisted wins; only when Placeholder is empty does
				// IsClaimable query the family relations.
				if (!string.IsNullOrEmpty(Placeholder))
				{
					if (Placeholder.Equals("true"))
					{
						base.SetAttribute("PwbIsFamilyPart", "true");
					}
					else
					{
						base.SetAttribute("PwbIsFamilyPart", "false");
					}
				}
				else
				{
					if (IsClaimable())
					{
						base.SetAttribute("PwbIsFamilyPart", "true");
					}
					else
					{
						base.SetAttribute("PwbIsFamilyPart", "false");
					}
				}
			}

			if (base.GetSessionInfo().IsUseNonBomCadDocs() && IsLockedByUser2())
			{
				base.SetAttribute("PwbIs2DCatPrd", "true");
			}

			bool addUserDefinedAttributes = true;
			// Standard parts show user-defined attributes only to standard-part admins.
			if (isStandardPart && !base.GetSessionInfo().IsUserStandardPartAdmin())
			{
				addUserDefinedAttributes = false;
			}

			if (addUserDefinedAttributes)
			{
				string userDefAttributesKey = base.GetSessionInfo().GetStandardAttributeNames();
				string partClass = base.GetSessionInfo().GetPdmPartClass();
				string targetClass = "";

				// In BOM or non-BOM derived mode the attributes belong on the part class unless
				// this item is a family template; otherwise on the CAD document class.
				if ((base.GetSessionInfo().IsUseBomPartStructure() || base.GetSessionInfo().IsNonBomDerivedMode()) && !IsFamilyTemplate())
				{
					targetClass = base.GetSessionInfo().GetPdmPartClass();

					if (base.GetSessionInfo().IsDisableUniqueStdAttributeCheck() && base.GetClassName() != targetClass)
					{
						string repTypeAttribute = base.GetSessionInfo().GetConfigValue("RepTypeAttribute");

						if (!string.IsNullOrEmpty(repTypeAttribute))
						{
							string repType = base.GetItemProperty(repTypeAttribute);
							string nonBomRepTypes = null;

							// With the unique standard attribute check disabled, a non-part item
							// whose rep type matches one of the '|'-separated non-BOM 3D rep types
							// is treated as family template and uses the CAD class; e.g. types
							// "A|B" and rep type "B" match. SetIsFamilyTemplate only takes effect
							// for CAD classes.
							if (!string.IsNullOrEmpty(repType) && base.GetSessionInfo().GetNonBom3DRepType(out nonBomRepTypes))
							{
								foreach (string nonBomRepType in ArasHelper.SplitByDelimiter(nonBomRepTypes, "|", StringSplitOptions.None))
								{
									if (nonBomRepType == repType)
									{
										SetIsFamilyTemplate(true);
										targetClass = base.GetSessionInfo().GetFileTypeAttrValue();
										break;
									}
								}
							}
						}
					}
				}
				else
				{
					targetClass = base.GetSessionInfo().GetFileTypeAttrValue();
				}

				// Attributes are added only when the item's own class is the chosen target class.
				if (base.GetClassName() == targetClass)
				{
					if (base.GetSessionInfo().HasSessionValue(userDefAttributesKey))
					{
						// The session value lists attribute groups separated by commas, and each
						// group's value lists its attribute names the same way.
						foreach (string attributeGroup in base.GetSessionInfo().GetRequiredSessionValue(userDefAttributesKey).Split(','))
						{
							if (base.GetSessionInfo().HasSessionValue(attributeGroup))
							{
								foreach (string attributeName in base.GetSessionInfo().GetRequiredSessionValue(attributeGroup).Split(','))
								{
									// Family templates skip names ending with the part class name.
									if (!IsFamilyTemplate() || !attributeName.EndsWith(base.GetSessionInfo().GetPdmPartClass()))
									{
										AddPwbInfoAttribute(attributeGroup, attributeName);
									}
								}
							}
						}
					}

					if (SessionInfo.HasSessionValue(SessionInfo.GetInertiaAttributeNames()))
					{
						foreach (string attributeGroup in SessionInfo.GetRequiredSessionValue(SessionInfo.GetInertiaAttributeNames()).Split(','))
						{
							foreach (string attributeName in SessionInfo.GetRequiredSessionValue(attributeGroup).Split(','))
							{
								AddPwbInfoAttribute(attributeGroup, attributeName);
							}
						}
					}

					// Without a label from the drawing's part, the item's own group attribute
					// selects the mappings.
					if (partLabelValue == "")
					{
						partLabelValue = base.CurrentItem().getProperty(base.GetSessionInfo().GetGroupAttributeNameForUserAttributes(), "");
					}

					List<CatiaLabelMapping> labelMappings = base.GetSessionInfo().GetUserAttributeMappings(partLabelValue);
					if (labelMappings.Count > 0)
					{
						IList<string> attributeValues = new List<string>(labelMappings.Count);
						IList<string> attributeDirections = new List<string>(labelMappings.Count);
						IList<string> attributeNames = new List<string>(labelMappings.Count);
						IList<string> attributeLabels = new List<string>(labelMappings.Count);

						foreach (CatiaLabelMapping labelMapping in labelMappings)
						{
							string mappedClass = partClass;
							if (base.GetSessionInfo().GetReferencedTypeFromValue(labelMapping.ConfigString) == "File")
							{
								mappedClass = base.GetSessionInfo().GetFileTypeAttrValue();
							}

							// Calls this class's SetStaticAttribute, which returns the mapped
							// value rather than setting anything.
							string attributeValue = SetStaticAttribute(labelMapping.InnovatorName, labelMapping.ConfigString);
							LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> UserDefAttributeObj.ConfigString:'" + labelMapping.ConfigString + "', GetPdmMainClass():'" + base.GetClassName() + "', MappedClass:'" + mappedClass + "', Value:'" + attributeValue + "'", true);

							attributeNames.Add(labelMapping.InnovatorName);
							attributeLabels.Add(labelMapping.CatiaLabel);
							attributeValues.Add(attributeValue);
							attributeDirections.Add(base.GetSessionInfo().GetAttrUpdateDirectionFromValue(labelMapping.ConfigString));
						}

						// The four lists are written in the same order, so position i in names,
						// labels, values and directions describes the same attribute.
						if (attributeNames.Count > 0)
						{
							base.SetAttribute(base.GetSessionInfo().GetUdpNamesAttribute(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", attributeNames.ToArray()) + "}");
							base.SetAttribute(base.GetSessionInfo().GetUdpDisplayNamesAttribute(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", attributeLabels.ToArray()) + "}");
							base.SetAttribute(base.GetSessionInfo().GetUdpValuesAttribute(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", attributeValues.ToArray()) + "}");
							base.SetAttribute(base.GetSessionInfo().GetUdpDirectionsAttribute(), "{" + ((ArasUtilities)base.GetArasUtil()).JoinWithSeparator("}{", attributeDirections.ToArray()) + "}");
						}
					}
				}
			}

			// The versioning flags become PwbInfo attributes; the created revision only when it
			// isn't empty.
			string createNewVersionPwbInfoAttribute = SessionInfo.GetSessionValues()["CreateNewVersionPwbInfoAttribute"];
			base.SetAttribute(createNewVersionPwbInfoAttribute, Lock().ToString());

			string isObjRefAttrTargetPwbInfoAttribute = SessionInfo.GetSessionValues()["IsObjRefAttrTargetPwbInfoAttribute"];
			base.SetAttribute(isObjRefAttrTargetPwbInfoAttribute, GetIdentifyingAttributeValues().ToString());

			if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(Unlock()))
			{
				string createdNewRevisionPwbInfoAttribute = SessionInfo.GetSessionValues()["CreatedNewRevisionPwbInfoAttribute"];
				base.SetAttribute(createdNewRevisionPwbInfoAttribute, Unlock());
			}

			string instanceRelationIdAttr = SessionInfo.GetInst2DProdRelIdAttr();
			// BOM instances with a configured relation id attribute get their transformation
			// matrix written into StaticAttributes.
			if (!ArasHelper.IsNullOrEmpty(instanceRelationIdAttr) && CachedClassRoot.Equals(SessionInfo.GetPdmBomInstanceClass()))
			{
				bool writeMatrix = true;
				nodeUtil.WriteMatrixToDictionary(SessionInfo, writeMatrix, SessionInfo.GetBomInstTrafoAttr(), base.CurrentItem(), ref StaticAttributes);
			}

			if (SessionInfo.IsUseMultishape() && Supersedes())
			{
				string multishapeInfoAttr = SessionInfo.GetRequiredSessionValue("MultishapeInfoAttr");
				string multishapeInfo = base.CurrentItem().getProperty(multishapeInfoAttr);
				LogWriter.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> '" + multishapeInfoAttr + "' / '" + multishapeInfo + "'", true);

				base.SetAttribute("PwbMultishapeInfo", multishapeInfo);
			}

			if (documentClassification == SessionInfo.GetFileTypeAttrValue())
			{
				// For CAD documents an optional server method supplies the tree icon, node text
				// and help text.
				string overruledPartIconNames = SessionInfo.GetCadTreeIconInfoMethod();

				if (!string.IsNullOrEmpty(overruledPartIconNames))
				{
					Item method = base.GetArasUtil().CreateMethodItem(overruledPartIconNames);

					method.setPropertyItem("CadItem", base.CurrentItem());

					// The part is passed only with the option on and when exactly one related part
					// is found.
					if (SessionInfo.IsCadTreeIconInfoUsePartInfo() && GetPartItemOfFile(false) != null)
					{
						method.setPropertyItem("PartItem", GetPartItemOfFile(false));
					}

					method.setProperty(
						SessionInfo.GetConfigurationItemNameKey(),
						SessionInfo.GetSessionData().SessionState.Name
						);

					try
					{
						Item serverResult = method.apply();

						ArasHelper.RequireItem(serverResult);

						string iconName = serverResult.getProperty("PwbCadTreeIconName");
						string nodeText = serverResult.getProperty("PwbCadTreeNodeText");
						string helpText = serverResult.getProperty("PwbCadTreeHelpText");

						base.SetAttribute("PwbCadTreeIconName", iconName);
						base.SetAttribute("PwbCadTreeNodeText", nodeText);
						base.SetAttribute("PwbCadTreeHelpText", helpText);
					}
					catch (Exception exc)
					{
						// A failing icon method is only logged, leaving the three tree attributes
						// unset.
						LogWriter.WriteLine("Call server method: " + overruledPartIconNames + " -> caught exception: '" + exc.Message + "'", true);
					}
				}
			}
		}

		private string GetSpecificCADFiles(out string specificCadFilesInfo)
		{
			List<string> attachedCount = new List<string>();
			List<string> propertyIdList = new List<string>();
			List<string> documentNames = new List<string>();
			List<string> docCreationStatus = new List<string>();

			// The four lists are passed empty and not read afterwards; the returned string and the
			// out info are what's used.
			return ArasHelper.GetSpecificCadFilesInformation(Innovator, base.CurrentItem().getID(), attachedCount, propertyIdList, documentNames, docCreationStatus, out specificCadFilesInfo);
		}

		/// <summary>
		/// Adds a PwbInfo attribute with its mapped value and mapping direction.
		/// </summary>
		/// <param name="attributeName">Attribute name.</param>
		/// <param name="configString">Configured attribute name.</param>
		private void AddPwbInfoAttribute(string attributeName, string configString)
		{
			// The existing static attribute holds its value in Key and its mapping direction in
			// Value.
			KeyValuePair<string, string> mappedCadToPdmAttribute = base.GetStaticAttribute(attributeName);
			string correctedValue = SetStaticAttribute(attributeName, configString);

			MappingDirection mappingDirection = SessionInfo.TranslateMappingDirection(SessionInfo.GetAttrUpdateDirectionFromValue(configString));

			// When a static attribute already exists, a CAD-to-PDM mapping keeps the existing
			// value instead of the PDM one, and the two directions are combined with a bitwise OR.
			if (mappedCadToPdmAttribute.Value != null)
			{
				if (mappingDirection == MappingDirection.CadToPdm)
				{
					correctedValue = mappedCadToPdmAttribute.Key;
				}

				mappingDirection = SessionInfo.TranslateMappingDirection(mappedCadToPdmAttribute.Value) | mappingDirection;
			}

			// The combined direction is translated back to its string form for AddPwbAttribute.
			AddPwbAttribute(attributeName, correctedValue, SessionInfo.TranslateMappingDirection(mappingDirection));
		}

		/// <summary>
		/// Gets the newest generation of the item.
		/// </summary>
		/// <returns>The PDM object of the newest generation.</returns>
		public new PdmObject2 SetReadOnly(bool onlyReleaseState = true)
		{
			string aml;
			// onlyReleaseState is passed on to the search and the generated AML is logged; the
			// result is wrapped whatever it is.
			Item newestGeneration = base.GetArasUtil().GetNewestGenerationOfItem(Innovator, base.CurrentItem(), out aml, onlyReleaseState, null);
			LogWriter.WriteLine("PdmObject.GetLatest -> AmlString:", true);
			LogWriter.WriteLine(aml, true);

			return new PdmObject2(Innovator, SessionInfo, ref newestGeneration, ref LogWriter);
		}

		/// <summary>
		/// Determines if a new item generation was created.
		/// </summary>
		/// <returns><c>True</c> if a new item generation was created, <c>False</c> otherwise</returns>
		public new bool IsReleased()
		{
			// This class's IsReleased means a new revision was recorded by GetChangedAttributes;
			// base.IsReleased() is the item's released state.
			return !((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(Unlock());
		}

		/// <summary>
		/// Gets the file item of part.
		/// </summary>
		/// <returns>The file item of part.</returns>
		public Item GetFileItemOfPart()
		{
			// Without a custom handler no search is possible and null is returned, even if a file
			// item is cached.
			if (CustomHandler == null)
			{
				return null;
			}

			// A CAD document is its own file item.
			if (base.GetSessionInfo().IsCadClass(base.GetClassName()))
			{
				return (base.CurrentItem());
			}

			// The search runs only while no file item is cached.
			if (FileItem() == null)
			{
				List<string> relatedIds = new List<string>();

				relatedIds.Add(base.CurrentItem().getID());

				Item relatedCadDocuments = CustomHandler.GetPartCadRelations(Innovator, relatedIds);

				((ArasUtilities)base.GetArasUtil()).RequireItem(relatedCadDocuments);

				string drawingTypeClassification = base.GetSessionInfo().GetSessionValues()["CATDrawingType"];
				for (int i = 0; i < relatedCadDocuments.getItemCount(); i++)
				{
					Item related = relatedCadDocuments.getItemByIndex(i);

					string cadItemType = base.GetSessionInfo().GetFileTypeAttrValue();
					string tmpCADItemID = related.getProperty("expanded_id");

					Item cadDocItem = Innovator.getItemById(cadItemType, tmpCADItemID);

					((ArasUtilities)base.GetArasUtil()).RequireItem(cadDocItem, "Object of type '" + cadItemType + "' does not exist.", null);

					// Each related CAD document is fetched by expanded_id and its classification
					// prefixed with "/<type>/" to match the form of the CATDrawingType session
					// value.
					string classification = "/" + cadItemType + "/" + cadDocItem.getProperty("classification");

					// The first related document whose classification differs from the drawing
					// type is cached and ends the search; drawings alone leave the cache null.
					if (classification != drawingTypeClassification)
					{
						LogWriter.WriteLine("PdmObject.GetFileItemOfPart -> getting file item with classification '" + classification + "'.", true);
						SetItem(cadDocItem);
						break;
					}
				}
			}

			if (FileItem() == null)
			{
				return (null);
			}

			// An error item stays cached, so later calls return null without searching again.
			if (FileItem().isError())
			{
				LogWriter.WriteLine(base.GetArasUtil().GetErrorMessage(FileItem()), true);
				return null;
			}

			return FileItem();
		}

		/// <summary>
		/// Gets the part item of file.
		/// </summary>
		/// <param name="forceSearch">If set to <c>false</c> the result of a former search is returned.</param>
		/// <returns>The part item of file.</returns>
		public Item GetPartItemOfFile(bool forceSearch = true)
		{
			// A part is its own part item.
			if (base.GetSessionInfo().IsPartClass(base.GetClassName()))
			{
				return (base.CurrentItem());
			}

			// With forceSearch false, a previous search result, possibly null, is reused.
			if (!forceSearch && _partSearched)
			{
				return _cachedPartItem;
			}

			PdmTreeExpander relationshipFilter = new PdmTreeExpander(Innovator, SessionInfo, this, ref LogWriter);

			string partRelationType = SessionInfo.GetPartToCadDocRelation();

			string errorMessage = "";
			bool expanded = relationshipFilter.ExpandWithDefaults(partRelationType, false, "", ref errorMessage);
			// Marks the search done even when the expansion fails, so later non-forced calls
			// return the cached value.
			_partSearched = true;

			if (expanded)
			{
				// Only exactly one related part is accepted and cached; zero or several leave the
				// cache unchanged and return null.
				if (relationshipFilter.GetExpandedRelations().Count == 1)
				{
					_cachedPartItem = ((PdmNodeBase)relationshipFilter.GetExpandedRelations().FirstOrDefault().Value.Root).CurrentItem();
					return _cachedPartItem;
				}

				LogWriter.WriteLine("PdmObject.GetPartItemOfFile -> File item with ID '" + base.CurrentItem().getID() + "' is attached by " + relationshipFilter.GetExpandedRelations().Count.ToString() + " Part PDM objects", true);
			}

			return null;
		}

		/// <summary>
		/// Gets the mapped value of an attribute.
		/// </summary>
		/// <returns>The mapped value.</returns>
		/// <param name="attributeName">Attribute name.</param>
		/// <param name="configString">Configured attribute name.</param>
		public new string SetStaticAttribute(string attributeName, string configString)
		{
			// The config string gives the property name and the item type it is read from. With
			// BOM part structure, File values come from the part's CAD document and Part values
			// from the item itself; otherwise Part values come from the related part and File
			// values from the item itself.
			string mappedAttributeName = base.GetSessionInfo().GetMappedAttrNameFromValue(configString);
			string mappedAttributeType = base.GetSessionInfo().GetReferencedTypeFromValue(configString);

			string keyedName = null;

			if (base.GetSessionInfo().IsUseBomPartStructure())
			{
				if (mappedAttributeType == "File")
				{
					// Overwrites the cached file item with the search result, which may be null.
					SetItem(GetFileItemOfPart());

					if (FileItem() == null)
					{
						LogWriter.WriteLine("PdmObject.GetMappedAttrVal -> no related FileItem. Value for '" + attributeName + "' is set to \"\".", true);
						return "";
					}

					keyedName = FileItem().getPropertyAttribute(mappedAttributeName, "keyed_name");

					// keyed_name is preferred for item properties; an empty keyed_name or the id
					// property returns the raw property value.
					if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(keyedName) || mappedAttributeName.Equals("id"))
					{
						return FileItem().getProperty(mappedAttributeName);
					}

					return keyedName;
				}

				if (mappedAttributeType == "Part")
				{
					((ArasUtilities)base.GetArasUtil()).RequireItem(base.CurrentItem(), "PdmObject.GetMappedAttrVal -> _Item", null);
					keyedName = base.CurrentItem().getPropertyAttribute(mappedAttributeName, "keyed_name");

					if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(keyedName) || mappedAttributeName.Equals("id"))
					{
						return base.CurrentItem().getProperty(mappedAttributeName);
					}

					return keyedName;
				}

				// Any referenced type other than File or Part throws in BOM mode.
				LogWriter.WriteLine("PdmObject.GetMappedAttrVal -> Source ItemType ('" + mappedAttributeType + "') not clearly identified.", true);
				throw new PwbException("Getting Attribute Value of '" + attributeName + "' failed.", "");
			}

			if (mappedAttributeType == "Part")
			{
				// Uses GetPartItemOfFile without forcing, so the part found by earlier calls is
				// reused.
				SetPartItem(GetPartItemOfFile(false));

				if (PartItem() == null)
				{
					LogWriter.WriteLine("PdmObject.GetMappedAttrVal -> no 1:1 related Part Item. Value for '" + attributeName + "' is set to \"\".", true);
					return "";
				}

				keyedName = PartItem().getPropertyAttribute(mappedAttributeName, "keyed_name");

				if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(keyedName) || mappedAttributeName.Equals("id"))
				{
					return PartItem().getProperty(mappedAttributeName);
				}

				return keyedName;
			}

			if (mappedAttributeType == "File")
			{
				((ArasUtilities)base.GetArasUtil()).RequireItem(base.CurrentItem(), "PdmObject.GetMappedAttrVal -> _Item", null);
				keyedName = base.CurrentItem().getPropertyAttribute(mappedAttributeName, "keyed_name");

				if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(keyedName) || mappedAttributeName.Equals("id"))
				{
					return base.CurrentItem().getProperty(mappedAttributeName);
				}

				return keyedName;
			}

			// Outside non-BOM derived mode an unknown type throws; in that mode it yields an empty
			// string.
			if (!base.GetSessionInfo().IsNonBomDerivedMode())
			{
				LogWriter.WriteLine("PdmObject.GetMappedAttrVal -> Source ItemType ('" + mappedAttributeType + "') not clearly identified.", true);
				throw new PwbException("Getting Attribute Value of '" + attributeName + "' failed.", "");
			}

			return "";
		}

		/// <summary>
		/// Gets the label of a mapped attribute.
		/// </summary>
		/// <returns>The label, or the parameter name if none is found.</returns>
		/// <param name="parameterName">Parameter name.</param>
		public new string DescribeByType(string parameterName)
		{
			((ArasUtilities)base.GetArasUtil()).RequireNotNull(parameterName, "Parameter Name is null");

			// The parameter's referenced type picks the item type whose property label is looked
			// up; any other type returns the parameter name unchanged.
			string itemType = base.GetSessionInfo().GetReferencedType(parameterName);

			if (itemType == "File")
			{
				return ExecuteModelItemToAttributeConversionMethod(base.GetSessionInfo().GetFileTypeAttrValue(), parameterName);
			}

			if (itemType == "Part")
			{
				return ExecuteModelItemToAttributeConversionMethod("Part", parameterName);
			}

			return parameterName;
		}

		/// <summary>
		/// Locks this item.
		/// </summary>
		public new Item PrintAttributes()
		{
			// Each of these wrappers runs its action through PerformAction, so the cascades to
			// related documents, parts and family members apply.
			return (PerformAction(ActionType.Lock));
		}

		/// <summary>
		/// Unlocks this item.
		/// </summary>
		public new Item GetAttributes()
		{
			return (PerformAction(ActionType.Unlock));
		}

		/// <summary>
		/// Deletes this item.
		/// </summary>
		public override Item GetItem()
		{
			return (PerformAction(ActionType.Delete));
		}

		/// <summary>
		/// Purges this item.
		/// </summary>
		public new Item GetPdmClass()
		{
			return (PerformAction(ActionType.Purge));
		}

		/// <summary>
		/// Promotes this item.
		/// </summary>
		public new Item GetClassName()
		{
			return (PerformAction(ActionType.Promote));
		}

		/// <summary>
		/// Revises this item.
		/// </summary>
		/// <returns>The item.</returns>
		public new Item ResolvePdmClass()
		{
			// Revision needs the base released state; otherwise an error item naming the current
			// state is returned without calling the server.
			if (base.IsReleased())
			{
				string revisionIdentity = base.GetSessionInfo().GetReviseAs();

				if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(revisionIdentity))
				{
					LogWriter.WriteLine("PdmObject.Revise -> trying to revise as '" + revisionIdentity + "'", true);

					// The configured revise identity is granted only around the revise call and
					// revoked in the finally if it was granted.
					Identity identity = Identity.GetByName(revisionIdentity);
					bool identitySet = ((ArasUtilities)base.GetArasUtil()).GrantIdentity(Innovator, identity);

					Item result = null;
					try
					{
						LogWriter.WriteLine("PdmObject.Revise -> before calling 'PerformAction'", true);

						result = PerformAction(ActionType.Revise);
					}
					catch (Exception ex)
					{
						LogWriter.WriteLine("PdmObject.Revise -> caught exception:'" + ex.Message + "'", true);
						LogWriter.WriteLine(ex.StackTrace, true);
						throw;
					}
					finally
					{
						LogWriter.WriteLine("PdmObject.Revise -> finally", true);

						if (identitySet)
						{
							base.GetArasUtil().RevokeIdentity(Innovator, identity);
						}
					}

					return result;
				}

				return (PerformAction(ActionType.Revise));
			}

			return (Innovator.newError("The application must be in a released state for this action. Current state: " + base.CurrentItem().getProperty("state")));
		}

		/// <summary>
		/// Creates a new version of this item with the given attributes.
		/// </summary>
		public new PdmObject2 GetChangedAttributes(IDictionary<string, string> attributes)
		{
			// Without versioning permission from ClearAttributes nothing is created and this
			// object is returned.
			if (!ClearAttributes())
			{
				return (this);
			}

			string itemVersionAttribute = base.GetSessionInfo().GetRevisionAttribute();

			string itemVersionAttributeValue = base.CurrentItem().getProperty(itemVersionAttribute);

			// The "version" action on an item carrying the same id and the given properties
			// creates the new version with those values.
			Item revisedItem = Innovator.newItem(base.CurrentItem().getType());

			revisedItem.setID(base.CurrentItem().getID());
			Item result;
			PdmObject2 modifiedItem;
			if (attributes != null)
			{
				foreach (KeyValuePair<string, string> attribute in attributes)
				{
					revisedItem.setProperty(attribute.Key, attribute.Value);
				}
			}

			result = revisedItem.apply("version");
			((ArasUtilities)base.GetArasUtil()).RequireItem(result);
			string newItemVersionAttributeValue = result.getProperty(itemVersionAttribute);

			// The new wrapper records this item's id through the base SetSupersedes.
			modifiedItem = new PdmObject2(Innovator, SessionInfo, ref result, ref LogWriter);
			((PdmNodeBase)modifiedItem).SetSupersedes(base.CurrentItem().getID());

			// The created revision is recorded only when the revision property changed, e.g. "A"
			// to "B"; a new version that keeps "A" records nothing.
			if (newItemVersionAttributeValue != itemVersionAttributeValue)
			{
				SetSupersedes(result.getID());
			}

			// Both wrappers end with the create-new-version flag cleared, and DescribeDetailed
			// writes that to their static attribute.
			modifiedItem.DescribeDetailed(false);
			DescribeDetailed(false);

			return modifiedItem;
		}

		/// <summary>
		/// Creates a new generation of this item.
		/// </summary>
		public new Item GetArasUtil()
		{
			// Inside this class base.GetArasUtil() returns the helper utility; an unqualified
			// GetArasUtil() reaches this method and runs a new-generation action.
			return PerformAction(ActionType.CreateNewGeneration2);
		}

		/// <summary>
		/// Performs the action.
		/// </summary>
		private Item PerformAction(ActionType action)
		{
			// Order: pre-delete method, related CAD document lookup for parts, lock check before
			// delete or purge, the item's own delete or purge, the BOM cascade to related CAD
			// documents, then the item's own lock, unlock, promote or new generation. The return
			// value is the item's own result, null for actions no branch handles, such as Illegal.
			LogWriter.WriteLine("PdmObject.PerformAction ({0})", new object[] { action });

			ICollection<PdmObject2> cadDocPdmObjects;
			ICollection<PdmRelation> cadDocPdmRelations;
			string pdmMainClass;
			bool isCadDoc;
			Item docResult;
			string id;

			if (action == ActionType.Delete || action == ActionType.Purge)
			{
				// handle pre-delete method if there is one defined
				string preDeleteMethod = base.GetSessionInfo().GetConfigValue("CustomMethod_PreDelete");
				// Only a null config value skips the method; a returned InfoString is stored for
				// CurrentItem().
				if (preDeleteMethod != null)
				{
					LogWriter.WriteLine("PdmObject.PerformAction (" + action.ToString() + "): calling pre-delete method '" + preDeleteMethod + "' on item '" + base.CurrentItem().getType() + "'/'" + base.CurrentItem().getID() + "'", true);

					Item serverMethod = base.GetArasUtil().CreateMethodItem(preDeleteMethod);

					serverMethod.setProperty("Action", action.ToString());
					serverMethod.setProperty("Type", base.CurrentItem().getType());
					serverMethod.setProperty("Id", base.CurrentItem().getID());

					serverMethod.setProperty(
						SessionInfo.GetConfigurationItemNameKey(),
						SessionInfo.GetSessionData().SessionState.Name
					);

					Item serverResult = serverMethod.apply();

					((ArasUtilities)base.GetArasUtil()).RequireItem(serverResult);

					string methodHintString = serverResult.getProperty("InfoString");

					if (methodHintString != null)
					{
						_infoString = methodHintString;
					}
				}
				else
				{
					LogWriter.WriteLine("PdmObject.PerformAction (" + action.ToString() + "): not calling pre-delete method.", true);
				}
			}

			cadDocPdmObjects = null;
			cadDocPdmRelations = null;
			pdmMainClass = base.GetClassName();
			isCadDoc = SessionInfo.IsCadClass(pdmMainClass);

			// Only parts (a non-CAD class equal to the part class) look up their related CAD
			// documents; for other items both collections stay null and the cascade below is
			// skipped.
			if (!isCadDoc && pdmMainClass == SessionInfo.GetPdmPartClass())
			{
				PdmTreeExpander relationshipFilter = new PdmTreeExpander(Innovator, SessionInfo, this, ref LogWriter);

				string partRelationType = SessionInfo.GetPartToCadDocRelation();

				string errorMessage = "";
				if (relationshipFilter.ExpandWithDefaults(partRelationType, true, "", ref errorMessage))
				{
					cadDocPdmRelations = relationshipFilter.GetRelations();
					ICollection<PdmObject2> relatedObjects = relationshipFilter.GetObjects();

					// non BOM CAD documents are processed first
					IEnumerable<PdmObject2> orderedObjects = new List<PdmObject2>();
					// Drawing types are prepended and others appended, e.g. related [M1, D1, M2,
					// D2] with drawings D1 and D2 gives [D2, D1, M1, M2].
					foreach (PdmObject2 relatedObject in relatedObjects)
					{
						if (base.GetSessionInfo().IsCatDrawingType(((PdmNodeBase)relatedObject).ResolvePdmClass()))
						{
							orderedObjects = new List<PdmObject2>() { relatedObject }.Concat(orderedObjects);
						}
						else
						{
							orderedObjects = orderedObjects.Concat(new List<PdmObject2>() { relatedObject });
						}
					}

					cadDocPdmObjects = orderedObjects.ToList();
				}
			}

			// Before a delete or purge in BOM mode, one related CAD document locked by another
			// user stops the whole action with an error; the pre-delete method has already run by
			// then.
			if (SessionInfo.IsUseBomPartStructure() && cadDocPdmObjects != null)
			{
				if (action == ActionType.Delete || action == ActionType.Purge)
				{
					foreach (PdmObject2 pdmObjectCh in cadDocPdmObjects)
					{
						if (((PdmNodeBase)pdmObjectCh).RefreshLockedByOther())
						{
							LogWriter.WriteLine("PdmObject.PerformAction -> CAD doc is locked by an other user.", true);
							return (Innovator.newError("The CAD document '" + ((PdmNodeBase)pdmObjectCh).Describe() + "'is locked by another user."));
						}

						LogWriter.WriteLine("PdmObject.PerformAction -> CAD doc is not locked by an other user.", true);
					}
				}
			}

			docResult = null;
			// The id is read before deletion so it can be recorded afterwards.
			id = base.CurrentItem().getID();

			if (action == ActionType.Delete)
			{
				// Design table items are treated like CAD documents so their files are collected
				// for deletion.
				isCadDoc = isCadDoc || base.CurrentItem().getType().Equals(SessionInfo.GetDesignTableMainClass());

				if (SessionInfo.IsNxClient())
				{
					string pdmClass = base.ResolvePdmClass();
					if (SessionInfo.IsFamilyTemplateType(pdmClass))
					{
						// NX family templates handle their members first, through the members'
						// parts.
						ProceedRelatedFamilyMembers(action, true);
					}
				}

				docResult = DeleteItemInternal(Innovator, base.CurrentItem().getType(), base.CurrentItem().getID(), isCadDoc);

				// Id and description are recorded only when the delete result isn't an error.
				if (!docResult.isError())
				{
					Reload().Add(id);
					RefreshAttributes().Add(base.DescribeDetailed(true));
				}
			}

			if (action == ActionType.Purge)
			{
				if (SessionInfo.IsNxClient())
				{
					string pdmClass = base.ResolvePdmClass();
					if (SessionInfo.IsFamilyTemplateType(pdmClass))
					{
						// Purge handles family members directly rather than through their parts.
						ProceedRelatedFamilyMembers(action, false);
					}
				}

				docResult = PurgeItemInternal(Innovator, base.CurrentItem().getType(), base.CurrentItem().getID(), isCadDoc);

				if (!docResult.isError())
				{
					Reload().Add(id);
					RefreshAttributes().Add(base.DescribeDetailed(true));
				}
			}

			// The cascade needs one relation per related CAD document; mismatched counts skip it.
			if (SessionInfo.IsUseBomPartStructure()
					&& cadDocPdmObjects != null
					&& cadDocPdmRelations != null
					&& cadDocPdmObjects.Count == cadDocPdmRelations.Count)
			{
				if (action == ActionType.Lock)
				{
					string lockMode = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();

					// On NX in create-part mode the lock mode is forced to "cad", so the related
					// CAD documents are locked whatever is configured.
					if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true"))
					{
						lockMode = "cad";
					}

					if (lockMode.Equals("cad") || lockMode.Equals("both"))
					{
						foreach (PdmObject2 cadDocCh in cadDocPdmObjects)
						{
							try
							{
								// The cast calls the base Lock on the related document, not this
								// class's Lock, which only returns a flag.
								Item docItemSupport = ((PdmNodeBase)cadDocCh).Lock();

								if (docItemSupport != null && !docItemSupport.isError())
								{
									PdmObject2 docObject = new PdmObject2(Innovator, SessionInfo, ref docItemSupport, ref LogWriter);

									EnumerateAttributes().Add(docObject);
									Reload().Add(((PdmNodeBase)cadDocCh).CurrentItem().getID());
									RefreshAttributes().Add(((PdmNodeBase)cadDocCh).DescribeDetailed(true));
								}

								// NX family templates among the related documents also pass the
								// action to their members through the members' parts, and the
								// member results are merged into this object's lists.
								if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true")
										&& SessionInfo.IsNxClient()
										&& SessionInfo.IsFamilyTemplateType(((PdmNodeBase)cadDocCh).GetPdmClass()))
								{
									string familyMode = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
									if (familyMode.Equals("member") || familyMode.Equals("both"))
									{
										cadDocCh.ProceedRelatedFamilyMembers(action, true);
										EnumerateAttributes().AddRange(cadDocCh.EnumerateAttributes());
										Reload().AddRange(cadDocCh.Reload());
										RefreshAttributes().AddRange(cadDocCh.RefreshAttributes());
									}
								}
							}
							catch (PwbException exc)
							{
								// A PwbException for one document is logged and the loop goes on
								// with the next.
								LogWriter.WriteLine(
									"PdmObject.PerformAction (CAD doc '" + cadDocCh + "' -> Lock failed (" +
									exc.Message + ")'.", true);
							}
						}
					}
				}
				else if (action == ActionType.Unlock)
				{
					string lockMode = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();

					if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true"))
					{
						lockMode = "cad";
					}

					if (lockMode.Equals("cad") || lockMode.Equals("both"))
					{
						foreach (PdmObject2 cadDocCh in cadDocPdmObjects)
						{
							try
							{
								Item docItem = ((PdmNodeBase)cadDocCh).Unlock();

								if (!docItem.isError())
								{
									PdmObject2 docObject = new PdmObject2(Innovator, SessionInfo, ref docItem, ref LogWriter);

									EnumerateAttributes().Add(docObject);
									Reload().Add(((PdmNodeBase)cadDocCh).CurrentItem().getID());
									RefreshAttributes().Add(((PdmNodeBase)cadDocCh).DescribeDetailed(true));
								}

								if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true")
										&& SessionInfo.IsNxClient()
										&& SessionInfo.IsFamilyTemplateType(((PdmNodeBase)cadDocCh).GetPdmClass()))
								{
									string familyMode = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
									if (familyMode.Equals("member") || familyMode.Equals("both"))
									{
										cadDocCh.ProceedRelatedFamilyMembers(action, true);
										EnumerateAttributes().AddRange(cadDocCh.EnumerateAttributes());
										Reload().AddRange(cadDocCh.Reload());
										RefreshAttributes().AddRange(cadDocCh.RefreshAttributes());
									}
								}
							}
							catch (PwbException exc)
							{
								LogWriter.WriteLine(
									"PdmObject.PerformAction (CAD doc '" + cadDocCh + "' -> Unlock failed (" +
									exc.Message + ")'.", true);
							}
						}
					}
				}
				else if (action == ActionType.Delete)
				{
					if (SessionInfo.IsNxClient())
					{
						// On NX, family template CAD documents process their members before
						// anything is deleted.
						foreach (PdmObject2 familyTemplate in cadDocPdmObjects.Where(HasFamilyTemplateClass))
						{
							familyTemplate.ProceedRelatedFamilyMembers(action, true);
							EnumerateAttributes().AddRange(familyTemplate.EnumerateAttributes());
							Reload().AddRange(familyTemplate.Reload());
							RefreshAttributes().AddRange(familyTemplate.RefreshAttributes());
						}
					}

					// Part-to-CAD relations are deleted before the CAD documents, and each
					// successful deletion adds the relation id to HasPendingChanges.
					foreach (PdmRelation cadDocRelationCh in cadDocPdmRelations)
					{
						string relationId = ((PdmNodeBase)cadDocRelationCh).CurrentItem().getID();

						if (!DeleteItemInternal(Innovator, ((PdmNodeBase)cadDocRelationCh).CurrentItem().getType(), ((PdmNodeBase)cadDocRelationCh).CurrentItem().getID(), false).isError())
						{
							HasPendingChanges().Add(relationId);
						}
					}

					foreach (PdmObject2 cadDocCh in cadDocPdmObjects)
					{
						string cadDocId = ((PdmNodeBase)cadDocCh).CurrentItem().getID();

						Item cadDocResult = null;

						try
						{
							// For drawings with non-BOM documents, the drawing's structure is
							// expanded to find a product-type document that no part is related to;
							// that document is deleted along with the drawing.
							if (base.GetSessionInfo().IsCatDrawingType(((PdmNodeBase)cadDocCh).GetPdmClass()) && base.GetSessionInfo().IsUseNonBomCadDocs())
							{
								PdmTreeExpander structureExpander = new PdmTreeExpander(Innovator, base.GetSessionInfo(), cadDocCh, ref LogWriter);
								structureExpander.LeftToRightExpand(((PdmNodeBase)cadDocCh).CurrentItem().getID(), ((PdmNodeBase)cadDocCh).GetClassName(), base.GetSessionInfo().GetDocStructMainClass(), base.GetSessionInfo().GetDocStructSubClass(), ((PdmNodeBase)cadDocCh).GetClassName(), "", "", "", "", null);

								// search a non BOM document, which is not related to any part
								string nonBomDocId = "";
								foreach (PdmRelation structureRelation in structureExpander.GetRelations())
								{
									// A candidate needs the drawing's class on its
									// ClearAttributes() end and a product type on its Lock() end;
									// if several qualify, the last one found wins.
									if (((PdmNodeBase)structureRelation.ClearAttributes()).GetPdmClass() == ((PdmNodeBase)cadDocCh).GetPdmClass()
											&& base.GetSessionInfo().IsCatProductType(((PdmNodeBase)structureRelation.Lock()).GetPdmClass()))
									{
										string partRelationType = base.GetSessionInfo().GetPartToCadDocRelation();
										string expandError = "";
										PdmTreeExpander partExpander = new PdmTreeExpander(Innovator, base.GetSessionInfo(), structureRelation.Lock(), ref LogWriter);
										// An expansion that finds no part relation marks the
										// document as related to no part.
										if (!partExpander.Expand(partRelationType, "", false, "", "", ref expandError, true))
										{
											nonBomDocId = ((PdmNodeBase)structureRelation.Lock()).CurrentItem().getID();
										}
									}
								}

								if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(nonBomDocId))
								{
									// Every structure relation touching the found document is
									// deleted first, then the document itself without its files.
									foreach (PdmRelation structureRelation in structureExpander.GetRelations())
									{
										if (((PdmNodeBase)structureRelation.ClearAttributes()).CurrentItem().getID() == nonBomDocId
												|| ((PdmNodeBase)structureRelation.Lock()).CurrentItem().getID() == nonBomDocId)
										{
											string structureRelationId = ((PdmNodeBase)structureRelation).CurrentItem().getID();
											if (!DeleteItemInternal(Innovator, ((PdmNodeBase)structureRelation).CurrentItem().getType(), ((PdmNodeBase)structureRelation).CurrentItem().getID(), false).isError())
											{
												HasPendingChanges().Add(structureRelationId);
											}
										}
									}

									PdmObject2 nonBomDoc = structureExpander.GetObject(nonBomDocId);
									DeleteItemInternal(Innovator, ((PdmNodeBase)nonBomDoc).CurrentItem().getType(), ((PdmNodeBase)nonBomDoc).CurrentItem().getID(), false);
									Reload().Add(nonBomDocId);
									RefreshAttributes().Add(((PdmNodeBase)nonBomDoc).DescribeDetailed(true));
								}
							}

							// The CAD document itself is deleted together with the files of all
							// its generations.
							cadDocResult = DeleteItemInternal(Innovator, ((PdmNodeBase)cadDocCh).CurrentItem().getType(), ((PdmNodeBase)cadDocCh).CurrentItem().getID(), true);
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("PdmObject.PerformAction (CAD doc '" + cadDocId + "') -> caught exception e:'" + exc.Message + "'", true);
							LogWriter.WriteLine("Stack trace:'" + exc.StackTrace + "'", true);
							// Any failure while deleting this document is logged and rethrown,
							// ending the action.
							throw;
						}

						if (cadDocResult != null)
						{
							string cadDocResultStr = cadDocResult.getResult();
							LogWriter.WriteLine("PdmObject.PerformAction (CAD doc '" + cadDocId + "') -> DeleteObjResultString:'" + cadDocResultStr + "'.", true);

							if (!cadDocResult.isError())
							{
								Reload().Add(cadDocId);
								RefreshAttributes().Add(((PdmNodeBase)cadDocCh).DescribeDetailed(true));
							}
						}
						else
						{
							// A null result adds a warning message to base.GetChildren() instead
							// of failing.
							LogWriter.WriteLine("PdmObject.PerformAction (Delete) -> could not delete related item of type '" + ((PdmNodeBase)cadDocCh).CurrentItem().getType() + "'", true);
							base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete related CAD document", MessageType.Warning));
						}
					}
				}
				else if (action == ActionType.Promote)
				{
					// Related CAD documents are promoted only when the setting is exactly "cad".
					if (SessionInfo.GetBomPartStructurePromoteRelatedItem() == "cad")
					{
						foreach (PdmObject2 cadDocCh in cadDocPdmObjects)
						{
							Item newCadDocItem;
							Item cadDocResult = GetCADPromoteResultItem(cadDocCh, out newCadDocItem);

							string cadDocResultStr = cadDocResult.getResult();

							// The reloaded promoted item is wrapped and recorded; the result
							// string is logged whether or not it is an error.
							if (!cadDocResult.isError())
							{
								((ArasUtilities)base.GetArasUtil()).RequireItem(newCadDocItem);
								PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref newCadDocItem, ref LogWriter);

								EnumerateAttributes().Add(pdmObject);
								Reload().Add(((PdmNodeBase)cadDocCh).CurrentItem().getID());
								RefreshAttributes().Add(((PdmNodeBase)cadDocCh).DescribeDetailed(true));
							}

							LogWriter.WriteLine("PdmObject.PerformAction (Promote): '" + cadDocResultStr + "'", true);

							if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true")
									&& SessionInfo.IsNxClient()
									&& SessionInfo.IsFamilyTemplateType(((PdmNodeBase)cadDocCh).GetPdmClass()))
							{
								string familyMode = SessionInfo.GetFamilyPromoteReviseRelatedMemberItem();

								if (familyMode.Equals("member") || familyMode.Equals("both"))
								{
									cadDocCh.ProceedRelatedFamilyMembers(action, true);
									EnumerateAttributes().AddRange(cadDocCh.EnumerateAttributes());
									Reload().AddRange(cadDocCh.Reload());
									RefreshAttributes().AddRange(cadDocCh.RefreshAttributes());
								}
							}
						}
					}
				}
				else if (action == ActionType.CreateNewGeneration2 || action == ActionType.Revise)
				{
					foreach (PdmObject2 cadDocCh in cadDocPdmObjects)
					{
						if (SessionInfo.IsNxClient() && SessionInfo.IsFamilyTemplateType(((PdmNodeBase)cadDocCh).GetPdmClass()))
						{
							// NX family template documents are remembered in
							// EnumerateStaticAttributes so UpdateFamilyRelations can later find
							// the template through the part.
							EnumerateStaticAttributes().Add(cadDocCh);
						}

						((PdmNodeBase)cadDocCh).RefreshAttributes();

						// The old file name is read before the new generation exists, so the new
						// wrapper can carry it in the old-file-name attribute.
						string documentName = null;
						if (SessionInfo.IsRevisionIdentifyingAttr())
						{
							documentName = ((PdmNodeBase)cadDocCh).GetStaticAttribute(SessionInfo.GetFileNamePwbAttr()).Key;
						}

						Item newGeneration;

						if (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true") && SessionInfo.IsFamilyTemplateType(((PdmNodeBase)cadDocCh).GetPdmClass()))
						{
							string familyMode = SessionInfo.GetFamilyPromoteReviseRelatedMemberItem();
							if (familyMode.Equals("member") || familyMode.Equals("both"))
							{
								cadDocCh.ProceedRelatedFamilyMembers(action, true);
								EnumerateAttributes().AddRange(cadDocCh.EnumerateAttributes());
								Reload().AddRange(cadDocCh.Reload());
								RefreshAttributes().AddRange(cadDocCh.RefreshAttributes());
							}
						}

						// Family members are processed first, then the document's new generation
						// is created and marked newest.
						newGeneration = CreateNewGeneration(cadDocCh, action);

						if (!newGeneration.isError())
						{
							((ArasUtilities)base.GetArasUtil()).RequireItem(newGeneration);
							base.GetArasUtil().UpdateNewestGenerationOfItem(Innovator, newGeneration);

							PdmObject2 cadDocObject = new PdmObject2(Innovator, SessionInfo, ref newGeneration, ref LogWriter);

							EnumerateAttributes().Add(cadDocObject);
							Reload().Add(((PdmNodeBase)cadDocCh).CurrentItem().getID());
							RefreshAttributes().Add(((PdmNodeBase)cadDocObject).DescribeDetailed(true));

							((PdmNodeBase)cadDocObject).RefreshAttributes();

							if (documentName != null)
							{
								cadDocObject.SetAttribute(SessionInfo.GetOldFileNamePwbAttr(), documentName);
							}
						}
						else
						{
							// A failed new generation is logged and the loop continues with the
							// next document.
							LogWriter.WriteLine("PdmObject.PerformAction (Revise): '" + newGeneration.getErrorString() + "'", true);
						}
					}
				}
			}

			if (action == ActionType.Lock)
			{
				// base.Lock locks this item itself; for a part, the cascade above has already
				// handled its CAD documents.
				docResult = base.Lock();
				string pdmClass;

				if (!docResult.isError())
				{
					PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref docResult, ref LogWriter);

					EnumerateAttributes().Add(pdmObject);
					Reload().Add(base.CurrentItem().getID());
					RefreshAttributes().Add(base.DescribeDetailed(true));
				}

				pdmClass = base.ResolvePdmClass();

				// CAT part or product documents also lock their single related part when the mode
				// is "part" or "both".
				if (SessionInfo.IsCatPartType(pdmClass) || SessionInfo.IsCatProductType(pdmClass))
				{
					string lockMode = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();

					if (lockMode.Equals("part") || lockMode.Equals("both"))
					{
						if (base.CurrentItem() != null)
						{
							LockUnlockRelatedPart(base.CurrentItem(), true);
						}
					}
				}

				if (SessionInfo.IsNxClient() && SessionInfo.IsFamilyTemplateType(pdmClass))
				{
					string familyMode = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
					if (familyMode.Equals("member") || familyMode.Equals("both"))
					{
						ProceedRelatedFamilyMembers(action, false);
					}
				}
			}
			else if (action == ActionType.Unlock)
			{
				docResult = base.Unlock();
				string pdmClass;

				if (!docResult.isError())
				{
					PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref docResult, ref LogWriter);

					EnumerateAttributes().Add(pdmObject);
					Reload().Add(base.CurrentItem().getID());
					RefreshAttributes().Add(base.DescribeDetailed(true));
				}

				pdmClass = base.ResolvePdmClass();

				if (SessionInfo.IsCatPartType(pdmClass) || SessionInfo.IsCatProductType(pdmClass))
				{
					string lockMode = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();

					if (lockMode.Equals("part") || lockMode.Equals("both"))
					{
						if (base.CurrentItem() != null)
						{
							// Same rule as for Lock, with doLock false.
							LockUnlockRelatedPart(base.CurrentItem(), false);
						}
					}
				}

				if (SessionInfo.IsNxClient() && SessionInfo.IsFamilyTemplateType(pdmClass))
				{
					string familyMode = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
					if (familyMode.Equals("member") || familyMode.Equals("both"))
					{
						ProceedRelatedFamilyMembers(action, false);
					}
				}
			}
			else if (action == ActionType.Promote)
			{
				Item promotedItem;
				// Promotes this item; the promoted item is fetched again inside
				// GetCADPromoteResultItem.
				docResult = GetCADPromoteResultItem(this, out promotedItem);

				if (!docResult.isError())
				{
					((ArasUtilities)base.GetArasUtil()).RequireItem(promotedItem);
					PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref promotedItem, ref LogWriter);

					EnumerateAttributes().Add(pdmObject);
					Reload().Add(base.CurrentItem().getID());
					RefreshAttributes().Add(base.DescribeDetailed(true));
				}

				if (SessionInfo.IsNxClient())
				{
					string pdmClass = base.ResolvePdmClass();
					if (SessionInfo.IsFamilyTemplateType(pdmClass))
					{
						string familyMode = SessionInfo.GetFamilyPromoteReviseRelatedMemberItem();
						if (familyMode == "member" || familyMode == "both")
						{
							ProceedRelatedFamilyMembers(action, false);
						}
					}
				}
			}
			else if (action == ActionType.CreateNewGeneration2 || action == ActionType.Revise)
			{
				string documentName = null;
				// The old file name is kept only for CAD documents and read after a refresh of the
				// attributes.
				if (SessionInfo.IsRevisionIdentifyingAttr() && RefreshLockedByOther())
				{
					base.RefreshAttributes();
					documentName = base.GetStaticAttribute(SessionInfo.GetFileNamePwbAttr()).Key;
				}

				Item newGeneration = CreateNewGeneration(this, action);

				// An error ends the action here, so no relations, family members or list entries
				// are added.
				if (newGeneration.isError())
				{
					return newGeneration;
				}

				((ArasUtilities)base.GetArasUtil()).RequireItem(newGeneration);
				base.GetArasUtil().UpdateNewestGenerationOfItem(Innovator, newGeneration);

				PdmObject2 newObject = new PdmObject2(Innovator, SessionInfo, ref newGeneration, ref LogWriter);

				EnumerateAttributes().Add(newObject);
				Reload().Add(base.CurrentItem().getID());
				RefreshAttributes().Add(base.DescribeDetailed(true));

				if (documentName != null)
				{
					newObject.SetAttribute(SessionInfo.GetOldFileNamePwbAttr(), documentName);
				}

				docResult = newGeneration;

				if (SessionInfo.IsNxClient() && Supersedes())
				{
					PdmTreeExpander relationExpander = new PdmTreeExpander(Innovator, SessionInfo, newObject, ref LogWriter);

					string partRelationType = SessionInfo.GetPartToCadDocRelation();
					string errorMessage = "";
					// Both expansions must run, so the results are combined with the
					// non-short-circuit '|'; either one finding relations is enough.
					bool partRelationsFound = relationExpander.ExpandWithDefaults(partRelationType, true, "", ref errorMessage);

					string bomRelationType = SessionInfo.GetBomPartStructRelType();
					errorMessage = "";

					if (relationExpander.ExpandWithDefaults(bomRelationType, true, "", ref errorMessage) | partRelationsFound)
					{
						ICollection<PdmRelation> newRelations = relationExpander.GetRelations();

						if (newRelations != null)
						{
							foreach (PdmRelation newRelation in newRelations)
							{
								LogWriter.WriteLine("PdmObject.PerformAction (Revise): new Part CAD relation'" + ((PdmNodeBase)newRelation).CurrentItem().getID() + "'", true);
								// Each relation of the new part generation is recorded as a new
								// relation and as a changed relation id.
								ConfigLabel().Add(newRelation);
								HasPendingChanges().Add(((PdmNodeBase)newRelation).CurrentItem().getID());
							}
						}
					}
				}

				if (SessionInfo.IsNxClient())
				{
					string pdmClass = base.ResolvePdmClass();
					if (SessionInfo.IsFamilyTemplateType(pdmClass))
					{
						string familyMode = SessionInfo.GetFamilyPromoteReviseRelatedMemberItem();
						if (familyMode == "member" || familyMode == "both")
						{
							ProceedRelatedFamilyMembers(action, false);
						}
					}
				}
			}

			return docResult;
		}

		/// <summary>
		/// Gets the document structure relationships of this item.
		/// </summary>
		/// <returns>The relationships.</returns>
		public new ICollection<PdmRelation> GetSessionInfo()
		{
			// Inside this class base.GetSessionInfo() returns the session information; an
			// unqualified GetSessionInfo() reaches this method and returns relations.
			string docStructItemType = base.GetSessionInfo().GetDocStructMainClass();
			return GetStaticAttribute(docStructItemType);
		}

		/// <summary>
		/// Gets the document structure relationships of the given relationship type.
		/// </summary>
		/// <param name="relationshipType">Relationship type.</param>
		/// <returns>The relationships.</returns>
		public new ICollection<PdmRelation> GetStaticAttribute(string relationshipType)
		{
			string classification = "";

			// Only the document structure class gets a default classification, the subclass of the
			// configured CAD related relation.
			if (relationshipType == base.GetSessionInfo().GetDocStructMainClass())
			{
				classification = AttributeMapper.GetSubClass(SessionInfo.GetCadRelatedRelation());
			}

			return ExpandDocStructure(relationshipType, classification);
		}

		/// <summary>
		/// Expands the stored document structure relationships of the given type and classification.
		/// </summary>
		/// <param name="relationshipType">Relationship type.</param>
		/// <param name="classification">Classification of the relationships.</param>
		/// <returns>The relationships.</returns>
		public ICollection<PdmRelation> ExpandDocStructure(string relationshipType, string classification)
		{
			bool expandAll = true;
			PdmTreeExpander filterDefinition = new PdmTreeExpander(Innovator, base.GetSessionInfo(), this, ref LogWriter);

			string errorMessage = "";

			if (ArasHelper.IsNullOrEmpty(classification) && relationshipType == base.GetSessionInfo().GetDocStructMainClass())
			{
				classification = AttributeMapper.GetSubClass(SessionInfo.GetCadRelatedRelation());
			}

			string sourceType = "";
			// An expansion failure is only logged; the relations collected by the expander are
			// returned anyway.
			if (!filterDefinition.Expand(relationshipType, classification, expandAll, "", sourceType, ref errorMessage, true))
			{
				LogWriter.WriteLine("PdmObject.ExpandStoredDocStrucRels -> " + errorMessage, true);
			}

			return filterDefinition.GetRelations();
		}

		/// <summary>
		/// The id list.
		/// </summary>
		public new List<string> Reload()
		{
			// Each result list is created on first access so callers can add without null checks;
			// nothing in this class clears them, so entries pile up over all actions on the same
			// object.
			if (_IdList == null)
			{
				_IdList = new List<string>();
			}
			return _IdList;
		}

		/// <summary>
		/// The value list.
		/// </summary>
		public new List<string> RefreshAttributes()
		{
			// In this class every entry is added together with a Reload entry for the same action.
			if (_ValueList == null)
			{
				_ValueList = new List<string>();
			}
			return _ValueList;
		}

		/// <summary>
		/// The ids of the relations changed by an action.
		/// </summary>
		public new List<string> HasPendingChanges()
		{
			if (_RelationIdList == null)
			{
				_RelationIdList = new List<string>();
			}
			return _RelationIdList;
		}

		/// <summary>
		/// The relations created by an action.
		/// </summary>
		public new List<PdmRelation> ConfigLabel()
		{
			if (_newRelations == null)
			{
				_newRelations = new List<PdmRelation>();
			}
			return _newRelations;
		}

		/// <summary>
		/// The PDM objects changed by an action.
		/// </summary>
		public new List<PdmObject2> EnumerateAttributes()
		{
			if (_objectsOfInterest == null)
			{
				_objectsOfInterest = new List<PdmObject2>();
			}
			return _objectsOfInterest;
		}

		/// <summary>
		/// Sets the list of object connections.
		/// </summary>
		public void SetExpandedObjects(List<PdmObject2> value)
		{
			// Replaces the list; a null value makes the next EnumerateStaticAttributes call create
			// a new empty one.
			_ConnectedObjects = value;
		}

		/// <summary>
		/// The list of object connections.
		/// </summary>
		public new List<PdmObject2> EnumerateStaticAttributes()
		{
			if (_ConnectedObjects == null)
			{
				_ConnectedObjects = new List<PdmObject2>();
			}
			return _ConnectedObjects;
		}

		public new List<string> GetReadOnly()
		{
			if (_removeRelationIdList == null)
			{
				_removeRelationIdList = new List<string>();
			}
			return _removeRelationIdList;
		}

		/// <summary>
		/// Not the list behind base.GetChildren(), which receives the TypedMessage warnings.
		/// </summary>
		public new List<string> GetChildren()
		{
			if (_relatedBackIdList == null)
			{
				_relatedBackIdList = new List<string>();
			}
			return _relatedBackIdList;
		}

		/// <summary>
		/// The document object name.
		/// </summary>
		public string DocObjectName()
		{
			return _docObjectName;
		}

		public new void RemoveStaticAttribute(string value)
		{
			// Stores the document object name read by DocObjectName; nothing is removed.
			_docObjectName = value;
		}

		protected Item FileItem()
		{
			return _fileItem;
		}

		protected new void SetItem(Item value)
		{
			// Hides the base SetItem and only sets the cached file item.
			_fileItem = value;
		}

		protected Item PartItem()
		{
			return _partItem;
		}

		protected void SetPartItem(Item value)
		{
			_partItem = value;
		}

		public void SetFileAndItem(Item newPartItem, Item newFileItem)
		{
			SetItem(newFileItem);
			// The part goes to the base item through base.SetItem, while the file goes to this
			// class's cached field.
			base.SetItem(newPartItem);
		}

		/// <summary>
		/// Creates a new generation of the given PDM object.
		/// </summary>
		/// <param name="pdmObject">The PDM object.</param>
		/// <param name="action">The action (Revise or CreateNewGeneration).</param>
		/// <returns>The item of the new generation.</returns>
		private Item CreateNewGeneration(PdmObject2 pdmObject, ActionType action)
		{
			// The released state is read before the new generation exists, because it decides
			// whether the new one gets a default permission.
			bool isReleased = ((PdmNodeBase)pdmObject).IsReleased();
			// "version" is the default action; Revise may use a configured revise method instead.
			string reviseMethod = "version";
			Item newGeneration;

			if (action == ActionType.Revise)
			{
				string reviseWithMethod = base.GetSessionInfo().GetReviseWithMethod();
				if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(reviseWithMethod))
				{
					reviseMethod = reviseWithMethod;
				}
			}

			newGeneration = base.GetArasUtil().CreateNewGeneration(Innovator, ((PdmNodeBase)pdmObject).CurrentItem(), reviseMethod);
			((ArasUtilities)base.GetArasUtil()).RequireItem(newGeneration, "PdmObject.CreateNewGeneration -> ItemWithNewGeneration (1)", null);

			if (isReleased)
			{
				Item permissionItem = null;

				// Default CAD permission for CAD documents, default part permission for parts; if
				// both checks hold, the part permission wins.
				if (pdmObject.RefreshLockedByOther())
				{
					permissionItem = SessionInfo.GetDefaultCadPermissionItem();
				}

				if (pdmObject.Supersedes())
				{
					permissionItem = SessionInfo.GetDefaultPartPermissionItem();
				}

				if (permissionItem != null)
				{
					LogWriter.WriteLine("PdmObject.CreateNewGeneration -> DefaultPermissionItem:'" + permissionItem.node.OuterXml + "'", true);

					// The permission is set as Super User; a lock status of 1 (locked by the
					// current user) uses "update", anything else "edit", and version "0" is sent
					// as in the keep-version update.
					Identity superUser = Identity.GetByName("Super User");
					bool identitySet = false;
					identitySet = ((ArasUtilities)base.GetArasUtil()).GrantIdentity(Innovator, superUser);

					try
					{
						string updateAction = newGeneration.getLockStatus() == 1 ? "update" : "edit";
						Item updateRequest = Innovator.newItem(newGeneration.getType(), updateAction);
						updateRequest.setID(newGeneration.getID());
						updateRequest.setAttribute("version", "0");
						updateRequest.setPropertyItem("permission_id", permissionItem);

						newGeneration = updateRequest.apply();
						((ArasUtilities)base.GetArasUtil()).RequireItem(newGeneration, "PdmObject.CreateNewGeneration -> ItemWithNewGeneration (2)", null);
					}
					catch (Exception exc)
					{
						LogWriter.WriteLine("PdmObject.CreateNewGeneration -> caught exception:'" + exc.Message + "'", true);
						LogWriter.WriteLine(exc.StackTrace, true);
						throw;
					}
					finally
					{
						if (identitySet)
						{
							base.GetArasUtil().RevokeIdentity(Innovator, superUser);
						}
					}
				}
				else
				{
					// A missing permission item is only logged; the new generation keeps the
					// permission it got.
					LogWriter.WriteLine("PdmObject.CreateNewGeneration -> CadDefaultPermissionId not found !", true);
				}
			}

			// File cloning runs for released and unreleased items alike when enabled.
			if (base.GetSessionInfo().IsEnableFileCloneCreation())
			{
				UpdateFilesOfNewGeneration(newGeneration);
			}

			return newGeneration;
		}

		/// <summary>
		/// Clones the files of a new generation by the server method 'PwbCloneFileForNewGeneration'.
		/// </summary>
		/// <param name="newGeneration">Item of the new generation.</param>
		private void UpdateFilesOfNewGeneration(Item newGeneration)
		{
			string methodName = "PwbCloneFileForNewGeneration";

			// All failures, including null and error results, end in the outer catch and are only
			// logged, so a failed clone doesn't fail the new generation.
			try
			{
				Item updatedItem = null;
				string reviseIdentity = base.GetSessionInfo().GetReviseAs();

				if (((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(reviseIdentity))
				{
					LogWriter.WriteLine("UpdateFilesOfNewGeneration -> calling '" + methodName + "'", true);

					try
					{
						// The method gets the item id and type as an XML body.
						updatedItem = Innovator.applyMethod(methodName, "<ItemID>" + newGeneration.getID() + "</ItemID><ItemType>" + newGeneration.getType() + "</ItemType>");
					}
					catch (Exception exc)
					{
						LogWriter.WriteLine("UpdateFilesOfNewGeneration -> caught exception (2):'" + exc.Message + "'", true);
						LogWriter.WriteLine(exc.StackTrace, true);
						throw;
					}
				}
				else
				{
					LogWriter.WriteLine("UpdateFilesOfNewGeneration -> calling '" + methodName + "' as '" + reviseIdentity + "'", true);

					Identity identity = null;
					bool identitySet = false;

					try
					{
						try
						{
							// With a revise identity configured the method runs under it, revoked
							// afterwards only if it was found and granted.
							identity = Identity.GetByName(reviseIdentity);
							identitySet = ((ArasUtilities)base.GetArasUtil()).GrantIdentity(Innovator, identity);

							updatedItem = Innovator.applyMethod(methodName, "<ItemID>" + newGeneration.getID() + "</ItemID><ItemType>" + newGeneration.getType() + "</ItemType>");
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("UpdateFilesOfNewGeneration -> caught exception (1):'" + exc.Message + "'", true);
							LogWriter.WriteLine(exc.StackTrace, true);
							throw;
						}
					}
					finally
					{
						if (identitySet && identity != null)
						{
							base.GetArasUtil().RevokeIdentity(Innovator, identity);
						}
					}
				}

				// Null and error results become exceptions so they reach the logging in the outer
				// catch.
				if (updatedItem == null)
				{
					throw new PwbException("PdmObject.UpdateFilesOfNewGeneration -> NewGenerationItemUpdated == null", "");
				}

				if (updatedItem.isError())
				{
					throw new PwbException(updatedItem.getErrorString(), "");
				}
			}
			catch (Exception exc)
			{
				LogWriter.WriteLine("PdmObject.UpdateFilesOfNewGeneration -> problem with method '" + methodName + "' !", true);
				LogWriter.WriteLine("PdmObject.UpdateFilesOfNewGeneration -> '" + exc.Message + "'", true);
				LogWriter.WriteLine(exc.StackTrace, true);
			}
		}

		/// <summary>
		/// Locks / unlocks the related CAD document of the part.
		/// </summary>
		/// <param name="cadDocItem">Item.</param>
		/// <param name="doLock">If set to <c>true</c> do lock.</param>
		public void LockUnlockRelatedPart(Item cadDocItem, bool doLock)
		{
			ICollection<PdmObject2> cadDocPdmObjects = null;
			ICollection<PdmRelation> cadDocPdmRelations = null;

			PdmTreeExpander relationshipFilter = new PdmTreeExpander(Innovator, SessionInfo, this, ref LogWriter);

			string partRelationType = SessionInfo.GetPartToCadDocRelation();

			string errorMessage = "";
			// The item's related CAD documents are expanded; only exactly one document with
			// exactly one relation is locked or unlocked, otherwise nothing happens.
			if (relationshipFilter.ExpandWithDefaults(partRelationType, false, "", ref errorMessage))
			{
				cadDocPdmObjects = relationshipFilter.GetObjects();
				cadDocPdmRelations = relationshipFilter.GetRelations();

				if (cadDocPdmObjects.Count != 1)
				{
					LogWriter.WriteLine("PdmObject.LockUnlockRelatedPart -> CadDocPdmObjects.Count == " + cadDocPdmObjects.Count.ToString() + " != 1 -> returning", true);
					return;
				}

				if (cadDocPdmRelations.Count != 1)
				{
					LogWriter.WriteLine("PdmObject.LockUnlockRelatedPart -> CadDocPdmRelations.Count == " + cadDocPdmRelations.Count.ToString() + " != 1 -> returning", true);
					return;
				}

				foreach (PdmObject2 cadDocPdmObjectCh in cadDocPdmObjects)
				{
					// Released documents are skipped.
					if (!((PdmNodeBase)cadDocPdmObjectCh).IsReleased())
					{
						Item cadDocResult = null;
						if (doLock)
						{
							cadDocResult = ((PdmNodeBase)cadDocPdmObjectCh).Lock();
						}
						else
						{
							cadDocResult = ((PdmNodeBase)cadDocPdmObjectCh).Unlock();
						}

						// Successful results are recorded in the same three lists PerformAction
						// uses.
						if (cadDocResult != null && !cadDocResult.isError())
						{
							PdmObject2 cadDocObject = new PdmObject2(Innovator, SessionInfo, ref cadDocResult, ref LogWriter);
							EnumerateAttributes().Add(cadDocObject);
							Reload().Add(((PdmNodeBase)cadDocPdmObjectCh).CurrentItem().getID());
							RefreshAttributes().Add(((PdmNodeBase)cadDocPdmObjectCh).DescribeDetailed(true));
						}
					}
				}
			}
		}

		/// <summary>
		/// Performs the action on the family members of this family template.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <param name="viaRelatedPart">If set to <c>true</c> the action is performed on the part related to a family member.</param>
		public void ProceedRelatedFamilyMembers(ActionType action, bool viaRelatedPart)
		{
			LogWriter.WriteLine("PdmObject.ProceedRelatedFamilyMembers: for Action " + action.ToString() + " family template " + base.Describe(), true);

			PdmTreeExpander familyExpander = new PdmTreeExpander(Innovator, SessionInfo, this, ref LogWriter);
			string familyRelationType = SessionInfo.GetFamilyRelation();
			string errorMessage = "";

			// Members are the roots of the expanded family relation groups; a failed expansion or
			// no group does nothing.
			if (familyExpander.ExpandWithDefaults(familyRelationType, false, "", ref errorMessage))
			{
				IDictionary<string, PdmRelationGroup> expandTargets = familyExpander.GetExpandedRelations();

				if (expandTargets.Count == 0)
				{
					LogWriter.WriteLine("PdmObject.ProceedRelatedFamilyMembers -> ExpandTargets.Count == " + expandTargets.Count.ToString() + " == 0 -> returning", true);
					return;
				}

				foreach (PdmObject2 familyMember in expandTargets.Values.Select(relationGroup => relationGroup.Root))
				{
					bool partsFound = false;
					PdmTreeExpander partExpander = null;

					if (viaRelatedPart)
					{
						partExpander = new PdmTreeExpander(Innovator, SessionInfo, familyMember, ref LogWriter);
						string partRelationType = SessionInfo.GetPartToCadDocRelation();
						errorMessage = "";
						partsFound = partExpander.ExpandWithDefaults(partRelationType, false, "", ref errorMessage);
					}

					// If viaRelatedPart is true but no part is found, the member falls through to
					// the direct branch below.
					if (partsFound & viaRelatedPart)
					{
						ICollection<PdmObject2> relatedParts = null;
						relatedParts = partExpander.GetObjects();

						// Only a member with exactly one related part is handled; the part's
						// PerformAction may cascade back to its CAD documents.
						if (relatedParts != null && relatedParts.Count == 1)
						{
							foreach (PdmObject2 relatedPart in relatedParts)
							{
								Item partResult = relatedPart.PerformAction(action);

								if (partResult != null && !partResult.isError())
								{
									// New part generations get their attributes refreshed before
									// their lists are merged.
									if (action == ActionType.Revise || action == ActionType.CreateNewGeneration2)
									{
										foreach (PdmObject2 newPart in relatedPart.EnumerateAttributes().Where(pdmObject => pdmObject.Supersedes()))
										{
											((PdmNodeBase)newPart).RefreshAttributes();
										}
									}

									EnumerateAttributes().AddRange(relatedPart.EnumerateAttributes());
									Reload().AddRange(relatedPart.Reload());
									RefreshAttributes().AddRange(relatedPart.RefreshAttributes());
								}
							}
						}
					}
					else
					{
						PdmObject2 newMember = null;
						Item memberResult = null;

						// Direct actions, one branch per action type; CreateNewGeneration2 has no
						// branch here, so members are left untouched for it.
						if (action == ActionType.Promote)
						{
							Item promotedItem;
							memberResult = GetCADPromoteResultItem(familyMember, out promotedItem);

							if (memberResult != null && !memberResult.isError())
							{
								((ArasUtilities)base.GetArasUtil()).RequireItem(promotedItem);
								newMember = new PdmObject2(Innovator, SessionInfo, ref promotedItem, ref LogWriter);
							}
						}
						else if (action == ActionType.Purge)
						{
							memberResult = PurgeItemInternal(Innovator, ((PdmNodeBase)familyMember).CurrentItem().getType(), ((PdmNodeBase)familyMember).CurrentItem().getID(), true);
						}
						else if (action == ActionType.Delete)
						{
							memberResult = DeleteItemInternal(Innovator, ((PdmNodeBase)familyMember).GetClassName(), ((PdmNodeBase)familyMember).GetItemProperty("id"), true);
						}
						else if (action == ActionType.Lock)
						{
							// Lock and unlock apply only to current members (is_current "1") that
							// aren't released; released ones are skipped by continue.
							if (((PdmNodeBase)familyMember).GetItemProperty("is_current").Equals("1"))
							{
								if (((PdmNodeBase)familyMember).IsReleased())
								{
									continue;
								}

								memberResult = ((PdmNodeBase)familyMember).Lock();

								if (memberResult != null && !memberResult.isError())
								{
									newMember = new PdmObject2(Innovator, SessionInfo, ref memberResult, ref LogWriter);
								}
							}
						}
						else if (action == ActionType.Unlock)
						{
							if (((PdmNodeBase)familyMember).GetItemProperty("is_current").Equals("1"))
							{
								if (((PdmNodeBase)familyMember).IsReleased())
								{
									continue;
								}

								if (familyMember.RefreshLockedByOther() && SessionInfo.IsClaimAsNewGenerationEnabled())
								{
									// Copies the claimed-as-new-generation flag from this
									// template's item to the member before unlocking it.
									bool isClaimedNewGeneration = base.CurrentItem().getProperty(SessionInfo.GetClaimedIsNewGenAttr()).Equals("1");
									ArasHelper.SetClaimedIsNewGenAttr(((PdmNodeBase)familyMember).CurrentItem(), isClaimedNewGeneration);
								}

								memberResult = ((PdmNodeBase)familyMember).Unlock();

								if (memberResult != null && !memberResult.isError())
								{
									newMember = new PdmObject2(Innovator, SessionInfo, ref memberResult, ref LogWriter);
								}
							}
						}
						else if (action == ActionType.Revise)
						{
							string documentName = null;
							// The template's own CAD check decides whether the member's file name
							// is kept.
							if (SessionInfo.IsRevisionIdentifyingAttr() && RefreshLockedByOther())
							{
								documentName = ((PdmNodeBase)familyMember).GetStaticAttribute(SessionInfo.GetFileNamePwbAttr()).Key;
							}

							memberResult = CreateNewGeneration(familyMember, action);
							((ArasUtilities)base.GetArasUtil()).RequireItem(memberResult);
							base.GetArasUtil().UpdateNewestGenerationOfItem(Innovator, memberResult);

							newMember = new PdmObject2(Innovator, SessionInfo, ref memberResult, ref LogWriter);

							if (documentName != null)
							{
								newMember.SetAttribute(SessionInfo.GetOldFileNamePwbAttr(), documentName);
							}

							((PdmNodeBase)newMember).RefreshAttributes();
						}

						if (newMember != null)
						{
							// New member wrappers are marked as family parts so FinishAttributes
							// doesn't query their relations again.
							newMember.SetPersisted(true);
							EnumerateAttributes().Add(newMember);
						}

						// Ids and descriptions are recorded for any non-error result, including
						// delete and purge, which produce no new member.
						if (memberResult != null && !memberResult.isError())
						{
							Reload().Add(((PdmNodeBase)familyMember).CurrentItem().getID());
							RefreshAttributes().Add(((PdmNodeBase)familyMember).DescribeDetailed(true));
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves the family relations to the new generation of the family template.
		/// </summary>
		public void UpdateFamilyRelations()
		{
			PdmObject2 familyTemplate = this;

			// A part uses the family template remembered in EnumerateStaticAttributes during a new
			// generation, if the first entry is one.
			if (Supersedes() && EnumerateStaticAttributes().Count > 0 && EnumerateStaticAttributes()[0].CanCheckIn())
			{
				familyTemplate = EnumerateStaticAttributes()[0];
			}

			if (familyTemplate.CanCheckIn())
			{
				// The new template is the object in EnumerateAttributes with the same Describe()
				// and PDM class but a different id.
				PdmObject2 newTemplate = EnumerateAttributes().Find(pdmObject =>
					((PdmNodeBase)pdmObject).Describe().Equals(((PdmNodeBase)familyTemplate).Describe())
					&& ((PdmNodeBase)pdmObject).GetPdmClass().Equals(((PdmNodeBase)familyTemplate).GetPdmClass())
					&& !((PdmNodeBase)pdmObject).GetItemProperty("id").Equals(((PdmNodeBase)familyTemplate).GetItemProperty("id")));

				if (newTemplate != null)
				{
					ICollection<PdmObject2> familyMemberPdmObjects = null;
					ICollection<PdmRelation> familyPdmRelations = null;

					PdmTreeExpander familyExpander = new PdmTreeExpander(Innovator, SessionInfo, familyTemplate, ref LogWriter);
					string familyRelationType = SessionInfo.GetFamilyRelation();
					string errorMessage = "";

					if (familyExpander.ExpandWithDefaults(familyRelationType, false, "", ref errorMessage))
					{
						familyMemberPdmObjects = familyExpander.GetObjects();
						familyPdmRelations = familyExpander.GetRelations();

						if (familyMemberPdmObjects.Count == 0)
						{
							LogWriter.WriteLine("PdmObject.UpdateFamilyRelations -> FamilyMemberPdmObjects.Count == " + familyMemberPdmObjects.Count.ToString() + " == 0 -> returning", true);
							return;
						}

						if (familyPdmRelations.Count == 0)
						{
							LogWriter.WriteLine("PdmObject.UpdateFamilyRelations -> FamilyPdmRelations.Count == " + familyPdmRelations.Count.ToString() + " == 1 -> returning", true);
							return;
						}

						foreach (PdmRelation familyRelation in familyPdmRelations)
						{
							if (familyRelation != null)
							{
								// Lock() on the relation gives its target object.
								PdmObject2 relationTarget = familyRelation.Lock();

								IDictionary<string, string> relationAttributes = new Dictionary<string, string>();
								relationAttributes.Add("classification", familyRelationType);

								// A member is moved only if an object in EnumerateAttributes
								// matches its Describe() and class, passes IsLockedByUser2, and
								// has the same id as the relation target.
								PdmObject2 changedTarget = EnumerateAttributes().Find(pdmObject =>
									((PdmNodeBase)pdmObject).Describe().Equals(((PdmNodeBase)relationTarget).Describe())
									&& ((PdmNodeBase)pdmObject).GetPdmClass().Equals(((PdmNodeBase)relationTarget).GetPdmClass())
									&& ((PdmNodeBase)pdmObject).IsLockedByUser2());

								if (changedTarget != null && ((PdmNodeBase)changedTarget).GetItemProperty("id").Equals(((PdmNodeBase)relationTarget).GetItemProperty("id")))
								{
									LogWriter.WriteLine("PdmObject.UpdateFamilyRelations -> update family relations to current item :" + newTemplate.DocObjectName(), true);

									// A new CAD Structure relation to the new template is created
									// and recorded, and the old relation is deleted afterwards.
									Item newRelationItem = relationTarget.CreateRelation2(((PdmNodeBase)newTemplate).CurrentItem(), "CAD Structure", relationAttributes, ArasUtil.VersionMode.NewVersion, null, null, null);
									PdmRelation newRelation = new PdmRelation(Innovator, SessionInfo, relationTarget, newRelationItem, newTemplate, true, ref LogWriter);

									ConfigLabel().Add(newRelation);
									HasPendingChanges().Add(((PdmNodeBase)newRelation).CurrentItem().getID());

									relationTarget.DeleteRelation2(((PdmNodeBase)familyRelation).GetItemProperty("id"), "CAD Structure", ArasUtil.VersionMode.Unspecified);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Stores document information.
		/// </summary>
		public void StoreDocInfo(string docName, string docType, bool isNewDoc, bool isChangedDoc)
		{
			_storedDocName = docName;
			_storedDocType = docType;
			_storedIsNewDoc = isNewDoc;
			_storedIsChangedDoc = isChangedDoc;
			_hasStoredDocInfo = true;
		}

		/// <summary>
		/// Gets the stored document information.
		/// </summary>
		/// <returns><c>true</c> if document information has been stored.</returns>
		public bool GetStoredDocInfo(out string docName, out string docType, out bool isNewDoc, out bool isChangedDoc)
		{
			// The out values are the stored ones, or null and false before StoreDocInfo ran.
			docName = _storedDocName;
			docType = _storedDocType;
			isNewDoc = _storedIsNewDoc;
			isChangedDoc = _storedIsChangedDoc;
			return _hasStoredDocInfo;
		}

		/// <summary>
		/// Deletes an item and, if requested, the files of all its generations.
		/// </summary>
		/// <returns>The result of the deletion.</returns>
		/// <param name="connection">Connection.</param>
		/// <param name="type">Type.</param>
		/// <param name="id">Identifier.</param>
		/// <param name="deleteRelatedFiles">Collect and delete the related files.</param>
		private Item DeleteItemInternal(Innovator connection, string type, string id, bool deleteRelatedFiles)
		{
			// Related files are collected before the item is deleted and removed only after the
			// deletion succeeds.
			HashSet<string> thumbnailsForDeletion = new HashSet<string>();
			HashSet<string> designTablesForDeletion = new HashSet<string>();
			IList<Item> fileItemsForDeletion = new List<Item>();
			IList<Item> derivedFilesForDeletion = new List<Item>();
			Item innovatorObjectDeleted;

			// collect objects needed for deletion
			if (deleteRelatedFiles)
			{
				Item item = connection.getItemById(type, id);
				((ArasUtilities)base.GetArasUtil()).RequireItem(item, "Object of type '" + type + "' does not exist.", null);

				string aml;
				// Files of every generation sharing the config_id are collected.
				Item allGenerationsOfItem = base.GetArasUtil().GetAllGenerationsOfItem(Innovator, item, "config_id", out aml);

				LogWriter.WriteLine("PdmObject.DeleteItemInternal -> AmlString:", true);
				LogWriter.WriteLine(aml, true);
				LogWriter.WriteLine("PdmObject.DeleteItemInternal -> generations.getItemCount():" + allGenerationsOfItem.getItemCount().ToString(), true);

				for (int i = 0; i < allGenerationsOfItem.getItemCount(); i++)
				{
					Item genItem = allGenerationsOfItem.getItemByIndex(i);
					if (genItem != null)
					{
						// For non-design-table items the native file and its derived file of each
						// generation are queued.
						if (!type.Equals(SessionInfo.GetDesignTableMainClass()))
						{
							Item fileItem = base.GetArasUtil().GetFileOfCadDoc(connection, genItem);

							if (fileItem != null)
							{
								fileItemsForDeletion.Add(fileItem);
								derivedFilesForDeletion.Add(base.GetArasUtil().GetDerivedFileOfCadDoc(genItem));
							}
							else
							{
								LogWriter.WriteLine("PdmObject.DeleteItemInternal -> fileItem == null !", true);
							}
						}

						string thumbOfCadDoc = base.GetArasUtil().GetThumbnailFileId(genItem);

						// Thumbnail and design table ids go into sets, so a file shared by several
						// generations is deleted once.
						if (thumbOfCadDoc != null)
						{
							thumbnailsForDeletion.Add(thumbOfCadDoc);
						}
						else
						{
							LogWriter.WriteLine("PdmObject.DeleteItemInternal -> ThumbnailLink (" + i.ToString() + ") == null !", true);
						}

						if (type.Equals(SessionInfo.GetDesignTableMainClass()))
						{
							try
							{
								Item designTable = base.GetArasUtil().GetFileOfCadDoc(connection, genItem);

								if (designTable != null)
								{
									designTablesForDeletion.Add(designTable.getID());
								}
								else
								{
									LogWriter.WriteLine("PdmObject.DeleteItemInternal -> DesignTableFile == null !", true);
								}
							}
							catch (Exception exc)
							{
								LogWriter.WriteLine("PdmObject.DeleteItemInternal -> caught exception:'" + exc.Message + "' !", true);
							}
						}
					}
					else
					{
						LogWriter.WriteLine("PdmObject.DeleteItemInternal -> GenerationItem (" + i.ToString() + ") == null !", true);
					}
				}
			}

			// Main delete; if it fails, none of the collected files is deleted.
			innovatorObjectDeleted = base.GetArasUtil().DeleteItem(connection, type, id);

			if (innovatorObjectDeleted != null && !innovatorObjectDeleted.isError())
			{
				// The related files are deleted as the configured identity.
				string deletionIdentity = base.GetSessionInfo().GetDeleteRelatedFilesAs();

				LogWriter.WriteLine("PdmObject.DeleteItemInternal -> deleting related files as '" + deletionIdentity + "'", true);

				foreach (Item fileItem in fileItemsForDeletion)
				{
					if (fileItem != null)
					{
						try
						{
							base.GetArasUtil().DeleteItem(connection, fileItem.getType(), fileItem.getID(), deletionIdentity);
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("PdmObject.DeleteItemInternal -> could not delete native file '" + fileItem.getType() + "'/'" + fileItem.getID() + "'", true);
							// Each failed file deletion becomes a warning and the remaining files
							// are still deleted.
							base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete related native file. " + exc.Message, MessageType.Warning));
						}
					}
				}

				foreach (Item derivedFile in derivedFilesForDeletion)
				{
					if (derivedFile != null)
					{
						try
						{
							base.GetArasUtil().DeleteItem(connection, derivedFile.getType(), derivedFile.getID(), deletionIdentity);
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("PdmObject.DeleteItemInternal -> could not delete derived file '" + derivedFile.getType() + "'/'" + derivedFile.getID() + "'", true);
							base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete related derived file. " + exc.Message, MessageType.Warning));
						}
					}
				}

				foreach (string thumbnailId in thumbnailsForDeletion)
				{
					if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(thumbnailId))
					{
						try
						{
							base.GetArasUtil().DeleteItem(connection, "File", thumbnailId, deletionIdentity);
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("PdmObject.DeleteItemInternal -> could not delete thumbnail file 'File'/'" + thumbnailId + "'", true);
							base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete related thumbnail file. " + exc.Message, MessageType.Warning));
						}
					}
				}

				foreach (string designTableId in designTablesForDeletion)
				{
					if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(designTableId))
					{
						try
						{
							base.GetArasUtil().DeleteItem(connection, "File", designTableId, deletionIdentity);
						}
						catch (Exception exc)
						{
							LogWriter.WriteLine("PdmObject.DeleteItemInternal -> could not delete design table file 'File'/'" + designTableId + "'", true);
							base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete related design table file. " + exc.Message, MessageType.Warning));
						}
					}
				}
			}

			return (innovatorObjectDeleted);
		}

		/// <summary>
		/// Purges an item and, if requested, its file and thumbnail.
		/// </summary>
		/// <returns>The result of the purge.</returns>
		/// <param name="connection">Connection.</param>
		/// <param name="type">Type.</param>
		/// <param name="id">Identifier.</param>
		/// <param name="purgeRelatedFiles">Purge the related files.</param>
		private Item PurgeItemInternal(Innovator connection, string type, string id, bool purgeRelatedFiles)
		{
			string thumbFileItemId = string.Empty;
			Item objectToDelete = null;
			Item purgeItem;

			if (purgeRelatedFiles)
			{
				Item item = connection.getItemById(type, id);

				((ArasUtilities)base.GetArasUtil()).RequireItem(item);

				// The file is purged only if no released or non-current item references it, or if
				// this item is released itself.
				Item fileItem = base.GetArasUtil().GetFileOfCadDoc(connection, item);

				if (fileItem != null)
				{
					bool isReferenced = IsReferencedByReleased(item.getType(), fileItem.getID());

					LogWriter.WriteLine("PdmObject.PurgeItemInternal -> FileIsReferencedByReleasedCAD '" + isReferenced.ToString() + "'", true);

					if (!isReferenced || base.IsReleased())
					{
						objectToDelete = fileItem;
						// The thumbnail link is read before the purge.
						thumbFileItemId = base.GetArasUtil().GetThumbnailLink(item);
					}
				}
			}

			// The item is purged before its file; a failed file purge only adds an information
			// message.
			purgeItem = base.GetArasUtil().SimpleAction(connection, type, id, "purge");

			if (objectToDelete != null)
			{
				try
				{
					base.GetArasUtil().SimpleAction(connection, objectToDelete.getType(), objectToDelete.getID(), "purge");
				}
				catch (Exception exc)
				{
					LogWriter.WriteLine("PdmObject.PurgeItemInternal -> purging file failed ('" + exc.Message + "')", true);
					LogWriter.WriteLine(exc.StackTrace, true);
					base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete CAD file (" + exc.Message + ")", MessageType.Information));
				}
			}

			// The thumbnail is purged only after a successful item purge and when the link is
			// longer than 17 characters; the characters from index 17 on are used as the File id.
			if (purgeItem != null && !purgeItem.isError()
					&& !((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(thumbFileItemId)
					&& thumbFileItemId.Length > 17)
			{
				string thumbItemId = thumbFileItemId.Substring(17);
				try
				{
					base.GetArasUtil().SimpleAction(connection, "File", thumbItemId, "purge");
				}
				catch (Exception exc)
				{
					LogWriter.WriteLine("PdmObject.PurgeItemInternal -> purging thumbnail file failed ('" + exc.Message + "')", true);
					LogWriter.WriteLine(exc.StackTrace, true);
					base.GetChildren().Add(new TypedMessage(base.Describe() + ": Could not delete thumbnail file (" + exc.Message + ")", MessageType.Information));
				}
			}

			return (purgeItem);
		}

		/// <summary>
		/// Promotes the given PDM object to the next life cycle state.
		/// </summary>
		/// <returns>The promote result.</returns>
		/// <param name="pdmObject">The PDM object.</param>
		/// <param name="modifiedItem">The promoted item.</param>
		private Item GetCADPromoteResultItem(PdmObject2 pdmObject, out Item modifiedItem)
		{
			Dictionary<string, string> lifeCycleMap = null;

			// Same map choice as for the promote flag in FinishAttributes: part or CAD map, then
			// the generic one.
			if (pdmObject.Supersedes())
			{
				SessionInfo.GetPromoteStates(out lifeCycleMap, "Part");
			}
			else if (pdmObject.RefreshLockedByOther())
			{
				SessionInfo.GetPromoteStates(out lifeCycleMap, "CAD");
			}

			if (lifeCycleMap == null || lifeCycleMap.Count == 0)
			{
				SessionInfo.GetPromoteStates(out lifeCycleMap, "");
			}

			string docName = ((PdmNodeBase)pdmObject).DescribeDetailed(true);
			Item promoteResult = null;
			string currLifeCycleState = ((PdmNodeBase)pdmObject).GetItemProperty("state");

			// A state that isn't a key of the map gives an error item and a null modifiedItem
			// without calling the server.
			if (!lifeCycleMap.ContainsKey(currLifeCycleState))
			{
				LogWriter.WriteLine("PdmObject.PromoteItemInternal -> can not promote object '" + docName + "' (lifecycle state is '" + currLifeCycleState + "').", true);

				promoteResult = Innovator.newError(docName + " can not be promoted from life cycle state '" + currLifeCycleState + "'.");
				modifiedItem = null;
				return promoteResult;
			}

			// The map's value for the current state is the target state, e.g. an entry "In Work"
			// to "Released" promotes an "In Work" item to "Released".
			string lcState = lifeCycleMap[currLifeCycleState];
			string comment = "";
			Item oldItem = ((PdmNodeBase)pdmObject).CurrentItem();
			promoteResult = oldItem.promote(lcState, comment);

			((ArasUtilities)base.GetArasUtil()).RequireItem(promoteResult);
			// The item is fetched again by id so the caller gets it with its new state.
			modifiedItem = Innovator.getItemById(oldItem.getType(), oldItem.getID());
			((ArasUtilities)base.GetArasUtil()).RequireItem(modifiedItem, "Object of type '" + oldItem.getType() + "' does not exist.", null);

			return (promoteResult);
		}

		/// <summary>
		/// Gets the label of the property mapped to a parameter.
		/// </summary>
		/// <returns>The label, or the parameter name if none is found.</returns>
		/// <param name="itemType">Item type of the parameter source.</param>
		/// <param name="parameterName">Parameter name.</param>
		private string ExecuteModelItemToAttributeConversionMethod(string itemType, string parameterName)
		{
			// Looks up the mapped property on the ItemType with the given keyed_name and returns
			// its label.
			string propertyName = base.GetSessionInfo().GetMappedAttrName(parameterName);

			// The item type and the mapped property name are escaped before they go into the query.
			string aml = string.Format("\r\n<AML><Item type=\"Property\" action=\"get\" select=\"keyed_name,label\">\r\n\t\t<source_id>\r\n\t\t\t<Item type=\"ItemType\" action=\"get\" select=\"keyed_name,label\"><keyed_name condition=\"eq\">{0}</keyed_name></Item>\r\n\t\t</source_id><name condition=\"eq\">{1}</name>\r\n</Item></AML>", SecurityElement.Escape(itemType), SecurityElement.Escape(propertyName));

			Item result = Innovator.applyAML(aml);

			// An error or a missing result falls back to the parameter name.
			if (result == null || result.isError())
			{
				return parameterName;
			}

			// Only the first property found is used.
			string label = result.getItemByIndex(0).getProperty("label");

			if (!((ArasUtilities)base.GetArasUtil()).IsNullOrEmpty(label) && label.Length > 0)
			{
				return label;
			}

			return parameterName;
		}

		/// <summary>
		/// Checks if a file is referenced by a released or non-current item.
		/// </summary>
		/// <param name="itemType">Item type of the referencing item.</param>
		/// <param name="fileId">Id of the file.</param>
		/// <returns><c>true</c> if the file is referenced.</returns>
		public bool IsReferencedByReleased(string itemType, string fileId)
		{
			IList<string> fileProperties = new List<string>();

			// The native file property is always checked; the viewable property only when PDF or
			// 3DXML derived files are enabled.
			fileProperties.Add(SessionInfo.GetNativeFileAttribute());

			if (SessionInfo.IsPdfDerivedFileEnabled() || SessionInfo.Is3DXmlDerivedFileEnabled())
			{
				fileProperties.Add(SessionInfo.GetViewableFileAttribute());
			}

			foreach (string fileProperty in fileProperties)
			{
				try
				{
					Item query = Innovator.newItem(itemType, "get");
					query.setProperty(fileProperty, fileId);

					// The OR item holds the released-or-not-current condition; generation gets
					// condition "is not" with value "0".
					Item orItem = query.newOR();
					orItem.setProperty("is_released", "1");
					orItem.setProperty("is_current", "0");

					query.setProperty("generation", "0");
					query.setPropertyCondition("generation", "is not");

					Item result = query.apply();

					// A get that finds nothing comes back as an error item with code "0"; that and
					// a null result mean "not referenced through this property", so the next one is
					// queried, while any other result, including other errors, counts as referenced.
					if (result == null || result.isError() && result.getErrorCode() == "0")
					{
						continue;
					}

					return true;
				}
				catch (Exception exc)
				{
					// An exception for one property is logged and the next property is checked; if
					// every check fails this way, the file counts as not referenced.
					LogWriter.WriteLine("PdmObject.IsReferencedByReleasedObj -> caught exception:'" + exc.Message + "'", true);
				}
			}

			return false;
		}

		public void SetPartSearched(bool value)
		{
			_partSearched = value;
		}

		public void SetCachedPartItem(Item value)
		{
			_cachedPartItem = value;
		}

		public Item CachedPartItem()
		{
			return _cachedPartItem;
		}

		public IDictionary<string, PdmRelation> RelationsByKey()
		{
			return _relationsByKey;
		}

		public bool IsFamilyTemplate()
		{
			return _isFamilyTemplate;
		}

		public void SetIsFamilyTemplate(bool value)
		{
			// Only CAD classes store the flag; for other classes the call has no effect.
			string pdmMainClass = base.GetClassName();
			if (SessionInfo.IsCadClass(pdmMainClass))
			{
				_isFamilyTemplate = value;
			}
		}

		protected override bool AdjustEditAllowed(bool value)
		{
			// Returns the passed value unchanged.
			return value;
		}

		private bool HasFamilyTemplateClass(PdmObject2 pdmObject)
		{
			// Uses the cached PDM class; PerformAction's delete cascade filters family templates
			// with it.
			return SessionInfo.IsFamilyTemplateType(pdmObject.CachedPdmClass);
		}

		#endregion

		#region Types

		/// <summary>
		/// Actions, which can be performed on a PDM object.
		/// </summary>
		public enum ActionType
		{
			/// <summary>
			/// PerformAction has no branch for Illegal and returns null for it.
			/// </summary>
			[System.ComponentModel.Description("Illegal Action - Do not use")]
			Illegal = 0,
			[System.ComponentModel.Description("Lock")]
			Lock = 1,
			[System.ComponentModel.Description("Unlock")]
			Unlock = 2,
			[System.ComponentModel.Description("Purge")]
			Purge = 3,
			[System.ComponentModel.Description("Delete")]
			Delete = 4,
			/// <summary>
			/// The value is named CreateNewGeneration2, but its description reads
			/// "CreateNewGeneration".
			/// </summary>
			[System.ComponentModel.Description("CreateNewGeneration")]
			CreateNewGeneration2 = 5,
			[System.ComponentModel.Description("Revise")]
			Revise = 6,
			[System.ComponentModel.Description("Promote")]
			Promote = 7
		}

		#endregion
	}
}
