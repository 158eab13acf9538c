/*
 * Expands each requested object by calling a custom server method and returns the relationships it
 * yields together with their related items. For every "o" element the object's id and class are
 * read, the class is mapped to its main type, and an item of that type is applied with the action
 * named in the request's "information" attribute and the active configuration name. The two id
 * sets live for the whole request, so a relationship or child item returned for several source
 * objects is written to the response only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
	internal class CustomExpandByCusMethod : PdmAction
	{
		public CustomExpandByCusMethod(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log) { }

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine($@"CustomExpandByCusMethod.PerformAction", true);

			// Stays null when the request has no "information" attribute; in that case null is
			// passed as the action to newItem.
			string customExpandByCusMethodFunctionName = null;

			if (_RequestFunctionElement.HasAttribute("information"))
			{
				customExpandByCusMethodFunctionName = _RequestFunctionElement.GetAttribute("information");
			}

			// Ids of relationship items already written to the response, across all source
			// objects.
			HashSet<string> relatedItemIds = new HashSet<string>();
			// Ids of related (child) items already written, tracked apart from relationships
			// because one child can sit under several relationships.
			HashSet<string> childItemIds = new HashSet<string>();

			IList<XmlElement> objectXmlElements = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o");

			foreach (XmlElement childItemXmlElem in objectXmlElements)
			{
				// The id and class are taken from the "a" children whose "name" equals the key and
				// class attribute names configured for the session.
				string sourceObjectId = _XmlUtilObj.GetFirstXmlNodeValue(childItemXmlElem, new List<string> { "a" }, "name", _PdmSessionInfoObj.GetKeyAttribute());
				string sourceObjectType = _XmlUtilObj.GetFirstXmlNodeValue(childItemXmlElem, new List<string> { "a" }, "name", _PdmSessionInfoObj.GetClassAttribute());

				_Log.WriteLine($@"CustomExpandByCusMethod.PerformAction -> SourceObjectId:'{sourceObjectId}', SourceObjectType:'{sourceObjectType}'", true);

				//pdmClass in cotext node is null => get pdmClass of node
				string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(sourceObjectType);

				// The item type is the object's main type, and the action is the custom method
				// name, so apply() runs that method on this object.
				Item customExpandByCusMethodItem = _Innovator.newItem(pdmMainClass, customExpandByCusMethodFunctionName);

				customExpandByCusMethodItem.setID(sourceObjectId);

				// The active configuration name is sent as a property so the custom method can
				// tell which configuration the call runs under.
				customExpandByCusMethodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

				Item customExpandByCusMethodResultItem = customExpandByCusMethodItem.apply();

				// An error result whose code is "0" skips this source object; it never reaches
				// CheckItem and adds nothing to the response.
				if (customExpandByCusMethodResultItem.isError() && customExpandByCusMethodResultItem.getErrorCode() == "0")
				{
					continue;
				}

				_ArasUtilObj.CheckItem(customExpandByCusMethodResultItem);

				int customExpandByCusMethodResultItemCount = customExpandByCusMethodResultItem.getItemCount();

				for (int i = 0; i < customExpandByCusMethodResultItemCount; i++)
				{
					Item customExpandByCusMethodResultItemFromCount = customExpandByCusMethodResultItem.getItemByIndex(i);

					string customExpandByCusMethodResultItemFromCountId = customExpandByCusMethodResultItemFromCount.getID();

					// Example: if objects A and B both return relationship R1, R1 is written for A
					// and skipped for B.
					if (!relatedItemIds.Contains(customExpandByCusMethodResultItemFromCountId))
					{
						relatedItemIds.Add(customExpandByCusMethodResultItemFromCountId);

						// The relationship is wrapped with the attribute lists
						// "id,generation,is_current" and "id" before it is written to the
						// response.
						PdmRelation relationPdmObj = new PdmRelation(_Innovator, _PdmSessionInfoObj, customExpandByCusMethodResultItemFromCount, true, ref _Log, "id,generation,is_current", "id");

						_ResponseFactory.GetXmlElement(relationPdmObj, ref _ResponseFunctionXmlElement);

						// The child item is read from the related_id element nested inside the
						// returned relationship.
						Item relatedItem = customExpandByCusMethodResultItemFromCount.getItemsByXPath("related_id/Item");

						string relatedItemId = relatedItem.getID();

						// A child shared by relationships R1 and R2 is written only under the
						// first of them; R2 still appears, pointing to the same id.
						if (!childItemIds.Contains(relatedItemId))
						{
							PdmObject relatedPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref relatedItem, ref _Log);

							childItemIds.Add(relatedItemId);

							_ResponseFactory.GetXmlElement(relatedPdmObj, ref _ResponseFunctionXmlElement);
						}
					}
				}
			}

			// Collected user messages are attached once, after every source object has been
			// processed.
			AddUserMessagesToResponseXml();

			return _XmlResponseStringInfoObj;
		}
	}
}
