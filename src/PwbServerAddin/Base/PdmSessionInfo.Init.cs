/*
 * Fills the session's settings table for one PDM session. It first works out which configuration
 * item to use and loads it as a Configuration object. It then writes a long series of named
 * settings, defaults and attribute-mapping entries into the shared _SessionInfoDataObj, either
 * directly or through this class's own AddToSessionInfoHashtable overloads. Several steps read
 * back values written earlier in the same pass, so the order of the writes matters. When the
 * session data came from cache, loading, the settings block and the consistency checks are
 * skipped, while the part revision list and the revise-time permission lookups still run.
 * Configuration errors found at the end are reported by throwing PwbException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PwbServerAddin.Base
{
	internal partial class PdmSessionInfo
	{
		// method to initialize all variables
		//==========================================================

		private void Init(Aras.IOM.Innovator InnovatorObj, string PwbConfigurationItemName, out string UserWarning)
		{
			// UserWarning starts empty and is only replaced by the Configuration constructor
			// below, so a session restored from cache always returns an empty warning.
			UserWarning = "";
			// The configuration phase runs only when the session data was not restored from cache;
			// the same flag later guards the settings block and the final consistency checks.
			if (!_SessionInfoDataObj._FromCache)
			{
				Log("PdmSessionInfo.Init -> initializing", 1);
				// Name resolution order: the caller's argument wins. If it is null or empty, the
				// global variable named by PwbConfigurationVarNameStr is read. If that is empty
				// too, a default name is picked from the external owner value, compared with
				// ExternalOwnerCatiaStr and then ExternalOwnerNxStr, with PwbConfigItemCreoName
				// for anything else, including an unset owner. The constants are the receivers of
				// Equals, so a null owner value simply fails both comparisons.
				if (String.IsNullOrEmpty(PwbConfigurationItemName))
				{
					PwbConfigurationItemName = _ArasUtilObj.GetValueByName(PwbConfigurationVarNameStr, _InnovatorObj);
					if (_ArasUtilObj.IsNullOrEmpty(PwbConfigurationItemName))
					{
						// pwb configuration item name not specified as global variable, fallback to default names
						if (ExternalOwnerCatiaStr.Equals(GetExternalOwnerAttrValue()))
							PwbConfigurationItemName = PwbConfigItemCatiaName;
						else if (ExternalOwnerNxStr.Equals(GetExternalOwnerAttrValue()))
							PwbConfigurationItemName = PwbConfigItemNxName;
						else
							PwbConfigurationItemName = PwbConfigItemCreoName;
					}
				}
				// The name is logged after resolution, so the log shows the item actually used,
				// whichever of the three sources supplied it.
				Log("PdmSessionInfo.Init -> configuration item name:'" + PwbConfigurationItemName + "'", 1);

				// The resolved name is written before the Configuration constructor runs, so it is
				// already in the table if that constructor throws.
				_SessionInfoDataObj.AddToSessionInfoHashtable(PwbConfigurationItemNameStr, PwbConfigurationItemName);
				// The Configuration receives this session object and the utility object. It is
				// created before any GetActiveConfigSetting call in this method, and its out
				// warning replaces the empty string set at the top.
				_SessionInfoDataObj.ActiveConfigurationObj = new Configuration(PwbConfigurationItemName, _InnovatorObj, this, _ArasUtilObj, out UserWarning);

				// prepare trace level setting
				AddToSessionInfoHashtable("TraceLevel", "1");
				// TimeTraceOnStr is copied from the configuration, and the minimum duration is
				// written as the string "1.0", before the TimeTrace below is created.
				AddToSessionInfoHashtable(TimeTraceOnStr, GetActiveConfigSetting(TimeTraceOnStr));
				AddToSessionInfoHashtable(TimeTraceMinDurationStr, "1.0");
			}
			// The TimeTrace spans the rest of the method inside a using block, so it is disposed
			// both on normal exit and on every exception thrown further down. Its Log calls write
			// checkpoint messages between the stages.
			using (TimeTrace tt = new TimeTrace("PdmSessionInfo.Init", this, true))
			{
				if (!_SessionInfoDataObj._FromCache)
				{
					// Each port variable is copied only if it exists on the server. An absent
					// variable leaves no key at all, so readers of these entries must handle a
					// missing value.
					if (_CalledByGetPdmSessionInfo)
					{
						// only do this if this is not called by our ServerMethod
						//--------------------------------
						String TempStr;

						if (_ArasUtilObj.VariableExists(_InnovatorObj, "PwbOpenInCatiaPort", out TempStr))
							_SessionInfoDataObj.AddToSessionInfoHashtable("PwbOpenInCatiaPort", TempStr);
						if (_ArasUtilObj.VariableExists(_InnovatorObj, "PwbOpenInNXPort", out TempStr))
							_SessionInfoDataObj.AddToSessionInfoHashtable("PwbOpenInNXPort", TempStr);
						if (_ArasUtilObj.VariableExists(_InnovatorObj, "PwbOpenInCreoPort", out TempStr))
							_SessionInfoDataObj.AddToSessionInfoHashtable("PwbOpenInCreoPort", TempStr);
					}

					tt.Log("after creating Configuration item");

					// prepare environment specific settings

					string CatiaSpecificAttributesSetting = GetActiveConfigSetting("UseCatiaSpecificAttributes");
					// An unset UseCatiaSpecificAttributes becomes FALSE, so this key always exists
					// after the block.
					if (_ArasUtilObj.IsNullOrEmpty(CatiaSpecificAttributesSetting))
						CatiaSpecificAttributesSetting = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseCatiaSpecificAttributes", CatiaSpecificAttributesSetting);
					// The configuration item's ModifiedOn value is kept as PwbConfigItemTimeStamp,
					// read from the Configuration that was just built.
					_SessionInfoDataObj.AddToSessionInfoHashtable("PwbConfigItemTimeStamp", _SessionInfoDataObj.ActiveConfigurationObj.ModifiedOn);

					// error reporting
					string PwbErrorReturnMethod = GetActiveConfigSetting("UseLegacyErrorReturnMethod");
					// Only an exact, case-sensitive match with TRUE selects the legacy error
					// method. Null, empty or any other spelling stores FALSE, so the key always
					// holds one of the two constants.
					if (!string.IsNullOrEmpty(PwbErrorReturnMethod) && PwbErrorReturnMethod == TRUE)
					{
						_SessionInfoDataObj.AddToSessionInfoHashtable("UseLegacyErrorReturnMethod", TRUE);
					}
					else
						_SessionInfoDataObj.AddToSessionInfoHashtable("UseLegacyErrorReturnMethod", FALSE);

					// PrepareEnvironmentSpecificAttrs runs between the error-reporting setting and
					// the long list of defaults; the checkpoint after it isolates its cost in the
					// time trace.
					PrepareEnvironmentSpecificAttrs();

					tt.Log("after PrepareEnvironmentSpecificAttrs");

					// The name for inertia attributes is fixed here; the actual inertia mappings
					// are merged later from the Configuration.
					_SessionInfoDataObj.AddToSessionInfoHashtable("InertiaAttributeNames", "CadInertiaAttributes");
					AddToSessionInfoHashtable("StandardPartAdmin", "Standard Part Administrator");
					AddToSessionInfoHashtable("TemplateFileAdmin", "Template File Administrator");
					AddToSessionInfoHashtable(ShowCadStrcExpResChildDocGenInfoStr, true);
					// The identity names are read back from the table rather than taken from the
					// literals above, so the identity checked is whatever the table holds for
					// those keys after the two adds. The HasIdentity results are stored as the
					// TRUE/FALSE strings.
					string StandardPartAdmin = _SessionInfoDataObj.SessionInfoHashtable["StandardPartAdmin"];
					string TemplateFileAdmin = _SessionInfoDataObj.SessionInfoHashtable["TemplateFileAdmin"];
					string UserIsStandardPartAdmin = _ArasUtilObj.HasIdentity(_InnovatorObj, this, StandardPartAdmin) ? TRUE : FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UserIsStandardPartAdmin", UserIsStandardPartAdmin);
					string UserIsTemplateFileAdmin = _ArasUtilObj.HasIdentity(_InnovatorObj, this, TemplateFileAdmin) ? TRUE : FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UserIsTemplateFileAdmin", UserIsTemplateFileAdmin);
					tt.Log("after HasIdentity");

					// Several defaults from here on are passed as bool literals rather than the
					// TRUE/FALSE string constants used elsewhere in this method.
					AddToSessionInfoHashtable("ShowCreateDialogsDuringUpdate", true);
					AddToSessionInfoHashtable("GroupAttributeNameForUserAttributes", "GroupAttributeNameForUserAttributes");
					//only override value from PWB_CONFIG_PARAMS
					AddToSessionInfoHashtable("RefreshPartDlgAttrsDuringUpdate", false);
					_SessionInfoDataObj.AddToSessionInfoHashtable("PWBServerModuleVersion", System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString());

					string InitialVersionPart = GetActiveConfigSetting("InitialVersionPart");

					// Only null is filtered here; unlike the IsNullOrEmpty checks used elsewhere,
					// an empty configured string is still stored as InitialPwbVersionPart.
					if (InitialVersionPart != null)
					{
						_SessionInfoDataObj.AddToSessionInfoHashtable("InitialPwbVersionPart", InitialVersionPart);
					}

					// Boolean.TryParse accepts "true" or "false" in any letter case and leaves
					// false for anything else. CATPdfCheckInOutFormat is therefore set to "PDF"
					// only for a value such as "True"; otherwise no key is written here.
					string UpdateDerivedPdfFile = GetActiveConfigSetting("UpdateDerivedPdfFile");
					if (!_ArasUtilObj.IsNullOrEmpty(UpdateDerivedPdfFile))
					{
						Boolean BoolValue = false;
						Boolean.TryParse(UpdateDerivedPdfFile, out BoolValue);
						if (BoolValue)
							_SessionInfoDataObj.AddToSessionInfoHashtable("CATPdfCheckInOutFormat", "PDF");
					}

					// Same parsing as the PDF switch: CAT3DXmlCheckInOutFormat is written as
					// "3DXML" only when the setting parses to true.
					string UpdateDerived3DxmlFile = GetActiveConfigSetting("UpdateDerived3DxmlFile");
					if (!_ArasUtilObj.IsNullOrEmpty(UpdateDerived3DxmlFile))
					{
						Boolean BoolValue = false;
						Boolean.TryParse(UpdateDerived3DxmlFile, out BoolValue);
						if (BoolValue)
							_SessionInfoDataObj.AddToSessionInfoHashtable("CAT3DXmlCheckInOutFormat", "3DXML");
					}

					AddToSessionInfoHashtable("CreateDeleteRelsUpdSrcItem", TRUE); //DefaultValue changed to true

					string InitialVersionCadDoc = GetActiveConfigSetting("InitialVersionCadDoc");

					// As with the part version, only null is skipped; an empty configured value is
					// stored as InitialPwbVersionFile.
					if (InitialVersionCadDoc != null)
					{
						_SessionInfoDataObj.AddToSessionInfoHashtable("InitialPwbVersionFile", InitialVersionCadDoc);
					}

					//Check In Check Out
					AddToSessionInfoHashtable("keyAttribute", "OBID");
					AddToSessionInfoHashtable("classAttribute", "Class");
					AddToSessionInfoHashtable("relationshipAttribute", "Relationship");
					AddToSessionInfoHashtable("leftRelationshipAttribute", "Left");
					AddToSessionInfoHashtable("rightRelationshipAttribute", "Right");
					AddToSessionInfoHashtable("leftRelationClassAttribute", "Class1");
					AddToSessionInfoHashtable("rightRelationClassAttribute", "Class2");
					AddToSessionInfoHashtable("IdentifyingAttributes", "item_number");
					AddToSessionInfoHashtable("IdentifyingAttributes2D", "item_number");
					// The defaults from here down to the query settings are plain literals; none
					// of them depends on another entry in this method.
					AddToSessionInfoHashtable("RenameCadDocsRelatedToPart", true);
					AddToSessionInfoHashtable("ObjSupersededByAttr", "pwb_superseded_by");
					AddToSessionInfoHashtable("CheckAttributeValueLength", false);
					AddToSessionInfoHashtable("RevisionAttribute", "major_rev");
					AddToSessionInfoHashtable("ReviseAs", "");
					AddToSessionInfoHashtable("ReviseWithMethod", "");
					AddToSessionInfoHashtable("DeleteRelatedFilesAs", "Super User");
					AddToSessionInfoHashtable("DeleteOrphanFilesAtUpdate", FALSE);
					// UseBomPartStructure is written here and read back through
					// UseBomPartStructure() further down, both for the non-BOM 3D switch and for
					// the final consistency checks, so it has to be in place before either.
					AddToSessionInfoHashtable("UseBomPartStructure", false);
					AddToSessionInfoHashtable("UseCadIsMaster", false);
					AddToSessionInfoHashtable("UseBomInstance", false);
					AddToSessionInfoHashtable("UseParentCadToCreateChild", false);
					AddToSessionInfoHashtable("ExternalCadFormatAttr", "");
					AddToSessionInfoHashtable("ImportExternalCadFormat", "");
					AddToSessionInfoHashtable("IgnoreClassificationForTypes", "");
					String DefValStr;

					// Each of these four settings is copied under its own name straight from the
					// configuration with no fallback; DefValStr only holds the shared key for each
					// pair of calls.
					DefValStr = "MaxQueryResults";
					AddToSessionInfoHashtable(DefValStr, GetActiveConfigSetting(DefValStr));
					DefValStr = "MaxCountResults";
					AddToSessionInfoHashtable(DefValStr, GetActiveConfigSetting(DefValStr));
					DefValStr = "CheckForDuplicateInstanceNames";
					AddToSessionInfoHashtable(DefValStr, GetActiveConfigSetting(DefValStr));
					DefValStr = "QueryOrderByAttribute";
					AddToSessionInfoHashtable(DefValStr, GetActiveConfigSetting(DefValStr));

					AddToSessionInfoHashtable("BomPartStructureLockUnlockRelatedItem", "both");
					AddToSessionInfoHashtable("BomPartStructurePromoteRelatedItem", "cad");
					AddToSessionInfoHashtable("FamilyLockUnlockRelatedMemberItem", "member");
					AddToSessionInfoHashtable("FamilyPromoteReviseRelatedMemberItem", "member");
					AddToSessionInfoHashtable("CadStructureCheckForPartAtDuplicate", false);
					AddToSessionInfoHashtable("NonBomFilesAllowed", false);
					AddToSessionInfoHashtable("UseAllCatiaLinkTypes", false);
					AddToSessionInfoHashtable("UseOrigCatiaLinkTypeName-Drawing", false);
					AddToSessionInfoHashtable("UseOrigCatiaLinkTypeName-Reference", false);

					AddToSessionInfoHashtable("BomPartStructRelType", "Part BOM");
					// The keys in this group come from getter methods while the values are fixed
					// relation paths or class names, so the stored names follow whatever those
					// getters return.
					AddToSessionInfoHashtable(GetDocStructRelType(), "/CAD Structure/Structure");
					AddToSessionInfoHashtable(GetDocToDrwRelType(), "/CAD Structure/Drawing");
					AddToSessionInfoHashtable(GetModelLinkRelType(), "/CAD Structure/Reference");
					AddToSessionInfoHashtable(GetDesignTableRelType(), "PwbCadDesignTable");
					AddToSessionInfoHashtable(GetProcessProductRelType(), "/CAD Structure/CATProcessProduct");
					AddToSessionInfoHashtable(GetProcessResourcesRelType(), "/CAD Structure/CATProcessResource");
					// SpecialDocStructRelExpandModes holds "|"-separated alternatives, and
					// "AsSaved" is both the default mode and the value of
					// CadStructureExpandDefaultValue.
					AddToSessionInfoHashtable("DefaultDocStructRelExpandMode", "AsSaved");
					AddToSessionInfoHashtable("SpecialDocStructRelExpandModes", "Current|Released");
					AddToSessionInfoHashtable("CadStructureExpandAsSavedValue", "AsSaved");
					AddToSessionInfoHashtable("CadStructureExpandCurrentValue", "Current");
					AddToSessionInfoHashtable("CadStructureExpandReleasedValue", "Released");
					AddToSessionInfoHashtable("CadStructureExpandDefaultValue", "AsSaved");
					AddToSessionInfoHashtable("BomPartStructMainClass", "Part BOM");
					AddToSessionInfoHashtable("BomPartStructSubClass", "");
					AddToSessionInfoHashtable(GetDocStructMainClass(), "CAD Structure");
					AddToSessionInfoHashtable(GetDocStructSubClass(), "Structure");
					AddToSessionInfoHashtable(GetGeometryLinkSubClass(), "Reference");
					AddToSessionInfoHashtable(GetDrawingLinkSubClass(), "Drawing");
					AddToSessionInfoHashtable(GetProcessProductLinkSubClass(), "CATProcessProduct");
					AddToSessionInfoHashtable(GetProcessResourceLinkSubClass(), "CATProcessResource");

					AddToSessionInfoHashtable("ExternalOwnerAttrName", "external_owner");
					AddToSessionInfoHashtable("LastModifiedByAttrName", "modified_by_id");
					AddToSessionInfoHashtable("LastModifiedOnAttrName", "modified_on");
					AddToSessionInfoHashtable("NxIsAssemblyAttrName", "pwbnx_is_assembly");
					AddToSessionInfoHashtable("NxHas3dAttrName", "pwbnx_has_3d");
					AddToSessionInfoHashtable("NxHasDrawingAttrName", "pwbnx_has_drawing");
					// Numeric limits are stored as strings: "10" for MultiExpandChunkSize and "0"
					// for MaxPartCadExpandSize.
					AddToSessionInfoHashtable("MultiExpandChunkSize", "10");
					AddToSessionInfoHashtable("MaxPartCadExpandSize", "0");
					AddToSessionInfoHashtable("PreLoadPdmNodeData", true);
					AddToSessionInfoHashtable("PreFetchPartsForCADAttributeMapping", true);
					AddToSessionInfoHashtable("IsCreateNewVersionForced", false);
					AddToSessionInfoHashtable("VersioningEnabled", true);
					AddToSessionInfoHashtable("VersioningBOMObjectsDisabled", true);

					//get environment - specific values

					_SessionInfoDataObj.AddToSessionInfoHashtable("ExternalOwnerAttrValue", GetExternalOwnerFromCadClient(null));
					_SessionInfoDataObj.AddToSessionInfoHashtable(GetDocAuthoringTool(), GetAuthoringToolFromCadClient(null));

					// check the use of design tables
					Boolean UseDTables = false;
					// UseDesignTables defaults to false and is stored lowercased because
					// bool.ToString gives "True" or "False". For example, a configured "TRUE" ends
					// up as "true", and "yes" fails to parse and ends up as "false".
					string DesignTableStr = GetActiveConfigSetting("UseDesignTables");
					if (!_ArasUtilObj.IsNullOrEmpty(DesignTableStr))
						Boolean.TryParse(DesignTableStr, out UseDTables);
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseDesignTables", UseDTables.ToString().ToLower());

					AddToSessionInfoHashtable(CadStructureAttrsToCopyToNewGenStr, "");
					// The multishape and CAD file entries store attribute names and states as
					// plain strings; the context distance default is the string "-1".
					AddToSessionInfoHashtable("UseMultishape", false);
					AddToSessionInfoHashtable("MultishapeMaxLevels", "0");
					AddToSessionInfoHashtable("MultishapeSpecialPermissions", false);
					AddToSessionInfoHashtable("MultishapeInfoAttr", "pwb_multishape_info");
					AddToSessionInfoHashtable("SpecificCadFilesAttr", "pwb_specific_cadfiles");
					AddToSessionInfoHashtable("CadFilesRelatedItemAttr", "attached_file");
					AddToSessionInfoHashtable("MultishapeInfoXmlTag", "multishapeInfo");
					AddToSessionInfoHashtable("CADFilesStateAttr", "state");
					AddToSessionInfoHashtable("CADFilesReadOnlyState", "Released");
					AddToSessionInfoHashtable("CADFilesAdditionalKeepAttrs", "");
					AddToSessionInfoHashtable("CADFilesCommentsAttr", "comments");
					AddToSessionInfoHashtable("CADFilesClassificationAttr", "classification");
					AddToSessionInfoHashtable("MultishapeDefaultContextDistance", "-1");
					AddToSessionInfoHashtable(ClaimedIsNewGenAttrStr, "");
					AddToSessionInfoHashtable("PropagateNewGen", TRUE);
					AddToSessionInfoHashtable(PositionIndexAttr, "");
					AddToSessionInfoHashtable(ChildPosIndexInfoXmlTag, "childPosIndexInfo");
					AddToSessionInfoHashtable(PwbDataVersionAttr, "pwb_data_version");
					AddToSessionInfoHashtable("PwbNativeFileIsStaleAttr", "pwb_native_file_is_stale");
					//--------------- get properties that we need to specify valid values --------------------------------------
					Boolean bValue = false;
					// ExpandLinksOnMultiExpand follows the same parse-then-lowercase pattern:
					// missing or unparsable values become "false".
					string sValue = GetActiveConfigSetting("ExpandLinksOnMultiExpand");
					if (!_ArasUtilObj.IsNullOrEmpty(sValue))
						Boolean.TryParse(sValue, out bValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("ExpandLinksOnMultiExpand", bValue.ToString().ToLower());

					AddToSessionInfoHashtable("UsePerformanceExpandMethod", "2");
					AddToSessionInfoHashtable("SendToCadUseAmlAttributes", true);
					AddToSessionInfoHashtable("ExpandCadStrucAction", "");
					AddToSessionInfoHashtable("ExpandCadStrucResolutionAmlTag", "resolution");
					AddToSessionInfoHashtable("ExpandCadStrucRepeatProp", "");
					AddToSessionInfoHashtable("UseStandardDateFormat", false);
					AddToSessionInfoHashtable("KeyedNameForCad", "");
					AddToSessionInfoHashtable("ResetCadPartNumberIfChanged", false);
					AddToSessionInfoHashtable("RollbackCadOnError", false);

					tt.Log("after standard CAD settings");

					// The hook method names default to empty. The only non-empty defaults in this
					// group are ReconnectAtUpdateMethod and the three dialog methods.
					AddToSessionInfoHashtable("SyncToBomOnUpdateMethod", "");
					AddToSessionInfoHashtable("SyncToBomOnValidateMethod", "");
					AddToSessionInfoHashtable("SyncToBomGetPartsForCadMethod", "");
					AddToSessionInfoHashtable("SyncToBomGetCadsForPartMethod", "");
					AddToSessionInfoHashtable("SyncToBomWasCadInStructureMethod", "");
					AddToSessionInfoHashtable("SyncToBomExpandPartBomMethod", "");
					AddToSessionInfoHashtable("ReconnectAtUpdateMethod", "PwbReconnectAtUpdate");
					AddToSessionInfoHashtable("CustomMethod_SaveUsedMaterials", "");
					AddToSessionInfoHashtable("CustomMethod_FetchPartnumber", "");
					AddToSessionInfoHashtable("CustomMethod_FetchNomenclature", "");
					AddToSessionInfoHashtable("CustomMethod_ContextProduct", "");
					AddToSessionInfoHashtable("CustomMethod_DefineMultishape", "");
					AddToSessionInfoHashtable("CustomMethod_UpdateMultishapeFileAttrs", "");
					AddToSessionInfoHashtable("CustomMethod_CadTreeIconInfo", "");
					AddToSessionInfoHashtable("CadTreeIconInfoNotInPdm", "");
					AddToSessionInfoHashtable("CadTreeIconInfoUsePartInfo", "");
					AddToSessionInfoHashtable("OrigCadPartnumberAttr", "");
					AddToSessionInfoHashtable("CustomMethod_ProcessCatalogContent", "");
					AddToSessionInfoHashtable("PwbPdmUpdMainDialogMethod", "PwbGetPdmUpdateMainDialog");
					AddToSessionInfoHashtable("PwbCreateItemDialogMethod", "PwbGetCreateItemDialog");
					AddToSessionInfoHashtable("PwbActionsOnCadItemMethod", "PwbGetItemActionsDialog");

					// The part family instance entries are written only when the CAD client is
					// Creo; for other clients these keys stay absent.
					if (GetCadClient() == CadClientCreo)
					{
						AddToSessionInfoHashtable(PartFamilyInstanceNameAttrStr, DefaultPartFamilyInstanceNameStr);
						AddToSessionInfoHashtable(PartFamilyInstanceRelStr, DefaultPartFamilyInstanceRelStr);
					}

					// Version alignment and the duplicate CAD structure check default to true.
					AddToSessionInfoHashtable("AlignVersionsInCadStructure", true);
					AddToSessionInfoHashtable("CheckForDuplicateCadStructure", true);


					// UsePerformanceUpdate and UseCadInstance default to TRUE when unset, and
					// UseArchives to FALSE. All three store the configured text as is, without the
					// TryParse normalisation used for other switches.
					string UPF = GetActiveConfigSetting("UsePerformanceUpdate");
					if (_ArasUtilObj.IsNullOrEmpty(UPF))
						UPF = TRUE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UsePerformanceUpdate", UPF);


					String UseCi = GetActiveConfigSetting("UseCadInstance");
					if (_ArasUtilObj.IsNullOrEmpty(UseCi))
						UseCi = TRUE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseCadInstance", UseCi);

					string UseArchives = GetActiveConfigSetting("UseArchives");

					if (_ArasUtilObj.IsNullOrEmpty(UseArchives))
						UseArchives = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseArchives", UseArchives);

					// UseBomPartStructure() is evaluated after UseBomPartStructure was written
					// above. With BOM structure off, the value stays false whatever is configured.
					// The stored "true"/"false" string is in place before the later
					// UseNonBom3DCadDocs() calls.
					Boolean NonBom3DCadDocsValue = false;
					String NonBom3DCadDocsStr = GetActiveConfigSetting("UseNonBom3DCadDocs");
					// if the BOM structure attribute is "false", we ignore the setting anyway, so we do not need to interpret it now to avoid dependancies
					if (UseBomPartStructure() && !_ArasUtilObj.IsNullOrEmpty(NonBom3DCadDocsStr))
						Boolean.TryParse(NonBom3DCadDocsStr, out NonBom3DCadDocsValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseNonBom3DCadDocs", NonBom3DCadDocsValue.ToString().ToLower());
					if (NonBom3DCadDocsValue)
					{
						// ExpandNonBomCadInBom defaults to true rather than false, and it is
						// written only when non-BOM 3D documents are on; with them off the key
						// does not exist.
						Boolean ExpandNonBomCadInBom = true;
						string ExpandNonBomCadInBomStr = GetActiveConfigSetting("ExpandNonBomCadInBom");
						if (!_ArasUtilObj.IsNullOrEmpty(ExpandNonBomCadInBomStr))
							Boolean.TryParse(ExpandNonBomCadInBomStr, out ExpandNonBomCadInBom);
						_SessionInfoDataObj.AddToSessionInfoHashtable("ExpandNonBomCadInBom", ExpandNonBomCadInBom.ToString().ToLower());
					}

					// DisableUniqueStdAttributeCheck defaults to true, so the duplicate-mapping
					// check in the standard attribute loop below is off unless the configuration
					// sets this to false. It must be stored before that loop calls
					// DisableUniqueStdAttributeCheck().
					Boolean DisableUniqueStdAttributeCheckValue = true;
					String DisableUniqueStdAttributeCheckStr = GetActiveConfigSetting("DisableUniqueStdAttributeCheck");
					if (!_ArasUtilObj.IsNullOrEmpty(DisableUniqueStdAttributeCheckStr))
						Boolean.TryParse(DisableUniqueStdAttributeCheckStr, out DisableUniqueStdAttributeCheckValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("DisableUniqueStdAttributeCheck", DisableUniqueStdAttributeCheckValue.ToString().ToLower());

					AddToSessionInfoHashtable("EnableFileCloneCreation", FALSE);

					// This and the next two switches store FALSE when unset and otherwise the
					// configured text unchanged; AlwaysShowNewestVersionInfo keeps its
					// configuration name as the key.
					string AttrMappingOnlyForCurrentFiles = GetActiveConfigSetting("AttrMappingOnlyForCurrentFiles");
					if (_ArasUtilObj.IsNullOrEmpty(AttrMappingOnlyForCurrentFiles))
						AttrMappingOnlyForCurrentFiles = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("AttrMappingOnlyForCurrentFiles", AttrMappingOnlyForCurrentFiles);

					string UseSeparateRelationsForInstances = GetActiveConfigSetting("UseSeparateRelationsForInstances");
					if (_ArasUtilObj.IsNullOrEmpty(UseSeparateRelationsForInstances))
						UseSeparateRelationsForInstances = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("UseSeparateRelationsForInstances", UseSeparateRelationsForInstances);

					string ShowNewestVersionInfo = GetActiveConfigSetting("AlwaysShowNewestVersionInfo");
					if (_ArasUtilObj.IsNullOrEmpty(ShowNewestVersionInfo))
						ShowNewestVersionInfo = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable("AlwaysShowNewestVersionInfo", ShowNewestVersionInfo);

					// The rep type entries, including the "|"-separated list of 3D types, are
					// written only when RepTypeAttribute is configured; with it unset none of
					// these six keys exists.
					string RepTypeAttribute = GetActiveConfigSetting("RepTypeAttribute");
					if (!_ArasUtilObj.IsNullOrEmpty(RepTypeAttribute))
					{
						_SessionInfoDataObj.AddToSessionInfoHashtable("RepTypeAttribute", RepTypeAttribute);
						AddToSessionInfoHashtable("Default3DRepType", "CAD_3D");
						AddToSessionInfoHashtable("NonBom3DRepType", "");
						AddToSessionInfoHashtable("Default2DRepType", "CAD_2D");
						AddToSessionInfoHashtable("CheckBomCadRepType", false);
						AddToSessionInfoHashtable("3DRepTypes", "CATProductType|CATPartType|CATV4ModelType|CATCgrType|CMIArchiveType");
					}

					// EnableDuplicateSupersede is normalised to "true" or "false"; the checks at
					// the end call IsDuplicateSupersedeEnabled() and reject it together with BOM
					// part structure.
					Boolean bDupSupValue = false;
					string sDupSupValue = GetActiveConfigSetting("EnableDuplicateSupersede");
					if (!_ArasUtilObj.IsNullOrEmpty(sDupSupValue))
						Boolean.TryParse(sDupSupValue, out bDupSupValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("EnableDuplicateSupersede", bDupSupValue.ToString().ToLower());


					// This and the two settings after it are parsed only when UseNonBom3DCadDocs()
					// is true; that call comes after the UseNonBom3DCadDocs entry was stored
					// above. Otherwise each is stored as "false", whatever is configured.
					Boolean AllowNonBom3DCadDocAsRootValue = false;
					String AllowNonBom3DCadDocAsRootStr = GetActiveConfigSetting("AllowNonBom3DCadDocAsRoot");
					// if the BOM structure and non bom3D attributes are false, we ignore the setting anyway, so we do not need to interpret it now to avoid dependancies
					if (UseNonBom3DCadDocs() && !_ArasUtilObj.IsNullOrEmpty(AllowNonBom3DCadDocAsRootStr))
						Boolean.TryParse(AllowNonBom3DCadDocAsRootStr, out AllowNonBom3DCadDocAsRootValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("AllowNonBom3DCadDocAsRoot", AllowNonBom3DCadDocAsRootValue.ToString().ToLower());

					string NonBom3DCadDocIsDefaultStr = "NonBom3DCadDocIsDefault";
					string NonBom3DCadDocIsDefaultVal = GetActiveConfigSetting(NonBom3DCadDocIsDefaultStr);
					if (!_ArasUtilObj.IsNullOrEmpty(NonBom3DCadDocIsDefaultVal))
					{
						// NonBom3DCadDocIsDefault is copied unparsed, and only when non-BOM 3D
						// documents are on. Otherwise the setting is dropped and a log line is
						// written instead of failing.
						if (UseNonBom3DCadDocs())
							_SessionInfoDataObj.AddToSessionInfoHashtable(NonBom3DCadDocIsDefaultStr, NonBom3DCadDocIsDefaultVal);
						else
							GetLogObj().WriteLine("PdmSessionInfo.Init -> '" + NonBom3DCadDocIsDefaultStr + "' is only valid if 'UseNonBom3DCadDocs' is set to 'true'!", true);
					}

					Boolean AllowBomInNonBomStructureValue = false;
					String AllowBomInNonBomStructureStr = GetActiveConfigSetting("AllowBomInNonBomStructure");
					// if the BOM structure and non bom3D attributes are false, we ignore the setting anyway, so we do not need to interpret it now to avoid dependancies
					if (UseNonBom3DCadDocs() && !_ArasUtilObj.IsNullOrEmpty(AllowBomInNonBomStructureStr))
						Boolean.TryParse(AllowBomInNonBomStructureStr, out AllowBomInNonBomStructureValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("AllowBomInNonBomStructure", AllowBomInNonBomStructureValue.ToString().ToLower());

					// Same gating as AllowBomInNonBomStructure: without non-BOM 3D documents this
					// stores "false".
					Boolean BomInNonBomAllowUpdateOfBomValue = false;
					String BomInNonBomAllowUpdateOfBomStr = GetActiveConfigSetting("BomInNonBomAllowUpdateOfBom");
					// if the BOM structure and non bom3D attributes are false, we ignore the setting anyway, so we do not need to interpret it now to avoid dependancies
					if (UseNonBom3DCadDocs() && !_ArasUtilObj.IsNullOrEmpty(BomInNonBomAllowUpdateOfBomStr))
						Boolean.TryParse(BomInNonBomAllowUpdateOfBomStr, out BomInNonBomAllowUpdateOfBomValue);
					_SessionInfoDataObj.AddToSessionInfoHashtable("BomInNonBomAllowUpdateOfBom", BomInNonBomAllowUpdateOfBomValue.ToString().ToLower());

					// Variant expand is off by default; the configuration expression and
					// effectivity names below are plain attribute and XML names.
					AddToSessionInfoHashtable("UseCadStructureVariantExpand", false);
					AddToSessionInfoHashtable("ConfigurationExpressionAttribute", "ts_configuration_expression");
					AddToSessionInfoHashtable("EffectivityXmlAttrName", "effectivity");

					AddToSessionInfoHashtable("SetConfigAtInstanceRelation", "SetConfig_InstRel");
					AddToSessionInfoHashtable("SetConfigAtReferenceRelation", "SetConfig_RefRel");
					AddToSessionInfoHashtable("RemoveConfigAtInstanceRelation", "RemoveConfig_InstRel");
					AddToSessionInfoHashtable("RemoveConfigAtReferenceRelation", "RemoveConfig_RefRel");
					AddToSessionInfoHashtable("ShowNewestVersionLockedBy", false);
					AddToSessionInfoHashtable("SuppressLockRelationWarning", false);

					// The instance attribute keys, and most values, come from getter pairs. The
					// transformation values are fixed: "pwb_transformation_matrix" for BOM and
					// document structure instances, and "transformation_matrix" for CAD instances.
					AddToSessionInfoHashtable(GetEnvBomInstTrafoAttr(), "pwb_transformation_matrix");
					AddToSessionInfoHashtable(GetBomInstNameAttribute(), GetBomInstNameAttributeVal());
					AddToSessionInfoHashtable(GetBomInstDescriptionAttr(), GetBomInstDescriptionAttrVal());
					AddToSessionInfoHashtable(GetBomInstActivateBomAttr(), GetBomInstActivateBomAttrVal());
					AddToSessionInfoHashtable(GetDocStructEnvTrafoAttr(), "pwb_transformation_matrix");
					AddToSessionInfoHashtable(GetDocStructEnvInstanceNameAttr(), GetDocStructInstanceNameAttrVal());
					AddToSessionInfoHashtable(GetDocStructInstanceDescriptionAttr(), GetDocStructInstanceDescriptionAttrVal());

					AddToSessionInfoHashtable(GetCadEnvInstTrafoAttr(), "transformation_matrix");
					AddToSessionInfoHashtable(GetCadEnvInstNameAttr(), "name");
					AddToSessionInfoHashtable(GetCadInstDescriptionAttr(), "description");
					AddToSessionInfoHashtable(GetCadInstActivateBomAttr(), GetCadInstActivateBomAttrVal());
					AddToSessionInfoHashtable(_MultiLineAttrNamesStr, "description");

					// Inst2DProdRelIdAttr is given the configured value when non-empty and an
					// empty string otherwise, so the call is made in both cases.
					string InstIdAttr = "Inst2DProdRelIdAttr";
					string InstIdAttrValue = GetActiveConfigSetting(InstIdAttr);
					if (!_ArasUtilObj.IsNullOrEmpty(InstIdAttrValue))
					{
						AddToSessionInfoHashtable(InstIdAttr, InstIdAttrValue);
					}
					else
						AddToSessionInfoHashtable(InstIdAttr, "");

					//get environment - specific values
					//------------------------------------------------------------------------------------------
					AddToSessionInfoHashtable("CadStandardPartAttribute", "CadStandardPartAttributeName", "is_standard");
					// These calls use the three-argument overload, passing a key, a second name
					// and a fallback value such as "classification" or "Standard".
					AddToSessionInfoHashtable("PartStandardPartAttribute", "PartStandardPartAttributeName", "classification");
					AddToSessionInfoHashtable("CadFamilyPartAttribute", "CadFamilyPartAttributeName", "classification");
					AddToSessionInfoHashtable("CadStandardPartAttributeValue", "CadStandardPartAttributeValue", "1");
					AddToSessionInfoHashtable("PartStandardPartAttributeValue", "PartStandardPartAttributeValue", "Standard");
					AddToSessionInfoHashtable("CadFamilyPartAttributeValue", "CadFamilyPartAttributeValue", "Mechanical/Partfamily");

					// _Use2DCatProduct is stored as FALSE when unset. Its attribute defaults to
					// empty here, so if the switch is true the check at the end throws unless the
					// attribute is configured.
					String Catprd = GetActiveConfigSetting(_Use2DCatProduct);
					if (_ArasUtilObj.IsNullOrEmpty(Catprd))
						Catprd = FALSE;
					_SessionInfoDataObj.AddToSessionInfoHashtable(_Use2DCatProduct, Catprd);
					AddToSessionInfoHashtable(_2DCatPrdAttribute, "");
					AddToSessionInfoHashtable(_2DCatPrdAttributeTrueValue, "1");
					AddToSessionInfoHashtable("TemplateAttribute", "is_template|1");
					AddToSessionInfoHashtable("UseConfigPartNumberAttrForGetConfigStruc", false);
					AddToSessionInfoHashtable(GetPartNumberAttribute(), "PartNumberAttr", "item_number");

					// Class names for instances, parts and relations are fixed literals;
					// DefaultPdmPartClass is the assembly path under Part.
					AddToSessionInfoHashtable("PdmBomInstanceClass", "BOM Instance");
					AddToSessionInfoHashtable("PdmCadInstanceClass", "CAD Instance");
					AddToSessionInfoHashtable("InstanceConfigItemAttribute", "pwb_instance_config_item");
					AddToSessionInfoHashtable("PdmPartClass", "Part");
					AddToSessionInfoHashtable("DefaultPdmPartClass", "/Part/Assembly");
					AddToSessionInfoHashtable("BomQuantityAttr", "quantity");
					AddToSessionInfoHashtable("UpdateQuantityMethod", "");
					// The CAD document number attribute key written here is read back below, under
					// GetFilePartNumberAttr(), for the property length lookup.
					AddToSessionInfoHashtable(GetFilePartNumberAttr(), "CadDocNumberAttr", "item_number");
					AddToSessionInfoHashtable("PwbPartToCadDocRelation", "Part CAD");
					AddToSessionInfoHashtable("PwbFamilyRelation", "/CAD Structure/Family");
					AddToSessionInfoHashtable("PwbPartToCadDocInstanceRelation", "Part CAD Instance");
					AddToSessionInfoHashtable(GetDesignTableFileDocNumberAttr(), "DocNumberAttr", "item_number");

					AddToSessionInfoHashtable("AuthoringToolVersionAttr", "authoring_tool_version");

					AddToSessionInfoHashtable("ExecuteResultClassAttribute", "itname");

					// cadClassName is the root of every CAD type path below; for example,
					// CATPartType becomes "/CAD/Mechanical/Part".
					String cadClassName = "CAD";
					AddToSessionInfoHashtable(GetFileTypeAttr(), cadClassName);
					// The property length lookup runs only for GetPdmSessionInfo calls with no
					// server API object. It reads the part number attribute name from the table,
					// so the entry added above must come first, and the length returned through
					// attrlen is stored as FilePartNumberAttrLength.
					if (_CalledByGetPdmSessionInfo && _PwbServerApiObj == null)
					{
						PdmTypeInfo pdmTypeInfo = GetTypeInfo();
						String attrlen;
						pdmTypeInfo.GetPropertyLength(InnovatorObj, cadClassName, _SessionInfoDataObj.SessionInfoHashtable[GetFilePartNumberAttr()], out attrlen);
						AddToSessionInfoHashtable("FilePartNumberAttrLength", attrlen);
					}

					AddToSessionInfoHashtable("CATPartType", "/" + cadClassName + "/Mechanical/Part");
					AddToSessionInfoHashtable("CATProductType", "/" + cadClassName + "/Mechanical/Assembly");
					AddToSessionInfoHashtable("CATDrawingType", "/" + cadClassName + "/Mechanical/Drawing");
					AddToSessionInfoHashtable("CATCgrType", "/" + cadClassName + "/Mechanical/cgr");
					AddToSessionInfoHashtable("CATV4ModelType", "/" + cadClassName + "/Mechanical/CatiaV4Model");
					AddToSessionInfoHashtable("CMIArchiveType", "/" + cadClassName + "/Mechanical/Archive");
					AddToSessionInfoHashtable("FamilyTemplate", "/" + cadClassName + "/Mechanical/Partfamily");

					// Five generic shape type and extension pairs are reserved with empty values;
					// their check-in/out formats follow further down.
					AddToSessionInfoHashtable("GenericShapeType1", "");
					AddToSessionInfoHashtable("GenericShapeExtension1", "");
					AddToSessionInfoHashtable("GenericShapeType2", "");
					AddToSessionInfoHashtable("GenericShapeExtension2", "");
					AddToSessionInfoHashtable("GenericShapeType3", "");
					AddToSessionInfoHashtable("GenericShapeExtension3", "");
					AddToSessionInfoHashtable("GenericShapeType4", "");
					AddToSessionInfoHashtable("GenericShapeExtension4", "");
					AddToSessionInfoHashtable("GenericShapeType5", "");
					AddToSessionInfoHashtable("GenericShapeExtension5", "");
					AddToSessionInfoHashtable("CATDesignTableType", "/Document/Specification");
					AddToSessionInfoHashtable("CATDesignTableFileRelType", "Document File");

					// Catalog and process types use the same "/CAD/Mechanical/..." prefix as the
					// types above.
					AddToSessionInfoHashtable("CatalogType", "/" + cadClassName + "/Mechanical/catalog");
					AddToSessionInfoHashtable("UseFloatingCatalogContent", FALSE);
					AddToSessionInfoHashtable("CatalogPartIdentifier", "PWB_PART");
					AddToSessionInfoHashtable("CatalogCadIdentifier", "PWB_CAD");

					AddToSessionInfoHashtable("CATProcessType", "/" + cadClassName + "/Mechanical/CATProcess");

					AddToSessionInfoHashtable("NativeFileAttribute", "native_file");
					AddToSessionInfoHashtable("ViewableFileAttribute", "viewable_file");
					AddToSessionInfoHashtable("ViewFileAttribute", "view_file");

					// CadFilesRelation names the relation to the CAD files; the independent native
					// file name switch defaults to false.
					AddToSessionInfoHashtable("CadFilesRelation", "CADFiles");
					AddToSessionInfoHashtable(IndependentNativeFileNameStr, false);

					// The part type and classification strings are kept in locals so the combined
					// paths match them: "/Part/Component" and "/Part/Assembly".
					string partTypeStr = "Part";
					AddToSessionInfoHashtable("PartType", partTypeStr);
					string componentString = "Component";
					AddToSessionInfoHashtable("ComponentClassification", componentString);
					string assemblyString = "Assembly";
					AddToSessionInfoHashtable("AssemblyClassification", assemblyString);

					AddToSessionInfoHashtable("ComponentPartType", "/" + partTypeStr + "/" + componentString);
					AddToSessionInfoHashtable("AssemblyPartType", "/" + partTypeStr + "/" + assemblyString);

					// Archive entries store attribute names: the root part number is read from
					// item_number and the content file name from external_id.
					AddToSessionInfoHashtable(ArchiveRootPartNumber, "item_number");
					AddToSessionInfoHashtable(ArchiveContentFileName, "external_id");

					// Thumbnail source types are a "|"-separated list of file extensions.
					AddToSessionInfoHashtable("CreateThumbnailsFromTypes", ".CATPart|.CATDrawing");

					AddToSessionInfoHashtable("PwbCadDocToFileRelation", "-");

					// Each listed check-in/out format is stored as "-". The PDF and 3DXML formats
					// are not among them; they exist only when their switches above parsed to
					// true.
					AddToSessionInfoHashtable("CATProductCheckInOutFormat", "-");
					AddToSessionInfoHashtable("CATPartCheckInOutFormat", "-");
					AddToSessionInfoHashtable("CATDrawingCheckInOutFormat", "-");
					AddToSessionInfoHashtable("CMIArchiveCheckInOutFormat", "-");
					AddToSessionInfoHashtable("CATCgrCheckInOutFormat", "-");
					AddToSessionInfoHashtable("CATDesignTableCheckInOutFormat", "-");

					AddToSessionInfoHashtable("GenericShapeCheckInOutFormat1", "-");
					AddToSessionInfoHashtable("GenericShapeCheckInOutFormat2", "-");
					AddToSessionInfoHashtable("GenericShapeCheckInOutFormat3", "-");
					AddToSessionInfoHashtable("GenericShapeCheckInOutFormat4", "-");
					AddToSessionInfoHashtable("GenericShapeCheckInOutFormat5", "-");

					// These entries name PwbInfo attributes and method-result attribute names;
					// CadLinkCheckQueryAttribute takes its value from GetCadFilePartNumberAttr()
					// at this point.
					AddToSessionInfoHashtable("CreateNewVersionPwbInfoAttribute", "PwbCreateNewVersion");
					AddToSessionInfoHashtable("CreatedNewRevisionPwbInfoAttribute", "PwbCreatedNewRevision");
					AddToSessionInfoHashtable("CadLinkCheckQueryAttribute", GetCadFilePartNumberAttr());
					AddToSessionInfoHashtable("GetMethodResultMethodAttribute", "Method");
					AddToSessionInfoHashtable("GetMethodResultMethodItemBodyAttribute", "MethodItemBody");
					AddToSessionInfoHashtable("GetMethodResultMethodAdditionalInfoAttribute", "AdditionalInformation");
					// NX_CreatePartMode defaults to FALSE and OpenInArasClientUri to an empty
					// string.
					AddToSessionInfoHashtable("NX_CreatePartMode", FALSE);
					AddToSessionInfoHashtable("IsObjRefAttrTargetPwbInfoAttribute", "PwbIsObjRefAttrTarget");
					AddToSessionInfoHashtable("OpenInArasClientUri", "");
					tt.Log("after other settings");

					// From here the Configuration's mapping lists are merged into the table. For
					// standard attributes the CAD name passes through
					// TransformAttrMappingCadNameString and becomes the key, and attrSet collects
					// the distinct names for a summary entry.
					HashSet<string> attrSet = new HashSet<string>();

					// add PDM standard attributes
					for (int i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.StandardAttributes.Count; i++)
					{
						StandardAttribute stda = _SessionInfoDataObj.ActiveConfigurationObj.StandardAttributes[i];
						String mappedAttrName = TransformAttrMappingCadNameString(stda.CadName);
						attrSet.Add(mappedAttrName);

						// If the key already exists, from an earlier standard attribute or from
						// any setting above with the same name, the two values are joined with a
						// comma instead of replacing one another; which side comes first depends
						// on whether ConfigString ends with the BOM object type.
						if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(mappedAttrName))
						{
							string combinedStda;
							if (stda.ConfigString.EndsWith(GetArasBomObjectType()))
								// THE CLIENT GUI WORKS WITH THE ORDER "Direction,ClassName,AttributeName"
								combinedStda = _SessionInfoDataObj.SessionInfoHashtable[mappedAttrName] + ","
									+ stda.ConfigString;
							else
								combinedStda = stda.ConfigString + "," + _SessionInfoDataObj.SessionInfoHashtable[mappedAttrName];

							// The joined string is split on every comma, and each piece whose
							// direction is not toward the client counts as a CAD-to-PDM update.
							// For example, an existing "a" and a new "b", both not toward the
							// client, give a count of 2, which throws unless
							// DisableUniqueStdAttributeCheck() is true, as it is by default.
							// Earlier pieces are counted again each time the key grows.
							string[] confStra = combinedStda.Split(',');
							int NumberOfCtoPUpdates = 0;
							foreach (string stdMapping in confStra)
							{
								if (!IsAttrMappingDirectionToClient(stdMapping))
									NumberOfCtoPUpdates++;
							}
							if (NumberOfCtoPUpdates > 1 && !DisableUniqueStdAttributeCheck())
								throw new PwbArasCommon.PwbException("PdmSessionInfo.Init -> "
									+ "There are " + NumberOfCtoPUpdates.ToString()
									+ " PDM standard attributes that change the '" + mappedAttrName + "' property",
									"");
							// The joined string replaces the existing entry under the same key.
							_SessionInfoDataObj.SessionInfoHashtable[mappedAttrName] = combinedStda;
						}
						else
							_SessionInfoDataObj.AddToSessionInfoHashtable(mappedAttrName, stda.ConfigString);
					}
					// add entry with all PDM standard attribute names to the hashtable
					if (attrSet.Count > 0)
					{
						// The names are joined with commas in the set's enumeration order, which
						// HashSet does not define; the entry is written only when at least one
						// standard attribute exists.
						string[] attrArray = new string[attrSet.Count];
						attrSet.CopyTo(attrArray);
						_SessionInfoDataObj.AddToSessionInfoHashtable(GetStandardAttributeNames(), _ArasUtilObj.StringJoin(",", attrArray));
					}

					// add inertia attributes
					attrSet = new HashSet<string>();
					// Inertia attributes are not merged: a CAD name already in the table,
					// including one from the standard attribute pass, keeps its value and the
					// inertia ConfigString is dropped. Only the name list records it.
					for (int i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.InertiaAttributes.Count; i++)
					{
						InertiaAttribute dra = _SessionInfoDataObj.ActiveConfigurationObj.InertiaAttributes[i];
						attrSet.Add(dra.CadName);

						if (!_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(dra.CadName))
							_SessionInfoDataObj.AddToSessionInfoHashtable(dra.CadName, dra.ConfigString);
					}
					if (attrSet.Count > 0)
					{
						string[] attrArray = new string[attrSet.Count];
						attrSet.CopyTo(attrArray);
						_SessionInfoDataObj.AddToSessionInfoHashtable(GetInertiaAttributeNames(), _ArasUtilObj.StringJoin(",", attrArray));
					}

					// add PDM user attributes
					List<string> UDPAttributeNames = new List<string>();
					// User attributes are keyed by InnovatorName. Names and display names go into
					// two lists filled in step, so entries stay index-aligned. Duplicates stay in
					// both lists, and an existing key is extended with ",ConfigString" without the
					// direction count used for standard attributes.
					List<string> UDPAttributeDisplayNames = new List<string>();
					for (int i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.UserAttributes.Count; i++)
					{
						UserDefAttribute uda = _SessionInfoDataObj.ActiveConfigurationObj.UserAttributes[i];
						UDPAttributeNames.Add(uda.InnovatorName);
						UDPAttributeDisplayNames.Add(uda.CadLabel);
						if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(uda.InnovatorName))
						{
							string combinedUda = _SessionInfoDataObj.SessionInfoHashtable[uda.InnovatorName] + ","
								+ uda.ConfigString;
							_SessionInfoDataObj.SessionInfoHashtable[uda.InnovatorName] = combinedUda;
						}
						else
							_SessionInfoDataObj.AddToSessionInfoHashtable(uda.InnovatorName, uda.ConfigString);
					}

					// Both joined lists are written only when there is at least one user
					// attribute.
					if (UDPAttributeNames.Count > 0)
					{
						_SessionInfoDataObj.AddToSessionInfoHashtable(GetUDPNamesAttribute(), _ArasUtilObj.StringJoin(",", UDPAttributeNames.ToArray()));
						_SessionInfoDataObj.AddToSessionInfoHashtable(GetUDPDisplayNamesAttribute(), _ArasUtilObj.StringJoin(",", UDPAttributeDisplayNames.ToArray()));
					}

					// add drawing mapping attributes
					attrSet = new HashSet<string>();
					// Drawing attributes follow the inertia rule: the first value written for a
					// CAD name wins, and CadDrawingAttributes lists every distinct name.
					for (int i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.DrawingAttributes.Count; i++)
					{
						DrawingAttribute dra = _SessionInfoDataObj.ActiveConfigurationObj.DrawingAttributes[i];
						attrSet.Add(dra.CadName);

						if (!_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(dra.CadName))
							_SessionInfoDataObj.AddToSessionInfoHashtable(dra.CadName, dra.ConfigString);
					}
					if (attrSet.Count > 0)
					{
						string[] attrArray = new string[attrSet.Count];
						attrSet.CopyTo(attrArray);
						_SessionInfoDataObj.AddToSessionInfoHashtable("CadDrawingAttributes", _ArasUtilObj.StringJoin(",", attrArray));
					}

					// add derived files
					attrSet = new HashSet<string>();
					// Only derived files whose CreateDerived is exactly the string "1" contribute.
					// Their ConfigStrings are de-duplicated and joined under DerivedFiles, and
					// nothing is written when none qualify.
					for (int i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.DerivedFiles.Count; i++)
					{
						DerivedFile derivedFile = _SessionInfoDataObj.ActiveConfigurationObj.DerivedFiles[i];
						if (derivedFile.CreateDerived == "1")
							attrSet.Add(derivedFile.ConfigString);
					}
					if (attrSet.Count > 0)
					{
						string[] attrArray = new string[attrSet.Count];
						attrSet.CopyTo(attrArray);
						_SessionInfoDataObj.AddToSessionInfoHashtable("DerivedFiles", _ArasUtilObj.StringJoin(",", attrArray));
					}
					tt.Log("after attribute mapping settings");

					// custom methods settings
					AddToSessionInfoHashtable("CadCacheFileItemProperty", "");
					// The post-processing, pre-processing and validation hooks all default to
					// empty; the GetFileOfCadDoc exception setting takes its default from
					// _GetFileOfCadDocExceptionDefaultValue.
					AddToSessionInfoHashtable("CustomMethod_PostProcUpdateInfo", "");
					AddToSessionInfoHashtable(CheckPostProcUpdateSettingStr, "");
					AddToSessionInfoHashtable("CustomMethod_PostProcUpdate", "");
					AddToSessionInfoHashtable(SyncCadToBomSettingStr, "");
					AddToSessionInfoHashtable("CustomMethod_GetStandardPart", "");
					AddToSessionInfoHashtable("CustomMethod_CheckCatiaEnvironment", "");
					AddToSessionInfoHashtable("CustomMethod_PreProcRelInstCreAttrs", "");
					AddToSessionInfoHashtable("CustomMethod_PreProcBomInstAttrs", "");
					AddToSessionInfoHashtable(TypeInfoPropertyCustomMethodSettingStr, "");
					AddToSessionInfoHashtable(GetTypeInfoPropertySelectAttrsSettingStr, "");
					AddToSessionInfoHashtable(PwbNxUseLegacyMatrixTrafosSettingStr, false);
					AddToSessionInfoHashtable(GetFileOfCadDocExceptionSettingStr, _GetFileOfCadDocExceptionDefaultValue);
					AddToSessionInfoHashtable(ProcessReplaceInstanceSettingStr, "");
					AddToSessionInfoHashtable(MultiLevelExpandSettingStr, "");
					AddToSessionInfoHashtable(FilteredModelsForPartsSettingStr, "");
					AddToSessionInfoHashtable(PreProcessCadStructureSettingStr, "");
					AddToSessionInfoHashtable("PreProcessCadStructureBeforeUpdate", false);
					AddToSessionInfoHashtable(ValidateStructureChangesSettingStr, "");
					AddToSessionInfoHashtable(GetCustomItemInfoSettingStr, "");
					// promote/demote related values
					AddToSessionInfoHashtable("PromoteSourceStates", "Preliminary|In Review");
					// Source and target states are "|"-separated, with two entries each by
					// default; the part and CAD specific lists start empty.
					AddToSessionInfoHashtable("PromoteTargetStates", "In Review|Released");
					AddToSessionInfoHashtable("PromotePartSourceStates", "");
					AddToSessionInfoHashtable("PromotePartTargetStates", "");
					AddToSessionInfoHashtable("PromoteCADSourceStates", "");
					AddToSessionInfoHashtable("PromoteCADTargetStates", "");
					AddToSessionInfoHashtable("DuplicateDeleteAction", "Delete");
					AddToSessionInfoHashtable("UseServerMethodsForAutoname", true);
					// The autoname key is first given an empty default and then read back and
					// logged; both log lines are skipped when the current function is
					// "PwbServerApi".
					string customizationBasedAutonameDlgAttrValueKey = "CustomizationBasedAutonameDlgAttrValue";
					AddToSessionInfoHashtable(customizationBasedAutonameDlgAttrValueKey, "");
					string customizationBasedAutonameDlgAttrValue = "";
					// The ContainsKey guard leaves the local at "" when no entry exists under this
					// key.
					if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(customizationBasedAutonameDlgAttrValueKey))
					{
						if (!_CurrentFunctionName.Equals("PwbServerApi"))
							_Log.WriteLine("PdmSessionInfo.Init -> server setting '" + customizationBasedAutonameDlgAttrValueKey + "' is set", true);
						customizationBasedAutonameDlgAttrValue = _SessionInfoDataObj.SessionInfoHashtable[customizationBasedAutonameDlgAttrValueKey];
					}
					if (!_CurrentFunctionName.Equals("PwbServerApi"))
						_Log.WriteLine("PdmSessionInfo.Init -> server setting '" + customizationBasedAutonameDlgAttrValueKey + "' has value '" + customizationBasedAutonameDlgAttrValue + "'", true);

					// The remaining switches default to false; MaxNumberOfNodesPerRequest is the
					// string "0", and ArasWindowTitleSubString is a plain title fragment.
					AddToSessionInfoHashtable("CustomCorrespondingPartActionForDuplicate", "");
					AddToSessionInfoHashtable("PreventOverwritingFilesOfOtherUsers", false);
					AddToSessionInfoHashtable("ModifyConfigItems", false);
					AddToSessionInfoHashtable(_ReturnAttributeItemsOfTypeStr, "");
					AddToSessionInfoHashtable("EditBomConfigItems", false);
					AddToSessionInfoHashtable("MaxNumberOfNodesPerRequest", "0");
					AddToSessionInfoHashtable("ArasWindowTitleSubString", "Aras Innovator");
					AddToSessionInfoHashtable("DeleteNotLoadedInstances", false);
					AddToSessionInfoHashtable("AlwaysQueryRelInCtr", false);
					AddToSessionInfoHashtable("NeverQueryRelInCtr", false);
					AddToSessionInfoHashtable("OnlyUpdateChangedAttributes", false);
				}

				// This block sits outside the cache guard, so part revisions are read on every
				// call from GetPdmSessionInfo, cached or not.
				if (_CalledByGetPdmSessionInfo)
				{
					_Log.WriteLine("'_CalledByGetPdmSessionInfo' is true", true);
					AddToSessionInfoHashtable("PartRevisionItemName", "Default");
					string PartRevisionItemName = _SessionInfoDataObj.SessionInfoHashtable["PartRevisionItemName"];
					string PartRevisionsStr = GetPartRevisionsString(PartRevisionItemName);
					// Every space becomes a "|" separator, e.g. "A B C" turns into "A|B|C"; two
					// spaces in a row give an empty field, as in "A||B".
					PartRevisionsStr = PartRevisionsStr.Replace(" ", "|");
					_Log.WriteLine("PartRevisions:'" + PartRevisionsStr + "'", true);
					AddToSessionInfoHashtable("PartRevisions", PartRevisionsStr);
				}
				if (!_CurrentFunctionName.Equals("PwbServerApi"))
					_Log.WriteLine("PdmSessionInfo.Init -> _CurrentFunctionName:'" + _CurrentFunctionName + "'", true);
				// Only the exact, case-sensitive name "revise" loads the default permission items
				// for CAD and Part into the fields; for any other function they are not set here.
				if (_CurrentFunctionName.Equals("revise"))
				{
					_Log.WriteLine("PdmSessionInfo.Init -> called by 'Revise'", true);
					_CadDefaultPermissionItem = GetDefaultPermissionItemForItemType("CAD");
					// Each item is logged only when found; a null result is stored in the field as
					// is.
					if (_CadDefaultPermissionItem != null)
						_Log.WriteLine("PdmSessionInfo.Init -> _CadDefaultPermissionItem:'" + _CadDefaultPermissionItem.node.OuterXml + "'", true);
					_PartDefaultPermissionItem = GetDefaultPermissionItemForItemType("Part");
					if (_PartDefaultPermissionItem != null)
						_Log.WriteLine("PdmSessionInfo.Init -> _PartDefaultPermissionItem:'" + _PartDefaultPermissionItem.node.OuterXml + "'", true);
				}

				// The checks run only on freshly loaded configuration, after every setting is in
				// place, because they read values written above. Each failure throws PwbException,
				// which leaves the using block and disposes the TimeTrace.
				if (!_SessionInfoDataObj._FromCache)
				{
					// consistency checks on configuration
					if (IgnoreClassificationForType(GetCadFileType()))
						throw new PwbArasCommon.PwbException("Configuration error: 'IgnoreClassificationForTypes' must not contain '" + GetCadFileType() + "' !", "");
					// With BOM part structure on, the BOM object type must not be excluded from
					// classification, and duplicate supersede must not be enabled.
					if (UseBomPartStructure())
					{
						if (IgnoreClassificationForType(GetArasBomObjectType()))
							throw new PwbArasCommon.PwbException("Configuration error: If 'UseBomPartStructure' is 'true' then 'IgnoreClassificationForTypes' "
								+ "must not contain '" + GetArasBomObjectType() + "' !", "");
						if (IsDuplicateSupersedeEnabled())
							throw new PwbArasCommon.PwbException("Configuration error: If 'UseBomPartStructure' is 'true' then 'EnableDuplicateSupersede' must not be 'true', "
								+ " because that functionality is only available in the CAD structure mode.", "");
					}
					// The 2D CATProduct switch needs its attribute name; with the empty default
					// written above, enabling the switch alone makes this throw.
					if (Use2DCatProduct() && _ArasUtilObj.IsNullOrEmpty(Get2DCatPrdAttribute()))
						throw new PwbArasCommon.PwbException("Configuration error: If '" + _Use2DCatProduct + "' is set to 'true' then '" + _2DCatPrdAttribute + "' has to be set !", "");

					// With archives on, any standard or user attribute on the CAD file type that
					// maps the archive content file attribute with a CAD-to-PDM direction, or with
					// no direction, is rejected; a mapping in another direction passes.
					if (UseCMIArchives())
					{
						string ContFileAttr = GetArchiveContentFileNameAttr();
						// check that the file name is not mapped elsewhere
						foreach (StandardAttribute sa in _SessionInfoDataObj.ActiveConfigurationObj.StandardAttributes)
						{
							// The direction is read from ConfigString and translated once for each
							// comparison; a mapping whose direction translates to Empty counts as
							// NoUpd.
							Boolean CtoPAttr = (TranslateMappingDirection(GetAttrUpdateDirectionFromValue(sa.ConfigString)) == MappingDirection.CadToPdm);
							Boolean NoUpd = (TranslateMappingDirection(GetAttrUpdateDirectionFromValue(sa.ConfigString)) == MappingDirection.Empty);

							if ((sa.InnovatorName == ContFileAttr) && (CtoPAttr || NoUpd) && (sa.RelationType == GetCadFileType()))
								throw new PwbArasCommon.PwbException("Configuration error: The standard attribute '" + sa.CadName + "' is mapped to '" + sa.InnovatorName
									+ "', this will break the 'Archive' functionality. Please contact your administrator!", "");
						}
						// User attributes are checked the same way, and the error message names
						// them by CadLabel instead of CadName.
						foreach (UserDefAttribute ua in _SessionInfoDataObj.ActiveConfigurationObj.UserAttributes)
						{
							Boolean CtoPAttr = (TranslateMappingDirection(GetAttrUpdateDirectionFromValue(ua.ConfigString)) == MappingDirection.CadToPdm);
							Boolean NoUpd = (TranslateMappingDirection(GetAttrUpdateDirectionFromValue(ua.ConfigString)) == MappingDirection.Empty);

							if ((ua.InnovatorName == ContFileAttr) && (CtoPAttr || NoUpd) && (ua.RelationType == GetCadFileType()))
								throw new PwbArasCommon.PwbException("Configuration error: The user attribute '" + ua.CadLabel + "' is mapped to '" + ua.InnovatorName
									+ "', this will break the 'Archive' functionality. Please contact your administrator!", "");
						}
					}
				}
			}
		}
	}
}
