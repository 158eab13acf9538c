/*
 * Reads Class, PdmKeys and AttributesToRetrieve from the request and splits the keys and attribute
 * names on "|". It then loads the matching items through QueryUtil.GetItemsFromIds. Each returned
 * item is wrapped in a PdmObject and written into the response by the response factory. Requested
 * ids that match no returned item are joined by "|" into an objectsNotFound element.
 */
using System;
using System.Collections.Generic;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
	class GetPdmObjects : PdmAction
	{
		public GetPdmObjects(Aras.IOM.Innovator InnovatorObj, System.Xml.XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			GetSessionInfo().GetSessionInfoDictionary();

			var Class = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name", "Class");
			var PdmKey = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name", "PdmKeys");
			var ReturnAttributes = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name", "AttributesToRetrieve");

			_Log.WriteLine("GetPdmObjects.PerformAction -> '" + Class + "' / '" + PdmKey + "' / '" + ReturnAttributes + "'");

			try
			{
				var idList = _ArasUtilObj.StringToList(PdmKey, "|", StringSplitOptions.None);
				var returnAttributesList = _ArasUtilObj.StringToList(ReturnAttributes, "|", StringSplitOptions.None);

				var queryUtilObj = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);
				var resultItemList = queryUtilObj.GetItemsFromIds(Class, idList, returnAttributesList);

				_Log.WriteLine("GetPdmObjects.PerformAction -> ResultItemList.Count:" + resultItemList.Count);


				// The set holds each distinct requested id once; a repeated id is only logged, so
				// "A|B|A" gives {A, B}.
				var duplicateHashSet = new HashSet<string>();

				foreach (string value in idList)
				{
					if (duplicateHashSet.Contains(value))
					{
						_Log.WriteLine("GetPdmObjects.PerformAction -> '" + value + "' already exists, continuing");
					}
					else
					{
						duplicateHashSet.Add(value);
					}
				}

				foreach (var item in resultItemList)
				{
					var tempId = item.getID();

					// Ids found among the results are removed, so whatever remains afterwards are
					// ids no item came back for.
					if (duplicateHashSet.Contains(tempId))
					{
						duplicateHashSet.Remove(tempId);
					}

					var itemTemp = item;
					var pdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref itemTemp, ref _Log);
					_ResponseFactory.GetXmlElement(pdmObject, ref _ResponseFunctionXmlElement);
				}

				if (duplicateHashSet.Count > 0)
				{
					// The remaining ids are joined with "|": with {B, C} left the text is "B|C".
					// Order follows HashSet enumeration, which need not match request order.
					var enumerator = duplicateHashSet.GetEnumerator();

					enumerator.MoveNext(); // moves to the first element

					var notFoundStr = enumerator.Current; // gets the value of first item

					while (enumerator.MoveNext()) // then loop the rest
					{
						notFoundStr += "|";
						notFoundStr += enumerator.Current;
					}

					var notFoundElement = _ResponseXmlDoc.CreateElement("objectsNotFound");

					_ResponseFunctionXmlElement.AppendChild(notFoundElement);

					var notFoundText = _ResponseXmlDoc.CreateTextNode(notFoundStr);
					notFoundElement.AppendChild(notFoundText);
				}

			}
			catch (Exception ex) // We need to catch everything
			{
				// Any exception from parsing, querying or building the response is reported with
				// the class name and the original message.
				throw new PwbException("Server method '" + Class + "' not found (" + ex.Message + ")");
			}

			return _XmlResponseStringInfoObj;
		}
	}
}
