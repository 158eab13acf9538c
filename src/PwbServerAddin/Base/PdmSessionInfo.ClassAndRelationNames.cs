/*
 * Reads configuration settings for the server add-in from the string map held in
 * _SessionInfoDataObj.SessionInfoHashtable and turns them into typed answers: flags, numbers,
 * class and relation names, and parsed lists. Most getters read one fixed key. Others first call a
 * helper that returns the key name and then read the value stored under that key. Several settings
 * pack values into '|'-separated strings, which are split and checked for an exact part count
 * before use. Promote state maps and the revision-is-identifying flag are built on first request
 * and then reused. Logging goes through WriteLine, which filters by trace level. Item lookups by
 * id go through a cache shared in _SessionInfoDataObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Aras.IOM;
using Aras.Server.Core;

using PwbArasCommon;

namespace PwbServerAddin.Base
{
	internal partial class PdmSessionInfo
	{
		// ---------------
		// advanced option
		// ---------------
		
		public bool IsPreLoadPdmNodeData()
		{
			string PreLoadPdmNodeDataStr = _SessionInfoDataObj.SessionInfoHashtable["PreLoadPdmNodeData"];
			// The raw string goes to ParseBoolean with false as the second argument, the same
			// pattern the other boolean settings in this class follow.
			return _ArasUtilObj.ParseBoolean(PreLoadPdmNodeDataStr, false);
		}

		public bool IsPreFetchPartsForCADAttributeMapping()
		{
			string PreFetchPartsForCADAttributeMappingStr = _SessionInfoDataObj.SessionInfoHashtable["PreFetchPartsForCADAttributeMapping"];
			return _ArasUtilObj.ParseBoolean(PreFetchPartsForCADAttributeMappingStr, false);
		}

		public int GetMultiExpandChunkSize()
		{
			// int.Parse is used directly, so the stored value must be a valid integer string;
			// there is no fallback value here, unlike MaxQueryResults.
			return int.Parse(_SessionInfoDataObj.SessionInfoHashtable["MultiExpandChunkSize"]);
		}

		public int GetMaxPartCadExpandSize()
		{
			// Like GetMultiExpandChunkSize, a non-numeric or out-of-range value makes int.Parse
			// throw to the caller.
			return int.Parse(_SessionInfoDataObj.SessionInfoHashtable["MaxPartCadExpandSize"]);
		}

		// -------------------------------------
		// attribute 'TemplateAttribute' (PDM Connector)
		// -------------------------------------
		
		public void GetTemplateAttributeInfo(out string TemplateAttributeName, 
		                                     out string TemplateAttributeValue)
		{
			// The "TemplateAttribute" setting holds a name and a value in one string, such as
			// "attr|val", which GetTwoAttrValues splits into the two out parameters.
			GetTwoAttrValues("TemplateAttribute", out TemplateAttributeName, out TemplateAttributeValue);
		}
		

		/// <summary>
		/// Splits a stored '|'-separated setting into exactly two parts. Example: "Kind|Template"
		/// gives "Kind" and "Template". "A|B|C" (3 parts) and a value with no '|' (1 part) both
		/// throw PwbException, so neither out parameter is assigned in those cases.
		/// </summary>
		private void GetTwoAttrValues(string      SessionHtKeyStr,
		                              out string  SessionHtVal1,
		                              out string  SessionHtVal2)
		{
			string  SessionHtValString = _SessionInfoDataObj.SessionInfoHashtable[SessionHtKeyStr];
			string[] SessionHtValArray = SessionHtValString.Split('|');
			
			// The exact count of 2 also rejects empty parts only if they change the count; "A|"
			// still yields "A" and an empty second value.
			if (SessionHtValArray.Length != 2)
			{
				// do not hide error !
				throw new PwbException("PdmSessionInfo.GetTwoAttrValues -> "+
				                       "SessionHtValArray.Length == " + SessionHtValArray.Length.ToString() + " != 2 !", "");
			}
			
			SessionHtVal1 = SessionHtValArray[0];
			SessionHtVal2 = SessionHtValArray[1];
		}
		
		// NEU : 272-242
		public string GetPwbConfigItemName()
		{
			// The key is not a literal here but the PwbConfigurationItemNameStr member, so the
			// stored entry name follows that member's value.
			return _SessionInfoDataObj.SessionInfoHashtable[PwbConfigurationItemNameStr];
		}

		// -------------------------------------
		// attribute 'PartToCadDocRelation' (Generic Setttings)
		// -------------------------------------
		
		public string GetPartToCadDocRelation()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PwbPartToCadDocRelation"];
		}
		
		
		public string GetPartToCadDocInstanceRel()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PwbPartToCadDocInstanceRelation"];
		}
		

		// ------------------------------
		// Attribut 'FamilyRelation' 
		// ------------------------------
		public string GetFamilyRelation()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PwbFamilyRelation"];
		}
		

		// -------------------------------------
		// attribute 'PdmFileClass' (Windchill)
		// -------------------------------------
		
		/*
		 * Executed on the PDM
		 */
		public bool IsCadDoc(string PdmMainClass)
		{
			// String.Equals is an ordinal, case-sensitive comparison, so "CAD" and "cad" do not
			// match.
			if (GetCadFileType().Equals(PdmMainClass))
				return true;
			else
				return false;
		}
		

		public string GetCadFileType()
		{
			// Two-step lookup: GetFileTypeAttr() supplies the key name, and the value under that
			// key is the class name that marks CAD documents (compared in IsCadDoc and
			// GetStdPartAttr).
			return _SessionInfoDataObj.SessionInfoHashtable[GetFileTypeAttr()];
		}
		
		
		// 288-15 Sharepoint CMI Archive
		public bool IsCMIArchiveType(string PdmMainClass, string PdmSubClass)
		{
			// Builds a path-like string from the two classes. For example, main "Doc" and sub
			// "Arch" give "/Doc/Arch", which must equal the stored "CMIArchiveType" value exactly.
			string fileType = "/"+PdmMainClass+"/"+PdmSubClass;
			string cmiArhiveType = _SessionInfoDataObj.SessionInfoHashtable["CMIArchiveType"];
			return fileType.Equals(cmiArhiveType);
		}
		
		// -------------------------------------
		// attributes used for bom instance objects
		// -------------------------------------
		
		public string GetBomInstTrafoAttr()
		{
			// Each bom-instance getter in this group uses the same indirection: a helper returns
			// the key name, and the returned value is the attribute name configured under it.
			return _SessionInfoDataObj.SessionInfoHashtable[GetEnvBomInstTrafoAttr()];
		}
		
		public string GetBomInstNameAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetBomInstNameAttribute()];
		}
		
		public string GetBomInstDescAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetBomInstDescriptionAttr()];
		}
		
		public string GetBomInstActivateAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetBomInstActivateBomAttr()];
		}
		

		// -------------------------------
		// attributes for the document structure instance object
		// -------------------------------

		// 272-262
		public string GetDocStructTrafoAttr()
		{
			// Same two-step lookup as the bom-instance getters, using the document-structure key
			// helpers.
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructEnvTrafoAttr()];
		}

		public string GetDocStructInstanceNameAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructEnvInstanceNameAttr()];
		}

		public string GetDocStructInstanceDescAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructInstanceDescriptionAttr()];
		}
		
		// -------------------------------
		// Attribute für Environment Cad Document Instance Objekte
		// -------------------------------
		
		public string GetCadInstTrafoAttr()
		{
			// CAD-instance attributes also resolve their key through a helper first, except
			// GetCadInst2DProductRelIdAttr below, which reads the fixed key "Inst2DProdRelIdAttr".
			return _SessionInfoDataObj.SessionInfoHashtable[GetCadEnvInstTrafoAttr()];
		}
		
		public string GetCadInstNameAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetCadEnvInstNameAttr()];
		}
		
		public string GetCadInstDescAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetCadInstDescriptionAttr()];
		}
		
		public string GetCadInstActivateAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetCadInstActivateBomAttr()];
		}
		
		public string GetCadInst2DProductRelIdAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["Inst2DProdRelIdAttr"];
		}

		// ------------------------------------
		// Relation between CAD-Document and CAD-Model (PDM-systems only !!)
		// ------------------------------------
		
		public string GetCadDocStructSubClass()
		{
			// The link and structure class getters in this group all resolve their key through a
			// helper before reading the configured class name.
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructSubClass()];
		}
				
		public string GetCadGeometryLinkSubClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetGeometryLinkSubClass()];
		}

		public string GetCATProcessProductLinkSubClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetProcessProductLinkSubClass()];
		}
			
		public string GetCATProcessResourceLinkSubClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetProcessResourceLinkSubClass()];
		}
				
		public string GetCadDrawingLinkSubClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDrawingLinkSubClass()];
		}
		
		public string GetCadDocStructMainClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructMainClass()];
		}

		public string GetCadDocAuthoringTool()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocAuthoringTool()];
		}
		
		// ------------------------------------
		// Externer Eigentuemer (PDOffice)
		// ------------------------------------
		public string GetExternalOwnerAttrName()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ExternalOwnerAttrName"];
		}
		
		public string GetExternalOwnerAttrValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ExternalOwnerAttrValue"];
		}
		
		/// <summary>
		/// Returns false without changing anything when value is null or empty. Otherwise the value
		/// is written through UpdateOrSetSessionInfo, so later GetExternalOwnerAttrValue calls see
		/// it.
		/// </summary>
		public bool SetExternalOwnerAttrValue(string value)
		{
			if (_ArasUtilObj.IsNullOrEmpty(value))
				return false;
			
			UpdateOrSetSessionInfo("ExternalOwnerAttrValue", value);
			
			return true;
		}

		// ----------------------------
		// attributes for restricted BOM
		// ----------------------------
		// 272-262
		public string GetArasBomInstanceType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PdmBomInstanceClass"];
		}

		public string GetArasCadInstanceType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PdmCadInstanceClass"];
		}

		public string GetInstanceConfigItemAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["InstanceConfigItemAttribute"];
		}
		
		// ------------------------------
		// attributew for BOM Part Structure
		// ------------------------------
		
		public string GetArasBomRelationType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["BomPartStructRelType"];
		}

		public string GetCadStructureExpandAsSavedValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStructureExpandAsSavedValue"];
		}

		public string GetCadStructureExpandCurrentValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStructureExpandCurrentValue"];
		}
		
		public string GetCadStructureExpandReleasedValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStructureExpandReleasedValue"];
		}

		public string GetCadStructureExpandDefaultValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStructureExpandDefaultValue"];
		}
		
		public string GetArasBomPartStructMainClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["BomPartStructMainClass"];
		}

		public string GetArasBomPartStructSubClass()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["BomPartStructSubClass"];
		}

		public bool IsPart(string PdmMainClass)
		{
			// Ordinal comparison of the configured "PdmPartClass" value with the given class,
			// mirroring IsCadDoc for parts.
			if (GetArasBomObjectType().Equals(PdmMainClass))
				return true;
			else
				return false;
		}
		
		public string GetArasBomObjectType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PdmPartClass"];
		}
		
		// --------------
		// BOM attributes
		// --------------
		
		public string GetArasBomQuantityAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["BomQuantityAttr"];
		}
		
		// bug 290-17
		public string GetUpdateQuantityMethod()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["UpdateQuantityMethod"];
		}
		
		// -------------
		// ConfigID used for Configuration items (PDM remains untouched)
		// -------------
		// ConfigID is only used at requests of ArasBOM
		
		public string GetBomPartNumberAttr()
		{
			// The part-number attribute name is found through the key returned by
			// GetPartNumberAttribute(), not under a fixed key.
			return _SessionInfoDataObj.SessionInfoHashtable[GetPartNumberAttribute()];
		}
		
		public string GetCadFilePartNumberAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetFilePartNumberAttr()];
		}
		

		public string GetDesignTableFileDocumentNumberAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDesignTableFileDocNumberAttr()];
		}
		
		public bool UseConfigPartNumberAttrForGetConfigStruc()
		{
			// Another ParseBoolean-based flag with false as the second argument.
			string UseConfigPartNumberAttrForGetConfigStrucStr = _SessionInfoDataObj.SessionInfoHashtable["UseConfigPartNumberAttrForGetConfigStruc"];
			return _ArasUtilObj.ParseBoolean(UseConfigPartNumberAttrForGetConfigStrucStr, false);
		}
		
		public Item GetCadDefaultPermissionItem()
		{
			// Returns the stored permission item field as is; this class only returns it here and
			// does not create or refresh it.
			return _CadDefaultPermissionItem;
		}
		
		public Item GetPartDefaultPermissionItem()
		{
			return _PartDefaultPermissionItem;
		}
		
		// -----------
		// standard part
		// -----------

		public string GetCadStdAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStandardPartAttribute"];
		}
		
		public string GetBomObjectStdAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PartStandardPartAttribute"];
		}
		
		public string GetCadStandardPartAttributeValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadStandardPartAttributeValue"];
		}
		
		public string GetPartStandardPartAttributeValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PartStandardPartAttributeValue"];
		}

		// -----------
		// Family part
		// -----------

		public string GetCadFamAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadFamilyPartAttribute"];
		}

		public string GetCadFamilyPartAttributeValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadFamilyPartAttributeValue"];
		}

		public string Get2DCatPrdAttribute()
		{
			// The key comes from the _2DCatPrdAttribute member rather than a string literal, and
			// likewise for the true-value key below.
			return _SessionInfoDataObj.SessionInfoHashtable[_2DCatPrdAttribute];
		}
		
		public string Get2DCatPrdAttributeTrueValue()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[_2DCatPrdAttributeTrueValue];
		}
		
		/*
		 * Methods for obtaining various session info keys.
		 * NOTE: Key value must mirror those found in the session info node set in 
		 * the Session info project file.
		 */
		
		public string GetDocStructRelationType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDocStructRelType()];
		}
		
		public string GetProcessProductRelationType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetProcessProductRelType()];
		}
		
		public string GetProcessResourcesRelationType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetProcessResourcesRelType()];
		}
		
		// -------------
		
		public string GetCadModelLinkRelType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetModelLinkRelType()];
		}
		
		// -------------
		public string GetDesignTableRelationType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable[GetDesignTableRelType()];
		}
		
		// 289-79 create cad doc in cad structure
		public string GetDesignTableObjectType()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CATDesignTableType"];
		}
		
		// -------------
		public string GetCadLinkCheckQueryAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadLinkCheckQueryAttribute"];
		}
		
		public string GetCATDesignTableFileRelTypeAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CATDesignTableFileRelType"];
		}
		
		public string GetNativeFileAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["NativeFileAttribute"];
		}
		
		public string GetModifiedOnAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["LastModifiedOnAttrName"];
		}
		
		public string GetViewableFileAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ViewableFileAttribute"];
		}
		
		public string GetViewFileAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ViewFileAttribute"];
		}
		
		public string GetCadFilesRelationAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadFilesRelation"];
		}
		
		public string GetCadFilesRelatedItemAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CadFilesRelatedItemAttr"];
		}
		
		public string GetCADFilesStateAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CADFilesStateAttr"];
		}

		public string GetCADFilesReadOnlyState()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CADFilesReadOnlyState"];
		}

		public string GetCADFilesCommentsAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CADFilesCommentsAttr"];
		}
		
		public string GetCADFilesClassificationAttr()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CADFilesClassificationAttr"];
		}

		public bool GetAlignVersionsInCadStructure()
		{
			string AlignVersionsInCadStructureStr = _SessionInfoDataObj.SessionInfoHashtable["AlignVersionsInCadStructure"];
			return _ArasUtilObj.ParseBoolean(AlignVersionsInCadStructureStr, false);
		}

		/*
		 * returns part or CAD standard attribute in dependence of the class string
		 */
		public string GetStdPartAttr(string ObjectType)
		{
			// Chooses between the part and CAD standard-part attribute names. The part class is
			// checked first, so if both settings hold the same class name, the part attribute
			// wins. Any other type gives null, so callers must handle null.
			string StdPartAttr = null;
			
			if (ObjectType == GetArasBomObjectType())
			{
				StdPartAttr = GetBomObjectStdAttr();
			}
			else if (ObjectType == GetCadFileType())
			{
				StdPartAttr = GetCadStdAttr();
			}
			else
			{
				StdPartAttr = null;
			}
				
			return StdPartAttr;
		}
		
		/*
		 * returns part or CAD standard part attribute value in dependence of the class string
		 */
		public string GetStdPartAttrValue(string ObjectType)
		{
			// Same selection order as GetStdPartAttr, but returning the configured standard-part
			// value. An unmatched ObjectType gives null.
			string PartStdPartAttrValue = null;
            
            if (ObjectType == GetArasBomObjectType())
			{
				PartStdPartAttrValue = GetPartStandardPartAttributeValue();
			}
			else if (ObjectType == GetCadFileType())
			{
				PartStdPartAttrValue = GetCadStandardPartAttributeValue();
			}
			else
			{
				PartStdPartAttrValue = null;
			}

			return PartStdPartAttrValue;
		}
		
		// ------------------
		// LIFECYCLE PROMOTE
		// ------------------

		public void GetLifecycleStatesForPromote(out Dictionary<string, string> LifecycleStates,
												string Type = "")
		{
			// Three separate caches are kept: "Part", "CAD", and a general one used for any other
			// Type, including the default "". Each is built once from its own pair of source and
			// target keys. Later calls return the same dictionary instance, so changes a caller
			// makes to it show up in every later call.
			if (Type == "Part")
			{
				if (_LifecyclePartStateHashtable == null)
				{
					// Passing the field as the out argument makes the private overload fill the
					// cache field directly.
					GetLifecycleStatesForPromote(out _LifecyclePartStateHashtable, "PromotePartSourceStates", "PromotePartTargetStates"); 
				}
				LifecycleStates = _LifecyclePartStateHashtable;
			}
			else if (Type == "CAD")
			{
				// maintain separate dictionary in session info aswell
				if (_LifecycleCadStateHashtable == null)
				{
					GetLifecycleStatesForPromote(out _LifecycleCadStateHashtable, "PromoteCADSourceStates", "PromoteCADTargetStates"); 
				}
				LifecycleStates = _LifecycleCadStateHashtable;
			}
			else
			{
				if (_LifecycleStateHashtable == null)
				{
					GetLifecycleStatesForPromote(out _LifecycleStateHashtable, "PromoteSourceStates", "PromoteTargetStates"); 
				}
				LifecycleStates = _LifecycleStateHashtable;
			}
		}
		
		/// <summary>
		/// Builds a source-state to target-state map by pairing two '|'-separated lists by
		/// position. Example: sources "S1|S2" and targets "T1|T2" give {S1-&gt;T1, S2-&gt;T2}. If
		/// either string is null or empty, the result is an empty dictionary; the callers store it,
		/// so it is not rebuilt later.
		/// </summary>
		private void GetLifecycleStatesForPromote(out Dictionary<string, string> LifecycleStates,
		                                          string PromoteSourceStates,
		                                          string PromoteTargetStates)
		{		
			LifecycleStates = new Dictionary<string, string>();
			
			string LifecycleSourceStatesString = _SessionInfoDataObj.SessionInfoHashtable[PromoteSourceStates];
			string LifecycleTargetStatesString = _SessionInfoDataObj.SessionInfoHashtable[PromoteTargetStates];
			
			if (string.IsNullOrEmpty(LifecycleSourceStatesString) || 
				string.IsNullOrEmpty(LifecycleTargetStatesString))
				return;
			
			string[] SourceStateArray = LifecycleSourceStatesString.Split('|');
			string[] TargetStateArray = LifecycleTargetStatesString.Split('|');
			
			// Positional pairing needs equal counts. Sources "S1|S2" with target "T1" (2 vs 1)
			// throw instead of leaving S2 without a target.
			if (SourceStateArray.Length != TargetStateArray.Length)
			{
				throw new PwbException("PdmSessionInfo.GetPromoteStates -> different lengths (" + 
				                       SourceStateArray.Length.ToString() + 
				                       " / " + TargetStateArray.Length.ToString() + ") !", "");
			}
			
			for (int Index = 0; Index < SourceStateArray.Length; Index++)
			{
				string PromoteSourceState = SourceStateArray[Index];
				// A source state may appear only once, because one state cannot promote to two
				// targets. "S1|S1" throws on the second entry.
				if (LifecycleStates.ContainsKey(PromoteSourceState))
				{
					throw new PwbException("PdmSessionInfo.GetPromoteStates -> promote source state '" + 
					                       PromoteSourceState + "' already exists !", "");
					
				}
				LifecycleStates.Add(PromoteSourceState, TargetStateArray[Index]);
			}
		}

		// ------------------
		public bool UseServerMethodsForAutoname()
		{
			string UseServerMethodsForAutonameStr = _SessionInfoDataObj.SessionInfoHashtable["UseServerMethodsForAutoname"];
			return _ArasUtilObj.ParseBoolean(UseServerMethodsForAutonameStr, false);
		}
		
		// -------------------------------
		// SESSION INFOS in GENERIC SETTINGS
		// -------------------------------
		public bool PreventOverwritingFilesOfOtherUsers()
		{
			string PreventOverwritingFilesOfOtherUsersStr = _SessionInfoDataObj.SessionInfoHashtable["PreventOverwritingFilesOfOtherUsers"];
			return _ArasUtilObj.ParseBoolean(PreventOverwritingFilesOfOtherUsersStr, false);
		}
		
		// -------------------------------
		public bool ModifyConfigItems()
		{
			string ModifyConfigItemsStr = _SessionInfoDataObj.SessionInfoHashtable["ModifyConfigItems"];
			return _ArasUtilObj.ParseBoolean(ModifyConfigItemsStr, false);
		}	
		
		/*************************************************************
		 * unversal setting option retrieval from session info
		 * **********************************************************/
		public bool SessionInfoContainsAttr(string AttributeName)
		{
			// Used as the existence check by GetSessionInfoAttribute and by callers that want to
			// test for an optional setting without triggering an exception.
			return _SessionInfoDataObj.SessionInfoHashtable.ContainsKey(AttributeName);
		}
		
		public string GetSessionInfoAttribute(string AttributeName)
		{
			// Unlike the fixed-key getters, this access path reports a missing key as a
			// PwbException that names the attribute.
			if (SessionInfoContainsAttr(AttributeName) == false)
			{
				throw new PwbException("Server configuration attribute '" + AttributeName + "' does not exist!",	"");
			}

			return _SessionInfoDataObj.SessionInfoHashtable[AttributeName];
		}
		
		/*************************************************************
		 * session infos of PDM-attributes with "direction"
		 * **********************************************************/
		public string GetAttrUpdateDirection(string AttributeName)
		{
			// Mapping settings have the form "name|direction|type". This method returns the middle
			// part: for "x|y|z" it returns "y". Any other part count, such as "x|y", throws.
			string[] AttrToUpdateArray = GetSessionInfoAttribute(AttributeName).Split('|');
	
			if(AttrToUpdateArray.Length == 3)
			{
				return AttrToUpdateArray[1];
			}
			else
			{
				throw new PwbException("PdmSessionInfo.GetAttrUpdateDirection ('" + AttributeName + 
				                       "') -> Wrong Number of Arguments (" + AttrToUpdateArray.Length.ToString() + 
				                       ") in mapping string", "");
			}
		}
		
		public string GetAttrUpdateDirectionFromValue(string Attribute)
		{
			// Same three-part rule as GetAttrUpdateDirection, but applied to a mapping string the
			// caller already holds, without looking up a key.
			string[] AttrToUpdateArray = Attribute.Split('|');
	
			if(AttrToUpdateArray.Length == 3)
			{
				return AttrToUpdateArray[1];
			}
			else
			{
				throw new PwbException("PdmSessionInfo.GetAttrUpdateDirectionFromValue ('" + Attribute + 
				                       "') -> Wrong Number of Arguments (" + AttrToUpdateArray.Length.ToString() + 
				                       ") in mapping string", "");
			}
		}

		public string GetMappedAttrName(string AttributeName)
		{
			// Returns part 0 of the three-part mapping: "x|y|z" gives "x". The key must exist,
			// because GetSessionInfoAttribute throws otherwise.
			string[] AttrMapArray = GetSessionInfoAttribute(AttributeName).Split('|');
			if (AttrMapArray.Length == 3)
			{
				return AttrMapArray[0];
			}
			else
			{
				throw new PwbException("PdmSessionInfo.GetMappedAttrName ('" + AttributeName + 
				                       "') -> Wrong Number of Arguments (" + AttrMapArray.Length.ToString() + 
				                       ") in mapping string", "");
			}
		}
		
		public string GetMappedAttrNameFromValue(string Attribute)
		{
			// The variant that takes the raw value. A null Attribute fails on Split before the
			// part count is checked.
			string[] AttrMapArray = Attribute.Split('|');
			if (AttrMapArray.Length == 3)
			{
				return AttrMapArray[0];
			}
			else
			{
				throw new PwbException("PdmSessionInfo.GetMappedAttrNameFromValue ('" + Attribute + 
				                       "') -> Wrong Number of Arguments (" + AttrMapArray.Length.ToString() + 
				                       ") in mapping string", "");
			}
		}

		public string GetReferencedType(string AttributeName)
		{
			// Returns part 2 of the mapping, so "x|y|z" gives "z". Together with the two methods
			// above, each part of the triple has a keyed reader and a raw-value reader.
			string[] AttrToUpdateArray = GetSessionInfoAttribute(AttributeName).Split('|');
			if(AttrToUpdateArray.Length == 3)
			{
				return AttrToUpdateArray[2];
			}
			else
			{
				throw new PwbException("PdmSessionUti.GetReferencedType ('" + AttributeName +
				                       "') -> Wrong Number of Arguments (" + AttrToUpdateArray.Length.ToString() + 
				                       ") in mapping string", "");
			}

		}
		
		public string GetReferencedTypeFromValue(string Attribute)
		{
			// Raw-value variant of GetReferencedType, with the same exact-three-parts rule.
			string[] AttrToUpdateArray = Attribute.Split('|');
			if(AttrToUpdateArray.Length == 3)
			{
				return AttrToUpdateArray[2];
			}
			else
			{
				throw new PwbException("PdmSessionUti.GetReferencedTypeFromValue ('" + Attribute + 
				                       "') -> Wrong Number of Arguments (" + AttrToUpdateArray.Length.ToString() + 
				                       ") in mapping string", "");
			}

		}
		
		/*************************************************************
		 * out put options for dictionares (hash sets, hash tables)
		 * **********************************************************/
		public void Log(HashSet<string> Set, string LogStr = "", int TraceLevel = 1)
		{
			// A non-empty LogStr is written first as a header line. The entries follow, numbered
			// from 1 because ++i increments before use. Each line passes through WriteLine's
			// trace-level filter.
			if (_ArasUtilObj.IsNullOrEmpty(LogStr) == false)
			{
				Log(LogStr, TraceLevel);
			}
			if (Set != null)
			{
				int i = 0;
				foreach(string SetItem in Set)
				{
					// Items appear in the set's enumeration order, for example "1: 'a'" then "2:
					// 'b'".
					Log((++i).ToString() +  ": '" + SetItem + "'", TraceLevel);
				}
			}
			else
			{
				Log("Set:null", TraceLevel);
			}
		}
		
		/// <summary>
		/// Dictionary version of the set logger. Each entry is written as "n: 'key' -&gt; 'value'",
		/// and a null dictionary logs "Dict:null" instead.
		/// </summary>
		public void Log(IDictionary<string, string> Dict, 
		                string LogStr = "",
		                int TraceLevel = 1)
		{
			if (_ArasUtilObj.IsNullOrEmpty(LogStr) == false)
			{
				Log(LogStr, TraceLevel);
			}
		
			if (Dict != null)
			{
				int i = 0;
				foreach(KeyValuePair<string, string> DictItem in Dict)
				{
					Log((++i).ToString() + ": '" + DictItem.Key + "' -> '" + DictItem.Value + "'", TraceLevel);
				}
			}
			else
			{
				Log("Dict:null", TraceLevel);
			}
		}
		
		
		public void Log(string StringToWrite, int TraceLevel = 1)
		{
			WriteLine(StringToWrite, TraceLevel);
		}
		
		/// <summary>
		/// Lines are dropped when no log writer exists. Level 1 or lower is always written without
		/// annotation. A higher level is written only when GetTraceLevel() is at least that level.
		/// Example: level 3 with a current trace level of 2 is suppressed, while with 3 it is
		/// written with " (trace level 3)" appended.
		/// </summary>
		public void WriteLine(string StringToWrite, int TraceLevel = 1)
		{
			if (_Log == null)
			{
				return;
			}
			
			bool PrintLogString = true;
            string TraceAnnotation = "";

			if (TraceLevel > 1)
			{
				if (GetTraceLevel() >= TraceLevel)
				{
					TraceAnnotation = " (trace level " + TraceLevel.ToString() + ")";
				}
				else
				{
					PrintLogString = false;
				}
			}
			
			if(PrintLogString)
			{
				_Log.WriteLine(StringToWrite + TraceAnnotation, true);
			}
		}
		
		public void LogDictionaryContent(TempFileWriter Log, IDictionary<string, string> Dict, string LogString)
		{
			// Delegates to _PdmNodeUtilObj, writing to the given writer rather than to this
			// session's _Log.
			_PdmNodeUtilObj.LogDictionaryContent(Log, Dict, LogString);
		}
		
		public TempFileWriter GetLogObj()
		{
			return _Log;
		}
		
		public PdmTypeInfo GetTypeInfo()
		{
			return _PdmTypeInfoObj;
		}
		
		public Item GetUserById(string UserId)
		{
			return GetItemById("User", UserId);
		}
		
		/// <summary>
		/// The cache in _SessionInfoDataObj is keyed by id alone, not by TypeStr, so any cached
		/// item with that id is returned whatever type is requested. On a miss, the item is fetched
		/// from the server and added only after CheckItem returns.
		/// </summary>
		public Item GetItemById(string TypeStr, string IdStr)
		{
			Item ItemObj = null;
			if (!_SessionInfoDataObj._UserCache.TryGetValue(IdStr, out ItemObj))
			{
				ItemObj = _InnovatorObj.getItemById(TypeStr, IdStr);
				_ArasUtilObj.CheckItem(ItemObj, "Object of type '" + TypeStr + "' does not exist.", null);
				// Dictionary.Add is safe here because TryGetValue just reported the key absent.
				_SessionInfoDataObj._UserCache.Add(IdStr, ItemObj);
			}
			return ItemObj;
		}
		
		public string GetKeyAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["keyAttribute"];
		}

		/*
		 * Returns property name used to store the name of an objects type,
		 * such as "Part", or "CAD Document".
		 */
		public string GetClassAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["classAttribute"];
		}
		
		public string GetRelationshipAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["relationshipAttribute"];
		}
		
		public List<string> GetIdentifyingAttributes()
		{
			// The value is turned into a list by GetStringValueListFromSessionInfo.
			// RevisionIsIdentifyingAttribute checks the revision attribute against this list.
			return GetStringValueListFromSessionInfo("IdentifyingAttributes");
		}
		
		public List<string> GetIdentifyingAttributes2D()
		{
			return GetStringValueListFromSessionInfo("IdentifyingAttributes2D");
		}
		
		public string GetObjSupersededByAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ObjSupersededByAttr"];
		}
		
		public bool ItemIsSuperseded(Item ItemObj)
		{
			// The item counts as superseded when the property named by "ObjSupersededByAttr" is
			// non-empty; a null or empty property means not superseded.
			return !string.IsNullOrEmpty(ItemObj.getProperty(GetObjSupersededByAttribute()));
		}
		
		public string GetExternalOwner(Item ItemObj)
		{
			return ItemObj.getProperty(GetExternalOwnerAttrName());
		}
		
		public string RevisionAttribute()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["RevisionAttribute"];
		}
		
		public string ReviseAs()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ReviseAs"];
		}
		
		public string DeleteRelatedFilesAs()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["DeleteRelatedFilesAs"];
		}
		
		public bool DeleteOrphanFilesAtUpdate()
		{
			// Only an exact match with the FALSE constant disables the option; any other stored
			// string counts as true. This is the reverse of the ParseBoolean flags, which pass
			// false as their second argument.
			if (_SessionInfoDataObj.SessionInfoHashtable["DeleteOrphanFilesAtUpdate"].Equals(FALSE))
			{
				return false;
			}
			else
			{
				return true;
			}
		}
		
		/*
		 * Returns "Re-Revise" or "OnOff"
		 */
		public string ReviseWithMethod()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ReviseWithMethod"];
		}
		
		/*
		 * Returns value of session info attribute that contains server method for menu item "GetStandardPart"
		 */
		public string CustomMethod_GetStandardPart()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CustomMethod_GetStandardPart"];
		}

		/*
		 * Returns the server method name which checks the Catia environment
		 * If this server method returns false, checkin will be stopped, checkin for other not stopping.
		 */
		public string CustomMethod_CheckCatiaEnvironment()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CustomMethod_CheckCatiaEnvironment"];
		}

		/* 
		Returns value of session info attribute that contains server method used to create rel and inst
		*/

		public string CustomMethod_PreProcRelInstCreAttrs()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CustomMethod_PreProcRelInstCreAttrs"];
		}

		/*
		 * Returns value of session info attribute that contains server method used to edit BOM inst attrs
		 */
		public string CustomMethod_PreProcBomInstAttrs()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["CustomMethod_PreProcBomInstAttrs"];
		}

		public bool RevisionIsIdentifyingAttribute()
		{
			// The answer is computed once and stored back into the session map under
			// "RevIsIdAttr". Later calls skip the list search and only parse the stored TRUE or
			// FALSE value.
			if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey("RevIsIdAttr") == false)
			{
				string RevisionStr = RevisionAttribute();
				// The result is true when the configured revision attribute name appears in the
				// identifying-attributes list. For example, with "major_rev" in that list and as
				// RevisionAttribute, TRUE is stored.
				if (GetIdentifyingAttributes().Contains(RevisionStr))
				{
					_SessionInfoDataObj.AddToSessionInfoHashtable("RevIsIdAttr", TRUE);
				}
				else
				{
					_SessionInfoDataObj.AddToSessionInfoHashtable("RevIsIdAttr", FALSE);
				}
			}
			
			string RevIsIdAttrStr = _SessionInfoDataObj.SessionInfoHashtable["RevIsIdAttr"];
			return _ArasUtilObj.ParseBoolean(RevIsIdAttrStr, false);
		}
		

		
		public bool RenameCadDocsRelatedToPart()
		{
			string RenameCadDocsRelatedToPartStr = _SessionInfoDataObj.SessionInfoHashtable["RenameCadDocsRelatedToPart"];

			return _ArasUtilObj.ParseBoolean(RenameCadDocsRelatedToPartStr, false);
		}
		
		public bool CheckAttributeValueLength()
		{
			string CheckAttrValLengthStr = _SessionInfoDataObj.SessionInfoHashtable["CheckAttributeValueLength"];
			return _ArasUtilObj.ParseBoolean(CheckAttrValLengthStr, false);
		}
		
		/// <summary>
		/// The value is parsed with short.Parse, so only -32768 to 32767 is accepted. For example,
		/// "500" gives 500, while "40000" throws, is caught, and yields 0. A null value also gives
		/// 0, and each outcome is logged.
		/// </summary>
		public int MaxQueryResults()
		{
			int MaxQueryResultsInt = 0;
			
			try
			{
				string MaxQueryResultsStr = GetSessionInfoDictionary()["MaxQueryResults"];
				
				if (MaxQueryResultsStr != null)
					MaxQueryResultsInt = short.Parse(MaxQueryResultsStr);
				else
					MaxQueryResultsInt = 0;
					
				if (MaxQueryResultsStr != null)
				{
					_Log.WriteLine("PdmSessionInfo.MaxQueryResults -> '" + MaxQueryResultsStr + "' / '" + MaxQueryResultsInt.ToString() + "'", true);
				}
				else
				{
					_Log.WriteLine("PdmSessionInfo.MaxQueryResults -> 'null' / '" + MaxQueryResultsInt.ToString() + "'", true);
				}
			}
			catch(Exception ex)
			{
				_Log.WriteLine("PdmSessionInfo.MaxQueryResults -> Exception: '" + ex.Message + "' / '" + MaxQueryResultsInt.ToString() + "'", true);
				MaxQueryResultsInt = 0;
			}
			
			return MaxQueryResultsInt;
		}
		
		/// <summary>
		/// Same rules as MaxQueryResults: short range, null or failed parse becomes 0, and the
		/// result is logged.
		/// </summary>
		public int MaxCountResults()
		{
			int MaxCountResultsInt = 0;
			
			try
			{
				string MaxCountResultsStr = GetSessionInfoDictionary()["MaxCountResults"];
				
				if (MaxCountResultsStr != null)
					MaxCountResultsInt = short.Parse(MaxCountResultsStr);
				else
					MaxCountResultsInt = 0;
					
				if (MaxCountResultsStr != null)
				{
					_Log.WriteLine("PdmSessionInfo.MaxCountResults -> '" + MaxCountResultsStr + "' / '" + MaxCountResultsInt.ToString() + "'", true);
				}
				else
				{
					_Log.WriteLine("PdmSessionInfo.MaxCountResults -> 'null' / '" + MaxCountResultsInt.ToString() + "'", true);
				}
			}
			catch(Exception ex)
			{
				_Log.WriteLine("PdmSessionInfo.MaxCountResults -> Exception: '" + ex.Message + "' / '" + MaxCountResultsInt.ToString() + "'", true);
				MaxCountResultsInt = 0;
			}
			
			return MaxCountResultsInt;
		}		
		
		public bool CheckForDuplicateInstanceNames()
		{
			string CheckForDuplicateInstancesStr = GetSessionInfoDictionary()["CheckForDuplicateInstanceNames"];
			
			// An empty or null value returns false directly, before ParseBoolean is called.
			if (_ArasUtilObj.IsNullOrEmpty(CheckForDuplicateInstancesStr) == true)
			{
				return false;
			}
			else
			{
				return _ArasUtilObj.ParseBoolean(CheckForDuplicateInstancesStr, false);
			}
		}
		
		public string QueryOrderByAttribute()
		{
			string OrderByAttribute = GetSessionInfoDictionary()["QueryOrderByAttribute"];
			
			// Null is normalized to "", so callers can test for an empty string only.
			if (_ArasUtilObj.IsNullOrEmpty(OrderByAttribute) == true)
			{
				return "";
			}
			else
			{
				return OrderByAttribute;
			}
		}
		
		// 290-63	
		// defines if only part or cad or both related items should be locked
		public string BomPartStructureLockUnlockRelatedItem()
		{
			// Returns "" unless the BOM part structure is in use. Otherwise, only the exact,
			// case-sensitive values "cad", "part" or "both" pass; anything else, such as "Cad",
			// becomes "".
			if (!UseBomPartStructure())
			{
				return "";
			}
			
			string LockUnlockItem = GetSessionInfoDictionary()["BomPartStructureLockUnlockRelatedItem"];
			if (_ArasUtilObj.IsNullOrEmpty(LockUnlockItem) || (
				!LockUnlockItem.Equals("cad") && 
				!LockUnlockItem.Equals("part") && 
				!LockUnlockItem.Equals("both")))
			{
				return "";
			}
			else
			{
				return LockUnlockItem;
			}
		}
		
		// 290-63	
		// defines if only cad or part (not both) relations should be promoted (due to influence of first part number)
		public string BomPartStructurePromoteRelatedItem()
		{
			// Continues when the BOM part structure is in use, or when NX is in use and its
			// create-part mode equals TRUE. Only "cad" is ever returned; "part", "both" and empty
			// all give "".
			if (!UseBomPartStructure())
			{
				if(!UseNx() || !GetNXCreatePartMode().Equals(TRUE))
				{
					return "";
				}
			}
			
			string PromoteItem = GetSessionInfoDictionary()["BomPartStructurePromoteRelatedItem"];
			if (_ArasUtilObj.IsNullOrEmpty(PromoteItem) || !PromoteItem.Equals("cad"))
			{
				return "";
			}
			else
			{
				return PromoteItem;
			}
		}

		// 290-162
		public string LockUnlockRelatedFamilyMembers()
		{
			string LockUnlockItem = GetSessionInfoDictionary()["FamilyLockUnlockRelatedMemberItem"];
			// Whitelist of "template", "member" and "both", compared case-sensitively; other
			// values give "".
			if (_ArasUtilObj.IsNullOrEmpty(LockUnlockItem) || 
			    (!LockUnlockItem.Equals("template") && !LockUnlockItem.Equals("member") && !LockUnlockItem.Equals("both") ))
			{
				return "";
			}
			else
			{
				return LockUnlockItem;
			}
		}
		
		// 290-271
		public string PromoteRelatedFamilyMemberItem()
		{
			string PromoteItem = GetSessionInfoDictionary()["FamilyPromoteReviseRelatedMemberItem"];
			// Only empty or "template" is mapped to "". Any other value, for example "member", is
			// returned unchanged without further checks.
			if (_ArasUtilObj.IsNullOrEmpty(PromoteItem) || (PromoteItem.Equals("template")))
			{
				return "";
			}
			else
			{
				return PromoteItem;
			}
		}
		
		public bool CadStructureCheckForPartAtDuplicate()
		{
			string CadStructCheckPartRelStr = _SessionInfoDataObj.SessionInfoHashtable["CadStructureCheckForPartAtDuplicate"];
			return _ArasUtilObj.ParseBoolean(CadStructCheckPartRelStr, false);
		}		
		
		public bool IsCatPartType(string PdmClass)
		{
			// Each Is...Type check in this run calls Equals on PdmClass, so PdmClass must not be
			// null. Each compares ordinally with one configured class value.
			string ClassValue = GetSessionInfoDictionary()["CATPartType"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsCatProductType(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["CATProductType"];
			return (PdmClass.Equals(ClassValue));
		}

		public bool IsCatDrawingType(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["CATDrawingType"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsV4ModelType(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["CATV4ModelType"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsCatalogType(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["CatalogType"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsCATProcessType(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["CATProcessType"];
			return (PdmClass.Equals(ClassValue));
		}
		
		/// <summary>
		/// The four generic-shape checks differ only in the numbered key they read,
		/// "GenericShapeType1" through "GenericShapeType4".
		/// </summary>
		public bool IsGenericShapeType1(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["GenericShapeType1"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsGenericShapeType2(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["GenericShapeType2"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsGenericShapeType3(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["GenericShapeType3"];
			return (PdmClass.Equals(ClassValue));
		}
		
		public bool IsGenericShapeType4(string PdmClass)
		{
			string ClassValue = GetSessionInfoDictionary()["GenericShapeType4"];
			return (PdmClass.Equals(ClassValue));
		}
	}
}
