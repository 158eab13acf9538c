/*
 * Expands each requested top-level object to its CAD link. CustomExpand hands the request,
 * response element, user message list and log to a CustomExpansion and then adds the collected
 * messages to the response. For each "o" element, the expansion reads the key and class attributes
 * and loads and checks the item. It then picks the Part CAD relation whose CAD item has the
 * highest generation and writes three entries into the shared response element: the object, that
 * relation and the relation's target.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System.Xml;
using PwbServerAddin.Base.PdmNodeResponseBuilder;

namespace PwbServerAddin.PdmActions
{
	class CustomExpand : PdmAction
	{
		public CustomExpand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(
			InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("CustomExpand.PerformAction", true);

			// Response element, message list and log are passed by reference, so whatever the
			// expansion appends ends up in this action's response.
			CustomExpansion expansion = new CustomExpansion(_RequestFunctionElement, _Innovator, GetSessionInfo(), ref _ResponseFunctionXmlElement, ref _UserMessages, ref _Log);

			expansion.PerformExpansion();

			AddUserMessagesToResponseXml();
			return _XmlResponseStringInfoObj;
		}

	}

	class CustomExpansion
	{
		private readonly XmlElement _ExpansionRootXmlElement;

		private readonly Innovator _Innovator;

		private readonly PdmSessionInfo _PdmSessionInfoObj;

		private readonly HashSet<PdmObject> _ExpandedPdmObjs;

		private readonly HashSet<PdmRelation> _ExpandedPdmRels;

		private XmlElement _ResponseFunctionXmlElement;

		private readonly XmlDocument _ResponseXmlDoc;

		private readonly List<UserMessage> _UserMessages;

		private TempFileWriter _Log;



		public CustomExpansion(XmlElement ExpansionRootXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
		{
			_ExpansionRootXmlElement = ExpansionRootXmlElement;
			_Innovator = InnovatorObj;
            _PdmSessionInfoObj = PdmSessionInfoObj;
			// The response document is taken from the response element, so new nodes are created
			// in the same document they are appended to.
			_ResponseFunctionXmlElement = ResponseFunctionXmlElement;
            _ResponseXmlDoc = _ResponseFunctionXmlElement.OwnerDocument;
			_UserMessages = UserMessages;
			_Log = Log;
            _ExpandedPdmObjs = new HashSet<PdmObject>();
            _ExpandedPdmRels = new HashSet<PdmRelation>();
		}

		/// <summary>
		/// Runs a SQL query for the Part CAD row of the given part whose joined CAD has the largest
		/// GENERATION. A null partId becomes an empty string, and single quotes are doubled before
		/// being placed in the literal.
		/// </summary>
		public Item GetConfiguredPartCadRelation(Innovator InnovatorObj, string partId)
		{
			StringBuilder aml = new StringBuilder();
			aml.AppendLine(" SELECT TOP 1 pcad.ID FROM [PART_CAD] pcad");
			aml.AppendLine(" INNER JOIN [CAD] cad ON cad.ID = pcad.RELATED_ID");
			aml.AppendLine(" WHERE pcad.SOURCE_ID = '" + (partId ?? "").Replace("'", "''") + "'");
			aml.AppendLine(" ORDER BY cad.GENERATION DESC");
			_Log.WriteLine("CustomExpand.GetConfiguredPartCadRelation => SQL: " + aml, true);

			Item targetJsonItem = InnovatorObj.applySQL(aml.ToString());

			ArasUtil _PwbArasUtil = new ArasUtil(_PdmSessionInfoObj);

			// The SQL result only gives the row ID, so the full Part CAD item is loaded by that ID
			// and checked before being returned.
			targetJsonItem = _Innovator.getItemById("Part CAD", targetJsonItem.getID());
			_PwbArasUtil.CheckItem(targetJsonItem, "Object of type 'Part CAD' does not exist.", null);

			return targetJsonItem;
		}
        public void PerformExpansion()
		{
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
			XmlUtil XmlUtilObj = new XmlUtil();
			foreach (XmlElement top in XmlUtilObj.GetChildXmlElements(_ExpansionRootXmlElement, "o"))
			{
				// Key and class are looked up among the "a" children by matching their "name"
				// attribute to the configured key and class attribute names.
				string objId = XmlUtilObj.GetFirstXmlNodeValue(top, new List<string>() { "a" }, "name", _PdmSessionInfoObj.GetKeyAttribute());
				string objType = XmlUtilObj.GetFirstXmlNodeValue(top, new List<string>() { "a" }, "name", _PdmSessionInfoObj.GetClassAttribute());
				_Log.WriteLine("CustomExpand.PerformExpansion -> SourceObjectId:'" + objId + "', SourceObjectType:'" + objType + "'", true);
				var pdmClass = PdmNodeUtilObj.GetPdmMainClass(objType);
                ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);
				Item objItem = _Innovator.getItemById(pdmClass, objId);
				ArasUtilObj.CheckItem(objItem,"Object of type '" + pdmClass + "' does not exist.", null);
				PdmObject pdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref objItem, ref _Log);

				//PartCad

				Item cadObject = GetConfiguredPartCadRelation(_Innovator, objId);
				PdmRelation rel = new PdmRelation(_Innovator, _PdmSessionInfoObj, cadObject, true, ref _Log, "*", "*");

				// Each top object gets its own factory, but all write into the same response
				// element, in the order object, relation, related object.
				XmlResponseFactory _ResponseFactory = new XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, _ResponseXmlDoc);
				_ResponseFactory.GetXmlElement(pdmObj, ref _ResponseFunctionXmlElement);
				_ResponseFactory.GetXmlElement(rel, ref _ResponseFunctionXmlElement);
				var related = rel.GetTargetPdmObject();
				_ResponseFactory.GetXmlElement(related, ref _ResponseFunctionXmlElement);
			}
		}
	}
}
