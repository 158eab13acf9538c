/*
 * Wraps one Aras item (a BOM part, a CAD document or another PDM object) held in InternalItem and
 * adds PDM operations on it. These cover attribute updates, lock, unlock, delete, purge, promote,
 * revise and new generations, and building the PWB info attributes the CAD client reads. The
 * public action methods all go through the private PerformAction(Action). For a BOM part, it first
 * expands the part-to-CAD-document relation and, depending on session configuration, applies the
 * same action to the linked CAD documents before acting on the item itself. Results build up in
 * lazily created change lists (items, ids, names, relations), which nested PdmObject instances
 * merge upward with AddRange, and in UserMessages for non-fatal warnings. Steps that need extra
 * rights grant an identity (Super User or a configured revise-as identity) and revoke it in a
 * finally block, but only when the grant succeeded. Almost every branch is chosen by lookups on
 * _PdmSessionInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;


namespace PwbServerAddin.Base
{

	// class for handling PDM objects and several cad specific actions (e.g. lock, unlock, ...) and basic information (pdm type, name, attributes, version, ...)

	#region Basic PDM Object class

	internal class PdmObject : PdmNode
	{
		#region declarations and initializations

		/// <summary>
		/// Illegal is the first member, so default(Action) is Illegal. The string overload of
		/// PerformAction maps undefined values to it and refuses to run it, so no real action can
		/// be triggered by an unset value.
		/// </summary>
		public enum Action { [Description("Illegal Action - Do not use")] Illegal, [Description("Lock")] Lock, [Description("Unlock")] Unlock, [Description("Purge")] Purge, [Description("Delete")] Delete, [Description("CreateNewGeneration")] CreateNewGeneration, [Description("Revise")] Revise, [Description("Promote")] Promote };

		/// <summary>
		/// Created on first read through ListOfMissingServerMethods and ListOfMissingSequences, so
		/// callers never see null.
		/// </summary>
		private List<string> _ListOfMissingServerMethods;
		private List<string> _ListOfMissingSequences;

		/// <summary>
		/// Stored by SetDataForPostProcNewItem and handed back by GetDataForPostProcNewItem.
		/// _DataForPostProcNewItemIsSet records that the setter ran, because the null/false
		/// defaults cannot otherwise be told apart from values that were really set.
		/// </summary>
		private string _CreatedFromId = null;
		private string _Orig3DGeoIds = null;
		private bool _IncludePart = false;
		private bool _IncludeDrawing = false;
		private bool _DataForPostProcNewItemIsSet = false;

		/// <summary>
		/// When not empty, AddSpecificPwbInfoAttributes uses this name instead of the part-number
		/// attribute value as the file name of an item without an attached file.
		/// </summary>
		public string FilenameOfCad { get; set; }

		/// <summary>
		/// Backing fields for CreateNewVersion and CreatedNewRevision. The constructor assigns them
		/// directly so that no PWB info attribute is written during construction.
		/// </summary>
		private bool _CreateNewVersion = false;
		private string _CreatedNewRevision = null;
		private string _CustomMethodInfo = null;

		/// <summary>
		/// Change-tracking lists filled by PerformAction and its helpers and read by callers after
		/// an action. Each is created on first access through its property. An item's id and
		/// display name are appended together, so ListOfChangedObjIds and ListOfChangedObjNames
		/// stay index-aligned as long as both are added in the same step.
		/// </summary>
		private List<string> _ListOfChangedObjIds;
		private List<string> _ListOfChangedObjNames;
		private List<string> _ListOfChangedRelIds;
		private List<PdmObject> _ListOfChangedItems;
		private List<PdmRelation> _ListOfChangedRelations;
		private List<PdmObject> _ListOfDirectChildCadObjs;

		/// <summary>
		/// _IsNonBomInBomCad is only accepted for CAD file types by its setter.
		/// AddSpecificPwbInfoAttributes may switch it on when the item's representation type
		/// matches a configured non-BOM value.
		/// </summary>
		private bool _IsObjRefAttrTarget = false;
		private bool _IsNonBomInBomCad = false;

		/// <summary>
		/// InternalFileItemOfPart caches the CAD document found for a part by GetFileItemOfPart;
		/// SetLoadData(item, file) can preset it. InternalPartItemOfFile holds the part that
		/// GetMappedAttrVal last looked up for a file.
		/// </summary>
		protected Aras.IOM.Item InternalFileItemOfPart { get; set; }
		protected Aras.IOM.Item InternalPartItemOfFile { get; set; }
		/// <summary>
		/// Cache for GetPartItemOfFile. The flag is set after the first expansion even when no
		/// unique part was found, so a cached null is also reused when forceExpand is false.
		/// </summary>
		private Aras.IOM.Item _RelatedPartItem = null;
		private bool _IsRelatedPartItemFeched = false;

		/// <summary>
		/// Readonly, so the dictionary instance is never replaced. Callers add to it through the
		/// AsSavedInstancesOfNewGeneration getter.
		/// </summary>
		private readonly IDictionary<string, PdmRelation> _AsSavedInstancesOfNewGeneration = new Dictionary<string, PdmRelation>();

		#endregion

		#region constructors

		/// <summary>
		/// Builds an object that has only session information and no wrapped item.
		/// </summary>
		public PdmObject( PdmSessionInfo PdmSessionInfoObj ) : base( PdmSessionInfoObj )
		{
		}

		/// <summary>
		/// Wraps a different item while sharing the Innovator connection, session information and
		/// log writer of an existing object. Because the log is passed by ref, both objects write
		/// to the same writer.
		/// </summary>
		public PdmObject( PdmObject pdmObject, ref Aras.IOM.Item objectItem ) : this( pdmObject._Innovator, pdmObject._PdmSessionInfo, ref objectItem, ref pdmObject._Log )
		{
		}

		/// <summary>
		/// Main constructor used throughout this class whenever a server call returns a new or
		/// changed item that must be wrapped.
		/// </summary>
		public PdmObject( Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref Aras.IOM.Item ObjectItem, ref PwbArasCommon.TempFileWriter Log )
			:
			base( InnovatorObj, PdmSessionInfoObj, ref ObjectItem, ref Log )
			{
				// Initialize values

				_CreateNewVersion = false;
				_CreatedNewRevision = null;
			}

		#endregion

		#region getters and setters

		public bool IsVersioningEnabled()
		{
			// Starts from the session-wide setting. For items of the BOM object type, the separate
			// BOM switch decides instead: with session versioning off but BOM versioning not
			// disabled, a part still reports true.
			bool IsVersioningEnabled = _PdmSessionInfo.IsVersioningEnabled();
			if ( InternalItem.getType() == _PdmSessionInfo.GetArasBomObjectType() ) {
				IsVersioningEnabled = !( _PdmSessionInfo.IsBomVersioningDisabled() );
			}
			return IsVersioningEnabled;
		}

		// CreateNewVersion for data saving in PWB


		public bool CreateNewVersion
		{
			get { return _CreateNewVersion; }
			set
			{
				// The requested value is kept only when this item is versioned; otherwise false is
				// stored. The PWB info attribute is then written from the property, so it always
				// carries the stored value, not the requested one.
				_CreateNewVersion = ( IsVersioningEnabled() ) ? value : false;
				// The attribute name is configurable and is looked up in the session dictionary
				// under a fixed key.
				string AttrName = _PdmSessionInfo.GetSessionInfoDictionary()[ "CreateNewVersionPwbInfoAttribute" ];
				UpdatePwbInfoAttribute( AttrName, CreateNewVersion.ToString() );
			}
		}

		// CreatedNewRevision for data saving in PWB

		public string CreatedNewRevision
		{
			get { return _CreatedNewRevision; }
			set
			{
				// Unlike CreateNewVersion, this uses the session-wide flag only, not the
				// item-level BOM override. With versioning off, null is stored and the attribute
				// is removed below.
				_CreatedNewRevision = ( _PdmSessionInfo.IsVersioningEnabled() ) ? value : null;
				string AttrName = _PdmSessionInfo.GetSessionInfoDictionary()[ "CreatedNewRevisionPwbInfoAttribute" ];
				// Null or empty means "no new revision", so the PWB info attribute is removed
				// instead of being written empty. CreateNewGeneration(IDictionary) sets this to
				// the new item's id when the revision value changed.
				if ( ArasUtilObj.IsNullOrEmpty( CreatedNewRevision ) ) {
					RemovePwbInfoAttribute( AttrName );
					return;
				}
				UpdatePwbInfoAttribute( AttrName, CreatedNewRevision );
			}
		}

		// CustomMethodInfo for data saving in PWB

		public string CustomMethodInfo
		{
			// Filled from the InfoString property returned by the configured pre-delete custom
			// method in PerformAction. It stays null if no such method ran or it returned no
			// InfoString.
			get { return _CustomMethodInfo; }
		}

		// This method should never be called on PDM Objects

		public override bool IsRelation()
		{
			// Objects are never relations; PdmRelation answers this differently.
			return false;
		}

		#endregion

		#region attribute handling

		/// <summary>
		/// Convenience overload for callers that do not need the list of changed attribute names.
		/// </summary>
		public PdmObject UpdateAttributes( IDictionary<string, string> Attributes, out Aras.IOM.Item Result, ArasUtil.Versioning NewVersion, bool GetLockIfNeeded = true, bool UpdateAsSuperUser = false )
		{
			List<string> AttrsChanged;
			return UpdateAttributes( Attributes, out Result, out AttrsChanged, NewVersion, GetLockIfNeeded, UpdateAsSuperUser );
		}

		// abstract methods ( overidden )

		public override PdmNode UpdateAttributes( IDictionary<string, string> Attributes, out Aras.IOM.Item UpdatedItem, out List<string> AttrsChanged, bool GetLockIfNeeded = true, bool UpdateAsSuperUser = false )
		{
			// Only True or False is chosen here, never Ignore. A configuration that forces new
			// versions makes every plain update create one.
			ArasUtil.Versioning NewVersion;

			// make sure to create a new version if this is forced by the configuration file or calling procedure

			if ( GetSessionInfoObj().IsCreateNewVersionForced() ) {
				NewVersion = ArasUtil.Versioning.True;
			}
			else {
				NewVersion = ArasUtil.Versioning.False;
			}
			return UpdateAttributes( Attributes, out UpdatedItem, out AttrsChanged, NewVersion, GetLockIfNeeded, UpdateAsSuperUser );
		}

		/// <summary>
		/// Main update path. It optionally narrows the input to values that differ from the stored
		/// ones, returns early when nothing is left, and for a new version unlocks and relocks the
		/// item through ArasUtil. It then takes a lock if the item is unlocked and GetLockIfNeeded
		/// is set, and finally updates either through the item API or through direct SQL as Super
		/// User. The returned object may wrap a different item id than this one when the server
		/// created a new version.
		/// </summary>
		public PdmObject UpdateAttributes( IDictionary<string, string> Attributes, out Aras.IOM.Item UpdatedItem, out List<string> AttrsChanged, ArasUtil.Versioning NewVersion, bool GetLockIfNeeded = true, bool UpdateAsSuperUser = false )
		{
			PdmObject RetVal = null;

			_Log.WriteLine( "PdmObject.UpdateAttributes -> " + GetPdmMainClass(), true );
			AttrsChanged = new List<string>();

			IDictionary<string, string> ChangedAttributes = null;
			if ( _PdmSessionInfo.OnlyUpdateChangedAttributes() ) {
				// GetChangedAttributes compares against the stored item. With the setting off,
				// every passed attribute is sent, even if unchanged.
				ChangedAttributes = GetChangedAttributes( Attributes );
			}
			else {
				ChangedAttributes = Attributes;
			}

			// Nothing to send: no request is made, no lock is taken, and the caller gets this
			// object and its current item back.
			if ( ChangedAttributes.Count == 0 ) {
				_Log.WriteLine( "PdmObject.UpdateAttributes -> no changed attributes, returning.", true );
				UpdatedItem = InternalItem;
				return this;
			}

			if ( NewVersion == ArasUtil.Versioning.True ) {
				// A forced new version first unlocks and then relocks the item, in that order,
				// before any update request is built.
				ArasUtilObj.CheckItem( InternalItem, "PdmObject.UpdateAttributes -> _Item" );
				ArasUtilObj.UnlockItem( _Innovator, InternalItem.getType(), InternalItem.getID() );
				ArasUtilObj.LockItem( _Innovator, InternalItem.getType(), InternalItem.getID() );
			}

			// get an 'exlusive' lock if we do not already have one
			if ( GetLockIfNeeded && InternalItem.getLockStatus() == 0 ) {
				Lock();
			}

			// The super-user path writes SQL directly and does not fill AttrsChanged, so callers
			// see an empty list from that path.
			if ( !UpdateAsSuperUser ) {
				RetVal = UpdateAttributesInternalDefault( AttrsChanged, NewVersion, ChangedAttributes, out UpdatedItem );
			}
			else {
				RetVal = UpdateAttributesInternalAsSuperUser( ChangedAttributes, out UpdatedItem );
			}

			return RetVal;
		}

		/// <summary>
		/// Builds a single "update" request carrying all changed properties. On success it wraps
		/// the returned item in a new PdmObject; if the server assigned a new id, the new object
		/// records the old id in PwbSupersedes.
		/// </summary>
		private PdmObject UpdateAttributesInternalDefault( List<string> AttrsChanged, ArasUtil.Versioning NewVersion, IDictionary<string, string> ChangedAttributes, out Aras.IOM.Item UpdatedItem )
		{
			// Update
			Aras.IOM.Item request = _Innovator.newItem( GetPdmMainClass(), "update" );

			// version="0" stops the server from creating a new generation on update. For True (and
			// Ignore) the attribute is left out, so the server's own versioning behaviour applies.
			if ( NewVersion == ArasUtil.Versioning.False ) {
				request.setAttribute( "version", "0" );
			}

			request.setID( InternalItem.getID() );

			_Log.WriteLine( "PdmObject.UpdateAttributesInternalDefault -> ChangedAttributes.Count:" + ChangedAttributes.Count.ToString(), true );
			foreach ( KeyValuePair<string, string> KeyValuePairObj in ChangedAttributes ) {

				// check length of attribute value
				if ( _PdmSessionInfo.CheckAttributeValueLength() ) {
					Aras.IOM.Item errorProperty = null;
					if ( !( _PdmSessionInfo.GetTypeInfo().CheckProperty( request, KeyValuePairObj.Key, KeyValuePairObj.Value, ChangedAttributes, out errorProperty ) ) ) {
						UpdatedItem = errorProperty;
						return this;
					}
				}

				_Log.WriteLine( "PdmObject.UpdateAttributesInternalDefault -> '" + KeyValuePairObj.Key + "' / '" + KeyValuePairObj.Value + "'", true );
				request.setProperty( KeyValuePairObj.Key, KeyValuePairObj.Value );
				AttrsChanged.Add( KeyValuePairObj.Key );
			}

			if ( ChangedAttributes.Count > 0 ) {
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalDefault -> Request:'" + request.ToString(), true );
				// CheckItem turns an error result into an exception, so the code after this line
				// only runs for a successful update.
				UpdatedItem = request.apply();
				ArasUtilObj.CheckItem( UpdatedItem );

				// set superseded relation
				PdmObject UpdatedPdmObj = new PdmObject( _Innovator, GetSessionInfoObj(), ref UpdatedItem, ref _Log );
				// Example: updating item "A" with versioning on returns item "B"; the new object
				// then carries PwbSupersedes = "A" so the client can relate old and new.
				if ( InternalItem.getID() != UpdatedItem.getID() ) {
					UpdatedPdmObj.PwbSupersedes = InternalItem.getID();
				}

				// reset data
				_IsDataLoaded = false;

				return UpdatedPdmObj;
			}
			else {
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalDefault -> Not updating any attributes", true );
				UpdatedItem = InternalItem;
				return this;
			}
		}

		/// <summary>
		/// Updates the item's table row with one SQL statement under the Super User identity,
		/// bypassing the item API. Nothing is versioned and no new item is created, so UpdatedItem
		/// is set to this object's existing item on success.
		/// </summary>
		private PdmObject UpdateAttributesInternalAsSuperUser( IDictionary<string, string> ChangedAttributes, out Aras.IOM.Item UpdatedItem )
		{
			// run under super user identity
			Aras.Server.Security.Identity identityObj = Aras.Server.Security.Identity.GetByName( "Super User" );
			// GrantIdentity's result is kept so the finally block revokes only an identity that
			// this method actually granted.
			bool IdentityIsGranted = ArasUtilObj.GrantIdentity( _Innovator, identityObj );
			if ( IdentityIsGranted ) {
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalAsSuperUser -> set super user identity '" + identityObj.Id + "'", true );
			}

			try {
				// update using SQL
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalAsSuperUser -> ChangedAttributes.Count:" + ChangedAttributes.Count.ToString(), true );
				StringBuilder sb = new StringBuilder();
				// Identifiers go through QuoteSqlIdentifier; values are wrapped in single quotes
				// with embedded quotes doubled and null written as an empty string. Example:
				// {name: it's} gives set [name] = 'it''s'.
				sb.Append( "update innovator." + QuoteSqlIdentifier( GetPdmMainClass() ) + " set " );

				int i = 0;

				foreach ( KeyValuePair<string, string> KeyValuePairObj in ChangedAttributes ) {
					_Log.WriteLine( " -> '" + KeyValuePairObj.Key + "' -> '" + KeyValuePairObj.Value + "'", true );
					sb.Append( QuoteSqlIdentifier( KeyValuePairObj.Key ) + " = '" + ( KeyValuePairObj.Value ?? "" ).Replace( "'", "''" ) + "'" );
					// Pre-increment puts a comma only between entries: with three attributes, i
					// becomes 1 and 2 (both less than 3, so commas are added) and then 3 (no
					// comma).
					if ( ++i < ChangedAttributes.Count ) {
						// not last element
						sb.Append( ", " );
					}
				}
				// The id is escaped the same way as the values before it is placed in the WHERE
				// clause.
				sb.Append( " where id = '" + ( InternalItem.getID() ?? "" ).Replace( "'", "''" ) + "'" );

				string SqlStr = sb.ToString();
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalAsSuperUser -> SqlStr: '" + SqlStr + "'", true );

				Aras.IOM.Item SqlApplyResult = _Innovator.applySQL( SqlStr );

				// An SQL error is handed back as UpdatedItem rather than thrown, and _IsDataLoaded
				// is left as it was.
				if ( SqlApplyResult.isError() ) {
					UpdatedItem = SqlApplyResult;
					return this;
				}
				else {
					UpdatedItem = InternalItem;
				}				
			}
			catch ( Exception ex ) {
				_Log.WriteLine( "PdmObject.UpdateAttributesInternalAsSuperUser -> exception: " + ex.Message, true );
				_Log.WriteLine( ex.StackTrace, true );
				// Exceptions are logged with their stack trace and rethrown; the finally block
				// still revokes the identity.
				throw;
			}
			finally {
				if ( IdentityIsGranted ) {
					ArasUtilObj.RevokeIdentity( _Innovator, identityObj );  // Revoke the identity so that this session does not continue to have that identity.
					_Log.WriteLine( "PdmObject.UpdateAttributesInternalAsSuperUser -> revoked super user identity '" + identityObj.Id + "'", true );
				}
			}

			// reset data
			_IsDataLoaded = false;

			return this;
		}

		/// <summary>
		/// Wraps a name in square brackets and doubles any closing bracket so it cannot end the
		/// identifier early. Example: a]b becomes [a]]b]; null becomes [].
		/// </summary>
		private static string QuoteSqlIdentifier( string Identifier )
		{
			return "[" + ( Identifier ?? "" ).Replace( "]", "]]" ) + "]";
		}

		public override bool IsStandardPart()
		{
			// The session decides from the item's data whether it counts as a standard part.
			return GetSessionInfoObj().ItemIsStandardPart( InternalItem );
		}

		public override bool IsFamilyPart()
		{
			// Looks for "CAD Structure" relations classified "Family". For a part, it checks the
			// CAD document found by GetFileItemOfPart instead of the part itself; a part without
			// such a document is reported as not a family part.
			ICollection<PdmRelation> FamilyRelations = null;

			_Log.WriteLine( "PdmObject.IsFamilyPart -> search for family relation for :" + InternalItem.getID(), true );

			if ( IsPart() ) {
				Aras.IOM.Item CadFileItem = GetFileItemOfPart();
				if ( CadFileItem != null ) {
					PdmObject CadFileObj = new PdmObject( _Innovator, _PdmSessionInfo, ref CadFileItem, ref _Log );
					FamilyRelations = CadFileObj.ExpandStoredDocStrucRels( "CAD Structure", "Family" );
				}
			}
			else {
				FamilyRelations = ExpandStoredDocStrucRels( "CAD Structure", "Family" );
			}

			if ( FamilyRelations != null && FamilyRelations.Count > 0 ) {
				_Log.WriteLine( "PdmObject.IsFamilyPart -> CADStructure/ Family relation found for" + InternalItem.getID(), true );
				return true ;
			}

			_Log.WriteLine( "PdmObject.IsFamilyPart -> no CADStructure/ Family relation found for" + InternalItem.getID(), true );
			return false;
		}

		public override void SetFamilyPartInfoFlag( bool IsFamilyPart )
		{
			// Besides the PWB info attribute, this sets _IsNXFamilyPart, which
			// AddSpecificPwbInfoAttributes prefers over asking the server again through
			// IsFamilyPart.
			if ( IsFamilyPart ) {
				AddPwbInfoAttribute( "PwbIsFamilyPart", "true" );
				_IsNXFamilyPart = "true";
			}
			else {
				AddPwbInfoAttribute( "PwbIsFamilyPart", "false" );
				_IsNXFamilyPart = "false";
			}
		}

		public override bool IsFamilyTemplate()
		{
			// A family template is recognised purely by its PDM class being listed as a family
			// template type in the session configuration.
			string FilePdmClass = GetPdmClass( true );

			if ( _PdmSessionInfo.IsFamilyTemplateType( FilePdmClass ) ) {
				return true;
			}

			return false;
		}

		public override bool IsTemplateFile()
		{
			return GetSessionInfoObj().ItemIsTemplateFile( InternalItem );
		}

		public bool IsCadDoc()
		{
			// Both out values start empty. Only the main class is compared, by exact string match
			// against the configured CAD file type.
			string pdmMainClass = "";
			string pdmClass = "";

			GetPdmClassInformation( ref pdmMainClass, ref pdmClass );

			if ( _PdmSessionInfo.GetCadFileType().Equals( pdmMainClass ) ) {
				return true;
			}

			return false;
		}

		public bool IsPart()
		{
			// Same pattern as IsCadDoc, matched against the configured BOM object type.
			string pdmMainClass = "";
			string pdmClass = "";

			GetPdmClassInformation( ref pdmMainClass, ref pdmClass );

			if ( _PdmSessionInfo.GetArasBomObjectType().Equals( pdmMainClass ) ) {
				return true;
			}

			return false;
		}

		public bool Is2DCatPrd()
		{
			// Three gates each return false: the 2D CATProduct feature is off, no attribute name
			// is configured, or no "true" value is configured. Only then is the item's attribute
			// compared as a string.
			if ( !( GetSessionInfoObj().Use2DCatProduct() ) ) {
				return false;
			}

			string Is2DCatPrdAttr = GetSessionInfoObj().Get2DCatPrdAttribute();
			if ( _ArasUtilObj.IsNullOrEmpty( Is2DCatPrdAttr ) ) {
				Log( "PdmObject.Is2DCatPrd -> Is2DCatPrdAttr is null or empty -> false !" );
				return false;
			}

			string Is2DCatPrdAttrValue = GetSessionInfoObj().Get2DCatPrdAttributeTrueValue();
			if ( _ArasUtilObj.IsNullOrEmpty( Is2DCatPrdAttrValue ) ) {
				Log( "PdmObject.Is2DCatPrd -> Is2DCatPrdAttrValue is null or empty -> false !" );
				return false;
			}

			bool is2DCatPrd = false;

			// Any failure while reading the attribute is logged and treated as "not a 2D
			// CATProduct" instead of propagating.
			try {
				is2DCatPrd = ( GetPdmAttrVal( Is2DCatPrdAttr ) == Is2DCatPrdAttrValue );
			}
			catch ( Exception ex ) {
				Log( "PdmObject.Is2DCatPrd -> caught exception:'" + ex.Message + "'" );
				Log( ex.StackTrace );
				is2DCatPrd = false;
			}

			return is2DCatPrd;
		}

		public string GetVersion()
		{
			// Joins the configured revision attribute and the generation with a dot. Example:
			// revision "B" and generation "3" give "B.3".
			string SemanticVersionAttribute = GetSessionInfoObj().RevisionAttribute();
			return GetPdmAttrVal( SemanticVersionAttribute ) + "." + GetPdmAttrVal( "generation" );
		}

		// IsObjRefAttrTarget for data saving in PWB

		public bool IsObjRefAttrTarget
		{
			get { return _IsObjRefAttrTarget; }
			set
			{
				// Like the other PWB-flag properties, the setter mirrors the new value into the
				// PWB info attribute immediately.
				_IsObjRefAttrTarget = value;
				string AttrName = _PdmSessionInfo.GetSessionInfoDictionary()[ "IsObjRefAttrTargetPwbInfoAttribute" ];
				UpdatePwbInfoAttribute( AttrName, _IsObjRefAttrTarget.ToString() );
			}
		}

		#endregion

		#region data handling

		protected override void InitXml()
		{
			// Objects are serialised under the XML tag "o".
			_MainXmlTag = "o";
		}

		/// <summary>
		/// Lets a configured server method add PDM attributes. The method receives the current PDM
		/// attributes and the active configuration name and may return LogLines, AttrNamesToAdd and
		/// AttrValuesToAdd, each as a '|'-separated string. Without a configured method name,
		/// nothing happens.
		/// </summary>
		protected override void AddSpecificAttributes()
		{
			string AttrPostProcNodeName = _PdmSessionInfo.GetActiveConfigSetting( "CustomMethod_PostProcNodeAttrs" );
			if ( ArasUtilObj.IsNullOrEmpty( AttrPostProcNodeName ) ) {
				return;
			}

			_Log.WriteLine( "PdmObject.AddSpecificAttributes -> calling CustomMethod_PostProcNodeAttrs method '" + AttrPostProcNodeName + "'", true );

			// apply the method

			Aras.IOM.Item method = ArasUtilObj.CreateMethodItem( AttrPostProcNodeName );
			Aras.IOM.Item PDMAttrs = ArasUtilObj.DialogAttrsDictionaryToItem( _Innovator, _PdmAttrDict );
			method.setPropertyItem( "PdmAttrs", PDMAttrs );
			method.setProperty( _PdmSessionInfo.PwbConfigurationItemNameStr, _PdmSessionInfo.SessionInfoDataObj.ActiveConfigurationObj.Name );

			Aras.IOM.Item result = null;
			// If apply itself throws, result stays null and an empty dictionary is used. If
			// CheckItem rejects the returned item, the exception is only logged and that returned
			// item is still parsed below.
			try {
				result = method.apply();
				ArasUtilObj.CheckItem( result );
			}
			catch ( Exception ex ) {
				_Log.WriteLine( "PdmObject.AddSpecificAttributes -> caught exception '" + ex.Message + "'", true );
				_Log.WriteLine( ex.StackTrace, true );
			}

			IDictionary<string, string> ResultValues = ( result != null ) ? ArasUtilObj.DialogAttrsItemToDictionary( result ) : new Dictionary<string, string>();

			// write log

			if ( ResultValues.ContainsKey( "LogLines" ) ) {
				_Log.WriteLine( "Log output from postproc server method: ===>", true );
				foreach ( string LogLine in ResultValues[ "LogLines" ].Split( '|' ) ) {
					_Log.WriteLine( LogLine, true );
				}
				_Log.WriteLine( "<=== End of log output from postproc server method", true );
			}

			// set attribute

			if ( !ResultValues.ContainsKey( "AttrNamesToAdd" ) || !ResultValues.ContainsKey( "AttrValuesToAdd" ) ) {
				return;
			}

			string[] AttrNamesToAdd = ResultValues[ "AttrNamesToAdd" ].Split( '|' );
			string[] AttrValuesToAdd = ResultValues[ "AttrValuesToAdd" ].Split( '|' );

			// Names and values are paired by position, so differing counts are a hard error.
			// Example: "a|b|" gives three names, so the values string must also split into three
			// parts.
			if ( AttrNamesToAdd.Length != AttrValuesToAdd.Length ) {
				throw new PwbArasCommon.PwbException( "PdmObject.AddSpecificAttributes -> AttrNamesToAdd.Length (" + AttrNamesToAdd.Length + ") != AttrValuesToAdd.Length (" + AttrValuesToAdd.Length + ") !", "" );
			}

			for ( int i = 0; i < AttrNamesToAdd.Length; i++ ) {
				// Empty names are skipped. Example: names "a||c" with values "1|2|3" add a=1 and
				// c=3 and drop the value 2.
				if ( !( ArasUtilObj.IsNullOrEmpty( AttrNamesToAdd[ i ] ) ) ) {
					_Log.WriteLine( "PdmObject.AddSpecificAttributes -> adding PDM attribute '" + AttrNamesToAdd[ i ] + "' / '" + AttrValuesToAdd[ i ] + "'", true );
					AddPdmAttribute( AttrNamesToAdd[ i ], AttrValuesToAdd[ i ], false );
				}
			}

			return;
		}

		/// <summary>
		/// Builds the PWB info attributes the CAD client reads for this item. These cover version,
		/// lifecycle and permission flags, the part number and file name, file identity and
		/// checksum, drawing and user-defined attribute mappings, standard and inertia attributes,
		/// archive data and optional tree-icon data from a server method. Many steps run only for
		/// certain item types or configuration switches, and several call the server.
		/// </summary>
		protected override void AddSpecificPwbInfoAttributes()
		{
			PdmNodeUtil ReplNodeUtil = new PdmNodeUtil();
			ArasUtilObj.CheckItem( InternalItem, "PdmObject.AddSpecificPwbInfoAttributes -> _Item" );

			// Version
			AddPwbInfoAttribute( "PwbVersion", GetVersion() );

			// LifecycleState
			string LifecycleState = GetPdmAttrVal( "state" );

			AddPwbInfoAttribute( "PwbLifecycleState", LifecycleState );

			// PwbIsPromoteAllowed
			bool IsPromoteAllowed = false;
			string ChangedClassification = "";
			try {
				// Promotion is offered only for unlocked items with a known state. The
				// allowed-state map is chosen by type ("Part" or "CAD") and falls back to the
				// general map ("") when the type-specific one is missing or empty. The current
				// state must be one of its keys.
				if ( InternalItem.getLockStatus() == 0 && !ArasUtilObj.IsNullOrEmpty( LifecycleState ) ) {
					Dictionary<string, string> LifeCycleStates = null;

					if ( IsPart() ) {
						_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "Part" );
					}
					else if ( IsCadDoc() ) {
						_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "CAD" );
					}

					if ( LifeCycleStates == null || LifeCycleStates.Count == 0 ) {
						_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "" );
					}

					IsPromoteAllowed = LifeCycleStates.ContainsKey( LifecycleState );
				}
			}
			catch ( Exception ex ) {
				_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> Exception: '" + ex.Message + "'", true );
				_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> Stack Trace:", true );
				_Log.WriteLine( ex.StackTrace, true );
			}

			// StandardPart is handled separately
			if ( this.IsStandardPart() && !GetSessionInfoObj().IsUserStandardPartAdmin() ) {
				IsPromoteAllowed = false;
			}
			
			// Final update of attribute
			if ( IsPromoteAllowed ) {
				AddPwbInfoAttribute( "PwbIsPromoteAllowed", "true" );
			}
			else {
				AddPwbInfoAttribute( "PwbIsPromoteAllowed", "false" );
			}

			// PwbIsReviseAllowed
			if ( IsReleased() ) {
				AddPwbInfoAttribute( "PwbIsReviseAllowed", "true" );
			}
			else {
				AddPwbInfoAttribute( "PwbIsReviseAllowed", "false" );
			}

			String PdmClassification = "";
			string PdmPropName = "", PdmPropType = "";
			// This three-value form also returns the PDM class name, which is compared with
			// "Drawing" below.
			GetPdmClassInformation( ref PdmPropType, ref PdmClassification, ref PdmPropName );

			// BOM parts publish their identifying name both as the environment part number and as
			// "name/class" in PwbPdmFileObjInfo.
			if ( PdmPropType == GetSessionInfoObj().GetArasBomObjectType() ) {
				string identifyingName = GetIdentifyingName( PdmPropType );
				AddPwbInfoAttribute( GetSessionInfoObj().GetEnvPartNumberAttribute(), identifyingName );
				AddPwbInfoAttribute( "PwbPdmFileObjInfo", identifyingName + "/" + GetPdmClass() );
			}

			// CAD documents and design tables publish the same two values, then file, drawing and
			// format information.
			if ( GetSessionInfoObj().IsCadFileType( PdmPropType ) || GetSessionInfoObj().IsDesignTable( PdmPropType ) ) {

				// environment part number attribute is mapped to part number attribute of the bom item

				String IdentifyingName = GetIdentifyingName( PdmPropType );
				AddPwbInfoAttribute( GetSessionInfoObj().GetEnvPartNumberAttribute(), IdentifyingName );
				AddPwbInfoAttribute( "PwbPdmFileObjInfo", IdentifyingName + "/" + GetPdmClass() );

				// get all parts view drawing attributes
				List<DrawingAttribute> DrawingAttrMappingObjs = GetSessionInfoObj().GetDrawingAttrMappings();

				// For drawings, each configured drawing mapping copies one value into two parallel
				// arrays. Both arrays are sized to the number of mappings and filled in order. A
				// mapping whose target item is missing is skipped, and its slot at the end of each
				// array stays null.
				if ( PdmPropName.Equals( "Drawing" ) ) {
					// drawing item
					// loop all mappings and create lists of attributes names and values to promote
					// 1.Calculate Size
					String[] AddNames = new String[ DrawingAttrMappingObjs.Count];
					String[] AddValues = new String[ DrawingAttrMappingObjs.Count];
					int AddNameValueIndx = 0;
					foreach ( DrawingAttribute DrawingAttrMappingObj in DrawingAttrMappingObjs ) {
						// get the target property value
						Aras.IOM.Item TargetAsItem = null;
						// Mappings of relation type "Part" read from the related part, using the
						// cached lookup. The part's mapping-group property is remembered in
						// ChangedClassification for the user-defined mapping further down. Every
						// other mapping reads from this item.
						if ( DrawingAttrMappingObj.RelationType == "Part" ) {
							TargetAsItem = GetPartItemOfFile( false );
							if ( TargetAsItem != null ) {
								ChangedClassification = TargetAsItem.getProperty( GetSessionInfoObj().AttributeMappingGroup(), "" );
							}
						}
						else {
							TargetAsItem = InternalItem;
						}

						if ( TargetAsItem != null ) {
							string TargetProp = _PdmSessionInfo.GetSessionInfoDictionary()[ DrawingAttrMappingObj.CadName ];
							string KeyedItemValue = TargetAsItem.getPropertyAttribute( DrawingAttrMappingObj.InnovatorName, "keyed_name" );
							// For item properties, the keyed_name attribute is the readable value
							// and is preferred. The raw property is used when there is no
							// keyed_name or when the property is "id".
							if ( ArasUtilObj.IsNullOrEmpty( KeyedItemValue ) || DrawingAttrMappingObj.InnovatorName.Equals( "id" ) ) {
								AddValues[ AddNameValueIndx ] = TargetAsItem.getProperty( DrawingAttrMappingObj.InnovatorName );
							}
							else {
								AddValues[ AddNameValueIndx ] = KeyedItemValue;
							}
							AddNames[ AddNameValueIndx ] = DrawingAttrMappingObj.CadName;
							AddNameValueIndx++;
						}
					}

					if ( AddNames.Length > 0 ) {
						// Lists are written as brace-wrapped entries. Example: names Title and
						// Material give "{Title}{Material}".
						AddPwbInfoAttribute( GetSessionInfoObj().GetDrwAttrNamesPwbAttr(), "{" + ArasUtilObj.StringJoin( "}{", AddNames.ToArray() ) + "}" );
						AddPwbInfoAttribute( GetSessionInfoObj().GetDrwAttrValuesPwbAttr(), "{" + ArasUtilObj.StringJoin( "}{", AddValues ) + "}" );
					}
				}

				Aras.IOM.Item CadFileItem = null;
				if ( !GetSessionInfoObj().IsDesignTable( PdmPropType ) ) {
					// CAD document
					CadFileItem = InternalItem.getPropertyItem( _PdmSessionInfo.GetNativeFileAttribute() );
					if ( CadFileItem != null && ArasUtilObj.IsNullOrEmpty( CadFileItem.getProperty( "config_id" ) ) ) {
						_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> FileItem ('" + CadFileItem.getID() + "') not loaded, trying to load.", true );
						CadFileItem = ArasUtilObj.GetFileOfCadDoc( _Innovator, InternalItem );
					}
				}
				else {
					// design table
					CadFileItem = ArasUtilObj.GetFileOfCadDoc( _Innovator, InternalItem );
				}

				//---------------------------------
				// Update Ptb_FileName Attribute
				//---------------------------------
				string ItemDisplayString = GetIdentifyingName( true ) + " / " + InternalItem.getID();

				if ( CadFileItem != null ) {
					_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> '" + ItemDisplayString + "' has a file.", true );
					AddPwbInfoAttribute( "PwbHasFile", "true" );

					// A file name without an extension gets the extension configured for this type
					// and classification. Example: "bracket" with class extension "prt" becomes
					// "bracket.prt"; a name that already has an extension is kept.
					StringBuilder FileNameStringBuilderObj = new StringBuilder( CadFileItem.getProperty( "filename" ) );

					// handle cases where filename does not have an extension
					string FileNameExtension = System.IO.Path.GetExtension( FileNameStringBuilderObj.ToString() );
					if ( _ArasUtilObj.IsNullOrEmpty( FileNameExtension ) ) {
						string PdmClassExtension = _PdmSessionInfo.GetExtensionByClass( PdmPropType, PdmClassification );
						if ( !ArasUtilObj.IsNullOrEmpty( PdmClassExtension ) ) {
							FileNameStringBuilderObj.Append( "." + PdmClassExtension );
						}
					}

					AddPwbInfoAttribute( GetSessionInfoObj().GetFileNamePwbAttr(), FileNameStringBuilderObj.ToString() );

					string ModifiedOnValue = CadFileItem.getProperty( "modified_on" );
					// The neutral modification timestamp is converted to UTC in the given pattern
					// before it is published as PwbLastUpdate.
					ModifiedOnValue = _Innovator.getI18NSessionContext().ConvertNeutralToUtcDateTime( ModifiedOnValue, "yyyy-MM-ddTHH:mm:ss" );
					AddPwbInfoAttribute( "PwbLastUpdate", ModifiedOnValue );

					AddPwbInfoAttribute( "PwbFileObjectId", CadFileItem.getID() );
					AddPwbInfoAttribute( "PwbFileChecksum", CadFileItem.getProperty( "checksum" ) );
					
					// CAD-File created by PDM-User ID
					if ( _PdmSessionInfo.PreventOverwritingFilesOfOtherUsers() ) {
						string CreatedByUserId = CadFileItem.getProperty( "created_by_id" );
						Aras.IOM.Item UserItemObj = _PdmSessionInfo.GetUserById( CreatedByUserId );
						if ( UserItemObj != null ) {
							string CreatedBy = UserItemObj.getProperty( "login_name" );
							AddPwbInfoAttribute( "PwbFileCreatedBy", CreatedBy );
						}
					}
				}
				else {
					// Without a file, the file name is derived from the item's part-number
					// attribute in its XML, or from FilenameOfCad when that is set. An item whose
					// node is not an XmlElement ends the whole method here.
					_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> '" + ItemDisplayString + "' does not have a file.", true );
					AddPwbInfoAttribute( "PwbHasFile", "false" );

					// no CAD-file attached
					XmlElement ItemXmlElem = InternalItem.node as XmlElement;
					if ( ItemXmlElem == null ) {
						_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> Item is not a valid XmlElement!", true );
						return;
					}

					_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> ItemXmlElem:'" + ItemXmlElem.OuterXml + "'", true );

					string CadFilePartNumberAttr = _PdmSessionInfo.GetCadFilePartNumberAttr();
					string DocObjName = _XmlUtilObj.GetFirstXmlNodeValue( ItemXmlElem, CadFilePartNumberAttr );

					if ( !string.IsNullOrEmpty( FilenameOfCad ) ) {
						_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> changing DocObjName from '" + DocObjName + "' to '" + FilenameOfCad + "'", true );
						DocObjName = FilenameOfCad;
					}

					if ( PdmClassification != "" ) {
						string ClassificationExtension = _PdmSessionInfo.GetExtensionByClass( PdmPropType, PdmClassification );
						if ( !ArasUtilObj.IsNullOrEmpty( ClassificationExtension ) ) {

							// The extension is appended only if ".ext" does not already occur
							// anywhere in the name. Example: "housing" becomes "housing.prt", but
							// "housing.prt.bak" stays as it is because it contains ".prt".
							if ( !DocObjName.Contains( "." + ClassificationExtension ) ) {
								DocObjName = DocObjName + "." + ClassificationExtension;
							}

							// store in session info config
							AddPwbInfoAttribute( GetSessionInfoObj().GetFileNamePwbAttr(), DocObjName );
						}
					}
					else {
						// don't warn if PDM subclass is \"\" which might be able to be changed at a later time.
						if ( !( _PdmSessionInfo.IgnoreClassificationForType( PdmPropType ) ) ) {
							_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> PdmSubClass of '" + GetPdmClass() + "' is \"\"!", true );
						}
					}
				}

				//---------------------------------
				// Update attribute for specific CAD files
				//---------------------------------

				string SpecificCadFilesAttr = _PdmSessionInfo.GetSessionInfoAttribute( "SpecificCadFilesAttr" );
				string HasSpecificCadFiles = InternalItem.getProperty( SpecificCadFilesAttr );
				_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> '" + SpecificCadFilesAttr + "' / '" + HasSpecificCadFiles + "'", true );

				// Only the value "1" of the configured flag property triggers a lookup of the
				// specific CAD files and their info string.
				if ( HasSpecificCadFiles == "1" ) {

					string PwbSpecificCadFileInfos;
					string PwbSpecificCadFiles = GetSpecificCadFilesInfoString( out PwbSpecificCadFileInfos );

					AddPwbInfoAttribute( "PwbSpecificCadFiles", PwbSpecificCadFiles );
					AddPwbInfoAttribute( "PwbSpecificCadFileInfos", PwbSpecificCadFileInfos );
				}

				// external CAD format

				string ImportExternalCadFormatValue = _PdmSessionInfo.GetSessionInfoDictionary()[ "ImportExternalCadFormat" ];
				string ExternalCadFormatAttr = _PdmSessionInfo.GetSessionInfoDictionary()[ "ExternalCadFormatAttr" ];
				// External-format data is published only when both settings exist and the item was
				// authored by a different CAD client than the configured one. An external file
				// item without config_id is loaded fully first.
				if ( !string.IsNullOrEmpty( ImportExternalCadFormatValue ) && !string.IsNullOrEmpty( ExternalCadFormatAttr ) && _PdmSessionInfo.GetSessionInfoDictionary()[ "cadClient" ] != GetPdmAttrVal( "authoring_tool" ) ) {
					Aras.IOM.Item CadFileExternalItem = InternalItem.getPropertyItem( ExternalCadFormatAttr );
					if ( CadFileExternalItem != null ) {
						if ( ArasUtilObj.IsNullOrEmpty( CadFileExternalItem.getProperty( "config_id" ) ) ) {
							CadFileExternalItem = ArasUtilObj.GetExternalFileOfCadDoc( InternalItem );
						}

						AddPwbInfoAttribute( "PwbExternalFileObjectId", CadFileExternalItem.getID() );
						AddPwbInfoAttribute( "PwbExternalFileChecksum", CadFileExternalItem.getProperty( "checksum" ) );
					}
				}

				// capture root part number for CMI archives
				if ( GetSessionInfoObj().IsCMIArchiveType( PdmPropType, PdmClassification ) ) {
					string RootPartNumberAttr = GetSessionInfoObj().GetArchiveRootPartNumberAttr();
					string ContentFileNameAttr = GetSessionInfoObj().GetArchiveContentFileNameAttr();
					string RootPartName = InternalItem.getProperty( RootPartNumberAttr );
					string ContentFileName = InternalItem.getProperty( ContentFileNameAttr );

					// If either archive property is missing from the loaded item, both are re-read
					// from the server with a select of just those two properties.
					if ( String.IsNullOrEmpty( RootPartName ) || String.IsNullOrEmpty( ContentFileName ) ) {
						// attribute not loaded yet - fetch
						var getRootNumber = _Innovator.newItem( InternalItem.getType(), "get" );
						getRootNumber.setID( InternalItem.getID() );
						getRootNumber.setAttribute( "select", RootPartNumberAttr + "," + ContentFileNameAttr );

						var RefreshResult = getRootNumber.apply();
						ArasUtilObj.CheckItem( RefreshResult, "PdmNode.GetChangedAttributes -> RefreshResult" );
						RootPartName = RefreshResult.getProperty( RootPartNumberAttr );
						ContentFileName = RefreshResult.getProperty( ContentFileNameAttr );
					}

					AddPwbInfoAttribute( GetSessionInfoObj().ArchiveRootPartNumber, RootPartName );
					_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> archive root part number info:'"  + GetSessionInfoObj().ArchiveRootPartNumber + "' / '" + RootPartNumberAttr + "' / '" + RootPartName + "'", true );
					AddPwbInfoAttribute( GetSessionInfoObj().ArchiveContentFileName, ContentFileName );
					_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> archive content file name info:'" + GetSessionInfoObj().ArchiveContentFileName + "' / '" + ContentFileNameAttr + "' / '" + ContentFileName + "'", true );
				}
			}

			if ( PdmPropType == _PdmSessionInfo.GetCadFileType() ) {

				bool UseCustomEnvironment;
				string[] CustomEnvironmentNames;
				string[] CustomEnvironmentValues;
				_PdmSessionInfo.UseCustomEnvironment( out UseCustomEnvironment, out CustomEnvironmentNames, out CustomEnvironmentValues );
				// Custom environment names and values are paired by index, and only when both
				// arrays have the same length.
				if ( UseCustomEnvironment && ( CustomEnvironmentNames.Length == CustomEnvironmentValues.Length ) ) {
					// custom environment to be used
					for ( int i = 0; i < CustomEnvironmentNames.Length; i++ ) {
						AddPwbInfoAttribute( CustomEnvironmentNames[ i ], CustomEnvironmentValues[ i ] );
					}
				}
			}

			// PwbIsStandardPart
			bool IsStandardPart = this.IsStandardPart();
			if ( IsStandardPart ) {
				AddPwbInfoAttribute( "PwbIsStandardPart", "true" );
			}
			else {
				AddPwbInfoAttribute( "PwbIsStandardPart", "false" );
			}

			// PwbIsTemplateFile
			if ( IsTemplateFile() ) {
				AddPwbInfoAttribute( "PwbIsTemplateFile", "true" );
			}
			else {
				AddPwbInfoAttribute( "PwbIsTemplateFile", "false" );
			}

			if ( GetSessionInfoObj().UseNx() ) {
				// A flag set earlier through SetFamilyPartInfoFlag wins; only when it is empty
				// does IsFamilyPart query the server.
				if ( !string.IsNullOrEmpty( _IsNXFamilyPart ) ) {
					if ( _IsNXFamilyPart.Equals( "true" ) ) {
						AddPwbInfoAttribute( "PwbIsFamilyPart", "true" );
					}
					else {
						AddPwbInfoAttribute( "PwbIsFamilyPart", "false" );
					}
				}
				else if ( IsFamilyPart() ) {
					AddPwbInfoAttribute( "PwbIsFamilyPart", "true" );
				}
				else {
					AddPwbInfoAttribute( "PwbIsFamilyPart", "false" );
				}
			}

			// Written only when true; a missing attribute means "not a 2D CATProduct".
			if ( GetSessionInfoObj().Use2DCatProduct() && Is2DCatPrd() ) {
				AddPwbInfoAttribute( "PwbIs2DCatPrd", "true" );
			}

			// PwbInfoAttributes for the CAD File
			bool ContinueProcessing = true;

			// Non-admin users get no mapped attributes for standard parts. Everything inside
			// ContinueProcessing is skipped for them.
			if ( IsStandardPart && !GetSessionInfoObj().IsUserStandardPartAdmin() ) {
				ContinueProcessing = false;
			}

			if ( ContinueProcessing ) {

				string SessionInfoAttrNames = GetSessionInfoObj().GetStandardAttributeNames();
				String CadFileClassificationValueRaw = GetSessionInfoObj().GetArasBomObjectType();
				String CadFileClassificationValue = "";

				// Decides which main class receives the mapped attributes. In BOM part structure
				// or non-BOM-in-BOM mode, this is normally the BOM type. A CAD item whose
				// representation type matches a configured non-BOM type is instead marked
				// IsNonBomInBomCad and mapped as a CAD file. Example: configured "Sim|Viz" and
				// RepType "Viz" give a match.
				if ( GetSessionInfoObj().UseBomPartStructure() || GetSessionInfoObj().NonBomInBomMode ) {

					// check if document is really for creating a part
					if ( !IsNonBomInBomCad ) {
						CadFileClassificationValue = GetSessionInfoObj().GetArasBomObjectType();

						// should this CAD item be checked if rep type matches a value indicating that it is a non-bom CAD in bom CAD doc?
						if ( GetSessionInfoObj().DisableUniqueStdAttributeCheck() && GetPdmMainClass() != CadFileClassificationValue ) {

							string RepTypeAttrName = GetSessionInfoObj().GetActiveConfigSetting( "RepTypeAttribute" );
							if ( !String.IsNullOrEmpty( RepTypeAttrName ) ) {

								string RepType = GetPdmAttrVal( RepTypeAttrName );
								String RepTypeValue;
								if ( !String.IsNullOrEmpty( RepType ) && GetSessionInfoObj().NonBom3DRepType( out RepTypeValue ) ) {

									String[] RepTypes = _ArasUtilObj.StringToArray( RepTypeValue, "|", StringSplitOptions.None );
									foreach ( String Rep in RepTypes ) {
										if ( Rep == RepType ) {
											IsNonBomInBomCad = true;
											CadFileClassificationValue = GetSessionInfoObj().GetCadFileType();
											break;
										}
									}
								}
							}
						}
					}
					else {
						CadFileClassificationValue = GetSessionInfoObj().GetCadFileType();
					}
				}
				else {
					// Without part structure, attributes are always mapped onto the CAD file type.
					CadFileClassificationValue = GetSessionInfoObj().GetCadFileType();
				}

				// Mapping happens only when this item's main class is the chosen class, so only
				// one side of a part/CAD pair publishes the mapped attributes.
				if ( GetPdmMainClass() == CadFileClassificationValue ) {

					// standard attributes
					if ( GetSessionInfoObj().SessionInfoContainsAttr( SessionInfoAttrNames ) ) {

						// The configured list holds PWB attribute names, separated by commas. Each
						// name is itself a session key whose value lists the CAD attribute names
						// it maps to.
						String[] PwbPdmAttrNames = GetSessionInfoObj().GetSessionInfoAttribute( SessionInfoAttrNames ).Split( ',' );	// PdmAttrNames

						foreach ( String PwbPdmAttrName in PwbPdmAttrNames ) {
							// get what to map
							if ( GetSessionInfoObj().SessionInfoContainsAttr( PwbPdmAttrName ) ) {
								String[] CadAppAttrNames = GetSessionInfoObj().GetSessionInfoAttribute( PwbPdmAttrName ).Split( ',' );

								foreach ( String CadAppAttrName in CadAppAttrNames ) {
									// In a non-BOM-in-BOM CAD document, mappings whose name ends
									// with the BOM object type are skipped, because no part
									// supplies them.
									if ( !IsNonBomInBomCad || !CadAppAttrName.EndsWith( GetSessionInfoObj().GetArasBomObjectType() ) ) {
										AddSpecificPwbInfoAttribute( PwbPdmAttrName, CadAppAttrName );
									}
								}
							}
						}
					} // end Has StandardAttributeNames

					// inerta attributes
					if ( _PdmSessionInfo.SessionInfoContainsAttr( _PdmSessionInfo.GetInertiaAttributeNames() ) ) {
						// Inertia attributes follow the same two-level comma lists, without the
						// BOM filter.
						String[] MainPhysAttrNames = _PdmSessionInfo.GetSessionInfoAttribute( _PdmSessionInfo.GetInertiaAttributeNames() ).Split( ',' );

						foreach ( String MainPhysAttrName in MainPhysAttrNames ) {
							String[] PhysAttrNames = _PdmSessionInfo.GetSessionInfoAttribute( MainPhysAttrName ).Split( ',' );

							foreach ( String PhysAttrName in PhysAttrNames ) {
								AddSpecificPwbInfoAttribute( MainPhysAttrName, PhysAttrName );
							}
						}
					}

					// user defined attributes

					if ( ChangedClassification == "" ) {
						ChangedClassification = InternalItem.getProperty( GetSessionInfoObj().AttributeMappingGroup(), "" );
					}
					List<UserDefAttribute> UserDefAttributeObjs = GetSessionInfoObj().GetUserDefAttrMappings( ChangedClassification );

					if ( UserDefAttributeObjs.Count > 0 ) {
						// arrays/lists that contain all attribute name- and value-pairs
						IList<string> CadAttrNamesArrList = new List<string>( UserDefAttributeObjs.Count );
						IList<string> UdpAttrDirsArrList = new List<string>( UserDefAttributeObjs.Count );
						IList<string> AttrNamesArrList = new List<string>( UserDefAttributeObjs.Count );
						IList<string> DispNamesArrList = new List<string>( UserDefAttributeObjs.Count );

						// next loop to add the udp
						foreach ( var UserDefAttributeObj in UserDefAttributeObjs ) {
							// CurrMappedClass feeds the log line. The value itself comes from
							// GetMappedAttrVal, which reads from the part or the file according to
							// the mapping's configuration string.
							string CurrMappedClass = CadFileClassificationValueRaw;
							if ( GetSessionInfoObj().GetReferencedTypeFromValue( UserDefAttributeObj.ConfigString ) == "File" ) {
								CurrMappedClass = GetSessionInfoObj().GetCadFileType();
							}
							string AttrVal = GetMappedAttrVal( UserDefAttributeObj.InnovatorName, UserDefAttributeObj.ConfigString );
							_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> UserDefAttributeObj.ConfigString:'" + UserDefAttributeObj.ConfigString + "', GetPdmMainClass():'" + GetPdmMainClass() + "', MappedClass:'" + CurrMappedClass + "', Value:'" + AttrVal + "'", true );
							// Fill lists
							AttrNamesArrList.Add( UserDefAttributeObj.InnovatorName );
							DispNamesArrList.Add( UserDefAttributeObj.CadLabel );

							CadAttrNamesArrList.Add( AttrVal );
							UdpAttrDirsArrList.Add( GetSessionInfoObj().GetAttrUpdateDirectionFromValue( UserDefAttributeObj.ConfigString ) );
						}

						// Add to Pwb_Info attributes
						if ( AttrNamesArrList.Count > 0 ) {
							// Four parallel brace-wrapped lists (names, display labels, values and
							// update directions) share the same order, so the client can match
							// them by position.
							AddPwbInfoAttribute( GetSessionInfoObj().GetUDPNamesAttribute(), "{" + ArasUtilObj.StringJoin( "}{", AttrNamesArrList.ToArray() ) + "}" );
							AddPwbInfoAttribute( GetSessionInfoObj().GetUDPDisplayNamesAttribute(), "{" + ArasUtilObj.StringJoin( "}{", DispNamesArrList.ToArray() ) + "}" );
							AddPwbInfoAttribute( GetSessionInfoObj().GetUDPValuesAttribute(), "{" + ArasUtilObj.StringJoin( "}{", CadAttrNamesArrList.ToArray() ) + "}" );
							AddPwbInfoAttribute( GetSessionInfoObj().GetUDPDirectionsAttribute(), "{" + ArasUtilObj.StringJoin( "}{", UdpAttrDirsArrList.ToArray() ) + "}" );
						}

					}
				}
			} // ContinueProcessing

			// CreateNewVersion
			string AttrName = _PdmSessionInfo.GetSessionInfoDictionary()[ "CreateNewVersionPwbInfoAttribute" ];
			// Always published, also when false. CreatedNewRevision is added only when set.
			AddPwbInfoAttribute( AttrName, CreateNewVersion.ToString() );

			// IsObjRefAttrTarget
			AttrName = _PdmSessionInfo.GetSessionInfoDictionary()[ "IsObjRefAttrTargetPwbInfoAttribute" ];
			AddPwbInfoAttribute( AttrName, IsObjRefAttrTarget.ToString() );

			// CreatedNewRevision
			if ( !ArasUtilObj.IsNullOrEmpty( CreatedNewRevision ) ) {
				string AttrNameNewRev = _PdmSessionInfo.GetSessionInfoDictionary()[ "CreatedNewRevisionPwbInfoAttribute" ];
				AddPwbInfoAttribute( AttrNameNewRev, CreatedNewRevision );
			}

			// translate matrix for Arasm3dInstances
			string cadInst2DProductRelIdAttr = _PdmSessionInfo.GetCadInst2DProductRelIdAttr();
			// Only BOM instance items with a configured relation-id attribute get their
			// transformation matrix copied into the PWB info table.
			if ( !_ArasUtilObj.IsNullOrEmpty( cadInst2DProductRelIdAttr ) && _PdmMainClass.Equals( _PdmSessionInfo.GetArasBomInstanceType() ) ) {
				bool CopyAttr = true;
				ReplNodeUtil.AddPwbInfoTrafoMatrixAttrs( _PdmSessionInfo, CopyAttr, _PdmSessionInfo.GetBomInstTrafoAttr(), InternalItem, ref _PwbInfoAttrHashtable );
			}

			// multishape info
			if ( _PdmSessionInfo.UseMultishape() && IsPart() ) {
				// The raw multishape property value of a part is published unchanged.
				string MultishapeInfoAttr = _PdmSessionInfo.GetSessionInfoAttribute( "MultishapeInfoAttr" );
				string HasMultishapeInfo = InternalItem.getProperty( MultishapeInfoAttr );
				_Log.WriteLine( "PdmObject.AddSpecificPwbInfoAttributes -> '" + MultishapeInfoAttr + "' / '" + HasMultishapeInfo + "'", true );
				AddPwbInfoAttribute( "PwbMultishapeInfo", HasMultishapeInfo );
			}

			// cad tree icon
			if ( PdmPropType == _PdmSessionInfo.GetCadFileType() ) {
				String TreeIconMethodName = _PdmSessionInfo.GetCadTreeIconInfoMethodName();

				// should the CAD icon be overwriten by a server method?
				if ( !String.IsNullOrEmpty( TreeIconMethodName ) ) {

					Aras.IOM.Item method = ArasUtilObj.CreateMethodItem( TreeIconMethodName );
					method.setPropertyItem( "CadItem", InternalItem );
					if ( _PdmSessionInfo.GetCadTreeIconInfoUsePartInfo() && GetPartItemOfFile( false ) != null ) {
						method.setPropertyItem( "PartItem", GetPartItemOfFile( false ) );
					}
					method.setProperty( _PdmSessionInfo.PwbConfigurationItemNameStr, _PdmSessionInfo.SessionInfoDataObj.ActiveConfigurationObj.Name );
					try {
						Aras.IOM.Item Result = method.apply();
						_ArasUtilObj.CheckItem( Result );

						String PwbCadTreeIconName = Result.getProperty( "PwbCadTreeIconName" );
						String PwbCadTreeNodeText = Result.getProperty( "PwbCadTreeNodeText" );
						String PwbCadTreeHelpText = Result.getProperty( "PwbCadTreeHelpText" );

						AddPwbInfoAttribute( "PwbCadTreeIconName", PwbCadTreeIconName );
						AddPwbInfoAttribute( "PwbCadTreeNodeText", PwbCadTreeNodeText );
						AddPwbInfoAttribute( "PwbCadTreeHelpText", PwbCadTreeHelpText );
					}
					catch ( Exception ex ) {
						_Log.WriteLine( "Call server method: " + TreeIconMethodName + " -> caught exception: '" + ex.Message + "'", true );
					}
				}
			}
		}

		/// <summary>
		/// Returns the specific-CAD-files string from ArasUtil and hands back the info string
		/// through the out parameter. The four lists are filled by the call and then discarded.
		/// </summary>
		private string GetSpecificCadFilesInfoString( out string PwbSpecificCadFileInfos )
		{
			List<string> filenames = new List<string>();
			List<string> aliases = new List<string>();
			List<string> cadalgotypes = new List<string>();
			List<string> cadalgotypenames = new List<string>();
			string PwbSpecificCadFiles = _ArasUtilObj.GetSpecificCadFilesInformation( _Innovator, InternalItem.getID(), filenames, aliases, cadalgotypes, cadalgotypenames, out PwbSpecificCadFileInfos );

			return PwbSpecificCadFiles;
		}

		/// <summary>
		/// Merges a mapped attribute with any entry already in the PWB info table: the stored
		/// pair's Key is the value and its Value the direction. If an entry exists and the new
		/// direction is CAD-to-PDM, the stored value is kept; the old and new directions are
		/// combined with a bitwise OR before the attribute is written.
		/// </summary>
		private void AddSpecificPwbInfoAttribute( string AttrName, string AttrValue )
		{
			// in general:
			// look whether this attribute has been read already
			KeyValuePair<string, string> CurrAttrNameValuePair = GetPwbInfoAttributeValue( AttrName );
			string currValue = GetMappedAttrVal( AttrName, AttrValue );

			// store in session info config
			MappingDirection currMappingDir = _PdmSessionInfo.TranslateMappingDirection( _PdmSessionInfo.GetAttrUpdateDirectionFromValue( AttrValue ) );

			if ( CurrAttrNameValuePair.Value != null ) {

				// overwrite in case of Topdm
				if ( currMappingDir == MappingDirection.CadToPdm ) {
					currValue = CurrAttrNameValuePair.Key;
				}

				// prepare mapping direction
				currMappingDir = _PdmSessionInfo.TranslateMappingDirection( CurrAttrNameValuePair.Value ) | currMappingDir;
			}

			AddPwbInfoAttribute( AttrName, currValue, _PdmSessionInfo.TranslateMappingDirection( currMappingDir ) );
		}

		public PdmObject GetLatest( bool UseCacheHashtable = true )
		{
			// get latest generation
			string AmlStr;
			// Asks ArasUtil for the newest generation (optionally through its cache) and wraps it
			// in a new object; this object is not changed.
			Aras.IOM.Item item = ArasUtilObj.GetNewestGenerationOfItem( _Innovator, InternalItem, out AmlStr, UseCacheHashtable, null );
			_Log.WriteLine( "PdmObject.GetLatest -> AmlString:", true );
			_Log.WriteLine( AmlStr, true );

			// return result
			return new PdmObject( _Innovator, _PdmSessionInfo, ref item, ref _Log );
		}

		public bool IsNewRevisionCreated()
		{
			// True after CreatedNewRevision was set to a non-empty id, for example by
			// CreateNewGeneration(IDictionary).
			return !ArasUtilObj.IsNullOrEmpty( CreatedNewRevision );
		}

		#endregion

		#region item retrieval

		/// <summary>
		/// Finds the CAD document that belongs to a part and caches it in InternalFileItemOfPart.
		/// CAD items return themselves. Otherwise the part-to-CAD relations are expanded once, and
		/// the first document whose "/type/classification" path differs from the configured
		/// CATDrawing value is taken. For type T and classification C, the path is "/T/C".
		/// </summary>
		public Aras.IOM.Item GetFileItemOfPart()
		{
			if ( _ExpandUtilObj == null ) {
				return null;
			}

			if ( GetSessionInfoObj().IsCadFileType( GetPdmMainClass() ) ) {
				return InternalItem;
			}

			if ( InternalFileItemOfPart == null ) {
				List<string> PartIDs = new List<string>();
				PartIDs.Add( InternalItem.getID() );
				Aras.IOM.Item result = _ExpandUtilObj.GetExpandPartCadRelations( _Innovator, PartIDs );
				ArasUtilObj.CheckItem( result );

				string CatDrawingType = GetSessionInfoObj().GetSessionInfoDictionary()[ "CATDrawingType" ];
				for ( int i = 0; i < result.getItemCount(); i++ ) {
					Aras.IOM.Item ResultItem = result.getItemByIndex( i );

					string IdentifyingClass = GetSessionInfoObj().GetCadFileType();
					string IdentifyingValue = ResultItem.getProperty( "expanded_id" );
					// Each expanded id is fetched individually; CheckItem throws if the referenced
					// document does not exist.
					Aras.IOM.Item AssocCadDoc = _Innovator.getItemById( IdentifyingClass, IdentifyingValue );
					ArasUtilObj.CheckItem( AssocCadDoc, "Object of type '" + IdentifyingClass + "' does not exist." );
					string ResultItemClassification = "/" + IdentifyingClass + "/" + AssocCadDoc.getProperty( "classification" );

					if ( ResultItemClassification != CatDrawingType ) { // no CATDrawing
						_Log.WriteLine( "PdmObject.GetFileItemOfPart -> getting file item with classification '" + ResultItemClassification + "'.", true );
						InternalFileItemOfPart = AssocCadDoc;
						break;
					}
				}
			}

			// InternalFileItemOfPart could be still empty (e.g. if CAD representation is suppressed)
			if ( InternalFileItemOfPart == null ) {
				return null;
			}

			// A cached error item is logged and reported as "no file" rather than returned.
			if ( InternalFileItemOfPart.isError() ) {
				_Log.WriteLine( ArasUtilObj.GetErrorMessage( InternalFileItemOfPart ), true );
				return null;
			}
			else {
				return InternalFileItemOfPart;
			}
		}

		/// <summary>
		/// Returns the single part attached to a file. Part items return themselves. With
		/// forceExpand false, a previous lookup is reused, including a null result.
		/// </summary>
		public Aras.IOM.Item GetPartItemOfFile( bool forceExpand = true )
		{
			if ( GetSessionInfoObj().IsPart( GetPdmMainClass() ) ) {
				return InternalItem;
			}

			if ( !forceExpand && _IsRelatedPartItemFeched ) {
				return _RelatedPartItem;
			}

			PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, this, ref _Log );

			string PartRelationTypeName = _PdmSessionInfo.GetPartToCadDocRelation();
			string ErrorMsg = "";
			bool HasSucceded = TreeObj.Expand( PartRelationTypeName, false, "", ref ErrorMsg );
			_IsRelatedPartItemFeched = true;
			if ( HasSucceded ) {
				// Exactly one part must be related. Zero or several parts are logged and give
				// null, which is also cached.
				if ( TreeObj.GetExpandTargets().Count == 1 ) {
					_RelatedPartItem = TreeObj.GetExpandTargets().FirstOrDefault().Value.PdmObj.InternalItem;
					return _RelatedPartItem;
				}
				else {
					_Log.WriteLine( "PdmObject.GetPartItemOfFile -> File item with ID '" + InternalItem.getID() + "' is attached by " + TreeObj.GetExpandTargets().Count + " Part PDM objects", true );
				}
			}

			return null;
		}

		/// <summary>
		/// Resolves one mapped attribute. The configuration string supplies the attribute name and
		/// the referenced type ("File" or "Part"). With BOM part structure this item is the part,
		/// so "File" reads the related CAD document; otherwise this item is the file, so "Part"
		/// reads the related part. A missing related item yields "". Any other referenced type
		/// throws, except in non-BOM-in-BOM mode without part structure, where it yields "".
		/// </summary>
		public string GetMappedAttrVal( string Name, string Value )
		{
			string AttrName = GetSessionInfoObj().GetMappedAttrNameFromValue( Value );
			string ReferencedType = GetSessionInfoObj().GetReferencedTypeFromValue( Value );
			string KeyedItemValue = null;

			if ( GetSessionInfoObj().UseBomPartStructure() ) {
				// if file class is used ...
				if ( ReferencedType == "File" ) {
					InternalFileItemOfPart = GetFileItemOfPart();
					if ( InternalFileItemOfPart == null ) {
						_Log.WriteLine( "PdmObject.GetMappedAttrVal -> no related FileItem. Value for '" + Name + "' is set to \"\".", true );
						return "";
					}

					// keyed_name is preferred as the readable value. The raw property is used when
					// it is empty or the attribute is "id".
					KeyedItemValue = InternalFileItemOfPart.getPropertyAttribute( AttrName, "keyed_name" );
					if ( ArasUtilObj.IsNullOrEmpty( KeyedItemValue ) || AttrName.Equals( "id" ) ) {
						return InternalFileItemOfPart.getProperty( AttrName );
					}
					else {
						return KeyedItemValue;
					}
				}
				// if part class is used ...
				else if ( ReferencedType == "Part" ) {
					ArasUtilObj.CheckItem( InternalItem, "PdmObject.GetMappedAttrVal -> _Item" );

					KeyedItemValue = InternalItem.getPropertyAttribute( AttrName, "keyed_name" );
					if ( ArasUtilObj.IsNullOrEmpty( KeyedItemValue ) || AttrName.Equals( "id" ) ) {
						return InternalItem.getProperty( AttrName );
					}
					else {
						return KeyedItemValue;
					}
				}
				else {
					_Log.WriteLine( "PdmObject.GetMappedAttrVal -> Source ItemType ('" + ReferencedType + "') not clearly identified.", true );
					throw new PwbArasCommon.PwbException( "Getting Attribute Value of '" + Name + "' failed.", "" );
				}
			}
			else {
				// Get Attributes using direct 1:1 links
				if ( ReferencedType == "Part" ) {
					InternalPartItemOfFile = GetPartItemOfFile( false );
					if ( InternalPartItemOfFile == null ) {
						_Log.WriteLine( "PdmObject.GetMappedAttrVal -> no 1:1 related Part Item. Value for '" + Name + "' is set to \"\".", true );
						return "";
					}

					KeyedItemValue = InternalPartItemOfFile.getPropertyAttribute( AttrName, "keyed_name" );
					if ( ArasUtilObj.IsNullOrEmpty( KeyedItemValue ) || AttrName.Equals( "id" ) ) {
						return InternalPartItemOfFile.getProperty( AttrName );
					}
					else {
						return KeyedItemValue;
					}
				}
				else if ( ReferencedType == "File" ) {
					ArasUtilObj.CheckItem( InternalItem, "PdmObject.GetMappedAttrVal -> _Item" );

					KeyedItemValue = InternalItem.getPropertyAttribute( AttrName, "keyed_name" );
					if ( ArasUtilObj.IsNullOrEmpty( KeyedItemValue ) || AttrName.Equals( "id" ) ) {
						return InternalItem.getProperty( AttrName );
					}
					else {
						return KeyedItemValue;
					}
				}
				else {
					if ( !GetSessionInfoObj().NonBomInBomMode ) {
						// ignore this situation in NonBomInBomMode
						_Log.WriteLine( "PdmObject.GetMappedAttrVal -> Source ItemType ('" + ReferencedType + "') not clearly identified.", true );
						throw new PwbArasCommon.PwbException( "Getting Attribute Value of '" + Name + "' failed.", "" );
					} else {
						return "";
					}
				}
			}
		}

		public string GetAttrDisplayName( string Name )
		{
			// Looks up the label of the property on the CAD file type or on "Part"; for any other
			// referenced type the name itself is returned.
			ArasUtilObj.CheckForNull( Name, "Parameter Name is null" );

			string ReferencedType = GetSessionInfoObj().GetReferencedType( Name );

			if ( ReferencedType == "File" ) {
				// if file class is used ...
				return GetPropertyDisplayName( GetSessionInfoObj().GetCadFileType(), Name );
			}
			else if ( ReferencedType == "Part" ) {
				// if part class is used ...
				return GetPropertyDisplayName( "Part", Name );
			}
			else {
				// return name if reference type can not be clarified
				return Name;
			}
		}
		#endregion

		#region action methods ( Lock, Unlock, Delete, etc. )

		public Aras.IOM.Item Lock()
		{
			// Lock, Unlock, Delete, Purge and Promote all delegate to PerformAction, which also
			// handles the related CAD documents of parts.
			return PerformAction( Action.Lock );
		}

		public Aras.IOM.Item Unlock()
		{
			return PerformAction( Action.Unlock );
		}

		public override Aras.IOM.Item Delete()
		{
			return PerformAction( Action.Delete );
		}

		public Aras.IOM.Item Purge()
		{
			return PerformAction( Action.Purge );
		}

		public Aras.IOM.Item Promote()
		{
			return PerformAction( Action.Promote );
		}

		/// <summary>
		/// Revision is refused for items that are not released. An error item carrying the current
		/// state is returned instead of an exception. With a configured revise-as identity,
		/// PerformAction runs while that identity is granted and revoked afterwards.
		/// </summary>
		public Aras.IOM.Item Revise()
		{
			if ( IsReleased() ) {
				string ReviseAsIdentityStr = GetSessionInfoObj().ReviseAs();
				if ( !ArasUtilObj.IsNullOrEmpty( ReviseAsIdentityStr ) ) {
					_Log.WriteLine( "PdmObject.Revise -> trying to revise as '" + ReviseAsIdentityStr + "'", true );
					Aras.Server.Security.Identity ReviseAsIdentity = Aras.Server.Security.Identity.GetByName( ReviseAsIdentityStr );
					bool IdentityIsGranted = ArasUtilObj.GrantIdentity( _Innovator, ReviseAsIdentity );
					Aras.IOM.Item RetVal = null;
					try {
						_Log.WriteLine( "PdmObject.Revise -> before calling 'PerformAction'", true );

						RetVal = PerformAction( Action.Revise );
					}
					catch ( Exception ex ) {
						_Log.WriteLine( "PdmObject.Revise -> caught exception:'" + ex.Message + "'", true );
						_Log.WriteLine( ex.StackTrace, true );
						throw;
					}
					finally {
						_Log.WriteLine( "PdmObject.Revise -> finally", true );
						if ( IdentityIsGranted ) {
							ArasUtilObj.RevokeIdentity( _Innovator, ReviseAsIdentity );  // Revoke the identity so that this session does not continue to have that identity.
						}
					}
					return RetVal;
				}
				else {
					return PerformAction( Action.Revise );
				}
			}
			return _Innovator.newError( "The application must be in a released state for this action. Current state: " + InternalItem.getProperty( "state" ) );
		}

		#endregion

		#region mixed methods ( item replace, family handling ....)

		/// <summary>
		/// Creates a new generation through the "version" action, setting the given properties in
		/// the same request. With versioning off, this object is returned and nothing is sent. If
		/// the revision property changed (for example from "A" to "B"), this object's
		/// CreatedNewRevision is set to the new item's id. Both old and new objects end with
		/// CreateNewVersion false, and both setters write their PWB attribute.
		/// </summary>
		public PdmObject CreateNewGeneration( IDictionary<string, string> AttrsToSet )
		{
			if ( !IsVersioningEnabled() ) {
				return this; // no new item is created when we are not using versioning
			}

			// Store previous revision
			string RevisionProperty = GetSessionInfoObj().RevisionAttribute();
			string PreviousRevisionBefore = InternalItem.getProperty( RevisionProperty );

			Aras.IOM.Item request = _Innovator.newItem( InternalItem.getType() );
			request.setID( InternalItem.getID() );
			if ( AttrsToSet != null ) {
				foreach ( KeyValuePair<string, string> KeyValuePairObj in AttrsToSet ) {
					request.setProperty( KeyValuePairObj.Key, KeyValuePairObj.Value );
				}
			}

			Aras.IOM.Item NewItem = request.apply( "version" );
			ArasUtilObj.CheckItem( NewItem );

			// Store previous revision
			string PreviousRevisionAfter = NewItem.getProperty( RevisionProperty );

			PdmObject PdmObjWithNewGeneration = new PdmObject( _Innovator, _PdmSessionInfo, ref NewItem, ref _Log );
			PdmObjWithNewGeneration.PwbSupersedes = InternalItem.getID();

			if ( PreviousRevisionBefore != PreviousRevisionAfter ) {
				CreatedNewRevision = NewItem.getID();
			}
			PdmObjWithNewGeneration.CreateNewVersion = false;
			CreateNewVersion = false;

			return PdmObjWithNewGeneration;
		}

		public Aras.IOM.Item CreateNewGeneration()
		{
			// This is enough to cause a "Revise" in the PDM system
			return PerformAction( Action.CreateNewGeneration );
		}

		/// <summary>
		/// Turns an action name into an Action value and runs it. Parsing is case-sensitive: "Lock"
		/// works, "lock" throws ArgumentException and yields an error item. A numeric string such
		/// as "99" parses but is not defined and becomes Illegal. "Illegal" itself is refused as
		/// well.
		/// </summary>
		[Obsolete]
		private Aras.IOM.Item PerformAction( string ActionName )
		{
			_Log.WriteLine( "PdmObject.PerformAction ({0})", ActionName );

			Action action;
			try {
				action = (Action)Enum.Parse( typeof( Action ), ActionName );
				if ( Enum.IsDefined( typeof( Action ), action ) ) {
					_Log.WriteLine( "PdmObject.PerformAction -> Action Converted '{0}' to {1}.", ActionName, action.ToString() );
				}
				else {
					action = Action.Illegal;
				}
			}
			catch ( ArgumentException ) {
				return _Innovator.newError( String.Format( "PdmObject.PerformAction -> '{0}' is not a member of the Action enumeration.", ActionName ) );
			}
			catch {
				action = Action.Illegal;
			}

			if ( action != Action.Illegal ) {
				return PerformAction( action );
			}
			else {
				return _Innovator.newError( String.Format( "PdmObject.PerformAction -> Could not perform Action '{0}'", ActionName ) );
			}

		}

		/// <summary>
		/// Central action handler. It runs an optional pre-delete method, collects the CAD
		/// documents related to a BOM part, refuses delete or purge if one of them is locked by
		/// another user, and deletes or purges this item. It then applies the action to the related
		/// CAD documents and finally locks, unlocks, promotes or revises this item itself. It
		/// returns the server result for this item and records every change in the change lists.
		/// </summary>
		private Aras.IOM.Item PerformAction( Action Action )
		{
			_Log.WriteLine( "PdmObject.PerformAction ({0})", Action );

			// pre check for delete action such that related items can not be (partly) deleted
			if ( Action == Action.Delete || Action == Action.Purge ) {

				string PreDeleteMethodName = GetSessionInfoObj().GetActiveConfigSetting( "CustomMethod_PreDelete" );
				if ( PreDeleteMethodName != null ) {
					_Log.WriteLine( "PdmObject.PerformAction (" + Action.ToString() + "): calling pre-delete method '" + PreDeleteMethodName + "' on item '" + InternalItem.getType() + "'/'" + InternalItem.getID() + "'", true );

					Aras.IOM.Item method = ArasUtilObj.CreateMethodItem( PreDeleteMethodName );
					method.setProperty( "Action", Action.ToString() );
					method.setProperty( "Type", InternalItem.getType() );
					method.setProperty( "Id", InternalItem.getID() );
					method.setProperty( _PdmSessionInfo.PwbConfigurationItemNameStr, _PdmSessionInfo.SessionInfoDataObj.ActiveConfigurationObj.Name );

					Aras.IOM.Item result = method.apply();
					ArasUtilObj.CheckItem( result );

					string retStr = result.getProperty( "InfoString" );
					if ( retStr != null ) {
						_CustomMethodInfo = retStr;
					}
				}
				else {
					_Log.WriteLine( "PdmObject.PerformAction (" + Action.ToString() + "): not calling pre-delete method.", true );
				}
			}

			IEnumerable<PdmObject> RelatedCadDocs = null;
			IEnumerable<PdmRelation> RelatedCadDocRels = null;

			string PdmClass = GetPdmMainClass();
			var pdmMainClassIsCadFileType = _PdmSessionInfo.IsCadFileType( PdmClass );
			// Only BOM part items collect related CAD documents; for other items, RelatedCadDocs
			// stays null and the related-document block below is skipped.
			if ( !pdmMainClassIsCadFileType && PdmClass == _PdmSessionInfo.GetArasBomObjectType() ) {
				PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, this, ref _Log );

				string PartRelationTypeName = _PdmSessionInfo.GetPartToCadDocRelation();
				string ErrorMsg = "";
				bool HasSucceded = TreeObj.Expand( PartRelationTypeName, true, "", ref ErrorMsg );
				if ( HasSucceded ) {
					RelatedCadDocRels = TreeObj.GetRelations();
					IEnumerable<PdmObject> CadDocPdmObjectsUnordered = TreeObj.GetObjects();

					// revision order
					IEnumerable<PdmObject> CadDocPdmObjectsOrdered = new List<PdmObject>();
					// CATDrawing-type documents are moved to the front, in reverse of their
					// original order, and the others keep their order. Example: [A, D1, B, D2]
					// goes through [A], [D1, A], [D1, A, B] and ends as [D2, D1, A, B].
					foreach ( var currPdmObj in CadDocPdmObjectsUnordered ) {
						if ( GetSessionInfoObj().IsCatDrawingType( currPdmObj.GetPdmClassInternal() ) ) {
							CadDocPdmObjectsOrdered = new List<PdmObject>() { currPdmObj }.Concat( CadDocPdmObjectsOrdered );
						}
						else {
							CadDocPdmObjectsOrdered = CadDocPdmObjectsOrdered.Concat( new List<PdmObject>() { currPdmObj } );
						}
					}

					// ToList materialises the chain of Concat calls once, so later loops do not
					// rebuild it.
					RelatedCadDocs = CadDocPdmObjectsOrdered.ToList();
				}
			}

			if ( _PdmSessionInfo.UseBomPartStructure() && RelatedCadDocs != null ) {

				// lock, unlock, delete, purge, ...
				if ( Action == Action.Delete || Action == Action.Purge ) {

					foreach ( var curCadDocPdmObj in RelatedCadDocs ) {
						if ( curCadDocPdmObj.IsLockedByAnotherUser ) {
							_Log.WriteLine( "PdmObject.PerformAction -> CAD doc is locked by an other user.", true );
							return _Innovator.newError( "The CAD document '" + curCadDocPdmObj.GetIdentifyingName() + "'is locked by another user." );
						}
						else {
							_Log.WriteLine( "PdmObject.PerformAction -> CAD doc is not locked by an other user.", true );
						}
					}
				}
			}

			Aras.IOM.Item result = null;

			string ItemId = InternalItem.getID();

			if ( Action == Action.Delete ) {

				// Related file objects are removed together with CAD file types and the configured
				// document type, but not with parts.
				bool DeleteRelatedFileObject = pdmMainClassIsCadFileType || InternalItem.getType().Equals( _PdmSessionInfo.GetDocumentObjectType() );

				if ( _PdmSessionInfo.UseNx() ) {
					// check if this is a family template
					string FilePdmClass = GetPdmClassInternal();
					// NX family templates handle their members (and the members' parts) before the
					// template itself is deleted.
					if ( _PdmSessionInfo.IsFamilyTemplateType( FilePdmClass ) ) {
						// proceed with related/member CAD doc(s)
						ProceedRelatedFamilyMembers( Action, true );
					}
				}

				// This item is deleted here, before the related CAD documents and relations, which
				// are handled further down.
				result = DeleteItemInternal( _Innovator, InternalItem.getType(), InternalItem.getID(), DeleteRelatedFileObject );

				if ( !( result.isError() ) ) {
					ListOfChangedObjIds.Add( ItemId );
					ListOfChangedObjNames.Add( GetIdentifyingName( true ) );
				}
			} // end delete

			if ( Action == Action.Purge ) {
				if ( _PdmSessionInfo.UseNx() ) {
					// check if this is a family template
					string FilePdmClass = GetPdmClassInternal();
					if ( _PdmSessionInfo.IsFamilyTemplateType( FilePdmClass ) ) {
						// proceed with related/member CAD doc(s)
						ProceedRelatedFamilyMembers( Action, false );
					}
				}

				// Purging removes the native file only for CAD file types, and PurgeItemInternal
				// keeps that file when released or superseded items still use it.
				result = PurgeItemInternal( _Innovator, InternalItem.getType(), InternalItem.getID(), pdmMainClassIsCadFileType );

				if ( !( result.isError() ) ) {
					ListOfChangedObjIds.Add( ItemId );
					ListOfChangedObjNames.Add( GetIdentifyingName( true ) );
				}
			} // end purge

			// The related-document actions require one relation per document. If the counts
			// differ, only this item is handled.
			if ( _PdmSessionInfo.UseBomPartStructure() && RelatedCadDocs != null && RelatedCadDocRels != null && RelatedCadDocs.Count() == RelatedCadDocRels.Count() ) {

				if ( Action == Action.Lock ) {

					// The configuration decides whether linked documents ("cad") or both sides
					// ("both") are locked. NX in create-part mode always locks the documents.
					string RelCadDocPartLock = _PdmSessionInfo.BomPartStructureLockUnlockRelatedItem();
					if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) ) {
						RelCadDocPartLock = "cad";
					}
					if ( RelCadDocPartLock.Equals( "cad" ) || RelCadDocPartLock.Equals( "both" ) ) {
						foreach ( var curCadDocPdmObj in RelatedCadDocs ) {
							// A PwbException on one document is logged and the loop goes on to the
							// next document, so the caller's result reflects only this item.
							try {
								Aras.IOM.Item CadDocItemAfterLock = curCadDocPdmObj.BasicLock();

								if ( CadDocItemAfterLock != null && !CadDocItemAfterLock.isError() ) {
									PdmObject CadDocPdmObjAfterLock = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemAfterLock, ref _Log );
									ListOfChangedItems.Add( CadDocPdmObjAfterLock );
									ListOfChangedObjIds.Add( curCadDocPdmObj.InternalItem.getID() );
									ListOfChangedObjNames.Add( curCadDocPdmObj.GetIdentifyingName( true ) );
								}

								// proceed with family members
								if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) && _PdmSessionInfo.UseNx() && _PdmSessionInfo.IsFamilyTemplateType( curCadDocPdmObj.GetPdmClass() ) ) {
									string LockUnlockRelatedFamilyMembers = _PdmSessionInfo.LockUnlockRelatedFamilyMembers();
									if ( LockUnlockRelatedFamilyMembers.Equals( "member" ) || LockUnlockRelatedFamilyMembers.Equals( "both" ) ) {
										curCadDocPdmObj.ProceedRelatedFamilyMembers( Action, true );
										ListOfChangedItems.AddRange( curCadDocPdmObj.ListOfChangedItems );
										ListOfChangedObjIds.AddRange( curCadDocPdmObj.ListOfChangedObjIds );
										ListOfChangedObjNames.AddRange( curCadDocPdmObj.ListOfChangedObjNames );
									}
								}
							}
							catch ( PwbArasCommon.PwbException ex ) {
								// Don't throw new Exception, which is to propagate to outside
								// of this method.  CAD tools don't know how to handle such
								// errors.  We want the CAD tools to think that this did not
								// work (which is really correct).
								_Log.WriteLine( "PdmObject.PerformAction (CAD doc '" + curCadDocPdmObj + "' -> Lock failed (" + ex.Message + ")'.", true );
							}

						}
					}
				}

				if ( Action == Action.Unlock ) {

					string RelCadDocPartLock = _PdmSessionInfo.BomPartStructureLockUnlockRelatedItem();
					if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) ) {
						RelCadDocPartLock = "cad";
					}
					if ( RelCadDocPartLock.Equals( "cad" ) || RelCadDocPartLock.Equals( "both" ) ) {
						foreach ( var curCadDocPdmObj in RelatedCadDocs ) {
							try {
								Aras.IOM.Item CadDocItemAfterUnlock = curCadDocPdmObj.BasicUnlock();

								if ( !( CadDocItemAfterUnlock.isError() ) ) {
									PdmObject CadDocPdmObjAfterLock = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemAfterUnlock, ref _Log );
									ListOfChangedItems.Add( CadDocPdmObjAfterLock );
									ListOfChangedObjIds.Add( curCadDocPdmObj.InternalItem.getID() );
									ListOfChangedObjNames.Add( curCadDocPdmObj.GetIdentifyingName( true ) );
								}

								// proceed with family members
								if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) && _PdmSessionInfo.UseNx() && _PdmSessionInfo.IsFamilyTemplateType( curCadDocPdmObj.GetPdmClass() ) ) {
									string LockUnlockRelatedFamilyMembers = _PdmSessionInfo.LockUnlockRelatedFamilyMembers();
									if ( LockUnlockRelatedFamilyMembers.Equals( "member" ) || LockUnlockRelatedFamilyMembers.Equals( "both" ) ) {
										curCadDocPdmObj.ProceedRelatedFamilyMembers( Action, true );
										ListOfChangedItems.AddRange( curCadDocPdmObj.ListOfChangedItems );
										ListOfChangedObjIds.AddRange( curCadDocPdmObj.ListOfChangedObjIds );
										ListOfChangedObjNames.AddRange( curCadDocPdmObj.ListOfChangedObjNames );
									}
								}
							}
							catch ( PwbArasCommon.PwbException ex ) {
								// Don't throw new Exception, which is to propagate to outside
								// of this method.  CAD tools don't know how to handle such
								// errors.  We want the CAD tools to think that this did not
								// work (which is really correct).
								_Log.WriteLine( "PdmObject.PerformAction (CAD doc '" + curCadDocPdmObj + "' -> Unlock failed (" + ex.Message + ")'.", true );
							}
						}
					}
				} // end unlock

				if ( Action == Action.Delete ) {
					// check if family template file with family relations existing to related part item(s)
					if ( _PdmSessionInfo.UseNx() ) {
						// NX family templates among the linked documents first process their
						// members and the members' parts.
						IEnumerable<PdmObject> FamilyTemplateCadDocObjs = RelatedCadDocs.Where( pdmObj => _PdmSessionInfo.IsFamilyTemplateType( pdmObj._PdmClass ) );
						if ( FamilyTemplateCadDocObjs != null && FamilyTemplateCadDocObjs.Count() > 0 ) {
							foreach ( PdmObject familyTemplateCadDocObj in FamilyTemplateCadDocObjs ) {
								// delete family relation and proceed by CAD doc of part
								familyTemplateCadDocObj.ProceedRelatedFamilyMembers( Action, true );
								ListOfChangedItems.AddRange( familyTemplateCadDocObj.ListOfChangedItems );
								ListOfChangedObjIds.AddRange( familyTemplateCadDocObj.ListOfChangedObjIds );
								ListOfChangedObjNames.AddRange( familyTemplateCadDocObj.ListOfChangedObjNames );
							}
						}
					}

					// CAD doc relations
					foreach ( var curCadDocPdmRelation in RelatedCadDocRels ) {
						string RelObjId = curCadDocPdmRelation.InternalItem.getID();

						if ( !( DeleteItemInternal( _Innovator, curCadDocPdmRelation.InternalItem.getType(), curCadDocPdmRelation.InternalItem.getID(), false ).isError() ) ) {
							ListOfChangedRelIds.Add( RelObjId );
						}
					}

					// CAD docs = items related to the part item
					// this is the crucial step. this relationships could point to files that do
					// not exist in PDM.  We don't want this to cause this to break. However,
					// we also want to inform the user.
					foreach ( var CadDocPdmObject in RelatedCadDocs ) {
						string RelObjId = CadDocPdmObject.InternalItem.getID();
						Aras.IOM.Item DeleteResult1 = null;
						try {
							// For a CATDrawing with 2D CATProducts enabled, the drawing's
							// structure is expanded. A CATProduct reached from it is removed
							// together with its relations when no part references it. If several
							// qualify, the last one found is removed.
							if ( GetSessionInfoObj().IsCatDrawingType( CadDocPdmObject.GetPdmClass() ) && GetSessionInfoObj().Use2DCatProduct() ) {
								// check if an associated CatProduct exists which references just this CAD document...
								var TargetCadDocTreeObj = new PdmTree( _Innovator, GetSessionInfoObj(), CadDocPdmObject, ref _Log );
								TargetCadDocTreeObj.LeftToRightMultiExpand( CadDocPdmObject.InternalItem.getID(), CadDocPdmObject.GetPdmMainClass(), GetSessionInfoObj().GetCadDocStructMainClass(), GetSessionInfoObj().GetCadDocStructSubClass(), CadDocPdmObject.GetPdmMainClass(), "", "", "", "", null );

								string Catproduct2DID = "";
								foreach ( var singleRel in TargetCadDocTreeObj.GetRelations() ) {

									// check that this is a relation to an associated CATDrawing
									if ( singleRel.GetSourcePdmObject().GetPdmClass() != CadDocPdmObject.GetPdmClass() ) {
										continue;
									}

									if ( GetSessionInfoObj().IsCatProductType( singleRel.GetTargetPdmObject().GetPdmClass() ) ) {
										string PartToCadDocRelName = GetSessionInfoObj().GetPartToCadDocRelation();
										string ReturnError = "";

										var CatProductTreeObj = new PdmTree( _Innovator, GetSessionInfoObj(), singleRel.GetTargetPdmObject(), ref _Log );

										if ( !( CatProductTreeObj.Expand( PartToCadDocRelName, "", false, "", "", ref ReturnError, true ) ) ) {

											// looks like we did not find a reference from a part => Prepare for deletion of this CAD doc(ument)
											Catproduct2DID = singleRel.GetTargetPdmObject().InternalItem.getID();

										}
									}
								}

								// is Catproduct2D marked for deletion?
								if ( !ArasUtilObj.IsNullOrEmpty( Catproduct2DID ) ) {
									//delete relation
									foreach ( var topLvlRel in TargetCadDocTreeObj.GetRelations() ) {
										if ( topLvlRel.GetSourcePdmObject().InternalItem.getID() == Catproduct2DID || topLvlRel.GetTargetPdmObject().InternalItem.getID() == Catproduct2DID ) {
											string TopLvlRelObjId = topLvlRel.InternalItem.getID();

											if ( !( DeleteItemInternal( _Innovator, topLvlRel.InternalItem.getType(), topLvlRel.InternalItem.getID(), false ).isError() ) ) {
												ListOfChangedRelIds.Add( TopLvlRelObjId );
											}
										}
									}
									//delete Catproduct2D
									PdmObject TopLvlCatProduct2D = TargetCadDocTreeObj.GetPdmObject( Catproduct2DID );
									DeleteItemInternal( _Innovator, TopLvlCatProduct2D.InternalItem.getType(), TopLvlCatProduct2D.InternalItem.getID(), false );

									ListOfChangedObjIds.Add( Catproduct2DID );
									ListOfChangedObjNames.Add( TopLvlCatProduct2D.GetIdentifyingName( true ) );
								}
							}

							// delete item

							DeleteResult1 = DeleteItemInternal( _Innovator, CadDocPdmObject.InternalItem.getType(), CadDocPdmObject.InternalItem.getID(), true );
						}
						catch ( Exception ex ) {
							_Log.WriteLine( "PdmObject.PerformAction (CAD doc '" + RelObjId + "') -> caught exception e:'" + ex.Message + "'", true );
							_Log.WriteLine( "Stack trace:'" + ex.StackTrace + "'", true );
							throw;
						}

						// A null result means the delete gave no answer; the user then gets a
						// warning instead of an error.
						if ( DeleteResult1 != null ) {
							string DeleteResultString = DeleteResult1.getResult();
							_Log.WriteLine( "PdmObject.PerformAction (CAD doc '" + RelObjId + "') -> DeleteObjResultString:'" + DeleteResultString + "'.", true );

							if ( !( DeleteResult1.isError() ) ) {
								ListOfChangedObjIds.Add( RelObjId );
								ListOfChangedObjNames.Add( CadDocPdmObject.GetIdentifyingName( true ) );
							}
						} else {
							_Log.WriteLine(
								"PdmObject.PerformAction (Delete) -> could not delete related item of type '" + CadDocPdmObject.InternalItem.getType() + "'",
								true
							);
							UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete related CAD document", MessageType.Warning ) );
						}
					}
				} // end delete

				if ( Action == Action.Promote ) {
					// Linked documents are promoted only when the configuration says "cad". Each
					// one is promoted on its own, and a refused promotion is only logged.
					if ( _PdmSessionInfo.BomPartStructurePromoteRelatedItem() == "cad" ) {
						foreach ( PdmObject curCadDocPdmObj in RelatedCadDocs ) {

							Aras.IOM.Item CadDocItemAfterPromote;
							Aras.IOM.Item CadDocResultAfterPromote = PromoteItemInternal( curCadDocPdmObj, out CadDocItemAfterPromote );
							string CadDocResultAfterPromoteString = CadDocResultAfterPromote.getResult();

							if ( !( CadDocResultAfterPromote.isError() ) ) {
								ArasUtilObj.CheckItem( CadDocItemAfterPromote );
								PdmObject CadDocPdmObjAfterPromote = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemAfterPromote, ref _Log );
								ListOfChangedItems.Add( CadDocPdmObjAfterPromote );
								ListOfChangedObjIds.Add( curCadDocPdmObj.InternalItem.getID() );
								ListOfChangedObjNames.Add( curCadDocPdmObj.GetIdentifyingName( true ) );
							}
							_Log.WriteLine( "PdmObject.PerformAction (Promote): '" + CadDocResultAfterPromoteString + "'", true );

							// proceed with family members
							if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) && _PdmSessionInfo.UseNx() && _PdmSessionInfo.IsFamilyTemplateType( curCadDocPdmObj.GetPdmClass() ) ) {
								string PromoteRelatedFamilyMemberItem = _PdmSessionInfo.PromoteRelatedFamilyMemberItem();
								if ( PromoteRelatedFamilyMemberItem.Equals( "member" ) || PromoteRelatedFamilyMemberItem.Equals( "both" ) ) {
									curCadDocPdmObj.ProceedRelatedFamilyMembers( Action, true );
									ListOfChangedItems.AddRange( curCadDocPdmObj.ListOfChangedItems );
									ListOfChangedObjIds.AddRange( curCadDocPdmObj.ListOfChangedObjIds );
									ListOfChangedObjNames.AddRange( curCadDocPdmObj.ListOfChangedObjNames );
								}
							}
						}
					}
				} // end promote

				if ( Action == Action.CreateNewGeneration || Action == Action.Revise ) {
					foreach ( PdmObject CadDocPdmObj in RelatedCadDocs ) {

						// remember family template CAD docs
						if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.IsFamilyTemplateType( CadDocPdmObj.GetPdmClass() ) ) {
							ListOfDirectChildCadObjs.Add( CadDocPdmObj );
						}

						// keep old CAD doc's PtbFileName in case RevisionIsIdentifyingAttribute is enabled
						CadDocPdmObj.PrepareXml();
						String PtbFileNameValue = null;
						if ( _PdmSessionInfo.RevisionIsIdentifyingAttribute() ) {
							PtbFileNameValue = CadDocPdmObj.GetPwbInfoAttributeValue( _PdmSessionInfo.GetFileNamePwbAttr() ).Key;
						}

						// proceed with family members
						if ( _PdmSessionInfo.UseNx() && _PdmSessionInfo.GetNXCreatePartMode().Equals( "true" ) && _PdmSessionInfo.IsFamilyTemplateType( CadDocPdmObj.GetPdmClass() ) ) {
							string PromoteRelatedFamilyMemberItem = _PdmSessionInfo.PromoteRelatedFamilyMemberItem();
							if ( PromoteRelatedFamilyMemberItem.Equals( "member" ) || PromoteRelatedFamilyMemberItem.Equals( "both" ) ) {
								CadDocPdmObj.ProceedRelatedFamilyMembers( Action, true );
								ListOfChangedItems.AddRange( CadDocPdmObj.ListOfChangedItems );
								ListOfChangedObjIds.AddRange( CadDocPdmObj.ListOfChangedObjIds );
								ListOfChangedObjNames.AddRange( CadDocPdmObj.ListOfChangedObjNames );
							}
						}
						// proceed with related/member CAD doc(s)
						Aras.IOM.Item ItemWithNewGeneration = CreateNewGeneration( CadDocPdmObj, Action );

						// A failed new generation for one document is logged, and the loop
						// continues with the next document.
						if ( !( ItemWithNewGeneration.isError() ) ) {
							ArasUtilObj.CheckItem( ItemWithNewGeneration );
							ArasUtilObj.UpdateNewestGenerationOfItem( _Innovator, ItemWithNewGeneration );
							PdmObject CadDocPdmObjAfterRevise = new PdmObject( _Innovator, _PdmSessionInfo, ref ItemWithNewGeneration, ref _Log );
							ListOfChangedItems.Add( CadDocPdmObjAfterRevise );
							ListOfChangedObjIds.Add( CadDocPdmObj.InternalItem.getID() );
							ListOfChangedObjNames.Add( CadDocPdmObjAfterRevise.GetIdentifyingName( true ) );

                            CadDocPdmObjAfterRevise.PrepareXml();
                            // store old PtbFileName value
                            if ( PtbFileNameValue != null ) {
                                CadDocPdmObjAfterRevise.AddPwbInfoAttribute( _PdmSessionInfo.GetOldFileNamePwbAttr(), PtbFileNameValue );
                            }

                        }
                        else {
							_Log.WriteLine( "PdmObject.PerformAction (Revise): '" + ItemWithNewGeneration.getErrorString() + "'", true );
						}
					}
				} // end revise
			}

			if ( Action == Action.Lock ) {
				result = BasicLock();

				if ( !( result.isError() ) ) {
					PdmObject PdmObjAfterLock = new PdmObject( _Innovator, _PdmSessionInfo, ref result, ref _Log );
					ListOfChangedItems.Add( PdmObjAfterLock );
					ListOfChangedObjIds.Add( InternalItem.getID() );
					ListOfChangedObjNames.Add( GetIdentifyingName( true ) );
				}

				String CurrClassification = GetPdmClassInternal();
				// After locking, a CATPart or CATProduct document also locks or unlocks its single
				// related part when the configuration says "part" or "both".
				if ( _PdmSessionInfo.IsCatPartType( CurrClassification ) || _PdmSessionInfo.IsCatProductType( CurrClassification ) ) {
					string RelPartPartLock = _PdmSessionInfo.BomPartStructureLockUnlockRelatedItem();
					if ( RelPartPartLock.Equals( "part" ) || RelPartPartLock.Equals( "both" ) ) {
						if ( InternalItem != null ) {
							LockUnlockRelatedPart( InternalItem, true );
						}
					}
				}

				// NX
				if ( _PdmSessionInfo.UseNx() ) {

					// check if this is a family template
					if ( _PdmSessionInfo.IsFamilyTemplateType( CurrClassification ) ) {
						string LockUnlockRelatedFamilyMembers = _PdmSessionInfo.LockUnlockRelatedFamilyMembers();
						if ( LockUnlockRelatedFamilyMembers.Equals( "member" ) || LockUnlockRelatedFamilyMembers.Equals( "both" ) ) {
							// proceed with related/member CAD doc(s)
							ProceedRelatedFamilyMembers( Action, false );
						}
					}
				}

			} else if ( Action == Action.Unlock ) {
				result = BasicUnlock();

				if ( !result.isError() ) {
					PdmObject PdmObjAfterUnlock = new PdmObject( _Innovator, _PdmSessionInfo, ref result, ref _Log );
					ListOfChangedItems.Add( PdmObjAfterUnlock );
					ListOfChangedObjIds.Add( InternalItem.getID() );
					ListOfChangedObjNames.Add( GetIdentifyingName( true ) );
				}

				String CurrClassification = GetPdmClassInternal();
				if ( _PdmSessionInfo.IsCatPartType( CurrClassification ) || _PdmSessionInfo.IsCatProductType( CurrClassification ) ) {
					string RelPartPartLock = _PdmSessionInfo.BomPartStructureLockUnlockRelatedItem();
					if ( RelPartPartLock.Equals( "part" ) || RelPartPartLock.Equals( "both" ) ) {
						if ( InternalItem != null ) {
							LockUnlockRelatedPart( InternalItem, false );
						}
					}
				}

				// NX
				if ( _PdmSessionInfo.UseNx() ) {

					// check if this is a family template
					if ( _PdmSessionInfo.IsFamilyTemplateType( CurrClassification ) ) {
						string LockUnlockRelatedFamilyMembers = _PdmSessionInfo.LockUnlockRelatedFamilyMembers();
						if ( LockUnlockRelatedFamilyMembers.Equals( "member" ) || LockUnlockRelatedFamilyMembers.Equals( "both" ) ) {
							// proceed with related/member CAD doc(s)
							ProceedRelatedFamilyMembers( Action, false );
						}
					}
				}

			} else if ( Action == Action.Promote ) {
				Aras.IOM.Item PromotedItem;
				// Promotion of this item uses the same lifecycle map as
				// AddSpecificPwbInfoAttributes; an item in a state outside the map gets an error
				// item back.
				result = PromoteItemInternal( this, out PromotedItem );
				if ( !( result.isError() ) ) {
					ArasUtilObj.CheckItem( PromotedItem );
					PdmObject PdmObjAfterPromote = new PdmObject( _Innovator, _PdmSessionInfo, ref PromotedItem, ref _Log );
					ListOfChangedItems.Add( PdmObjAfterPromote );
					ListOfChangedObjIds.Add( InternalItem.getID() );
					ListOfChangedObjNames.Add( GetIdentifyingName( true ) );
				}

				// NX
				if ( _PdmSessionInfo.UseNx() ) {

					// check if this is a family template
					string FilePdmClass = GetPdmClassInternal();
					if ( _PdmSessionInfo.IsFamilyTemplateType( FilePdmClass ) ) {

						string PromoteRelatedFamilyMemberItem = _PdmSessionInfo.PromoteRelatedFamilyMemberItem();
						if ( PromoteRelatedFamilyMemberItem == "member" || PromoteRelatedFamilyMemberItem == "both" ) {
							// proceed with related/member CAD doc(s)
							ProceedRelatedFamilyMembers( Action, false );
						}
					}
				}

			} else if ( Action == Action.CreateNewGeneration || Action == Action.Revise ) {
				string PtbFileNameValue = null;
				// The old file name is kept only for CAD documents whose revision is part of the
				// identifying name.
				if ( _PdmSessionInfo.RevisionIsIdentifyingAttribute() && IsCadDoc() ) {
					// this is a CAD doc => keep PtbFileName for SW (calling class takes care that this is set)
					PrepareXml();
					PtbFileNameValue = GetPwbInfoAttributeValue( _PdmSessionInfo.GetFileNamePwbAttr() ).Key;
				}
				Aras.IOM.Item ItemWithNewGeneration = CreateNewGeneration( this, Action );
				// An error here is returned at once, so no change is recorded and no related
				// structure is processed.
				if ( ItemWithNewGeneration.isError() ) {
					// return erroneous item
					return ItemWithNewGeneration;
				}
				ArasUtilObj.CheckItem( ItemWithNewGeneration );
				ArasUtilObj.UpdateNewestGenerationOfItem( _Innovator, ItemWithNewGeneration );
				PdmObject PdmObjAfterRevise = new PdmObject( _Innovator, _PdmSessionInfo, ref ItemWithNewGeneration, ref _Log );
				ListOfChangedItems.Add( PdmObjAfterRevise );
				ListOfChangedObjIds.Add( InternalItem.getID() );
				ListOfChangedObjNames.Add( GetIdentifyingName( true ) );

				// store old PtbFileName value
				if ( PtbFileNameValue != null ) {
					PdmObjAfterRevise.AddPwbInfoAttribute( _PdmSessionInfo.GetOldFileNamePwbAttr(), PtbFileNameValue );
				}

				result = ItemWithNewGeneration;

				//cover Structure cases
				if ( _PdmSessionInfo.UseNx() && IsPart() ) {
					PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, PdmObjAfterRevise, ref _Log );

					string PartRelationTypeName = _PdmSessionInfo.GetPartToCadDocRelation();
					string ErrorMsg = "";
					bool HasSucceded = TreeObj.Expand( PartRelationTypeName, true, "", ref ErrorMsg );
					string BomStructureRelationName = _PdmSessionInfo.GetArasBomRelationType();
					ErrorMsg = "";
					if ( TreeObj.Expand( BomStructureRelationName, true, "", ref ErrorMsg ) || HasSucceded ) {
						IEnumerable<PdmRelation> ExpandedPdmRelation = TreeObj.GetRelations();
						if ( ExpandedPdmRelation != null ) {
							foreach ( PdmRelation singlePdmRelationObj in ExpandedPdmRelation ) {
								_Log.WriteLine( "PdmObject.PerformAction (Revise): new Part CAD relation'" + singlePdmRelationObj.InternalItem.getID() + "'", true );
								ListOfChangedRelations.Add( singlePdmRelationObj );
								ListOfChangedRelIds.Add( singlePdmRelationObj.InternalItem.getID() );
							}
						}
					}
				}

				//NXVar
				if ( _PdmSessionInfo.UseNx() ) {
					// check if this is a family template
					string FilePdmClass = GetPdmClassInternal();
					if ( _PdmSessionInfo.IsFamilyTemplateType( FilePdmClass ) ) {
						// proceed with related/member CAD doc(s)

						string PromoteRelatedFamilyMemberItem = _PdmSessionInfo.PromoteRelatedFamilyMemberItem();
						if ( PromoteRelatedFamilyMemberItem == "member" || PromoteRelatedFamilyMemberItem == "both" ) {
							ProceedRelatedFamilyMembers( Action, false );
						}
					}
				}
			}

			// Holds the result for this item's own operation; related-document results go only
			// into the change lists.
			return result;
		}

		/// <summary>
		/// Expands the stored CAD document structure of this item with the configured relation
		/// class.
		/// </summary>
		public ICollection<PdmRelation> ExpandStoredDocStrucRels()
		{
			string RelationClass = GetSessionInfoObj().GetCadDocStructMainClass();

			return ExpandStoredDocStrucRels( RelationClass );
		}

		public ICollection<PdmRelation> ExpandStoredDocStrucRels( string RelationClass )
		{
			string RelationClassification = "";
			// For the document-structure class, the classification is taken from the configured
			// relation type; for other classes it stays empty.
			if ( RelationClass == GetSessionInfoObj().GetCadDocStructMainClass() ) {
				RelationClassification = _PdmNodeUtilObj.GetPdmSubClass( _PdmSessionInfo.GetDocStructRelationType() );
			}

			return ExpandStoredDocStrucRels( RelationClass, RelationClassification );
		}

		/// <summary>
		/// Expands the current relations of the given class and classification. A failed expansion
		/// is logged and the relations collected so far are returned.
		/// </summary>
		public ICollection<PdmRelation> ExpandStoredDocStrucRels( string RelationClass, string RelationClassification )
		{
			bool onlyCurrent = true;

			PdmTree TreeObj = new PdmTree( _Innovator, GetSessionInfoObj(), this, ref _Log );

			string ErrorMsg = "";

			if ( _ArasUtilObj.IsNullOrEmpty( RelationClassification ) && RelationClass == GetSessionInfoObj().GetCadDocStructMainClass() ) {
				RelationClassification = _PdmNodeUtilObj.GetPdmSubClass( _PdmSessionInfo.GetDocStructRelationType() );
			}

			string RelatedItemClass = "";
			if ( !( TreeObj.Expand( RelationClass, RelationClassification, onlyCurrent, "", RelatedItemClass, ref ErrorMsg, true ) ) ) {
				_Log.WriteLine( "PdmObject.ExpandStoredDocStrucRels -> " + ErrorMsg, true );
			}

			return TreeObj.GetRelations();
		}

		/// <summary>
		/// The change lists below are created on first read, so callers can always append to them
		/// or AddRange from them.
		/// </summary>
		public List<string> ListOfChangedObjIds
		{
			get
			{
				if ( _ListOfChangedObjIds == null ) {
					_ListOfChangedObjIds = new List<string>();
				}
				return _ListOfChangedObjIds;
			}
		}

		public List<string> ListOfChangedObjNames
		{
			get
			{
				if ( _ListOfChangedObjNames == null ) {
					_ListOfChangedObjNames = new List<string>();
				}
				return _ListOfChangedObjNames;
			}
		}

		public List<string> ListOfChangedRelIds
		{
			get
			{
				if ( _ListOfChangedRelIds == null ) {
					_ListOfChangedRelIds = new List<string>();
				}
				return _ListOfChangedRelIds;
			}
		}

		public List<PdmRelation> ListOfChangedRelations
		{
			get
			{
				if ( _ListOfChangedRelations == null ) {
					_ListOfChangedRelations = new List<PdmRelation>();
				}
				return _ListOfChangedRelations;
			}
		}

		public List<PdmObject> ListOfChangedItems
		{
			get
			{
				if ( _ListOfChangedItems == null ) {
					_ListOfChangedItems = new List<PdmObject>();
				}
				return _ListOfChangedItems;
			}
		}

		public List<PdmObject> ListOfDirectChildCadObjs
		{
			get
			{
				if ( _ListOfDirectChildCadObjs == null ) {
					_ListOfDirectChildCadObjs = new List<PdmObject>();
				}
				return _ListOfDirectChildCadObjs;
			}
			// The setter may replace or clear the list; a null value is replaced by a new empty
			// list on the next read.
			set { _ListOfDirectChildCadObjs = value; }
		}

		public List<string> ListOfMissingServerMethods
		{
			get
			{
				if ( _ListOfMissingServerMethods == null ) {
					_ListOfMissingServerMethods = new List<string>();
				}
				return _ListOfMissingServerMethods;
			}
		}

		public List<string> ListOfMissingSequences
		{
			get
			{
				if ( _ListOfMissingSequences == null ) {
					_ListOfMissingSequences = new List<string>();
				}
				return _ListOfMissingSequences;
			}
		}

		public void SetLoadData( Aras.IOM.Item LoadedItem, Aras.IOM.Item FileItem )
		{
			// The file item is set before the base load so that later GetFileItemOfPart calls
			// reuse it instead of expanding relations.
			InternalFileItemOfPart = FileItem;
			SetLoadData( LoadedItem );
		}

		#endregion

		#region private methods

		/// <summary>
		/// Creates the next generation of an item with "version", or with the configured revise
		/// method for Revise. For released items, the new generation's permission is reset to the
		/// configured default, using Super User rights. File copies for the new generation are made
		/// when the configuration asks for them.
		/// </summary>
		private Aras.IOM.Item CreateNewGeneration( PdmObject PdmObjWithOldGeneration, Action ActionToPerform )
		{
			bool IsReleased = PdmObjWithOldGeneration.IsReleased();

			// default method to revise an item with
			string ReviseMethod = "version";

			// check to see whether we should use a different method for revising an item
			if ( ActionToPerform == Action.Revise ) {
				string AliasReviseMethod = GetSessionInfoObj().ReviseWithMethod();
				if ( !ArasUtilObj.IsNullOrEmpty( AliasReviseMethod ) ) {
					ReviseMethod = AliasReviseMethod;
				}
			}

			Aras.IOM.Item ItemWithNewGeneration = ArasUtilObj.CreateNewGeneration( _Innovator, PdmObjWithOldGeneration.InternalItem, ReviseMethod );
			ArasUtilObj.CheckItem( ItemWithNewGeneration, "PdmObject.CreateNewGeneration -> ItemWithNewGeneration (1)" );

			if ( IsReleased ) {

				// We can't change some attributes of an item that is in a released state. We need to set them using the super user identity.

				Aras.IOM.Item PermissionItem = null;
				// Both checks run; an item that is both a CAD document and a part ends up with the
				// part permission.
				if ( PdmObjWithOldGeneration.IsCadDoc() ) {
					// permission id for CAD files
					PermissionItem = _PdmSessionInfo.GetCadDefaultPermissionItem();
				}
				if ( PdmObjWithOldGeneration.IsPart() ) {
					// permission id for parts
					PermissionItem = _PdmSessionInfo.GetPartDefaultPermissionItem();
				}
				if ( PermissionItem != null ) {
					_Log.WriteLine( "PdmObject.CreateNewGeneration -> DefaultPermissionItem:'" + PermissionItem.node.OuterXml + "'", true );

					// perform the update with the super user identity
					Aras.Server.Security.Identity superUserIdentityObj = Aras.Server.Security.Identity.GetByName( "Super User" );

					bool setIdentitiesHere = false;
					setIdentitiesHere = ArasUtilObj.GrantIdentity( _Innovator, superUserIdentityObj );

					try {
						// A lock status of 1 (locked by this user) allows "update"; otherwise
						// "edit" is used. version="0" stops this permission change from creating
						// yet another generation.
						string editOrUpdate = ( ItemWithNewGeneration.getLockStatus() == 1 ) ? "update" : "edit";

						Aras.IOM.Item request = _Innovator.newItem( ItemWithNewGeneration.getType(), editOrUpdate );
						request.setID( ItemWithNewGeneration.getID() );
						request.setAttribute( "version", "0" );  // do NOT create a new version

						// Set default permissions
						request.setPropertyItem( "permission_id", PermissionItem );
						ItemWithNewGeneration = request.apply();
						ArasUtilObj.CheckItem( ItemWithNewGeneration, "PdmObject.CreateNewGeneration -> ItemWithNewGeneration (2)" );

					}
					catch ( Exception ex ) {
						_Log.WriteLine( "PdmObject.CreateNewGeneration -> caught exception:'" + ex.Message + "'", true );
						_Log.WriteLine( ex.StackTrace, true );
						// After logging, the exception is rethrown; the finally block revokes the
						// identity only if this method granted it.
						throw;
					}
					finally {
						if ( setIdentitiesHere ) {
							ArasUtilObj.RevokeIdentity( _Innovator, superUserIdentityObj );  // Revoke the identity so that this session does not continue to have that identity.
						}
					}
				}
				else {
					_Log.WriteLine( "PdmObject.CreateNewGeneration -> CadDefaultPermissionId not found !", true );
				}
			}

			if ( GetSessionInfoObj().EnableFileCloneCreation() ) {
				// update related files of new generation in method
				UpdateFilesOfNewGeneration( ItemWithNewGeneration );
			}

			return ItemWithNewGeneration;
		}

		/// <summary>
		/// Calls the server method that clones the files of a new generation, passing the item id
		/// and type. With a revise-as identity, the call runs under that identity. Every failure,
		/// including a null or error result, is caught by the outer handler and only logged, so the
		/// new generation is kept even if its files were not cloned.
		/// </summary>
		private void UpdateFilesOfNewGeneration( Aras.IOM.Item ItemWithNewGeneration )
		{
			string MethodName = "PwbCloneFileForNewGeneration";
			try {
				Aras.IOM.Item NewGenerationItemUpdated = null;
				String ReviseAs = GetSessionInfoObj().ReviseAs();
				if ( ArasUtilObj.IsNullOrEmpty( ReviseAs ) ) {
					// execute as current user
					_Log.WriteLine( "UpdateFilesOfNewGeneration -> calling '" + MethodName + "'", true );
					try {
						NewGenerationItemUpdated = _Innovator.applyMethod( MethodName, "<ItemID>" + ItemWithNewGeneration.getID() + "</ItemID><ItemType>" + ItemWithNewGeneration.getType() + "</ItemType>" );
					}
					catch ( Exception ex ) {
						_Log.WriteLine( "UpdateFilesOfNewGeneration -> caught exception (2):'" + ex.Message + "'", true );
						_Log.WriteLine( ex.StackTrace, true );
						throw;
					}
				}
				else {
					// execute as user
					_Log.WriteLine( "UpdateFilesOfNewGeneration -> calling '" + MethodName + "' as '" + ReviseAs + "'", true );
					Aras.Server.Security.Identity ReviseAsIdentity = null;
					bool IdentityIsGranted = false;
					try {
						ReviseAsIdentity = Aras.Server.Security.Identity.GetByName( ReviseAs );

						IdentityIsGranted = ArasUtilObj.GrantIdentity( _Innovator, ReviseAsIdentity );
						NewGenerationItemUpdated = _Innovator.applyMethod( MethodName, "<ItemID>" + ItemWithNewGeneration.getID() + "</ItemID><ItemType>" + ItemWithNewGeneration.getType() + "</ItemType>" );
					}
					catch ( Exception ex ) {
						_Log.WriteLine( "UpdateFilesOfNewGeneration -> caught exception (1):'" + ex.Message + "'", true );
						_Log.WriteLine( ex.StackTrace, true );
						throw;
					}
					finally {
						if ( IdentityIsGranted && ReviseAsIdentity != null ) {
							ArasUtilObj.RevokeIdentity( _Innovator, ReviseAsIdentity );  // Revoke the identity so that this session does not continue to have that identity.
						}
					}

				}

				if ( NewGenerationItemUpdated == null ) {
					throw new PwbArasCommon.PwbException( "PdmObject.UpdateFilesOfNewGeneration -> NewGenerationItemUpdated == null", "" );
				}

				if ( NewGenerationItemUpdated.isError() ) {
					throw new PwbArasCommon.PwbException( NewGenerationItemUpdated.getErrorString(), "" );
				}
			}
			catch ( Exception ex ) {
				_Log.WriteLine( "PdmObject.UpdateFilesOfNewGeneration -> problem with method '" + MethodName + "' !", true );
				_Log.WriteLine( "PdmObject.UpdateFilesOfNewGeneration -> '" + ex.Message + "'", true );
				_Log.WriteLine( ex.StackTrace, true );
			}
		}

		/// <summary>
		/// Locks or unlocks the single item related to this CAD document through the
		/// part-to-CAD-document relation. Nothing happens unless the expansion finds exactly one
		/// object and one relation. Released items are skipped, and only successful lock or unlock
		/// results are recorded.
		/// </summary>
		public void LockUnlockRelatedPart( Aras.IOM.Item CadDocItem, bool IsLock )
		{
			ICollection<PdmObject> RelatedPdmObjs = null;
			ICollection<PdmRelation> RelatedPdmRel = null;

			PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, this, ref _Log );

			string PartRelationTypeName = _PdmSessionInfo.GetPartToCadDocRelation();
			string ErrorMsg = "";
			bool HasSucceded = TreeObj.Expand( PartRelationTypeName, false, "", ref ErrorMsg );
			if ( HasSucceded ) {

				RelatedPdmObjs = TreeObj.GetObjects();
				RelatedPdmRel = TreeObj.GetRelations();

				if ( RelatedPdmObjs.Count != 1 ) {
					_Log.WriteLine( "PdmObject.LockUnlockRelatedPart -> CadDocPdmObjects.Count == " + RelatedPdmObjs.Count + " != 1 -> returning", true );
					return;
				}

				if ( RelatedPdmRel.Count != 1 ) {
					_Log.WriteLine( "PdmObject.LockUnlockRelatedPart -> CadDocPdmRelations.Count == " + RelatedPdmRel.Count + " != 1 -> returning", true );
					return;
				}

				foreach ( PdmObject pdmObj in RelatedPdmObjs ) {
					if ( pdmObj.IsReleased() ) {
						continue;
					}

					Aras.IOM.Item CadDocItemAfter = null;
					if ( IsLock ) {
						CadDocItemAfter = pdmObj.BasicLock();
					}
					else {
						CadDocItemAfter = pdmObj.BasicUnlock();
					}

					if ( CadDocItemAfter != null && !( CadDocItemAfter.isError() ) ) {
						PdmObject CadDocPdmObjAfterRevise = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemAfter, ref _Log );
						ListOfChangedItems.Add( CadDocPdmObjAfterRevise );
						ListOfChangedObjIds.Add( pdmObj.InternalItem.getID() );
						ListOfChangedObjNames.Add( pdmObj.GetIdentifyingName( true ) );
					}
				}
			}
		}

		/// <summary>
		/// Passes an action from this family template to its members found through the family
		/// relation. With ProceedWithPartItem, a member with exactly one related item gets the full
		/// PerformAction on that item, and its changes are merged here. Otherwise the member file
		/// itself is promoted, purged, deleted, locked, unlocked or revised directly. If the
		/// related-item expansion succeeds but finds a number other than one, the member is left
		/// alone.
		/// </summary>
		public void ProceedRelatedFamilyMembers( Action Action, bool ProceedWithPartItem )
		{
			_Log.WriteLine( "PdmObject.ProceedRelatedFamilyMembers: for Action " + Action.ToString() + " family template " + this.GetIdentifyingName(), true );

			// proceed related family members
			PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, this, ref _Log );

			string FamilyRelationName = _PdmSessionInfo.GetFamilyRelation(); // "CAD Structure", "Family"
			string ErrorMsg = "";
			bool HasSucceded = TreeObj.Expand( FamilyRelationName, false, "", ref ErrorMsg );
			if ( HasSucceded ) {
				IDictionary<string, ExpandTarget> ExpandTargets = TreeObj.GetExpandTargets();
				if ( ExpandTargets.Count == 0 ) {
					_Log.WriteLine( "PdmObject.ProceedRelatedFamilyMembers -> ExpandTargets.Count == " + ExpandTargets.Count + " == 0 -> returning", true );
					return;
				}

				foreach ( PdmObject FamilyMemberFileObj in ExpandTargets.Values.Select( ExpandTarget => ExpandTarget.PdmObj ) ) {

					// deal with part structure => currently we know that families are a 1:1 relation
					bool HasSucceededPartExpand = false;
					PdmTree TraverseTreeObjFamilyMemberPart = null;

					if ( ProceedWithPartItem ) {
						TraverseTreeObjFamilyMemberPart = new PdmTree( _Innovator, _PdmSessionInfo, FamilyMemberFileObj, ref _Log );
						{
							string PartRelationTypeName = _PdmSessionInfo.GetPartToCadDocRelation();
							ErrorMsg = "";
							HasSucceededPartExpand = TraverseTreeObjFamilyMemberPart.Expand( PartRelationTypeName, false, "", ref ErrorMsg );
						}
					}

					if ( HasSucceededPartExpand && ProceedWithPartItem ) {
						IEnumerable<PdmObject> CadDocPdmObjects = null;
						CadDocPdmObjects = TraverseTreeObjFamilyMemberPart.GetObjects();

						if ( CadDocPdmObjects != null && CadDocPdmObjects.Count() == 1 ) {
							foreach ( PdmObject curCadDocPdmObj in CadDocPdmObjects ) {

								Aras.IOM.Item ItemWithNewGeneration = curCadDocPdmObj.PerformAction( Action );

								if ( ItemWithNewGeneration != null && !ItemWithNewGeneration.isError() ) {

									// re-prepare Xml for PdmObject
									if ( Action.Equals( Action.Revise ) || Action.Equals( Action.CreateNewGeneration ) ) {
										// After a revise, the part objects among the merged
										// results rebuild their XML so their PWB info reflects the
										// new generation.
										foreach ( PdmObject pdmObj in curCadDocPdmObj.ListOfChangedItems.Where( pdmObj => pdmObj.IsPart() == true ) ) {
											pdmObj.PrepareXml();
										}
									}
									ListOfChangedItems.AddRange( curCadDocPdmObj.ListOfChangedItems );
									ListOfChangedObjIds.AddRange( curCadDocPdmObj.ListOfChangedObjIds );
									ListOfChangedObjNames.AddRange( curCadDocPdmObj.ListOfChangedObjNames );
								}
							}
						}
					}
					else {
						PdmObject CadDocPdmObjOfFilter = null;
						Aras.IOM.Item CadDocItemOfFilter = null;

						if ( Action.Equals( Action.Promote ) ) {
							Aras.IOM.Item PromotedItem;
							CadDocItemOfFilter = PromoteItemInternal( FamilyMemberFileObj, out PromotedItem );
							if ( CadDocItemOfFilter != null && !( CadDocItemOfFilter.isError() ) ) {
								ArasUtilObj.CheckItem( PromotedItem );
								CadDocPdmObjOfFilter = new PdmObject( _Innovator, _PdmSessionInfo, ref PromotedItem, ref _Log );
							}
						}
						else if ( Action.Equals( Action.Purge ) ) {
							CadDocItemOfFilter = PurgeItemInternal( _Innovator, FamilyMemberFileObj.InternalItem.getType(), FamilyMemberFileObj.InternalItem.getID(), true );
						}
						else if ( Action.Equals( Action.Delete ) ) {
							CadDocItemOfFilter = DeleteItemInternal( _Innovator, FamilyMemberFileObj.GetPdmMainClass(), FamilyMemberFileObj.GetPdmAttrVal( "id" ), true );
						} else if ( Action.Equals( Action.Lock ) ) {

							// only handle current items
							if ( FamilyMemberFileObj.GetPdmAttrVal( "is_current" ).Equals( "1" ) ) {

								if ( FamilyMemberFileObj.IsReleased() ) {
									continue;
								}

								CadDocItemOfFilter = FamilyMemberFileObj.BasicLock();

								if ( CadDocItemOfFilter != null && !( CadDocItemOfFilter.isError() ) ) {
									CadDocPdmObjOfFilter = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemOfFilter, ref _Log );
								}
							}

						}
						else if ( Action.Equals( Action.Unlock ) ) {
							// only handle current items
							if ( FamilyMemberFileObj.GetPdmAttrVal( "is_current" ).Equals( "1" ) ) {

								if ( FamilyMemberFileObj.IsReleased() ) {
									continue;
								}

								if ( FamilyMemberFileObj.IsCadDoc() && _PdmSessionInfo.FlexibleItemInfoIsSwitchedOn() ) {
									// The template's claimed-new-generation flag is copied to the
									// CAD member before unlocking, so both carry the same value.
									bool IsClaimedAsNextGenAlready = InternalItem.getProperty( _PdmSessionInfo.GetClaimedIsNewGenAttr() ).Equals( "1" );
									_ArasUtilObj.SetClaimedIsNewGenAttr( FamilyMemberFileObj.InternalItem, IsClaimedAsNextGenAlready );
								}

								CadDocItemOfFilter = FamilyMemberFileObj.BasicUnlock();

								if ( CadDocItemOfFilter != null && !( CadDocItemOfFilter.isError() ) ) {
									CadDocPdmObjOfFilter = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemOfFilter, ref _Log );
								}
							}
						}
						else if ( Action.Equals( Action.Revise ) ) {

							// keep old CAD doc's PtbFileName in case RevisionIsIdentifyingAttribute is enabled
							String PtbFileNameValue = null;
							// The old file name is kept only when this template is a CAD document
							// and the revision is part of the identifying name.
							if ( _PdmSessionInfo.RevisionIsIdentifyingAttribute() && IsCadDoc() ) {
								PtbFileNameValue = FamilyMemberFileObj.GetPwbInfoAttributeValue( _PdmSessionInfo.GetFileNamePwbAttr() ).Key;
							}

							CadDocItemOfFilter = CreateNewGeneration( FamilyMemberFileObj, Action );
							// CheckItem throws if the member's new generation failed, so the error
							// reaches the caller of this method.
							ArasUtilObj.CheckItem( CadDocItemOfFilter );
							ArasUtilObj.UpdateNewestGenerationOfItem( _Innovator, CadDocItemOfFilter );

							CadDocPdmObjOfFilter = new PdmObject( _Innovator, _PdmSessionInfo, ref CadDocItemOfFilter, ref _Log );

							if ( PtbFileNameValue != null ) {
								CadDocPdmObjOfFilter.AddPwbInfoAttribute( _PdmSessionInfo.GetOldFileNamePwbAttr(), PtbFileNameValue );
							}

							CadDocPdmObjOfFilter.PrepareXml();
						}
						// Every member object that came out of a successful action is flagged as a
						// family part for the client.
						if ( CadDocPdmObjOfFilter != null ) {
							// mark as family part
							CadDocPdmObjOfFilter.SetFamilyPartInfoFlag( true );

							// list of changed objects for cad tool
							ListOfChangedItems.Add( CadDocPdmObjOfFilter );

						}
						if ( CadDocItemOfFilter != null && !( CadDocItemOfFilter.isError() ) ) {
							ListOfChangedObjIds.Add( FamilyMemberFileObj.InternalItem.getID() );
							ListOfChangedObjNames.Add( FamilyMemberFileObj.GetIdentifyingName( true ) );
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-links family members to a revised family template. A part uses its first remembered
		/// template document. The revised template is found in ListOfChangedItems by equal name and
		/// class but a different id. Each family relation whose member is a locked changed item
		/// with the same id gets a new "CAD Structure" relation to the revised template, and then
		/// the old relation is deleted.
		/// </summary>
		public void UpdateFamilyRelations()
		{
			PdmObject CadDocToUpdate = this;

			if ( this.IsPart() && ListOfDirectChildCadObjs.Count > 0 && ListOfDirectChildCadObjs[ 0 ].IsFamilyTemplate() ) {
				CadDocToUpdate = ListOfDirectChildCadObjs[ 0 ];
			}

			if ( CadDocToUpdate.IsFamilyTemplate() ) {

				PdmObject revisedCadDoc = ListOfChangedItems.Find( pdmObj =>
					pdmObj.GetIdentifyingName().Equals( CadDocToUpdate.GetIdentifyingName() )
					&& pdmObj.GetPdmClass().Equals( CadDocToUpdate.GetPdmClass() )
					&& !pdmObj.GetPdmAttrVal( "id" ).Equals( CadDocToUpdate.GetPdmAttrVal( "id" ) )
				);

				if ( revisedCadDoc != null ) {
					ICollection<PdmObject> FamilyMemberPdmObjects = null;
					ICollection<PdmRelation> FamilyPdmRelations = null;

					PdmTree TreeObj = new PdmTree( _Innovator, _PdmSessionInfo, CadDocToUpdate, ref _Log );

					string FamilyRelationName = _PdmSessionInfo.GetFamilyRelation(); // "CAD Structure", "Family"
					string ErrorMsg = "";
					bool HasSucceded = TreeObj.Expand( FamilyRelationName, false, "", ref ErrorMsg );
					if ( HasSucceded ) {
						FamilyMemberPdmObjects = TreeObj.GetObjects();
						FamilyPdmRelations = TreeObj.GetRelations();

						if ( FamilyMemberPdmObjects.Count == 0 ) {
							_Log.WriteLine( "PdmObject.UpdateFamilyRelations -> FamilyMemberPdmObjects.Count == " + FamilyMemberPdmObjects.Count + " == 0 -> returning", true );
							return;
						}

						if ( FamilyPdmRelations.Count == 0 ) {
							_Log.WriteLine( "PdmObject.UpdateFamilyRelations -> FamilyPdmRelations.Count == " + FamilyPdmRelations.Count + " == 1 -> returning", true );
							return;
						}

						foreach ( PdmRelation singleFamilyPdmRelation in FamilyPdmRelations ) {
							if ( singleFamilyPdmRelation != null ) {

								PdmObject TargetFamilyMemberObj = singleFamilyPdmRelation.GetTargetPdmObject();

								IDictionary<string, string> FamilyAttrDictionaray = new Dictionary<string, string>();
								// The family relation name is also used as the classification
								// value of the new relation.
								FamilyAttrDictionaray.Add( "classification", FamilyRelationName );

								PdmObject CurrentFamilyMemberItem = ListOfChangedItems.Find( pdmObj =>
									pdmObj.GetIdentifyingName().Equals( TargetFamilyMemberObj.GetIdentifyingName() )
									&& pdmObj.GetPdmClass().Equals( TargetFamilyMemberObj.GetPdmClass() )
									&& pdmObj.IsLockedByUser()
								);

								// the locked item is the current item to update
								if ( CurrentFamilyMemberItem != null && CurrentFamilyMemberItem.GetPdmAttrVal( "id" ).Equals( TargetFamilyMemberObj.GetPdmAttrVal( "id" ) ) ) {
									_Log.WriteLine( "PdmObject.UpdateFamilyRelations -> update family relations to current item :" + revisedCadDoc.FilenameOfCad, true );

									Aras.IOM.Item CreatedItem = TargetFamilyMemberObj.CreateRelation( revisedCadDoc.InternalItem, "CAD Structure", FamilyAttrDictionaray, ArasUtil.Versioning.True, null, null, null );
									PdmRelation CreatedPdmRelation = new PdmRelation( _Innovator, _PdmSessionInfo, TargetFamilyMemberObj, CreatedItem, revisedCadDoc, true, ref _Log );
									ListOfChangedRelations.Add( CreatedPdmRelation );
									ListOfChangedRelIds.Add( CreatedPdmRelation.InternalItem.getID() );

									TargetFamilyMemberObj.DeleteRelation( singleFamilyPdmRelation.GetPdmAttrVal( "id" ), "CAD Structure", ArasUtil.Versioning.Ignore );
								}
							}
						}
					}
				}
			}
		}

		public void SetDataForPostProcNewItem( string CreatedFromId, string Orig3DGeoIds, bool IncludePart, bool IncludeDrawing )
		{
			_CreatedFromId = CreatedFromId;
			_Orig3DGeoIds = Orig3DGeoIds;
			_IncludePart = IncludePart;
			_IncludeDrawing = IncludeDrawing;

			_DataForPostProcNewItemIsSet = true;
		}

		/// <summary>
		/// Returns whether SetDataForPostProcNewItem was called; the out values are the defaults
		/// (null/false) if it was not.
		/// </summary>
		public bool GetDataForPostProcNewItem( out string CreatedFromId, out string Orig3DGeoIds, out bool IncludePart, out bool IncludeDrawing )
		{
			CreatedFromId = _CreatedFromId;
			Orig3DGeoIds = _Orig3DGeoIds;
			IncludePart = _IncludePart;
			IncludeDrawing = _IncludeDrawing;

			return _DataForPostProcNewItemIsSet;
		}

		/// <summary>
		/// Deletes an item and, when asked, the files of all its generations. File ids are
		/// collected before deleting because the item can no longer be read afterwards. HashSets
		/// keep each thumbnail and design-table id once. Files are deleted only after the item
		/// itself was deleted without error, under the configured identity, and each file failure
		/// becomes a warning instead of an error.
		/// </summary>
		private Aras.IOM.Item DeleteItemInternal( Aras.IOM.Innovator InnovatorObj, string PdmClass, string Obid, bool DeleteRelatedFileObject )
		{
			HashSet<string> ThumbnailLinks = new HashSet<string>();
			HashSet<string> DesignTableFileIds = new HashSet<string>();
			IList<Aras.IOM.Item> FileItems = new List<Aras.IOM.Item>();
			IList<Aras.IOM.Item> DerivedFileItems = new List<Aras.IOM.Item>();
			if ( DeleteRelatedFileObject ) {

				Aras.IOM.Item CadDocItem = InnovatorObj.getItemById( PdmClass, Obid );
				ArasUtilObj.CheckItem( CadDocItem, "Object of type '" + PdmClass + "' does not exist." );

				string AmlString;
				// All generations sharing the item's config_id are read, so files of older
				// generations are removed too.
				Aras.IOM.Item GenerationsItem = ArasUtilObj.GetAllGenerationsOfItem( _Innovator, CadDocItem, "config_id", out AmlString );

				_Log.WriteLine( "PdmObject.DeleteItemInternal -> AmlString:", true );
				_Log.WriteLine( AmlString, true );

				_Log.WriteLine( "PdmObject.DeleteItemInternal -> generations.getItemCount():" + GenerationsItem.getItemCount(), true );
				for ( int j = 0; j < GenerationsItem.getItemCount(); j++ ) {
					Aras.IOM.Item currItem = GenerationsItem.getItemByIndex( j );

					if ( currItem != null ) {
						// Native and derived files are collected for every type except the
						// configured document type, which instead contributes its design-table
						// file.
						if ( !PdmClass.Equals( _PdmSessionInfo.GetDocumentObjectType() ) ) {
							// this is a native CAD doc(ument)
							Aras.IOM.Item currFileItem = ArasUtilObj.GetFileOfCadDoc( InnovatorObj, currItem );
							if ( currFileItem != null ) {
								FileItems.Add( currFileItem );

								// derived file
								Aras.IOM.Item currDerivedFileItem = ArasUtilObj.GetDerivedFileOfCadDoc( currItem );
								// Null derived files are allowed in the list and skipped in the
								// delete loop.
								DerivedFileItems.Add( currDerivedFileItem ); // null is allowed
							}
							else {
								_Log.WriteLine( "PdmObject.DeleteItemInternal -> fileItem == null !", true );
							}
						}

						// we want to remove the thumbnail file too.
						string ThumbnailLink = ArasUtilObj.GetThumbnailFileId( currItem );
						if ( ThumbnailLink != null ) {
							ThumbnailLinks.Add( ThumbnailLink );
						}
						else {
							_Log.WriteLine( "PdmObject.DeleteItemInternal -> ThumbnailLink (" + j + ") == null !", true );
						}
						if ( PdmClass.Equals( _PdmSessionInfo.GetDocumentObjectType() ) ) {
							// this is a table

							try {
								Aras.IOM.Item DesignTableFileItem = ArasUtilObj.GetFileOfCadDoc( InnovatorObj, currItem );
								if ( DesignTableFileItem != null ) {
									DesignTableFileIds.Add( DesignTableFileItem.getID() );
								}
								else {
									_Log.WriteLine( "PdmObject.DeleteItemInternal -> DesignTableFile == null !", true );
								}
							}
							catch ( Exception ex ) {
								_Log.WriteLine( "PdmObject.DeleteItemInternal -> caught exception:'" + ex.Message + "' !", true );
							}
						}
					}
					else {
						_Log.WriteLine( "PdmObject.DeleteItemInternal -> GenerationItem (" + j + ") == null !", true );
					}
				}
			}

			Aras.IOM.Item returnItem = ArasUtilObj.DeleteItem( InnovatorObj, PdmClass, Obid );

			if ( returnItem != null && !returnItem.isError() ) {
				// has been deleted
				string DelRelFilesAs = GetSessionInfoObj().DeleteRelatedFilesAs();
				_Log.WriteLine( "PdmObject.DeleteItemInternal -> deleting related files as '" + DelRelFilesAs + "'", true );

				foreach ( var currFileItem in FileItems ) {
					if ( currFileItem != null ) {
						try {
							ArasUtilObj.DeleteItem( InnovatorObj, currFileItem.getType(), currFileItem.getID(), DelRelFilesAs );

						}
						catch ( Exception ex ) {
							_Log.WriteLine( "PdmObject.DeleteItemInternal -> could not delete native file '" + currFileItem.getType() + "'/'" + currFileItem.getID() + "'", true );
							UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete related native file. " + ex.Message, MessageType.Warning ) );
						}
					}
				}

				foreach ( var currFileItem in DerivedFileItems ) {
					if ( currFileItem != null ) {
						try {
							ArasUtilObj.DeleteItem( InnovatorObj, currFileItem.getType(), currFileItem.getID(), DelRelFilesAs );
						}
						catch ( Exception ex ) {
							_Log.WriteLine( "PdmObject.DeleteItemInternal -> could not delete derived file '" + currFileItem.getType() + "'/'" + currFileItem.getID() + "'", true );
							UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete related derived file. " + ex.Message, MessageType.Warning ) );
						}
					}
				}

				foreach ( var currThumbnailLink in ThumbnailLinks ) {
					if ( !ArasUtilObj.IsNullOrEmpty( currThumbnailLink ) ) {
						try {
							ArasUtilObj.DeleteItem( InnovatorObj, "File", currThumbnailLink, DelRelFilesAs );
						}
						catch ( Exception ex ) {
							_Log.WriteLine( "PdmObject.DeleteItemInternal -> could not delete thumbnail file 'File'/'" + currThumbnailLink + "'", true );
							UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete related thumbnail file. " + ex.Message, MessageType.Warning ) );
						}
					}
				}

				foreach ( var currDesignTableFileId in DesignTableFileIds ) {
					if ( !ArasUtilObj.IsNullOrEmpty( currDesignTableFileId ) ) {
						try {
							ArasUtilObj.DeleteItem( InnovatorObj, "File", currDesignTableFileId, DelRelFilesAs );
						}
						catch ( Exception ex ) {
							_Log.WriteLine( "PdmObject.DeleteItemInternal -> could not delete design table file 'File'/'" + currDesignTableFileId + "'", true );
							UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete related design table file. " + ex.Message, MessageType.Warning ) );
						}
					}
				}
			}

			return returnItem;
		}

		/// <summary>
		/// Purges one item and, when asked, its native file and thumbnail. The file is kept when a
		/// released or superseded item still references it and this item is not released. The file
		/// purge is attempted after the item purge, whatever the item result was, and a file
		/// failure becomes an information message.
		/// </summary>
		private Aras.IOM.Item PurgeItemInternal( Aras.IOM.Innovator InnovatorObj, string PdmClass, string Obid, bool DeleteRelatedFileObject )
		{
			string ThumbnailLink = string.Empty;
			Aras.IOM.Item nativeFileItem = null;

			if ( DeleteRelatedFileObject ) {
				Aras.IOM.Item CadDocItem = InnovatorObj.getItemById( PdmClass, Obid );
				ArasUtilObj.CheckItem( CadDocItem );

				Aras.IOM.Item CadFileItem = ArasUtilObj.GetFileOfCadDoc( InnovatorObj, CadDocItem );
				if ( CadFileItem != null ) {

					bool FileIsReferencedByReleasedCAD = IsReferencedByReleasedOrSupersededObj( CadDocItem.getType(), CadFileItem.getID() );

					_Log.WriteLine( "PdmObject.PurgeItemInternal -> FileIsReferencedByReleasedCAD '" + FileIsReferencedByReleasedCAD + "'", true );

					if ( FileIsReferencedByReleasedCAD && !IsReleased() ) {
						// keep the native file, it is still referenced by a released or superseded item
					}
					else {
						nativeFileItem = CadFileItem;
						ThumbnailLink = ArasUtilObj.GetThumbnailLink( CadDocItem );
					}
				}
			}

			Aras.IOM.Item RetItem = ArasUtilObj.SimpleAction( InnovatorObj, PdmClass, Obid, "purge" );

			if ( nativeFileItem != null ) {
				try {
					ArasUtilObj.SimpleAction( InnovatorObj, nativeFileItem.getType(), nativeFileItem.getID(), "purge" );
				}
				catch ( Exception ex ) {
					_Log.WriteLine( "PdmObject.PurgeItemInternal -> purging file failed ('" + ex.Message + "')", true );
					_Log.WriteLine( ex.StackTrace, true );

					UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete CAD file (" + ex.Message + ")", MessageType.Information ) );
				}
			}

			// The thumbnail id is the link text after its first 17 characters, and only longer
			// links are used. For example, a 20-character link leaves the last 3 characters.
			if ( RetItem != null && !( RetItem.isError() ) && !( ArasUtilObj.IsNullOrEmpty( ThumbnailLink ) ) && ThumbnailLink.Length > 17 ) {
				string ThumbnailId = ThumbnailLink.Substring( 17 );
				try {
					ArasUtilObj.SimpleAction( InnovatorObj, "File", ThumbnailId, "purge" );
				}
				catch ( Exception ex ) {
					_Log.WriteLine( "PdmObject.PurgeItemInternal -> purging thumbnail file failed ('" + ex.Message + "')", true );
					_Log.WriteLine( ex.StackTrace, true );
					UserMessages.Add( new UserMessage( GetIdentifyingName() + ": Could not delete thumbnail file (" + ex.Message + ")", MessageType.Information ) );
				}
			}

			return RetItem;
		}

		/// <summary>
		/// Promotes an item one step using the lifecycle map, which maps each current state to its
		/// next state; the map is chosen by type, with the general map as fallback. Example: map
		/// {Preliminary: In Review} and state Preliminary promote to In Review. A state outside the
		/// map yields an error item and a null PromotedItem. After a successful promote, the item
		/// is re-read by id so the caller gets the updated state.
		/// </summary>
		private Aras.IOM.Item PromoteItemInternal( PdmObject PdmObjToBePromoted, out Aras.IOM.Item PromotedItem )
		{
			Dictionary<string, string> LifeCycleStates = null;

			if ( PdmObjToBePromoted.IsPart() ) {
				_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "Part" );
			}
			else if ( PdmObjToBePromoted.IsCadDoc() ) {
				_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "CAD" );
			}

			if ( LifeCycleStates == null || LifeCycleStates.Count == 0 ) {
				_PdmSessionInfo.GetLifecycleStatesForPromote( out LifeCycleStates, "" );
			}

			string ItemIdentifyingName = PdmObjToBePromoted.GetIdentifyingName( true );

			Aras.IOM.Item result = null;
			string LifecycleState = PdmObjToBePromoted.GetPdmAttrVal( "state" );

			if ( !( LifeCycleStates.ContainsKey( LifecycleState ) ) ) {
				// Item is already promoted / not in a allowed life cycle state for this promote operation
				_Log.WriteLine( "PdmObject.PromoteItemInternal -> can not promote object '" + ItemIdentifyingName + "' (lifecycle state is '" + LifecycleState + "').", true );
				result = _Innovator.newError( ItemIdentifyingName + " can not be promoted from life cycle state '" + LifecycleState + "'." );
				PromotedItem = null;
				return result;
			}

			string NextState = LifeCycleStates[ LifecycleState ];

			string Comments = "";

			Aras.IOM.Item getMaxRevision = PdmObjToBePromoted.InternalItem;

			result = getMaxRevision.promote( NextState, Comments );
			ArasUtilObj.CheckItem( result );

			PromotedItem = _Innovator.getItemById( getMaxRevision.getType(), getMaxRevision.getID() );
			ArasUtilObj.CheckItem( PromotedItem, "Object of type '" + getMaxRevision.getType() + "' does not exist." );

			return result;
		}

		/// <summary>
		/// Reads the property label from the server with an AML query. Both values are XML-escaped
		/// before they go into the query. If the query fails or the label is empty, the name passed
		/// in is returned.
		/// </summary>
		private string GetPropertyDisplayName( string PdmType, string PropertyName )
		{
			string Name = GetSessionInfoObj().GetMappedAttrName( PropertyName );
			string AMLCMD = String.Format( @"
<AML><Item type=""Property"" action=""get"" select=""keyed_name,label"">
		<source_id>
			<Item type=""ItemType"" action=""get"" select=""keyed_name,label""><keyed_name condition=""eq"">{0}</keyed_name></Item>
		</source_id><name condition=""eq"">{1}</name>
</Item></AML>", System.Security.SecurityElement.Escape( PdmType ), System.Security.SecurityElement.Escape( Name ) );

			Aras.IOM.Item results = _Innovator.applyAML( AMLCMD );
			if ( results == null || results.isError() ) {
				return PropertyName;
			}

			String DisplayName = results.getItemByIndex( 0 ).getProperty( "label" );
			if ( DisplayName != null && DisplayName.Length > 0 ) {
				return DisplayName;
			}

			// property name not found, return internal attribute name
			return PropertyName;
		}

		/// <summary>
		/// Checks whether any item of RefererType that is released or no longer current still
		/// points at TargetID. It checks the native file property and, when PDF or 3D XML is
		/// enabled, the viewable file property. An error with code "0" counts as "nothing found";
		/// any other result, including other errors, counts as found. Query exceptions are logged
		/// and the next property is tried.
		/// </summary>
		public bool IsReferencedByReleasedOrSupersededObj( string RefererType, string TargetID )
		{
			IList<string> referenceProperties = new List<string>();
			referenceProperties.Add( _PdmSessionInfo.GetNativeFileAttribute() );
			if ( _PdmSessionInfo.IsPdfFormatEnabled() || _PdmSessionInfo.Is3DXmlFormatEnabled() ) {
				referenceProperties.Add( _PdmSessionInfo.GetViewableFileAttribute() );
			}

			foreach ( var referenceProp in referenceProperties ) {
				try {
					Aras.IOM.Item request = _Innovator.newItem( RefererType, "get" );
					request.setProperty( referenceProp, TargetID );
					Aras.IOM.Item orItem = request.newOR();
					orItem.setProperty( "is_released", "1" );
					orItem.setProperty( "is_current", "0" );
					request.setProperty( "generation", "0" );
					request.setPropertyCondition( "generation", "is not" );
					Aras.IOM.Item FilesItem = request.apply();

					if ( FilesItem == null || ( FilesItem.isError() && FilesItem.getErrorCode() == "0" ) ) {
						continue; // no item found through this property
					}
					else {
						return true; // item found
					}
				}
				catch ( Exception ex ) {
					_Log.WriteLine( "PdmObject.IsReferencedByReleasedObj -> caught exception:'" + ex.Message + "'", true );
				}
			}

			return false;
		}

		/// <summary>
		/// Set together with RelatedPartItem, this lets a caller fill the cache so
		/// GetPartItemOfFile(false) returns that item without expanding relations.
		/// </summary>
		public bool IsRelatedPartItemFeched
		{
			set { _IsRelatedPartItemFeched = value; }
		}

		public Aras.IOM.Item RelatedPartItem
		{
			get { return _RelatedPartItem; }
			set { _RelatedPartItem = value; }
		}

		public IDictionary<string, PdmRelation> AsSavedInstancesOfNewGeneration
		{
			get { return _AsSavedInstancesOfNewGeneration; }
		}

		public bool IsNonBomInBomCad
		{
			get { return _IsNonBomInBomCad; }
			// Assignments on items that are not CAD file types are ignored, so only CAD documents
			// can be marked as non-BOM in a BOM context.
			set
			{
				String PdmMainClass = GetPdmMainClass();
				if ( GetSessionInfoObj().IsCadFileType( PdmMainClass ) ) {
					_IsNonBomInBomCad = value;
				}
			}
		}
		#endregion

		/// <summary>
		/// Objects keep the edit decision made by the base class unchanged.
		/// </summary>
		protected override bool CheckEditAllowedInContext( bool IsEditAllowed )
		{
			return IsEditAllowed;
		}
	} //end class

	#endregion
}
