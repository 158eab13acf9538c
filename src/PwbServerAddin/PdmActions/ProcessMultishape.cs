/*
 * Handles three multishape requests chosen by the request's "information" attribute: storing a
 * multishape info string on an object, asking a configured custom server method for new child part
 * numbers along an occurrence path, and listing the CAD files of a leaf node. Any other value adds
 * nothing to the response. Each branch writes its result into the shared response element. A
 * PwbException raised in any branch is turned into a user message instead of propagating, so the
 * response is still returned; other exceptions propagate unless they come from the custom-method
 * call.
 */
using Aras.IOM;
using Aras.Server.Core;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
	internal class ProcessMultishape : PdmAction
	{
		public ProcessMultishape(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log) { }

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine($@"ProcessMultishape.PerformAction", true);

			try
			{
				string functionName = _RequestFunctionElement.GetAttribute("name");
				string action = _RequestFunctionElement.GetAttribute("information");

				_Log.WriteLine($@"ProcessMultishape.PerformAction -> FunctionName:'{functionName}', Action:'{action}'", true);

				XmlUtil xmlUtil = new XmlUtil();

				// The complete request XML is logged before any branch runs.
				string debugXml = _RequestFunctionElement.OuterXml;
				_Log.WriteLine($@"ProcessMultishape.PerformAction -> XML:'{debugXml}'", true);

				if (action=="SetMultishapeInfo")
				{
					string infoString = xmlUtil.GetFirstChildXmlElement(_RequestFunctionElement, "infoString").InnerText;

					_Log.WriteLine($@"ProcessMultishape.PerformAction -> 'infoString':'{infoString}'", true);

					// SelectSingleNode with a bare name finds a direct "o" child; the two checks
					// that follow raise PwbException, which the outer handler turns into an error
					// message for the user.
					XmlNode inputNode = _RequestFunctionElement.SelectSingleNode("o");
					if (inputNode == null)
					{
						throw new PwbException($@"ProcessMultishape.PerformAction -> InputNode == null! Please contact your administrator.", "");
					}

					XmlElement inputElem = inputNode as XmlElement;
					if (inputElem == null)
					{
						throw new PwbException($@"ProcessMultishape.PerformAction -> InputElem == null! Please contact your administrator.", "");
					}

					ObjectInputData dataInputObj = new ObjectInputData(inputElem);

					//pdmClass in cotext node is null => get pdmClass of node
					string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(dataInputObj.Class);

					// The object is loaded by the id and main type from the request, and CheckItem
					// stops here if it does not exist.
					Item inputObjItem = _Innovator.getItemById(pdmMainClass, dataInputObj.Obid);
					_ArasUtilObj.CheckItem(inputObjItem, $@"Object of type '{pdmMainClass}' does not exist.", null);

					PdmObject inputObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref inputObjItem, ref _Log);

					IDictionary<string, string> attrValuesDict = new Dictionary<string, string>();
					// The target attribute name is taken from the session setting
					// "MultishapeInfoAttr", so the info string lands in whatever attribute that
					// setting names.
					attrValuesDict.Add(_PdmSessionInfoObj.GetSessionInfoAttribute("MultishapeInfoAttr"), infoString);

					Item errorItem;
					List<string> attrChanged;

					PdmObject updatedPdmObj = (PdmObject)inputObj.UpdateAttributes(attrValuesDict, out errorItem, out attrChanged, true, false);

					// A reported update error becomes a user message, but the returned object is
					// still written to the response afterwards.
					if (errorItem.isError())
					{
						AddErrorMessageToUser(errorItem);
					}

					_ResponseFactory.GetXmlElement(updatedPdmObj, ref _ResponseFunctionXmlElement);

					_Log.WriteLine($@"ProcessMultishape.PerformAction -> UpdatedPdmObj:'{updatedPdmObj.InternalItem.node.OuterXml}'", true);

					// The changed attribute names go only to the log, not to the response.
					foreach (string attrName in attrChanged)
					{
						_Log.WriteLine($@"ProcessMultishape.PerformAction -> Entry in AttrsChanged:'{attrName}'", true);
					}
				}
				else if (action=="GetNewPartNumbers")
				{
					XmlElement rootNodeElement = xmlUtil.GetFirstChildXmlElement(_RequestFunctionElement, "rootNode");

					// The root node's four values are sent unchanged to the custom method as the
					// RootNode properties.
					string rootNodePartNumber = rootNodeElement.GetAttribute("partNumber");
					string rootNodePartType = rootNodeElement.GetAttribute("partType");
					string rootNodePartItemId = rootNodeElement.GetAttribute("partItemId");
					string rootNodeCadItemId = rootNodeElement.GetAttribute("cadItemId");

					_Log.WriteLine($@"ProcessMultishape.PerformAction -> root node: '{rootNodePartNumber}', '{rootNodePartType}', '{rootNodePartItemId}', '{rootNodeCadItemId}'", true);

					XmlElement pathToOccurrenceElement = xmlUtil.GetFirstChildXmlElement(_RequestFunctionElement, "pathToOccurrence");
					if (pathToOccurrenceElement == null)
					{
						throw new PwbException($@"ProcessMultishape.PerformAction -> PathToOccurrenceXmlElem == null! Please contact your administrator.", "");
					}

					// The node order under pathToOccurrence sets the order of the segments in all
					// four joined strings.
					IList<XmlElement> childNodesList = xmlUtil.GetChildXmlElements(pathToOccurrenceElement, "node");

					StringBuilder sbChildNodesPartNumbers = new StringBuilder();
					StringBuilder sbChildNodesPartTypes = new StringBuilder();
					StringBuilder sbChildNodesPartItemIds = new StringBuilder();
					StringBuilder sbChildNodesCadItemIds = new StringBuilder();

					Item attrsCollectionItem = null;

					// Each of the four strings gets one segment per node, separated by "|", and
					// empty attributes still give empty segments so positions stay aligned: nodes
					// A, (no part number), C give "A||C".
					for (int i = 0; i < childNodesList.Count; i++)
					{
						string childNodePartNumber = childNodesList[i].GetAttribute("partNumber");
						string childNodePartType = childNodesList[i].GetAttribute("partType");
						string childNodePartItemId = childNodesList[i].GetAttribute("partItemId");
						string childNodeCadItemId = childNodesList[i].GetAttribute("cadItemId");

						_Log.WriteLine($@"ProcessMultishape.PerformAction -> child node: '{childNodePartNumber}', '{childNodePartType}', '{childNodePartItemId}', '{childNodeCadItemId}'", true);

						XmlElement attrsForCreateChildElem = xmlUtil.GetFirstChildXmlElement(childNodesList[i], "attrsForCreate");
						if (attrsForCreateChildElem != null && !String.IsNullOrEmpty(attrsForCreateChildElem.InnerText))
						{
							Dictionary<string, PdmAttrValue> attrsForCreate = new Dictionary<string, PdmAttrValue>();

							// The text is read as comma-separated key=value pairs; for
							// "a=1,b=,c=2=3" only a=1 is kept, because an empty side or a second
							// "=" skips the pair.
							string[] attrValuesZw = attrsForCreateChildElem.InnerText.Split(',');

							foreach (string attrValue in attrValuesZw)
							{
								string[] attrValueArr = attrValue.Split('=');

								if (attrValueArr.Length == 2 && !String.IsNullOrEmpty(attrValueArr[0]) && !String.IsNullOrEmpty(attrValueArr[1]))
								{
									// Keys have to be unique within one node's list, since
									// Dictionary.Add throws on a repeated key.
									attrsForCreate.Add(attrValueArr[0], new PdmAttrValue(attrValueArr[1]));
								}
							}

							// The collection item is replaced for each node that has attributes,
							// so only the last such node along the path is sent to the custom
							// method.
							attrsCollectionItem = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, attrsForCreate);
						}

						sbChildNodesPartNumbers.Append(childNodePartNumber);
						sbChildNodesPartTypes.Append(childNodePartType);
						sbChildNodesPartItemIds.Append(childNodePartItemId);
						sbChildNodesCadItemIds.Append(childNodeCadItemId);

						if (i < (childNodesList.Count - 1))
						{
							sbChildNodesPartNumbers.Append("|");
							sbChildNodesPartTypes.Append("|");
							sbChildNodesPartItemIds.Append("|");
							sbChildNodesCadItemIds.Append("|");
						}
					}

					_Log.WriteLine($@"ProcessMultishape.PerformAction -> ChildNodePartNumbersStr:'{sbChildNodesPartNumbers}'", true);
					_Log.WriteLine($@"ProcessMultishape.PerformAction -> ChildNodePartTypesStr:'{sbChildNodesPartTypes}'", true);
					_Log.WriteLine($@"ProcessMultishape.PerformAction -> ChildNodePartIdsStr:'{sbChildNodesPartItemIds}'", true);
					_Log.WriteLine($@"ProcessMultishape.PerformAction -> ChildNodeCadIdsStr:'{sbChildNodesCadItemIds}'", true);

					// The custom method name comes from session settings; an empty name raises
					// PwbException, which ends up as a user message.
					string customMethodName = _PdmSessionInfoObj.GetDefineMultishapeMethodName();

					if (_ArasUtilObj.IsNullOrEmpty(customMethodName))
					{
						throw new PwbException("The server method 'CustomMethod_DefineMultishape' is not defined. Please contact your administrator.", "");
					}

					//create call custom method
					Item callCustomMethodItem = _ArasUtilObj.CreateMethodItem(customMethodName);

					callCustomMethodItem.setProperty("RootNodePartNumber", rootNodePartNumber);
					callCustomMethodItem.setProperty("RootNodePartType", rootNodePartType);
					callCustomMethodItem.setProperty("RootNodePartId", rootNodePartItemId);
					callCustomMethodItem.setProperty("RootNodeCadId", rootNodeCadItemId);

					callCustomMethodItem.setProperty("ChildNodePartNumbersStr", sbChildNodesPartNumbers.ToString());
					callCustomMethodItem.setProperty("ChildNodePartTypesStr", sbChildNodesPartTypes.ToString());
					callCustomMethodItem.setProperty("ChildNodePartIdsStr", sbChildNodesPartItemIds.ToString());
					callCustomMethodItem.setProperty("ChildNodeCadIdsStr", sbChildNodesCadItemIds.ToString());

					if (attrsCollectionItem != null)
					{
						callCustomMethodItem.setPropertyItem("attrsForCreate", attrsCollectionItem);
					}

					// The active configuration name is added like in the other custom-method
					// calls.
					callCustomMethodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

					//call custom method item
					IDictionary<string, string> customMethodPropertiesDict = new Dictionary<string, string>();

					// Exceptions from apply or CheckItem are handled here: an
					// ItemNotFoundException message becomes a PwbException saying the method does
					// not exist, and any other error becomes a user message and leaves the
					// dictionary empty.
					try
					{
						Item callCustomMethodResultItem = callCustomMethodItem.apply();

						_ArasUtilObj.CheckItem(callCustomMethodResultItem);

						_Log.WriteLine($@"CustomMethodResultItem:'{callCustomMethodResultItem}'", true);

						customMethodPropertiesDict = _ArasUtilObj.DialogAttrsItemToDictionary(callCustomMethodResultItem);
					}
					catch (Exception ex)
					{
						_Log.WriteLine($@"CallServerMethod.CallCustomMethodInternal -> caught exception:'{ex.Message}'", true);
						_Log.WriteLine($@"{ex.StackTrace}", true);

						if (ex.Message == "Aras.Server.Core.ItemNotFoundException")
						{
							throw new PwbException($@"The server method '{customMethodName}' does not exist.", "");
						}
						else
						{
							AddMessageToUser(ex.Message, MessageType.Error);
						}
					}

					// The result keys "LogLines" and "UserLines" are passed on with the Log and
					// UserMessage targets; this runs even when the call failed and the dictionary
					// is empty.
					ProcessCustomMethodOutput(customMethodName, customMethodPropertiesDict, "LogLines", OutputInfoTarget.Log);
					ProcessCustomMethodOutput(customMethodName, customMethodPropertiesDict, "UserLines", OutputInfoTarget.UserMessage);

					string childPartNumberKey = "ChildNodePartNumbers";

					// Without a "ChildNodePartNumbers" key, including after a failed call, the
					// response goes back with only a user error message.
					if (!customMethodPropertiesDict.ContainsKey(childPartNumberKey))
					{
						AddMessageToUser($@"The custom server method '{customMethodName}' does not return '{childPartNumberKey}'. Please contact your administrator", MessageType.Error);
						return _XmlResponseStringInfoObj;
					}

					// A missing key is reported above, and the response is then returned
					// without child part numbers.
					string resultStringValue = customMethodPropertiesDict[childPartNumberKey];
					_Log.WriteLine($@"ResultStringValue:'{resultStringValue}'", true);

					// The returned value is written unchanged as the text of a single
					// childNodePartNumbers element.
					XmlElement resultXmlElement = _ResponseXmlDoc.CreateElement("childNodePartNumbers");

					_ResponseFunctionXmlElement.AppendChild(resultXmlElement);

					XmlText resultTextNode = _ResponseXmlDoc.CreateTextNode(resultStringValue);
					resultXmlElement.AppendChild(resultTextNode);
				}
				else if(action=="GetExistingMultishapeFiles")
				{
					XmlElement leafNodeElement = xmlUtil.GetFirstChildXmlElement(_RequestFunctionElement, "leafNode");

					// Only the leaf's CAD item id is used in the query; its part number appears
					// only in the log and the error text.
					string leafNodePartNumber = leafNodeElement.GetAttribute("partNumber");
					string leafNodeCadItemId = leafNodeElement.GetAttribute("cadItemId");

					_Log.WriteLine($@"ProcessMultishape.PerformAction -> Leaf node: '{leafNodePartNumber}', '{leafNodeCadItemId}'", true);

					string fileRelatedItemAttr = _PdmSessionInfoObj.GetCadFilesRelatedItemAttr();
					string cADFilesStateAttr = _PdmSessionInfoObj.GetCADFilesStateAttr();
					string cadFilesReadonlyState = _PdmSessionInfoObj.GetCADFilesReadOnlyState();
					string cadFilesClassificationAttr = _PdmSessionInfoObj.GetCADFilesClassificationAttr();
					string cadFilesCommentsAttr = _PdmSessionInfoObj.GetCADFilesCommentsAttr();

					// The select list names the state, classification and comments attributes,
					// then the related-file attribute with "(*)" so the file item is fetched along
					// with it; with settings S, C, M and R it reads "S,C,M,R(*)".
					string getCADFilesAttrs = cADFilesStateAttr + "," + cadFilesClassificationAttr + "," + cadFilesCommentsAttr + ",";
					getCADFilesAttrs += fileRelatedItemAttr + "(*)";

					// The query gets every row of the configured CAD-files relation type whose
					// source_id is the leaf's CAD item.
					Item getCADFilesItem = _Innovator.newItem(_PdmSessionInfoObj.GetCadFilesRelationAttribute(), "get");
					getCADFilesItem.setAttribute("select", getCADFilesAttrs);
					getCADFilesItem.setProperty("source_id", leafNodeCadItemId);

					//item should be collection of CadFilesRelation or CadFilesView type
					Item afterGetCADFilesItem = getCADFilesItem.apply();

					_ArasUtilObj.CheckItem(afterGetCADFilesItem, $@"Failed to get CADFiles of {leafNodePartNumber}", null);

					// A collection and a single result produce the same kind of "t" element, one
					// for each relation row.
					if (afterGetCADFilesItem.isCollection())
					{
						for (int i = 0; i < afterGetCADFilesItem.getItemCount(); i++)
						{
							Item itemCADFilesRelation = afterGetCADFilesItem.getItemByIndex(i);

							_ArasUtilObj.CheckItem(itemCADFilesRelation);
							Item fileItem = itemCADFilesRelation.getPropertyItem(fileRelatedItemAttr);
							_ArasUtilObj.CheckItem(fileItem);

							XmlElement tElem = _ResponseXmlDoc.CreateElement("t");
							_ResponseFunctionXmlElement.AppendChild(tElem);

							tElem.SetAttribute("FileId", fileItem.getID());
							tElem.SetAttribute("filename", fileItem.getProperty("filename", ""));
							tElem.SetAttribute("classification", itemCADFilesRelation.getProperty(cadFilesClassificationAttr, ""));
							tElem.SetAttribute("comments", itemCADFilesRelation.getProperty(cadFilesCommentsAttr, ""));
							// IsReadOnly is "true" only when the row's state is exactly the
							// configured read-only state, and "false" when the state is missing.
							tElem.SetAttribute("IsReadOnly", ((itemCADFilesRelation.getProperty(cADFilesStateAttr, "") == cadFilesReadonlyState) ? "true" : "false"));
						}
					}
					else
					{
						Item fileItem = afterGetCADFilesItem.getPropertyItem(fileRelatedItemAttr);
						_ArasUtilObj.CheckItem(fileItem);

						XmlElement tElem = _ResponseXmlDoc.CreateElement("t");
						_ResponseFunctionXmlElement.AppendChild(tElem);

						tElem.SetAttribute("FileId", fileItem.getID());
						tElem.SetAttribute("filename", fileItem.getProperty("filename", ""));
						tElem.SetAttribute("classification", afterGetCADFilesItem.getProperty(cadFilesClassificationAttr, ""));
						tElem.SetAttribute("comments", afterGetCADFilesItem.getProperty(cadFilesCommentsAttr, ""));
						tElem.SetAttribute("IsReadOnly", ((afterGetCADFilesItem.getProperty(cADFilesStateAttr, "") == cadFilesReadonlyState) ? "true" : "false"));
					}
				}
			}
			catch (PwbException ex)
			{
				// A PwbException that carries an error item is reported from that item; otherwise
				// its message is used.
				Item errorItem = ex.ErrorItem;

				if (errorItem != null)
				{
					AddErrorMessageToUser(errorItem);
				}
				else
				{
					AddMessageToUser(ex.Message, MessageType.Error);
				}
			}

			return _XmlResponseStringInfoObj;
		}
	}
}
