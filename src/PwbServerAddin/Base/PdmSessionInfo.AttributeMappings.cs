/*
 * Turns the session's configuration into typed answers for callers: booleans, raw method names, an
 * expand level and attribute-mapping strings. Almost every answer is read from the string-keyed
 * session dictionary or from the active configuration object. Attribute-mapping directions pass
 * through three forms: labels such as "Cad -> Innovator" become the tokens "PdmToCad", "CadToPdm"
 * or the both-directions constant, and those tokens map to and from MappingDirection. Three
 * results are cached in instance fields on first use: the ignore-classification lookup, the
 * KeyedNameForCad pair and the id-to-keyed-name map. The non-BOM flags are chained, so
 * UseNonBom3DCadDocs needs UseBomPartStructure, and the flags after it need UseNonBom3DCadDocs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;
using System.Text;
using System.Xml;

namespace PwbServerAddin.Base
{
	internal partial class PdmSessionInfo
	{
		/// <summary>
		/// Hands back the drawing attribute list held by the active configuration, with no
		/// filtering.
		/// </summary>
		public List<DrawingAttribute> GetDrawingAttrMappings()
		{
			return _SessionInfoDataObj.ActiveConfigurationObj.DrawingAttributes;
		}

		/// <summary>
		/// Builds "InnovatorName|Direction|Item". For example, InnovatorName "weight", Direction
		/// "Cad -&gt; Innovator" and RelationType "CAD" give "weight|CadToPdm|File". Either
		/// transform throws PwbException on an unknown label, so no partial string is ever
		/// returned.
		/// </summary>
		public string GetAttrMappingConfigString(MappingAttribute ConfigAttrObj)
		{
			// return value will look like: 'Name|UpdateDir|PdmObject(,CatiaMultiShape)'
			StringBuilder MappingStringSB = new StringBuilder(ConfigAttrObj.InnovatorName + "|");
			MappingStringSB.Append(TransformAttrMappingDirectionString(ConfigAttrObj.Direction) + "|");
			MappingStringSB.Append(TransformAttrMappingPdmItemString(ConfigAttrObj.RelationType));
			return MappingStringSB.ToString();
		}

		/// <summary>
		/// "CadReferenceDescription" and "CatiaReferenceDescription" are both replaced by the
		/// attribute name from GetDescriptionReferenceAttr. Every other CAD name passes through
		/// unchanged.
		/// </summary>
		private string TransformAttrMappingCadNameString(string StringFromPwbConfigItem)
		{
			// special handling for 'CatiaReferenceDescription'
			if(StringFromPwbConfigItem == "CadReferenceDescription" || StringFromPwbConfigItem == "CatiaReferenceDescription")
				return GetDescriptionReferenceAttr();
			
			return StringFromPwbConfigItem;
		}

		/// <summary>
		/// GetAttrUpdateDirectionFromValue pulls the direction token out of a stored CAD attribute
		/// value. Only "CadToPdm" yields true. "PdmToCad" and the both-directions token yield
		/// false, and any other token throws.
		/// </summary>
		public bool IsAttrMappingDirectionToClient(string CadAttributeValue)
		{
			string DirectionStr = GetAttrUpdateDirectionFromValue(CadAttributeValue);

			switch(DirectionStr) 
			{
				case "PdmToCad":
					return false;
				case "CadToPdm":
					return true;
				case PWB_CONST.CATTRANS_BOTH_DIRECTIONS:
					return false;
				default:
					throw new PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + DirectionStr + "' !", PwbErrors.InternalError);
			}
		}


		/// <summary>
		/// Differs from IsAttrMappingDirectionToClient only for the both-directions token, which
		/// counts as true here. A PDM update is therefore possible for "CadToPdm" and for both
		/// directions, and not for "PdmToCad".
		/// </summary>
		public bool IsPdmUpdatePossible(string CadAttributeValue)
		{
			string DirectionStr = GetAttrUpdateDirectionFromValue(CadAttributeValue);

			switch(DirectionStr) 
			{
				case "PdmToCad":
					return false;
				case "CadToPdm":
				case PWB_CONST.CATTRANS_BOTH_DIRECTIONS:
					return true;
				default:
					throw new PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + DirectionStr + "' !", PwbErrors.InternalError);
			}
		}

		/// <summary>
		/// Accepts labels prefixed with "Cad" or "Catia". The match is exact, spaces included: "Cad
		/// &lt; - &gt; Innovator" maps to both directions, while "Cad &lt;-&gt; Innovator" or "cad
		/// -&gt; Innovator" throws.
		/// </summary>
		private string TransformAttrMappingDirectionString(string StringFromPwbConfigItem)
		{
			switch(StringFromPwbConfigItem)
			{
				case "Cad <- Innovator":
				case "Catia <- Innovator":
					return "PdmToCad";
				case "Cad -> Innovator":
				case "Catia -> Innovator":
					return "CadToPdm";
				case "Cad < - > Innovator":
				case "Catia < - > Innovator":
					return PWB_CONST.CATTRANS_BOTH_DIRECTIONS;
				default:
					throw new PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + StringFromPwbConfigItem + "' !", PwbErrors.InternalError);
			}
		}

		/// <summary>
		/// "CAD" and "File" both collapse to "File", and "Part" stays "Part". Matching is
		/// case-sensitive, so "part" throws.
		/// </summary>
		public string TransformAttrMappingPdmItemString(string StringFromPwbConfigItem)
		{
			switch(StringFromPwbConfigItem)
			{
				case "Part":
					return "Part";
				case "CAD":
				case "File":	// special handling for 'File'
					return "File";
				default:
					throw new PwbException("PdmSessionUtil.TransformAttrMappingPdmItemString -> invalid input string '" + StringFromPwbConfigItem + "' !", PwbErrors.InternalError);
			}
		}


		/// <summary>
		/// The both-directions token maps to MappingDirection.Empty. The overload below reverses
		/// this, so a round trip returns the same token.
		/// </summary>
		public MappingDirection TranslateMappingDirection(string Direction)
		{
			switch(Direction)
			{
				case "PdmToCad":
					return MappingDirection.PdmToCad;
				case "CadToPdm":
					return MappingDirection.CadToPdm;
				case PWB_CONST.CATTRANS_BOTH_DIRECTIONS:
					return MappingDirection.Empty;
				default:
					throw new PwbException("PdmSessionUtil.TranslateMappingDirection -> invalid input string '" + Direction + "' !", PwbErrors.InternalError);
			}
		}

		/// <summary>
		/// Inverse of the string overload. Empty maps back to the both-directions constant, and any
		/// other enum value throws.
		/// </summary>
		public string TranslateMappingDirection(MappingDirection Direction)
		{
			switch(Direction)
			{
				case MappingDirection.PdmToCad:
					return "PdmToCad";
				case MappingDirection.CadToPdm:
					return "CadToPdm";
				case MappingDirection.Empty:
					return PWB_CONST.CATTRANS_BOTH_DIRECTIONS;
				default:
					throw new PwbException("PdmSessionUtil.TranslateMappingDirection -> invalid input string '" + Direction.ToString() + "' !", PwbErrors.InternalError);
			}
		}



		public IDictionary<string, string> GetSessionInfoDictionary()
		{
			return _SessionInfoDataObj.SessionInfoHashtable;
		}

		/// <summary>
		/// Adds the entry when the name is absent and overwrites it otherwise. Both branches log,
		/// and the overwrite logs the old value as well as the new one.
		/// </summary>
		private void UpdateOrSetSessionInfo(string name, string value)
		{
			if(!_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(name))
			{
				_Log.WriteLine("SetPwbSessionConfig.PerformAction -> adding '" + name + "'/'" + value + "'", true);
				_SessionInfoDataObj.AddToSessionInfoHashtable(name, value);
			}
			else
			{
				_Log.WriteLine("SetPwbSessionConfig.PerformAction -> changing '" + name + "'/'" + _SessionInfoDataObj.SessionInfoHashtable[name] + "' to '" + value + "'", true);
				_SessionInfoDataObj.SessionInfoHashtable[name] = value;
			}
		}

		/// <summary>
		/// GetCadFileType supplies the relation type that counts as a file. The result is true if
		/// any standard or user attribute mapping in the active configuration has exactly that
		/// RelationType.
		/// </summary>
		public bool ConfigHasFileAttributeMapping()
		{
			string FileType = GetCadFileType();
			
			return (_SessionInfoDataObj.ActiveConfigurationObj.StandardAttributes.Exists(delegate(StandardAttribute sa) { return sa.RelationType == FileType; }) ||
				_SessionInfoDataObj.ActiveConfigurationObj.UserAttributes.Exists(delegate(UserDefAttribute ua) { return ua.RelationType == FileType; }));
		}

		/// <summary>
		/// True only when the key exists and its value is exactly "PDF", compared case-sensitively.
		/// A missing key returns false without indexing the dictionary, and "pdf" also gives false.
		/// </summary>
		public bool IsPdfFormatEnabled()
		{
			if(_SessionInfoDataObj.SessionInfoHashtable.ContainsKey("CATPdfCheckInOutFormat") == true)
			{
				bool retVal = false;
				string attrValue = _SessionInfoDataObj.SessionInfoHashtable["CATPdfCheckInOutFormat"];

				if(_ArasUtilObj.IsNullOrEmpty(attrValue) == false && attrValue.Equals("PDF") == true)
				{
					retVal = true;
				}

				return retVal;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Same pattern as IsPdfFormatEnabled, with the key "CAT3DXmlCheckInOutFormat" and the
		/// exact value "3DXML".
		/// </summary>
		public bool Is3DXmlFormatEnabled()
		{
			if(_SessionInfoDataObj.SessionInfoHashtable.ContainsKey("CAT3DXmlCheckInOutFormat") == true)
			{
				bool retVal = false;
				string attrValue = _SessionInfoDataObj.SessionInfoHashtable["CAT3DXmlCheckInOutFormat"];

				if(_ArasUtilObj.IsNullOrEmpty(attrValue) == false && attrValue.Equals("3DXML") == true)
				{
					retVal = true;
				}

				return retVal;
			}
			else
			{
				return false;
			}
		}


		public bool CreateDeleteRelsUpdSrcItem()
		{
			// An exact string comparison with the TRUE constant, not ParseBoolean, and it indexes
			// the key without a ContainsKey guard.
			if(_SessionInfoDataObj.SessionInfoHashtable["CreateDeleteRelsUpdSrcItem"].Equals(TRUE))
				return true;
			else
				return false;
		}

		public bool IsUserStandardPartAdmin()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UserIsStandardPartAdmin"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}
		
		/// <summary>
		/// The node's "type" attribute selects both the standard-part property name and the value
		/// that marks a standard part. When no property name is configured, the result is false.
		/// </summary>
		public bool ItemIsStandardPart(Item ItemObj)
		{
			string PdmTypeStr = ItemObj.node.GetAttribute("type");
			string StandardPartAttrName = GetStdPartAttr(PdmTypeStr);
			string StandardPartAttrValue = GetStdPartAttrValue(PdmTypeStr);

			return (StandardPartAttrName != null && ItemObj.getProperty(StandardPartAttrName) == StandardPartAttrValue);
		}


		public bool IsUserTemplateFileAdmin()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UserIsTemplateFileAdmin"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// Rejects every type that is not the CAD file main class before it looks at the template
		/// property. Only CAD file items can be templates.
		/// </summary>
		public bool ItemIsTemplateFile(Item ItemObj)
		{
			string PdmTypeStr = ItemObj.node.GetAttribute("type");

			if(!IsCadFileType(PdmTypeStr))
			{
				return false;
			}

			string TemplateFileAttr;
			string TemplateFileAttrValue;

			// Both the template property name and its marker value come back through the out
			// parameters of GetTemplateAttributeInfo.
			GetTemplateAttributeInfo(out TemplateFileAttr, out TemplateFileAttrValue);
			return ItemObj.getProperty(TemplateFileAttr) == TemplateFileAttrValue;
		}


		/// <summary>
		/// Two checks run in order. First, any child element named "classification" with non-empty
		/// text that IsFamilyTemplateType accepts returns true at once. Failing that, the CAD
		/// family property is compared with its configured value, which happens only when
		/// GetCadFamAttr returns a name.
		/// </summary>
		public bool ItemIsFamilyTemplateType(Item ItemObj)
		{
			foreach(XmlNode ChildNode in ItemObj.node.ChildNodes)
			{
				// Text, comment and other non-element children fail the cast and are skipped.
				XmlElement ChildElement = ChildNode as XmlElement;

				if(ChildElement == null)
				{
					continue;
				}
				if(ChildElement.Name.Equals("classification") == false)
				{
					continue;
				}
				if(string.IsNullOrEmpty(ChildElement.InnerText))
				{
					continue;
				}
				if(IsFamilyTemplateType(ChildElement.InnerText))
				{
					return true;
				}
			}

			string CadFamilyPartAttr = GetCadFamAttr();
			string CadFamilyPartAttributeValue= GetCadFamilyPartAttributeValue();

			if(CadFamilyPartAttr != null)
			{
				return ItemObj.getProperty(CadFamilyPartAttr) == CadFamilyPartAttributeValue;
			}

			return false;
		}

		/// <summary>
		/// Only ever clears IsEditAllowed and IsCheckOutAllowed, and never sets them to true, so
		/// the caller's starting values survive a passing check. CheckOutAsNewGeneration is not
		/// changed here.
		/// </summary>
		public void CheckForEnvironmentAttributes(
			Item ItemObj,
			ref bool IsEditAllowed,
			ref bool IsCheckOutAllowed,
			ref bool CheckOutAsNewGeneration)
		{
			List<string> EnvAttrList = GetEnvironmentAttributeNames();

			if(EnvAttrList == null)
			{
				// no environment attributes to check
				return;
			}

			List<string> EnvValueList = GetEnvironmentAttributeValues();

			// A values list that is missing, or whose length differs from the names list, disables
			// the check entirely rather than throwing.
			if(EnvValueList == null || EnvValueList.Count != EnvAttrList.Count)
			{
				// no environment attributes to check
				return;
			}

			string MethodName = CustomMethod_CheckCatiaEnvironment();

			// With no custom method configured, each name is compared positionally with its value.
			// The first mismatch clears both flags and stops. For example, names ["a","b"] and
			// values ["x","y"] against an item with a="x" and b="" fail at index 1.
			if(string.IsNullOrEmpty(MethodName))
			{
				for(int i = 0; i < EnvAttrList.Count; i++)
				{
					if(ItemObj.getProperty(EnvAttrList[i], "") != EnvValueList[i])
					{
						// note: be sure to use getProperty instead of getPropertyAttribute as this
						//       function must not return null if the property is missing
						IsEditAllowed = false;
						IsCheckOutAllowed = false;
						return;
					}
				}
			}
			else
			{
				// Custom-method path. The item under check, the names and values (each joined by
				// StringListToString) and the active configuration name are passed as properties
				// of a server method item, which is then applied.
				Item CheckCatiaEnvironmentMethodItem = _ArasUtilObj.CreateMethodItem(MethodName);
				CheckCatiaEnvironmentMethodItem.setPropertyItem("ItemToCheck", ItemObj);
				PwbServerApi PWBServerApi = new PwbServerApi(CheckCatiaEnvironmentMethodItem, null, null);

				CheckCatiaEnvironmentMethodItem.setProperty("EnvironmentAttributeNames",
					PWBServerApi.StringListToString(EnvAttrList));
				
				CheckCatiaEnvironmentMethodItem.setProperty("EnvironmentAttributeValues",
					PWBServerApi.StringListToString(EnvValueList));

				CheckCatiaEnvironmentMethodItem.setProperty(PwbConfigurationItemNameStr, SessionInfoDataObj.ActiveConfigurationObj.Name);

				try
				{
					Item OutputItem = CheckCatiaEnvironmentMethodItem.apply();
					_ArasUtilObj.CheckItem(OutputItem);
					string CheckOk = OutputItem.getAttribute("EnvironmentOk", "");

					// The result must carry an "EnvironmentOk" attribute that is neither empty nor
					// FALSE. An absent attribute therefore counts as a failed check.
					if(string.IsNullOrEmpty(CheckOk) || CheckOk == FALSE)
					{
						IsEditAllowed = false;
						IsCheckOutAllowed = false;
					}
				}
				catch(PwbException Exc)
				{
					_Log.WriteLine("BuildAttributeDictionary.ActionMethodItem " + MethodName + " failed:" + Exc.Message, true);
					throw;
				}
			}
		}

		public bool ShowCreateDialogsDuringUpdate()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["ShowCreateDialogsDuringUpdate"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public string AttributeMappingGroup()
		{
			// Returned as stored, with no parsing or default.
			return _SessionInfoDataObj.SessionInfoHashtable["GroupAttributeNameForUserAttributes"];
		}
		public bool RefreshPartDlgAttrsDuringUpdate()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["RefreshPartDlgAttrsDuringUpdate"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// GetPdmClassInformation splits the class into main and sub parts. Only the main part is
		/// compared, against the session value stored under the key named by GetFileTypeAttr().
		/// </summary>
		public bool IsCadFileType(string PdmClass)
		{
			string MainClass = "";
			string SubClass = "";

			_PdmNodeUtilObj.GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass);
			string CadFileStr = _SessionInfoDataObj.SessionInfoHashtable[GetFileTypeAttr()];

			return (MainClass == CadFileStr);
		}

		/// <summary>
		/// A substring test, not an equality test. With a stored value of "Document/DesignTable",
		/// both "Document" and "Doc" return true.
		/// </summary>
		public bool IsDesignTable(string PdmMainClass)
		{
			return (_SessionInfoDataObj.SessionInfoHashtable["CATDesignTableType"].Contains(PdmMainClass));
		}

		public string GetPwbConfigItemTimeStamp()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["PwbConfigItemTimeStamp"];
		}

		public bool GetUseLegacyErrorReturnMethod()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseLegacyErrorReturnMethod"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}
	
		public string GetDocumentObjectType()
		{
			return GetDesignTableTypeInfo(0);
		}

		public string GetDesignTableClassification()
		{
			return GetDesignTableTypeInfo(1);
		}

		/// <summary>
		/// Splits the stored value on "/" and drops empty parts. Index 0 is the document type and
		/// index 1 is the classification. For example, "Document/DesignTable" gives "Document" and
		/// "DesignTable". "/Document" gives "Document" at index 0, and "Document" alone makes index
		/// 1 return an empty string.
		/// </summary>
		private string GetDesignTableTypeInfo(int Index)
		{
			string[] TableParts = _SessionInfoDataObj.SessionInfoHashtable["CATDesignTableType"].Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

			if(0 <= Index && Index < TableParts.Length)
			{
				return TableParts[Index];
			}

			return string.Empty;
		}
	
	
		/// <summary>
		/// As in IsCadFileType, only the main class part is compared with the configured BOM object
		/// type.
		/// </summary>
		public bool IsArasBomObjectType(string PdmClass)
		{
			string MainClass = "";
			string SubClass = "";

			_PdmNodeUtilObj.GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass);

			string ArasBomStr = GetArasBomObjectType();

			return (ArasBomStr.Equals(MainClass));
		}

		public string UseAutonameRule()
		{
			// Reads the value that SetCurrentAutonameRule writes through
			// AddToSessionInfoHashtable.
			return GetSessionInfoDictionary()["pwbAutonameRule"];
		}
	
		public void SetCurrentAutonameRule(string AutonameValue)
		{
			AddToSessionInfoHashtable("pwbAutonameRule", AutonameValue);
		}

		/// <summary>
		/// This getter and the ones after it return configured server method names unchanged.
		/// Whether a custom method is used at all is decided by their callers.
		/// </summary>
		public string GetSyncToBomOnUpdateMethod()
		{
			return GetSessionInfoDictionary()["SyncToBomOnUpdateMethod"];
		}

		public string GetSyncToBomOnValidateMethod()
		{
			return GetSessionInfoDictionary()["SyncToBomOnValidateMethod"];
		}

		public string GetSyncToBomGetPartsForCadMethod()
		{
			return GetSessionInfoDictionary()["SyncToBomGetPartsForCadMethod"];
		}

		public string GetSyncToBomGetCadsForPartMethod()
		{
			return GetSessionInfoDictionary()["SyncToBomGetCadsForPartMethod"];
		}
		public string GetSyncToBomGetHasBomMethod()
		{
			return GetSessionInfoDictionary()["SyncToBomGetHasBomMethod"];
		}
	
		public string GetReconnectAtUpdateMethod()
		{
			return GetSessionInfoDictionary()["ReconnectAtUpdateMethod"];
		}

		public string GetSaveUsedMaterialsMethod()
		{
			return GetSessionInfoDictionary()["CustomMethod_SaveUsedMaterials"];
		}

		public string GetFetchPartnumberMethod()
		{
			return GetSessionInfoDictionary()["CustomMethod_FetchPartnumber"];
		}

		public string GetFetchNomenclatureMethod()
		{
			return GetSessionInfoDictionary()["CustomMethod_FetchNomenclature"];
		}

		public string GetContextProductMethod()
		{
			return GetSessionInfoDictionary()["CustomMethod_ContextProduct"];
		}

		public string GetDefineMultishapeMethodName()
		{
			return GetSessionInfoDictionary()["CustomMethod_DefineMultishape"];
		}


		public string GetUpdateMultishapeFileAttrsMethodName()
		{
			return GetSessionInfoDictionary()["CustomMethod_UpdateMultishapeFileAttrs"];
		}


		public string GetCadTreeIconInfoMethodName()
		{
			return GetSessionInfoDictionary()["CustomMethod_CadTreeIconInfo"];
		}

		/// <summary>
		/// A null or empty setting returns false before ParseBoolean is reached.
		/// </summary>
		public bool GetCadTreeIconInfoUsePartInfo()
		{
			string sValue = GetSessionInfoDictionary()["CadTreeIconInfoUsePartInfo"];

			if(string.IsNullOrEmpty(sValue))
			{
				return false;
			}

			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public string GetOrigCadPartnumberAttr()
		{
			return GetSessionInfoDictionary()["OrigCadPartnumberAttr"];
		}

		public string GetProcessCatalogContentMethod()
		{
			return GetSessionInfoDictionary()["CustomMethod_ProcessCatalogContent"];
		}

		public bool GetCheckForDuplicateCadStructure()
		{
			string sValue = GetSessionInfoDictionary()["CheckForDuplicateCadStructure"];

			return _ArasUtilObj.ParseBoolean(sValue, false);
		}
		
		/// <summary>
		/// Convenience overload that throws away the default-value array.
		/// </summary>
		public void UseCustomEnvironment(out bool UseCusEnvironment, out string[] EnvironmentAttrNames, out string[] EnvironmentAttrValues)
		{
			string[] tempEnvironmentAttrDefaultValues;
			UseCustomEnvironment(out UseCusEnvironment, out EnvironmentAttrNames, out EnvironmentAttrValues, out tempEnvironmentAttrDefaultValues);
		}

		/// <summary>
		/// Reads the environment lists stored on the session data object. When the names list is
		/// null or empty, UseCusEnvironment is false and all three arrays stay null. Otherwise the
		/// values and default-value lists are copied to arrays as well, and their lengths are not
		/// checked against the names list here.
		/// </summary>
		public void UseCustomEnvironment(out bool UseCusEnvironment, out string[] EnvironmentAttrNames, out string[] EnvironmentAttrValues, out string[] EnvironmentAttrDefaultValues)
		{
			UseCusEnvironment = true;
			EnvironmentAttrNames = null;
			EnvironmentAttrValues = null;
			EnvironmentAttrDefaultValues = null;

			if(_SessionInfoDataObj._EnvironmentAttributeNames == null || _SessionInfoDataObj._EnvironmentAttributeNames.Count == 0)
			{
				UseCusEnvironment = false;
			}

			if(UseCusEnvironment)
			{
				EnvironmentAttrNames = _SessionInfoDataObj._EnvironmentAttributeNames.ToArray();
				EnvironmentAttrValues = _SessionInfoDataObj._EnvironmentAttributeValues.ToArray();
				EnvironmentAttrDefaultValues = _SessionInfoDataObj._EnvironmentAttributeDefaultValues.ToArray();
			}
		}
		
		public bool UseBomPartStructure()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseBomPartStructure"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		/// <summary>
		/// Accepts only the exact TRUE or FALSE constants and throws for anything else. Setting the
		/// current value again returns early, with no log and no change to _NonBomInBomMode.
		/// </summary>
		public void SetUseBomPartStructure(string UseBomPartStructureStr)
		{
			if(!UseBomPartStructureStr.Equals(TRUE) && !UseBomPartStructureStr.Equals(FALSE))
			{
				throw new PwbException("PdmSessionInfo.SetUseBomPartStructure -> UseBomPartStructureStr is invalid ('" + UseBomPartStructureStr + "', should be 'true' or 'false'", PwbErrors.InternalError);
			}

			string CurrentStringValue = _SessionInfoDataObj.SessionInfoHashtable["UseBomPartStructure"];

			if(UseBomPartStructureStr.Equals(CurrentStringValue))
			{
				return;
			}

			// _NonBomInBomMode is set to the inverse of the new value. For example, changing
			// "false" to "true" sets it to false. The log on the next line reads the updated value
			// through NonBomInBomMode.
			_NonBomInBomMode = (!_ArasUtilObj.ParseBoolean(UseBomPartStructureStr, false));

			_Log.WriteLine("PdmSessionInfo.SetUseBomPartStructure -> changing value of '" +
				"UseBomPartStructure" + "' from '" + CurrentStringValue + "' to '" + UseBomPartStructureStr +
				"', set _NonBomInBomMode to '" + NonBomInBomMode.ToString() + "'", true);

			_SessionInfoDataObj.SessionInfoHashtable["UseBomPartStructure"] = UseBomPartStructureStr;
		}
	

		/// <summary>
		/// The lookup is built once, on the first call, from "IgnoreClassificationForTypes" split
		/// on '|'. Later changes to that setting are not seen, because the cached dictionary is
		/// reused. Duplicate names are added once, "A||B" also adds an empty-string key, and
		/// matching is exact and case-sensitive.
		/// </summary>
		public bool IgnoreClassificationForType(string TypeStr)
		{
			if(_IgnoreClassificationForTypesHashtable == null)
			{
				_IgnoreClassificationForTypesHashtable = new Dictionary<string, string>();
				string Config = _SessionInfoDataObj.SessionInfoHashtable["IgnoreClassificationForTypes"];

				if(!_ArasUtilObj.IsNullOrEmpty(Config))
				{
					// e.g. 'Document|Standard Part|CadDocStruct'
					string[] TypeNames = Config.Split(new char[] { '|' });

					if(TypeNames != null && TypeNames.Length > 0)
					{
						foreach(string TypeName in TypeNames)
						{
							if(!_IgnoreClassificationForTypesHashtable.ContainsKey(TypeName))
							{
								_IgnoreClassificationForTypesHashtable.Add(TypeName, TypeName);
								_Log.WriteLine("PdmSessionInfo.IgnoreClassificationForType -> Added '" + TypeName + "' to _IgnoreClassificationForTypesHashtable", true);
							}
						}
					}
				}
			}

			if(_IgnoreClassificationForTypesHashtable.ContainsKey(TypeStr))
			{
				return true;
			}

			return false;
		}

		public bool UseDesignTables()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseDesignTables"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		private string CadStructureAttrsToCopyToNewGenStr
		{
			get
			{
				return "CadStructureAttrsToCopyToNewGen";
			}
		}

		/// <summary>
		/// Takes its value from GetActiveConfigSetting, not from the session dictionary, and splits
		/// it on '|' with empty parts kept. For example, "a||b" gives ["a","","b"]. When the
		/// setting is unset, the result is an empty list, never null.
		/// </summary>
		public List<string> GetCadStructureAttrsToCopyToNewGen()
		{
			List<string> AttrsToCopyToNewGen = new List<string>();
			string AttrsToCopyToNewGenStr = GetActiveConfigSetting(CadStructureAttrsToCopyToNewGenStr);

			if(!string.IsNullOrEmpty(AttrsToCopyToNewGenStr))
			{
				string[] NewGenAttrsToCopyToNewGen = AttrsToCopyToNewGenStr.Split(new char[] { '|' });
				foreach(string AttrToCopy in NewGenAttrsToCopyToNewGen)
				{
					AttrsToCopyToNewGen.Add(AttrToCopy);
				}
			}

			return AttrsToCopyToNewGen;
		}

		public bool UseMultishape()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseMultishape"];

			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool MultishapeSpecialPermissions()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["MultishapeSpecialPermissions"];

			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool IsMultishapeSpecialPermissionUpdate()
		{
			// The ContainsKey guard makes an absent setting count as false. A present setting must
			// equal the TRUE constant exactly.
			if(_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(MultishapeSpecialPermissionUpdate) && _SessionInfoDataObj.SessionInfoHashtable[MultishapeSpecialPermissionUpdate] == TRUE)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool UseExpandLinksOnMultiExpand()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["ExpandLinksOnMultiExpand"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// Starts at level One. Only "2" and "3" change it, so "1", any unknown text and an empty
		/// value all stay One. ToLower has no effect on these digit cases.
		/// </summary>
		public PerformanceExpandMethodLevel UsePerformanceExpandMethod()
		{
			string sPerformanceExpandMethodType = _SessionInfoDataObj.SessionInfoHashtable["UsePerformanceExpandMethod"];
			PerformanceExpandMethodLevel perfMethodLevel = PerformanceExpandMethodLevel.One;
			switch(sPerformanceExpandMethodType.ToLower())
			{
				case "1":
					perfMethodLevel = PerformanceExpandMethodLevel.One;
					break;
				case "2":
					perfMethodLevel = PerformanceExpandMethodLevel.Two;
					break;
				case "3":
					perfMethodLevel = PerformanceExpandMethodLevel.Three;
					break;
			}
			return perfMethodLevel;
		}

		public bool UseSendToCadUseAmlAttributes()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["SendToCadUseAmlAttributes"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public string ExpandCadStrucAction()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ExpandCadStrucAction"];
		}

		public string ExpandCadStrucResolutionAmlTag()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ExpandCadStrucResolutionAmlTag"];
		}

		public string ExpandCadStrucRepeatProp()
		{
			return _SessionInfoDataObj.SessionInfoHashtable["ExpandCadStrucRepeatProp"];
		}

		public bool UseStandardDateFormat()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseStandardDateFormat"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// Forces the one-time parse, then copies the cached pair to the ref parameters.
		/// </summary>
		public void GetKeyedNameForCadInfo(ref string RefObjAttrName, ref string KeyedNameOfRefObj)
		{
			InitKeyedNameForCadInfo();
			RefObjAttrName = _KeyedNameForCad_RefObjAttrName;
			KeyedNameOfRefObj = _KeyedNameForCad_KeyedNameOfRefObj;
		}

		/// <summary>
		/// Configured means the reference-attribute name parsed from "KeyedNameForCad" is
		/// non-empty.
		/// </summary>
		public bool KeyedNameForCadInfoIsConfigured()
		{
			InitKeyedNameForCadInfo();

			if(_ArasUtilObj.IsNullOrEmpty(_KeyedNameForCad_RefObjAttrName))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses "KeyedNameForCad" once per instance. The value must split on '|' into exactly two
		/// parts, for example "owned_by_id|keyed_name". Values such as "a" or "a|b|c" throw
		/// IncorrectServerConfiguration. The initialized flag is set only after a successful parse,
		/// so a throw leaves it unset and the next call parses again.
		/// </summary>
		private void InitKeyedNameForCadInfo()
		{
			if(!_KeyedNameForCadInfoInitialized)
			{
				string KeyedNameForCadAttrConfig = _SessionInfoDataObj.SessionInfoHashtable["KeyedNameForCad"];

				if(!_ArasUtilObj.IsNullOrEmpty(KeyedNameForCadAttrConfig))
				{
					List<string> KeyedNameForCadAttrConfigList = _ArasUtilObj.StringToList(KeyedNameForCadAttrConfig, "|", StringSplitOptions.None);

					if(KeyedNameForCadAttrConfigList.Count != 2)
					{
						throw new PwbException("'KeyedNameForCad' setting is not configured correctly ('ref_object_attribute_name|keyed_name_of_ref_object') !", PwbErrors.IncorrectServerConfiguration);
					}

					_KeyedNameForCad_RefObjAttrName = KeyedNameForCadAttrConfigList[0];
					_KeyedNameForCad_KeyedNameOfRefObj = KeyedNameForCadAttrConfigList[1];
				}

				_KeyedNameForCadInfoInitialized = true;
			}
		}

		/// <summary>
		/// The cache key is the id alone. TypeStr and KeyedNameOfRefObj are not part of the key, so
		/// the first name cached for an id is returned for later calls with other types or
		/// properties.
		/// </summary>
		public string GetKeyedNameForCad(string TypeStr, string KeyStr, string KeyedNameOfRefObj)
		{
			if(_KeyedNameForCad_KeyToName.ContainsKey(KeyStr))
			{
				return _KeyedNameForCad_KeyToName[KeyStr];
			}

			string KeyedNameOfRefObjStr = KeyStr;
			// Queries the reference item by id and selects only the requested property.
			Item RefObjItem = _InnovatorObj.newItem(TypeStr, "get");
			RefObjItem.setProperty("id", KeyStr);
			RefObjItem.setAttribute("select", KeyedNameOfRefObj);

			RefObjItem = RefObjItem.apply();

			try
			{
				_ArasUtilObj.CheckItem(RefObjItem);
			}
			catch(Exception Exc)
			{
				_Log.WriteLine("PdmSessionInfo.GetKeyedNameForCad -> error retrieving ref obj ('" +
					Exc.Message + "'), returning '" + KeyedNameOfRefObjStr + "'", true);
				return KeyedNameOfRefObjStr;
			}

			KeyedNameOfRefObjStr = RefObjItem.getProperty(KeyedNameOfRefObj);
			_KeyedNameForCad_KeyToName.Add(KeyStr, KeyedNameOfRefObjStr);

			return KeyedNameOfRefObjStr;
		}

		public bool UsePerformanceUpdateConfig()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UsePerformanceUpdate"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool UseCadInstance()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseCadInstance"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool Use2DCatProduct()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable[_Use2DCatProduct];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool UseCMIArchives()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseArchives"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public bool UseNonBom3DCadDocs()
		{
			// UseNonBom3DCadDocs is true only when UseBomPartStructure is also true. The three
			// getters below build on it the same way.
			if(!UseBomPartStructure())
			{
				return false;
			}

			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseNonBom3DCadDocs"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool ExpandNonBomCadInBom()
		{
			if(!UseNonBom3DCadDocs())
			{
				return false;
			}

			string sValue = _SessionInfoDataObj.SessionInfoHashtable["ExpandNonBomCadInBom"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public bool DisableUniqueStdAttributeCheck()
		{
			if(!UseNonBom3DCadDocs())
			{
				return false;
			}

			string sValue = _SessionInfoDataObj.SessionInfoHashtable["DisableUniqueStdAttributeCheck"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public bool NonBom3DCadDocIsDefault()
		{
			if(!UseNonBom3DCadDocs())
			{
				return false;
			}

			string sValue = _SessionInfoDataObj.SessionInfoHashtable["NonBom3DCadDocIsDefault"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public bool EnableFileCloneCreation()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["EnableFileCloneCreation"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		/// <summary>
		/// For the CAD document structure main class, separate instance relations need
		/// UseCadInstance. For every other class they need UseBomPartStructure. Only when that
		/// precondition holds is "UseSeparateRelationsForInstances" read.
		/// </summary>
		public bool UseSeparateRelationsForInstances(string PdmMainClass)
		{
			bool bUse = false;
			bool bIsCADDoc = (PdmMainClass == GetCadDocStructMainClass()) ? true : false;

			if((bIsCADDoc && UseCadInstance()) || ((!bIsCADDoc) && UseBomPartStructure()))
			{
				string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseSeparateRelationsForInstances"];
				bUse = _ArasUtilObj.ParseBoolean(sValue, false);
			}

			return bUse;
		}


		public bool UseCatiaSpecificAttributes()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseCatiaSpecificAttributes"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}


		public bool UseShowNewestVersionInfo()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["AlwaysShowNewestVersionInfo"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// This getter and the three below it read "PartCadFilterAttribute" settings through
		/// PartCadFilterAttributeVal. Only NonBom3DRepType tolerates an empty value without
		/// throwing.
		/// </summary>
		public bool RepTypeAttribute(out string PropertyName)
		{
			return PartCadFilterAttributeVal("RepTypeAttribute", out PropertyName, false);
		}

		public bool Default3DRepType(out string Default3DRepTypeStr)
		{
			return PartCadFilterAttributeVal("Default3DRepType", out Default3DRepTypeStr, false);
		}

		public bool Default2DRepType(out string Default2DRepTypeStr)
		{
			return PartCadFilterAttributeVal("Default2DRepType", out Default2DRepTypeStr, false);
		}

		public bool NonBom3DRepType(out string NonBom3DRepTypeStr)
		{
			// 'NonBom3DRepType' is optional !
			return PartCadFilterAttributeVal("NonBom3DRepType", out NonBom3DRepTypeStr, true);
		}

		public bool CheckBomCadRepType()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["CheckBomCadRepType"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// There are three outcomes. An absent key returns false with Value set to "". A non-empty
		/// value returns true with that value. An empty value returns false when bNoException is
		/// set and throws IncorrectServerConfiguration otherwise.
		/// </summary>
		private bool PartCadFilterAttributeVal(string Name, out string Value, bool bNoException = false)
		{
			bool bFound = false;
			Value = "";

			if(_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(Name))
			{
				Value = _SessionInfoDataObj.SessionInfoHashtable[Name];

				if(_ArasUtilObj.IsNullOrEmpty(Value))
				{
					if(bNoException)
					{
						return bFound;
					}
					throw new PwbException("No '" + Name + "' defined for 'PartCadFilterAttribute' server configuration", PwbErrors.IncorrectServerConfiguration);
				}

				bFound = true;
			}

			return bFound;
		}

		public bool AttrMappingOnlyForCurrentFiles()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["AttrMappingOnlyForCurrentFiles"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool IsDuplicateSupersedeEnabled()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["EnableDuplicateSupersede"];

			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		public bool UseCadStructureVariantExpand()
		{
			string sValue = _SessionInfoDataObj.SessionInfoHashtable["UseCadStructureVariantExpand"];
			return _ArasUtilObj.ParseBoolean(sValue, false);
		}

		/// <summary>
		/// Unlike most getters, an empty setting here is an error and throws instead of giving a
		/// default.
		/// </summary>
		public string ConfigurationExpressionAttribute()
		{
			string ConfigExprAttr = _SessionInfoDataObj.SessionInfoHashtable["ConfigurationExpressionAttribute"];

			if(_ArasUtilObj.IsNullOrEmpty(ConfigExprAttr))
			{
				throw new PwbException("PdmSessionInfo.ConfigurationExpressionAttribute -> value not set !", PwbErrors.InternalError);
			}

			return ConfigExprAttr;
		}

		/// <summary>
		/// An empty setting is replaced by "-". The three methods below apply the same substitution
		/// to their own keys.
		/// </summary>
		public string SetConfigAtInstanceRelationAction()
		{
			string ConfigExprAttr = _SessionInfoDataObj.SessionInfoHashtable["SetConfigAtInstanceRelation"];

			if(_ArasUtilObj.IsNullOrEmpty(ConfigExprAttr))
			{
				ConfigExprAttr = "-";
			}

			return ConfigExprAttr;
		}

		public string SetConfigAtReferenceRelationAction()
		{
			string ConfigExprAttr = _SessionInfoDataObj.SessionInfoHashtable["SetConfigAtReferenceRelation"];

			if(_ArasUtilObj.IsNullOrEmpty(ConfigExprAttr))
			{
				ConfigExprAttr = "-";
			}

			return ConfigExprAttr;
		}

		public string RemoveConfigAtInstanceRelationAction()
		{
			string ConfigExprAttr = _SessionInfoDataObj.SessionInfoHashtable["RemoveConfigAtInstanceRelation"];

			if(_ArasUtilObj.IsNullOrEmpty(ConfigExprAttr))
			{
				ConfigExprAttr = "-";
			}

			return ConfigExprAttr;
		}

		public string RemoveConfigAtReferenceRelationAction()
		{
			string ConfigExprAttr = _SessionInfoDataObj.SessionInfoHashtable["RemoveConfigAtReferenceRelation"];

			if(_ArasUtilObj.IsNullOrEmpty(ConfigExprAttr))
			{
				ConfigExprAttr = "-";
			}

			return ConfigExprAttr;
		}

		public bool IsCreateNewVersionForced()
		{
			// This and the remaining flags index the dictionary directly and pass the stored text
			// to ParseBoolean with false as the second argument.
			return _ArasUtilObj.ParseBoolean(_SessionInfoDataObj.SessionInfoHashtable["IsCreateNewVersionForced"], false);
		}

		public bool IsVersioningEnabled()
		{
			return _ArasUtilObj.ParseBoolean(_SessionInfoDataObj.SessionInfoHashtable["VersioningEnabled"], false);
		}

		public bool ShowNewestVersionLockedBy()
		{
			return _ArasUtilObj.ParseBoolean(_SessionInfoDataObj.SessionInfoHashtable["ShowNewestVersionLockedBy"], false);
		}

		public bool SuppressLockRelationWarning()
		{
			return _ArasUtilObj.ParseBoolean(_SessionInfoDataObj.SessionInfoHashtable["SuppressLockRelationWarning"], false);
		}

		public bool IsBomVersioningDisabled()
		{
			return _ArasUtilObj.ParseBoolean(_SessionInfoDataObj.SessionInfoHashtable["VersioningBOMObjectsDisabled"], false);
		}
	}
}
