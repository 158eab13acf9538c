/*
 * Builds an Innovator item from the request's "o" element and applies it, then copies the returned
 * part number data into the XML response. The item's type is the main PDM class resolved from the
 * request's Class value, and its action is the server method named in the session settings.
 * AddObjetToItem fills items from XML; it is used for the main object, the optional context and
 * each sibling. The result, one item or a collection, is passed to CheckItem first. Each result's
 * fields are then written with a numeric suffix, followed by a Count element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
	internal class FetchPartnumber : PdmAction
	{
		public FetchPartnumber(Aras.IOM.Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("FetchPartnumber.PerformAction");

			var metodName = _PdmSessionInfoObj.GetFetchPartnumberMethod();

			// Without a configured method name there is nothing to apply, so the action stops with
			// a PwbException before it reads the request.
			if (_ArasUtilObj.IsNullOrEmpty(metodName)) { throw new PwbException("FetchPartnumberMethod not defined"); }

			var XmlObj = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "o");

			var pdmclass = _XmlUtilObj.GetFirstChildXmlElement(XmlObj, "a", "name", "Class").InnerText;

			// The Class value from the request picks the item type, and the configured method
			// becomes the action, so the server method runs against that type.
			var classAml = _PdmNodeUtilObj.GetPdmMainClass(pdmclass);

			var itemToApply = _Innovator.newItem(classAml, metodName); // The method to use

			AddObjetToItem(ref itemToApply, XmlObj);

			// Context is optional: a nested Context item is added only when the request holds a
			// "context/o" element.
			var configurationContext = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, new List<string> { "context", "o" });
			if (configurationContext != null)
			{
				var configurationContextItem = _Innovator.newItem("Context");
				AddObjetToItem(ref configurationContextItem, configurationContext);
				itemToApply.setPropertyItem("Context", configurationContextItem);
			}

			// siblings
			var siblings = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, new List<string> { "siblings", "o" });
			if (siblings != null || siblings.Count > 0)
			{
				for (int i = 0; i < siblings.Count; i++)
				{
					var siblingXml = siblings[i];
					var siblingItem = _Innovator.newItem("sibling");
					AddObjetToItem(ref siblingItem, siblingXml);
					// Each sibling becomes a property named by its position. For example, three
					// siblings give sibling_0, sibling_1 and sibling_2 with siblingCount "3", so
					// the server method can read them back by index.
					itemToApply.setPropertyItem("sibling_" + i.ToString(), siblingItem);
				}
				itemToApply.setAttribute("siblingCount", siblings.Count.ToString());
			}
			// siblings

			itemToApply.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

			// Invokes the Method on the Innovator Server

			var resultItem = itemToApply.apply();

			// A null result, or an empty one after CheckItem, adds nothing, and the response is
			// returned as it was.
			if (resultItem != null)
			{
				_ArasUtilObj.CheckItem(resultItem); // Check for Error / Exception

				if (resultItem.isEmpty() == false)
				{
					if (resultItem.isCollection())
					{
						// Each result item's fields get its index as suffix, so the second item
						// fills Partnumber_1, Class_1 and so on. Partnumber is written even when
						// empty; the other fields are written only when set.
						for (int i = 0; i < resultItem.getItemCount(); i++)
						{
							var partnumberResult = resultItem.getItemByIndex(i);

							var message = partnumberResult.getAttribute("message", "");
							if (_ArasUtilObj.IsNullOrEmpty(message) == false)
							{
								AddMessageToUser(message);
							}

							var partnumber = partnumberResult.getAttribute("Partnumber", "");
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Partnumber_" + i.ToString(), partnumber);

							var cl = partnumberResult.getAttribute("Class", "");
							if (_ArasUtilObj.IsNullOrEmpty(cl) == false)
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Class_" + i.ToString(), cl);
							}

							var desc = partnumberResult.getAttribute("Description", "");
							if (_ArasUtilObj.IsNullOrEmpty(desc) == false)
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Description_" + i.ToString(), desc);
							}

							var nom = partnumberResult.getAttribute("Nomenclature", "");
							if (_ArasUtilObj.IsNullOrEmpty(nom) == false)
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Nomenclature_" + i.ToString(), nom);

								// UseNomenclatureForInstanceName is read only when a Nomenclature
								// came back.
								var useNom = partnumberResult.getAttribute("UseNomenclatureForInstanceName", "");
								if (_ArasUtilObj.IsNullOrEmpty(useNom) == false)
								{
									_XmlResponseStringInfoObj.AddTextXmlElementToResponse("UseNomenclatureForInstanceName_" + i.ToString(), useNom);
								}
							}

							var info = partnumberResult.getAttribute("Info", "");
							if (_ArasUtilObj.IsNullOrEmpty(info) == false)
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Info_" + i.ToString(), info);
							}
						}
						// Count tells the caller how many suffixed groups to read.
						_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Count", resultItem.getItemCount().ToString());
					}
					else
					{
						// A single item is written in the same shape as the collection case, with
						// suffix 0 and Count "1", so callers read both the same way.
						var message = resultItem.getAttribute("message", "");
						if (_ArasUtilObj.IsNullOrEmpty(message) == false)
						{
							AddMessageToUser(message);
						}

						var partnumber = resultItem.getAttribute("Partnumber", "");
						_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Partnumber_0", partnumber);

						var cl = resultItem.getAttribute("Class", "");
						if (_ArasUtilObj.IsNullOrEmpty(cl) == false)
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Class_0", cl);
						}

						var desc = resultItem.getAttribute("Description", "");
						if (_ArasUtilObj.IsNullOrEmpty(desc) == false)
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Description_0", desc);
						}

						var nom = resultItem.getAttribute("Nomenclature", "");
						if (_ArasUtilObj.IsNullOrEmpty(nom) == false)
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Nomenclature_0", nom);

							var useNom = resultItem.getAttribute("UseNomenclatureForInstanceName", "");
							if (_ArasUtilObj.IsNullOrEmpty(useNom) == false)
							{
								_XmlResponseStringInfoObj.AddTextXmlElementToResponse("UseNomenclatureForInstanceName_0", useNom);
							}
						}

						var info = resultItem.getAttribute("Info", "");
						if (_ArasUtilObj.IsNullOrEmpty(info) == false)
						{
							_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Info_0", info);
						}

						_XmlResponseStringInfoObj.AddTextXmlElementToResponse("Count", "1");
					}
				}
			}

			return _XmlResponseStringInfoObj;
		}

		/// <summary>
		/// Copies each "a" child of xmlObject onto item as an attribute, taking the key from its
		/// name attribute and the value from its inner text. The item is filled in place. Elements
		/// under "cadProperties/a" go into a separate cadProperties item, which is created and
		/// attached as a property only when at least one exists.
		/// </summary>
		private void AddObjetToItem(ref Aras.IOM.Item item, XmlElement xmlObject)
		{
			// Gets a List of all Cad Attribute Elements
			var attributeList = _XmlUtilObj.GetChildXmlElements(xmlObject, "a");

			if (attributeList != null && attributeList.Count > 0)
			{
				// Sets the Attributes in the Temporary Item
				foreach (var attributeElement in attributeList)
				{
					item.setAttribute(attributeElement.GetAttribute("name"), attributeElement.InnerText);
				}
			}

			// Gets a List of all Cad Properties Elements
			var cadPropertyList = _XmlUtilObj.GetChildXmlElements(xmlObject, new List<string> { "cadProperties", "a" });
			if (cadPropertyList != null && cadPropertyList.Count > 0)
			{
				var cadPropertiesItem = _Innovator.newItem("cadProperties");

				// Sets the Attributes in the Temporary Item
				foreach (var attributeElement in cadPropertyList)
				{
					cadPropertiesItem.setAttribute(attributeElement.GetAttribute("name"), attributeElement.InnerText);
				}

				item.setPropertyItem("cadProperties", cadPropertiesItem);
			}
		}
	}
}
