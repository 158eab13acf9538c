/*
 * Builds the design tables of one package node from the request's designTableMgrForSync element,
 * which has four groups: New, NewlyRelated, Deleted and Untouched. Process reads each group in
 * that order and wraps every entry in a DesignTableInfo, kept in one list. New and newly related
 * entries feed the caller's object and relation collections, deleted entries feed a list of
 * relation IDs, and untouched entries can mark older relations as superseded.
 * GetResponseXmlElement writes every collected entry, so it reflects the data only after Process
 * has run.
 */
using System;
using System.Collections.Generic;

using Aras.IOM;
using System.Xml;
using System.Xml.XPath;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// Represents a structures
	/// designTableInfoForSync d
	/// esignTableInfosForSync_New
	/// designTableInfosForSync_NewlyRelated
	/// designTableInfosForSync_Deleted
	/// designTableInfosForSync_All.
	/// </summary>
	internal class DesignTableMgrForSync : NodeForSync
	{
		/// <summary>
		/// Name of the response element; the constructor sets it to designTableMgrForSync.
		/// </summary>
		private string _XmlTag;
		
		/// <summary>
		/// Holds the entries of all four groups in the order Process read them; the response writes
		/// each of them.
		/// </summary>
		private List<DesignTableInfo> _DesignTablesForSync = new List<DesignTableInfo>();
		
		protected readonly XmlUtil _XmlUtilObj = new XmlUtil();
		protected readonly ArasUtil _ArasUtilObj;

		public string XmlTag
		{
			get
			{
				return _XmlTag;
			}

			set
			{
				_XmlTag = value;
			}
		}

		public DesignTableMgrForSync(XmlElement RequestPdmNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
		                         ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref PwbArasCommon.TempFileWriter Log)
			: base(RequestPdmNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			_XmlTag = "designTableMgrForSync";
			_ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
		}

		public XmlElement GetResponseXmlElement()
		{
			// Without a prior Process call, the response holds only an empty
			// designTableInfosForSync_All element.
			XmlElement DesignTableMgrForSyncNode = _ResponseXmlDocument.CreateElement(_XmlTag);

			XmlElement DesignTableMgrForSyncNode_All = _ResponseXmlDocument.CreateElement("designTableInfosForSync_All");

			DesignTableMgrForSyncNode.AppendChild(DesignTableMgrForSyncNode_All);

			foreach(DesignTableInfo DTInfo in _DesignTablesForSync)
			{
				DesignTableMgrForSyncNode_All.AppendChild(DTInfo.GetXmlElement());
			}

			return DesignTableMgrForSyncNode;
		}
		
		/// <summary>
		/// Processing:
		/// 1) collect objects and relations from designTableInfosForSync_New
		/// 2) collect relations for existing objects designTableInfosForSync_NewlyRelated
		/// 3) remember relations to be deleted designTableInfosForSync_Deleted
		/// 4) update relations to be reused for new version (Superseded by) - designTableInfosForSync_Untouched
		/// </summary>
		/// <param name="ParentNode">the Parent info node, corresponds to PackageDefinitionFile</param>
		/// <param name="NewlyCreatedPdmObjects">OUTPUT</param>
		/// <param name="NewlyCreatedPdmRelations">OUTPUT</param>
		/// <param name="ListOfDesignTableRelsToDelete">OUTPUT</param>
		/// <param name="MainFilePdmNodeForDesignTables">info of the main file. If it has been versione then the related design tables have to be updated as well</param>
		/// <param name="DesignTableRelsToUpdate">OUTPUT - relations to be updated are being added here</param>
		internal void Process(StructurePsnNodeForSync ParentNode,
		                      ref List<PdmObject> NewlyCreatedPdmObjects, ref IDictionary<string, PdmRelation> NewlyCreatedPdmRelations,
		                      ref List<string> ListOfDesignTableRelsToDelete, PdmNodeForSync MainFilePdmNodeForDesignTables,
		                      ref List<PdmRelation> DesignTableRelsToUpdate)
		{
			// Filled locally and assigned to the output parameter at the end, so the caller's list
			// is replaced, not appended to.
			List<string> DesignTableRelsToDelete = new List<string>();
			
			// Every group is looked up under this child of the request node.
			XmlElement DesignTableMgrNode = _XmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, "designTableMgrForSync");

			XmlElement DesignTables_New = _XmlUtilObj.GetFirstChildXmlElement(DesignTableMgrNode, "designTableInfosForSync_New");
			IList<XmlElement> DesignTableNodes = _XmlUtilObj.GetChildXmlElements(DesignTables_New, "designTableInfoForSync");

			foreach(XmlElement DesignTableInfoNode in DesignTableNodes)
			{
				DesignTableInfo DTInfo = new DesignTableInfo(DesignTableInfoNode, ParentNode,
				                                             _Innovator, _PdmSessionInfoObj, _UserMessages, _Log, _ResponseXmlDocument, _ResponseFunctionXmlElement);
				_DesignTablesForSync.Add(DTInfo);
				// New entries register both the design table object and its relation; the relation
				// is keyed by ID, and an existing key is overwritten.
				NewlyCreatedPdmObjects.Add(DTInfo.DesignTablePdmObj.GetPdmObject());
				if(NewlyCreatedPdmRelations.ContainsKey(DTInfo.DesignTablePdmRel.InternalItem.getID()))
				{
					NewlyCreatedPdmRelations[DTInfo.DesignTablePdmRel.InternalItem.getID()] = DTInfo.DesignTablePdmRel;
				}
				else
				{
					NewlyCreatedPdmRelations.Add(DTInfo.DesignTablePdmRel.InternalItem.getID(), DTInfo.DesignTablePdmRel);
				}
			}

			XmlElement DesignTables_NewlyRelated = _XmlUtilObj.GetFirstChildXmlElement(DesignTableMgrNode, "designTableInfosForSync_NewlyRelated");
			DesignTableNodes = _XmlUtilObj.GetChildXmlElements(DesignTables_NewlyRelated, "designTableInfoForSync");

			foreach(XmlElement DesignTableInfoNode in DesignTableNodes)
			{
				DesignTableInfo DTInfo = new DesignTableInfo(DesignTableInfoNode, ParentNode,
				                                             _Innovator, _PdmSessionInfoObj, _UserMessages, _Log, _ResponseXmlDocument, _ResponseFunctionXmlElement);
				// Newly related entries add only the relation; no object goes into
				// NewlyCreatedPdmObjects for them.
				_DesignTablesForSync.Add(DTInfo);
				if(NewlyCreatedPdmRelations.ContainsKey(DTInfo.DesignTablePdmRel.InternalItem.getID()))
				{
					NewlyCreatedPdmRelations[DTInfo.DesignTablePdmRel.InternalItem.getID()] = DTInfo.DesignTablePdmRel;
				}
				else
				{
					NewlyCreatedPdmRelations.Add(DTInfo.DesignTablePdmRel.InternalItem.getID(), DTInfo.DesignTablePdmRel);
				}
			}

			// create the list of deleted, do the deletion:
			XmlElement DesignTables_Deleted = _XmlUtilObj.GetFirstChildXmlElement(DesignTableMgrNode, "designTableInfosForSync_Deleted");
			DesignTableNodes = _XmlUtilObj.GetChildXmlElements(DesignTables_Deleted, "designTableInfoForSync");

			foreach(XmlElement DesignTableInfoNode in DesignTableNodes)
			{
				DesignTableInfo DTInfo = new DesignTableInfo(DesignTableInfoNode, ParentNode,
				                                             _Innovator, _PdmSessionInfoObj, _UserMessages, _Log, _ResponseXmlDocument, _ResponseFunctionXmlElement);
				_DesignTablesForSync.Add(DTInfo);
				// The relation ID is collected only if DeleteDesignTableInfo leaves a non-empty
				// DeletedRelId.
				DTInfo.DeleteDesignTableInfo();
				if(!_ArasUtilObj.IsNullOrEmpty(DTInfo.DeletedRelId))
				{
					DesignTableRelsToDelete.Add(DTInfo.DeletedRelId);
				}
			}
			
			XmlElement DesignTables_Untouched = _XmlUtilObj.GetFirstChildXmlElement(DesignTableMgrNode, "designTableInfosForSync_Untouched");
			DesignTableNodes = _XmlUtilObj.GetChildXmlElements(DesignTables_Untouched, "designTableInfoForSync");

			// prepare to update relations to the new main file:
			List<PdmRelation> DesignTableRelationItems = new List<PdmRelation>();
			// The old relations are loaded only when the main file node is flagged to version at
			// sync and its item ID still equals the parent file node's PdmKey; otherwise the list
			// stays empty and untouched entries update nothing.
			string MainFileIdOld = MainFilePdmNodeForDesignTables.GetPdmObject().InternalItem.getID();
			// see if the main file has been versioned:
			if(MainFilePdmNodeForDesignTables.CreateNewVersionAtSync && MainFileIdOld == ParentNode.FilePdmNode.PdmKey)
			{
				string DesignTableRelationType = _PdmSessionInfoObj.GetDesignTableRelationType();

				ExpandUtil ExpandUtilObj = new ExpandUtil(_ArasUtilObj);
				// Loads the old main file's relations of the configured design table type and
				// wraps each one as a PdmRelation.
				IEnumerable<Item> DesignTableRelItems = ExpandUtilObj.GetRelatedItems(_Innovator, MainFileIdOld, DesignTableRelationType);
				foreach(Item DesignTableRelItem in DesignTableRelItems)
				{
					PdmRelation DesignTableRelation = new PdmRelation(_Innovator, _PdmSessionInfoObj, DesignTableRelItem, true, ref _Log, "*", "*");
					DesignTableRelationItems.Add(DesignTableRelation);
				}
			}
			
			foreach(XmlElement DesignTableInfoNode in DesignTableNodes)
			{
				DesignTableInfo DTInfo = new DesignTableInfo(DesignTableInfoNode, ParentNode,
				                                             _Innovator, _PdmSessionInfoObj, _UserMessages, _Log, _ResponseXmlDocument, _ResponseFunctionXmlElement);
				// Untouched entries go to the response list but not to the created relation map.
				_DesignTablesForSync.Add(DTInfo);
				// see if this is a once-related one to make this relation main-ver:vers
				if(DesignTableRelationItems.Count > 0)
				{
					// get its ID:
					string DesignTableIdCurr = DTInfo.DesignTablePdmObj.GetPdmObject().InternalItem.getID();
					// Example: old relation R1 targets design table D, and the untouched entry for
					// D carries relation R2; then R1 gets PwbSupersedes set to R2's ID and is
					// added to DesignTableRelsToUpdate. Every old relation that targets D is
					// handled this way.
					foreach(PdmRelation DesignTableRelation in DesignTableRelationItems)
					{
						string DesignTableIdFromRelation = DesignTableRelation.GetTargetPdmObject().InternalItem.getID();
						if(DesignTableIdFromRelation.Equals(DesignTableIdCurr))
						{
							_Log.WriteLine("DesignTableMgrForSync.Process -> updating untouched design tables same (doc ID:'" + DesignTableIdFromRelation + "'), adding relation '" + DesignTableRelation.InternalItem.getID() + "'", true);
							string NewDesignTableRelId = DTInfo.DesignTablePdmRel.InternalItem.getID();
							DesignTableRelation.PwbSupersedes = NewDesignTableRelId;
							DesignTableRelsToUpdate.Add(DesignTableRelation);
						}
					}
				}
			}
			
			// Hands the collected IDs to the caller.
			ListOfDesignTableRelsToDelete = DesignTableRelsToDelete;
		}
	}
}
