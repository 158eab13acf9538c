/*
 * Asks a configured server method for nomenclature data on one CAD object and returns the values
 * it reports as indexed text elements. The object's "a" attributes, its optional context object
 * and any sibling objects are copied onto one item of the object's main type, and that item is
 * applied with the configured method name as its action. The result may be a single item or a
 * collection; either way, each reported value becomes a response element with an index suffix,
 * plus a final Count, and any "message" attribute becomes a user message.
 */
using Aras.IOM;
using Aras.Server.Core;
using PwbArasCommon;
using PwbServerAddin.Base;
using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
	internal class FetchNomenclature : PdmAction
	{
		public FetchNomenclature(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log) { }

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine($@"FetchNomenclature.PerformAction", true);

			// The method name comes from session settings; a missing or empty name stops the
			// action with a PwbException before anything is sent to the server.
			string FetchNomenclatureMethod = _PdmSessionInfoObj.GetFetchNomenclatureMethod();

			if (_ArasUtilObj.IsNullOrEmpty(FetchNomenclatureMethod))
			{
				throw new PwbException("FetchNomenclatureMethod not defined", "");
			}

			XmlElement OInfoXmlElem = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "o");

			// The class is read from the "a" child whose name attribute is exactly "Class".
			string OInfoClass = _XmlUtilObj.GetFirstChildXmlElement(OInfoXmlElem, "a", "name", "Class").InnerText;
			string OInfoClassPdmMain = _PdmNodeUtilObj.GetPdmMainClass(OInfoClass);

			// The configured method name is passed as the action, so apply() runs it against this
			// item.
			Item fetchNomenclatureItem = _Innovator.newItem(OInfoClassPdmMain, FetchNomenclatureMethod);
			AddObjetToItem(ref fetchNomenclatureItem, OInfoXmlElem);

			// The context object is optional and is nested under the "Context" property only when
			// a context/o element exists.
			XmlElement contextObjInfoXmlElem = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, new List<string> { "context", "o" });

			if (contextObjInfoXmlElem != null)
			{
				Item contextItem = _Innovator.newItem("Context");
				AddObjetToItem(ref contextItem, contextObjInfoXmlElem);
				fetchNomenclatureItem.setPropertyItem("Context", contextItem);
			}

			// Each sibling becomes its own item stored under a numbered property, for example
			// three siblings give sibling_0, sibling_1 and sibling_2 with siblingCount "3".
			IList<XmlElement> siblingsObjInfoXmlElem = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, new List<string> { "siblings", "o" });

			if (siblingsObjInfoXmlElem != null || siblingsObjInfoXmlElem.Count > 0)
			{
				for (int i = 0; i < siblingsObjInfoXmlElem.Count; i++)
				{
					XmlElement siblingObj = siblingsObjInfoXmlElem[i];
					Item siblingItem = _Innovator.newItem("sibling");
					AddObjetToItem(ref siblingItem, siblingObj);
					fetchNomenclatureItem.setPropertyItem("sibling_" + i.ToString(), siblingItem);
				}

				fetchNomenclatureItem.setAttribute("siblingCount", siblingsObjInfoXmlElem.Count.ToString());
			}

			// The active configuration name travels with the request like the other properties.
			fetchNomenclatureItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

			Item fetchNomenclatureResultItem = fetchNomenclatureItem.apply();

			if (fetchNomenclatureResultItem != null)
			{
				_ArasUtilObj.CheckItem(fetchNomenclatureResultItem);

				// An empty result adds nothing to the response, not even a Count element.
				if (!fetchNomenclatureResultItem.isEmpty())
				{
					if (fetchNomenclatureResultItem.isCollection())
					{
						// Element names carry the result index, so a three-item result can give
						// Nomenclature_0, Nomenclature_1 and Nomenclature_2.
						for (int i = 0; i < fetchNomenclatureResultItem.getItemCount(); i++)
						{
							Item iItem = fetchNomenclatureResultItem.getItemByIndex(i);
							
							string iItemMessage = iItem.getAttribute("message", "");

							if (!_ArasUtilObj.IsNullOrEmpty(iItemMessage))
							{
								AddMessageToUser(iItemMessage);
							}

							// Values are read as XML attributes of the result item, not as
							// properties, and an empty value produces no element, so indexes can
							// have gaps.
							string iItemDescription = iItem.getAttribute("Description", "");

							if (!_ArasUtilObj.IsNullOrEmpty(iItemDescription))
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Description_" + i.ToString(), iItemDescription);
							}

							string iItemNomenclature = iItem.getAttribute("Nomenclature", "");
							if (!_ArasUtilObj.IsNullOrEmpty(iItemNomenclature))
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Nomenclature_" + i.ToString(), iItemNomenclature);

								// This flag is reported only when the same item also has a
								// non-empty Nomenclature.
								string iItemUseNomenclatureForInstanceName = iItem.getAttribute("UseNomenclatureForInstanceName", "");

								if (!_ArasUtilObj.IsNullOrEmpty(iItemUseNomenclatureForInstanceName))
								{
									_XmlResponseStringInfoObj.AddTextXmlElementToResponse("UseNomenclatureForInstanceName_" + i.ToString(), iItemUseNomenclatureForInstanceName);
								}
							}

							string iItemInfo = iItem.getAttribute("Info", "");

							if (!_ArasUtilObj.IsNullOrEmpty(iItemInfo))
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Info_" + i.ToString(), iItemInfo);
							}
						}

						// Count is the number of result items, including those that yielded no
						// elements.
						_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Count", fetchNomenclatureResultItem.getItemCount().ToString());
					}
					else
					{
						// A single result item is reported like index 0 of a collection, with
						// Count "1".
						string itemMessage = fetchNomenclatureResultItem.getAttribute("message", "");

						if (!_ArasUtilObj.IsNullOrEmpty(itemMessage))
						{
							AddMessageToUser(itemMessage);
						}

						string itemDescription = fetchNomenclatureResultItem.getAttribute("Description", "");
						if (!_ArasUtilObj.IsNullOrEmpty(itemDescription))
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Description_0", itemDescription);
						}

						string itemNomenclature = fetchNomenclatureResultItem.getAttribute("Nomenclature", "");
						if (!_ArasUtilObj.IsNullOrEmpty(itemNomenclature))
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Nomenclature_0", itemNomenclature);

							string itemUseNomenclatureForInstanceName = fetchNomenclatureResultItem.getAttribute("UseNomenclatureForInstanceName", "");

							if (!_ArasUtilObj.IsNullOrEmpty(itemUseNomenclatureForInstanceName))
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("UseNomenclatureForInstanceName_0", itemUseNomenclatureForInstanceName);
							}
						}

						string itemInfo = fetchNomenclatureResultItem.getAttribute("Info", "");

						if (!_ArasUtilObj.IsNullOrEmpty(itemInfo))
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Info_0", itemInfo);
						}

						_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Count", "1");
					}
				}
			}

			return _XmlResponseStringInfoObj;
		}

		/// <summary>
		/// Copies each "a" child of the XML object onto the item as an XML attribute named by the
		/// child's "name" attribute, with its inner text as the value; when the same name occurs
		/// twice, the later value replaces the earlier one.
		/// </summary>
		private void AddObjetToItem(ref Item item, XmlElement xmlObject)
		{
			IList<XmlElement> objInfoXmlElem = _XmlUtilObj.GetChildXmlElements(xmlObject, "a");

			if (objInfoXmlElem != null && objInfoXmlElem.Count > 0)
			{
				foreach (XmlElement attrXmlElem in objInfoXmlElem)
				{
					item.setAttribute(attrXmlElem.GetAttribute("name"), attrXmlElem.InnerText);
				}
			}

			// CAD properties go into a separate nested "cadProperties" item rather than onto the
			// main item, and that item is created only when at least one such attribute exists.
			IList<XmlElement> objCadInfoXmlElem = _XmlUtilObj.GetChildXmlElements(xmlObject, new List<string> { "cadProperties", "a" });

			if (objCadInfoXmlElem != null && objCadInfoXmlElem.Count > 0)
			{
				Item cadPropertiesItem = _Innovator.newItem("cadProperties");

				foreach (XmlElement attrXmlElem in objCadInfoXmlElem)
				{
					cadPropertiesItem.setAttribute(attrXmlElem.GetAttribute("name"), attrXmlElem.InnerText);
				}

				item.setPropertyItem("cadProperties", cadPropertiesItem);
			}
		}
	}
}
