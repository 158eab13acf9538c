/*
 * Creates one new item from a create request and returns it in the response. The request's class
 * and attribute nodes are turned into an attribute dictionary. For CAD files, configured
 * environment values are added. When an autoname rule applies, it fills the part number. A
 * configured create dialog can then change the values before the item is created locked. After
 * that, an optional custom method runs, and the new object plus a confirmation message are added
 * to the response.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.PdmNodeResponseBuilder;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// Handles a request to create an object; each call reads the request element passed to the
	/// base constructor.
	/// </summary>
	class CreateObject : PdmAction
	{
		public CreateObject(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(
			InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("CreateObject.PerformAction", logAsOne: true);

			// first determine the name of the folder from where we want to create this object, if any
			string templateObjIdRef = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "fromTemplate");

			// Each "o/a" node carries its name in a "name" attribute. If "Class" appears more than
			// once, the last one wins, and with none pdmClass stays empty.
			var CADObjects = _RequestFunctionElement.SelectNodes("o/a");

			string pdmClass = "";
			foreach (XmlNode node in CADObjects)
			{
				switch (node.Attributes["name"].Value)
				{
					case "Class":
						pdmClass = node.InnerText;
						break;
					case "external_owner":
						// The external owner goes into the session info, which CreateLockedItem
						// later reads back through GetExternalOwnerAttrValue.
						this.GetSessionInfo().SetExternalOwnerAttrValue(node.InnerText);
						break;
				}
			}

			// The request class can be more specific than the main item type; when mapping changes
			// it, the full request class is stored under "classification" below.
			string aras_item_type = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);

			//Get the document data.

			XmlNode CADObjectData = _RequestFunctionElement.SelectSingleNode("o/d");
			IDictionary<string, string> attributes = _XmlUtilObj.GetAttributeNodeContent(CADObjectData, null, _Log);
			if (aras_item_type != pdmClass)
			{
				attributes.Add("classification", pdmClass);
			}

			// Only CAD file items get the custom environment values, paired by index, so name i is
			// written with value i.
			if (aras_item_type == this.GetSessionInfo().GetCadFileType())
			{
				bool useCustomizedEnv;
				string[] envPropNames;
				string[] envPropValues;
				_PdmSessionInfoObj.UseCustomEnvironment(out useCustomizedEnv, out envPropNames, out envPropValues);

				if (useCustomizedEnv)
				{
					for (int i = 0; i < envPropNames.Length; i++)
					{
						attributes.Add(envPropNames[i], envPropValues[i]);
					}
				}
			}


			//Check if this is a design table and if so Get the autoname rule from the configuration.
			string autonameRuleName = null;
			// This is computed outside the autoname branch because the design-table context is
			// also needed for the create dialog further down.
			bool isDesignTable = _PdmSessionInfoObj.IsDesignTable(aras_item_type);

			autonameRuleName = _PdmSessionInfoObj.UseAutonameRule();
			if (!_ArasUtilObj.IsNullOrEmpty(autonameRuleName))
			{
				bool partWithAutonameRule = _PdmSessionInfoObj.IsPart(aras_item_type);
				bool caddocWithAutonameRule = _PdmSessionInfoObj.IsCadDoc(aras_item_type);
				//only if part or cad doc or design table has autoname rule)
				if (partWithAutonameRule || caddocWithAutonameRule || isDesignTable)
				{
					IDictionary<string, string> partInput = null;
					IDictionary<string, string> docInput = null;
					//just call autoname method with node content
					IDictionary<string, string> designTableInput = new Dictionary<string, string>();
					// The doc and part inputs point to the same attributes dictionary, not copies.
					// A CAD doc takes precedence over a part.
					if (caddocWithAutonameRule)
					{
						docInput = attributes;
					}
					else if (partWithAutonameRule)
					{
						partInput = attributes;
					}

					if (isDesignTable)
					{
						// A design table feeds the same attributes as both doc and part input,
						// plus context taken from cadProperties. There, ctx_item_number, ctx_id
						// and ctx_type are renamed to item_number, id and type, and other keys are
						// dropped.
						docInput = attributes;
						partInput = attributes;

						XmlNode cadProperties = _RequestFunctionElement.SelectSingleNode("o/cadProperties");

						IDictionary<string, string> cad_attributes = _XmlUtilObj.GetAttributeNodeContent(cadProperties, null, _Log);

						foreach (KeyValuePair<string, string> kvp in cad_attributes)
						{
							if (kvp.Key.Equals("ctx_item_number"))
							{
								designTableInput.Add("item_number", kvp.Value);
							}
							else if (kvp.Key.Equals("ctx_id"))
							{
								designTableInput.Add("id", kvp.Value);
							}
							else if (kvp.Key.Equals("ctx_type"))
							{
								designTableInput.Add("type", kvp.Value);
							}
						}
					}

					IDictionary<string, string> partAttributes = new Dictionary<string, string>();
					AutonameResult nameResult = _PdmNodeUtilObj.GetAutonameValue(this._Innovator,
						this._PdmSessionInfoObj, this._Log, autonameRuleName, pdmClass, null, null, docInput,
						partInput, this._ArasUtilObj, ref partAttributes, null, designTableInput);

					if (!_ArasUtilObj.IsNullOrEmpty(nameResult.Itemnumber))
					{
						// The generated number goes to the CAD file number attribute only for CAD
						// documents. Parts and design tables that are not CAD docs get the BOM
						// part number attribute.
						attributes[caddocWithAutonameRule ? _PdmSessionInfoObj.GetCadFilePartNumberAttr() : _PdmSessionInfoObj.GetBomPartNumberAttr()] = nameResult.Itemnumber;
					}
					else
					{
						// An empty generated number is treated as a missing rule and stops
						// creation before any item exists.
						throw new PwbArasCommon.PwbException("CreateObject.PerformAction -> " + autonameRuleName + " does not exist!", "");
					}
				}
			}

			IDictionary<string, string> cadInputData = null;

			// The same ctx_ mapping is rebuilt here so the create dialog gets design-table context
			// even when no autoname rule is configured.
			if (isDesignTable)
			{
				cadInputData = new Dictionary<string, string>();
				XmlNode cadProperties = _RequestFunctionElement.SelectSingleNode("o/cadProperties");

				IDictionary<string, string> cad_attributes = _XmlUtilObj.GetAttributeNodeContent(cadProperties, null, _Log);

				foreach (KeyValuePair<string, string> kvp in cad_attributes)
				{
					if (kvp.Key.Equals("ctx_item_number"))
					{
						cadInputData.Add("item_number", kvp.Value);
					}
					else if (kvp.Key.Equals("ctx_id"))
					{
						cadInputData.Add("id", kvp.Value);
					}
					else if (kvp.Key.Equals("ctx_type"))
					{
						cadInputData.Add("type", kvp.Value);
					}
				}
			}

			PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
			// The dialog returns the dictionary that is actually used for creation. from_template
			// is added to it afterwards, so the dialog never sees that value.
			IDictionary<string, string> DefaultDictionaryContainingResult = PdmNodeUtilObj.PreProcDlgIfConfigured(
				this.GetSessionInfo(), this._Innovator, this._Log, aras_item_type, attributes,
				PdmNodeUtil.PreProcessDlg.CreateDialog, cadInputData);

			if (!_ArasUtilObj.IsNullOrEmpty(templateObjIdRef))
			{
				DefaultDictionaryContainingResult.Add("from_template", templateObjIdRef);
			}

			bool checkAttributeValueLength = this._PdmSessionInfoObj.CheckAttributeValueLength();

			// Besides the item, CreateLockedItem returns the AML it built, which is logged right
			// after; on failure the item carries the error.
			Item itemWithState = this._ArasUtilObj.CreateLockedItem(this._Innovator, this._PdmSessionInfoObj.GetCadFileType(),
				this._PdmSessionInfoObj.GetArasBomObjectType(), this._PdmSessionInfoObj.GetCadDocAuthoringTool(),
				this._PdmSessionInfoObj.GetExternalOwnerAttrName(), this._PdmSessionInfoObj.GetExternalOwnerAttrValue(),
				aras_item_type, DefaultDictionaryContainingResult, out string amlString, checkAttributeValueLength,
				this._PdmSessionInfoObj.GetTypeInfo());
			this._Log.WriteLine("CreateObject.PerformAction -> AmlString:", logAsOne: true);
			this._Log.WriteLine(amlString, logAsOne: true);

			// On failure the user gets the error, and neither post-processing nor the response
			// object is produced.
			if (itemWithState.isError())
			{
				AddErrorMessageToUser(itemWithState);
				return _XmlResponseStringInfoObj;
			}

			PdmObject newPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref itemWithState, ref _Log);

			//do post processing if activity is defined
			string postProcNewItemMethodName = _PdmSessionInfoObj.GetPostProcNewItemMethodName();
			// The post-process method gets the source id, the part and drawing flags (false when
			// missing or unparsable), and the original 3D geometry ids from the request element.
			if (!_ArasUtilObj.IsNullOrEmpty(postProcNewItemMethodName))
			{
				string createdFromId = _RequestFunctionElement.GetAttribute("createdFromId");
				this._Log.WriteLine("CreateObject.PerformAction -> CreatedFromId:'" + createdFromId + "'", logAsOne: true);
				string includePartStr = _RequestFunctionElement.GetAttribute("includePart");
				this._Log.WriteLine("CreateObject.PerformAction -> IncludePartStr:'" + includePartStr + "'", logAsOne: true);
				bool includePart = _ArasUtilObj.ParseBoolean(includePartStr, false);
				string includeDrawingStr = _RequestFunctionElement.GetAttribute("includeDrawing");
				this._Log.WriteLine("CreateObject.PerformAction -> IncludeDrawingStr:'" + includeDrawingStr + "'", logAsOne: true);
				bool includeDrawing = _ArasUtilObj.ParseBoolean(includeDrawingStr, false);
				string orig3DGeoIds = _RequestFunctionElement.GetAttribute("orig3DGeoIds");
				this._Log.WriteLine("CreateObject.PerformAction -> Orig3DGeoIds:'" + orig3DGeoIds + "'", logAsOne: true);
				PdmNodeUtilObj.CallCustomPostProcNewItemMethod(_PdmSessionInfoObj, _Innovator, _Log, newPdmObj,
					createdFromId, includePart, includeDrawing, orig3DGeoIds, "", "", out Item resultObj);
				ProcessCustomMethodResult(postProcNewItemMethodName, resultObj);
			}

			_ResponseFactory.GetXmlElement(newPdmObj, ref _ResponseFunctionXmlElement);

			// The confirmation shows the BOM number for parts, the CAD file number for CAD docs,
			// and "name" for anything else.
			string attrToDisplayName = "";
			if (newPdmObj.IsPart())
			{
				attrToDisplayName = _PdmSessionInfoObj.GetBomPartNumberAttr();
			}
			else if (newPdmObj.IsCadDoc())
			{
				attrToDisplayName = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
			}
			else
			{
				attrToDisplayName = "name";
			}

			this.AddMessageToUser("Created '" + newPdmObj.GetPdmClass() + "' with name '" + newPdmObj.GetPdmAttrVal(attrToDisplayName) + "'");
			return _XmlResponseStringInfoObj;
		}
	}
}
