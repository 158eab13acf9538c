/*
 * Reads design-table sync info from the request XML. The entries sit under designTableMgrForSync
 * in New, NewlyRelated, Deleted and Untouched groups, and each becomes a DesignTableSync kept in
 * designTableInfos. ProcessDesignTables fills the shared collections passed by reference: new
 * entries add their PDM object to masterPdmObjs, new and newly related entries register their
 * relation by id, and deleted entries report their deleted relation ids. Untouched entries may
 * take over existing relations when the parent gets a new version. GetContext later writes every
 * collected entry back as XML.
 */
using Aras.IOM;
using PwbServerAddin.Base;
using System;
using System.Collections.Generic;
using System.Xml;
using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
	internal class DesignTableMgrForSync : PdmFileNode
	{
		private string elementName;

		public string RootElement()
		{
			return this.elementName;
		}

		/// <summary>
		/// Sets elementName, which GetContext uses as the outer tag name.
		/// </summary>
		public void WriteLog(string value)
		{
			this.elementName = value;
		}

		protected readonly ArasUtil ArasHelper;

		private List<DesignTableSync> designTableInfos;

		protected readonly XmlUtils Query;

		public DesignTableMgrForSync(XmlElement methodXmlElement, Innovator innovator, PdmSessionInfo pwbExtConfig, ref XmlElement processedXmlElement, ref List<TypedMessage> fileNeededForApproval, ref TempFileWriter tempFileWriter) : base(methodXmlElement, innovator, pwbExtConfig, ref processedXmlElement, ref fileNeededForApproval, ref tempFileWriter)
		{
			this.elementName = "designTableMgrForSync";
			this.designTableInfos = new List<DesignTableSync>();
			this.Query = new XmlUtils();
			this.ArasHelper = new ArasUtil(pwbExtConfig);
		}

		/// <summary>
		/// Writes all entries collected by ProcessDesignTables under a designTableInfosForSync_All
		/// element, in the order New, NewlyRelated, Deleted, Untouched; the list is empty until
		/// that method has run.
		/// </summary>
		public XmlElement GetContext()
		{
			XmlElement xmlElement = this.Document.CreateElement(this.elementName);
			XmlElement xmlElement2 = this.Document.CreateElement("designTableInfosForSync_All");
			xmlElement.AppendChild(xmlElement2);
			foreach (DesignTableSync designTableInfo in this.designTableInfos)
			{
				xmlElement2.AppendChild(designTableInfo.CreateSyncInfo());
			}
			return xmlElement;
		}

		internal void ProcessDesignTables(StructurePsnNodeForSync parentPsnNodeForSync, ref List<PdmObject2> masterPdmObjs, ref IDictionary<string, PdmRelation> searchDocIDtoIDispatchDictionary, ref List<string> relationIDsToDelete, PdmNodeForSync parentBOM, ref List<PdmRelation> addedRelationsFromDesigntables)
		{
			List<string> list = new List<string>();
			XmlElement xmlElement = this.Query.FindFirstChild(this.rootElement, "designTableMgrForSync");
			XmlElement xmlElement2 = this.Query.FindFirstChild(xmlElement, "designTableInfosForSync_New");
			IList<XmlElement> ilist = this.Query.FindChildElements(xmlElement2, "designTableInfoForSync");
			foreach (XmlElement xmlElement3 in ilist)
			{
				DesignTableSync item = new DesignTableSync(xmlElement3, parentPsnNodeForSync, this.Innovator, this.Context, this.messages, this.TempWriter, this.Document, this.Element);
				this.designTableInfos.Add(item);
				masterPdmObjs.Add(item.PdmObjInfo.GetPdmObject());
				// Relations are keyed by the relation item id; a repeated id replaces the earlier
				// entry instead of throwing.
				if (searchDocIDtoIDispatchDictionary.ContainsKey(((PdmNodeBase)item.RelationRecord).CurrentItem().getID()))
				{
					searchDocIDtoIDispatchDictionary[((PdmNodeBase)item.RelationRecord).CurrentItem().getID()] = item.RelationRecord;
				}
				else
				{
					searchDocIDtoIDispatchDictionary.Add(((PdmNodeBase)item.RelationRecord).CurrentItem().getID(), item.RelationRecord);
				}
			}
			// Newly related entries are registered like new ones, but they add no PDM object to
			// masterPdmObjs.
			XmlElement xmlElement4 = this.Query.FindFirstChild(xmlElement, "designTableInfosForSync_NewlyRelated");
			ilist = this.Query.FindChildElements(xmlElement4, "designTableInfoForSync");
			foreach (XmlElement xmlElement5 in ilist)
			{
				DesignTableSync item2 = new DesignTableSync(xmlElement5, parentPsnNodeForSync, this.Innovator, this.Context, this.messages, this.TempWriter, this.Document, this.Element);
				this.designTableInfos.Add(item2);
				if (searchDocIDtoIDispatchDictionary.ContainsKey(((PdmNodeBase)item2.RelationRecord).CurrentItem().getID()))
				{
					searchDocIDtoIDispatchDictionary[((PdmNodeBase)item2.RelationRecord).CurrentItem().getID()] = item2.RelationRecord;
				}
				else
				{
					searchDocIDtoIDispatchDictionary.Add(((PdmNodeBase)item2.RelationRecord).CurrentItem().getID(), item2.RelationRecord);
				}
			}
			XmlElement xmlElement6 = this.Query.FindFirstChild(xmlElement, "designTableInfosForSync_Deleted");
			ilist = this.Query.FindChildElements(xmlElement6, "designTableInfoForSync");
			foreach (XmlElement xmlElement7 in ilist)
			{
				DesignTableSync item3 = new DesignTableSync(xmlElement7, parentPsnNodeForSync, this.Innovator, this.Context, this.messages, this.TempWriter, this.Document, this.Element);
				this.designTableInfos.Add(item3);
				item3.DeleteRelation();
				// Empty ids are not queued for deletion.
				if (!this.ArasHelper.IsNullOrEmpty(item3.LastDeletedId))
				{
					list.Add(item3.LastDeletedId);
				}
			}
			XmlElement xmlElement8 = this.Query.FindFirstChild(xmlElement, "designTableInfosForSync_Untouched");
			ilist = this.Query.FindChildElements(xmlElement8, "designTableInfoForSync");
			List<PdmRelation> list2 = new List<PdmRelation>();
			// Existing design-table relations are loaded only when the parent BOM asks for a new
			// version and its PDM object id equals the parent PSN node's object id; otherwise
			// list2 stays empty and untouched entries are only recorded.
			string id = ((PdmNodeBase)parentBOM.GetPdmObject()).CurrentItem().getID();
			if (parentBOM.NewVersionRequested() && id == parentPsnNodeForSync.CustomSyncInfos().PdmObjectId())
			{
				string text = this.Context.GetDesignTableRelType();
				ExpandUtil expandUtil = new ExpandUtil(this.ArasHelper);
				IEnumerable<Item> enumerable = expandUtil.GetRelatedItems(this.Innovator, id, text);
				foreach (Item item4 in enumerable)
				{
					PdmRelation relation = new PdmRelation(this.Innovator, this.Context, item4, true, ref this.TempWriter, "*", "*");
					list2.Add(relation);
				}
			}
			foreach (XmlElement xmlElement9 in ilist)
			{
				DesignTableSync item5 = new DesignTableSync(xmlElement9, parentPsnNodeForSync, this.Innovator, this.Context, this.messages, this.TempWriter, this.Document, this.Element);
				this.designTableInfos.Add(item5);
				if (list2.Count > 0)
				{
					// For each untouched entry, every loaded relation whose Lock() result has the
					// same item id as the entry's PDM object is marked as superseding the entry's
					// relation id and added to addedRelationsFromDesigntables. Example: an entry
					// with doc id D1 and loaded relations R1 to D1 and R2 to D2 gives only R1,
					// with supersedes set.
					string text2 = ((PdmNodeBase)item5.PdmObjInfo.GetPdmObject()).CurrentItem().getID();
					foreach (PdmRelation relation2 in list2)
					{
						string id2 = ((PdmNodeBase)relation2.Lock()).CurrentItem().getID();
						if (id2.Equals(text2))
						{
							this.TempWriter.WriteLine("DesignTableMgrForSync.Process -> updating untouched design tables same (doc ID:'" + id2 + "'), adding relation '" + ((PdmNodeBase)relation2).CurrentItem().getID() + "'", true);
							string id3 = ((PdmNodeBase)item5.RelationRecord).CurrentItem().getID();
							((PdmNodeBase)relation2).SetSupersedes(id3);
							addedRelationsFromDesigntables.Add(relation2);
						}
					}
				}
			}
			// The ref parameter is replaced with a new list, so ids the caller put in
			// relationIDsToDelete are discarded and only the deleted entries' ids remain.
			relationIDsToDelete = list;
		}
	}
}
