/*
 * Represents a child node in a CAD structure sync and decides what happens in PDM to its file, its
 * part and its structure relation. The constructor links the node to the parent BOM's sync info.
 * Outside BOM part-structure mode it may also store document info on the PDM object. Process then
 * works in order: an optional reconnect of the file node to an existing item, optional part
 * creation, then creation, a standard-part lookup or a new version for the file, then a
 * part-to-CAD relation, and finally a sync entry. GetResponseXmlElement adds the structure
 * relation and instance information to the base response.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;
using PdmActions;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Mappings
{
	internal class ChildStructurePsnNodeForSync : StructurePsnNodeForSync
	{
		private PdmRelation parentNode;

		public ChildStructurePsnNodeForSync(Innovator innovator, PdmSessionInfo pwbExtConfig, XmlElement methodXmlElement, string childStrucModeStr, MainPsnNodeSync parentBOM, ref XmlElement processedXmlElement, ref List<PdmObject2> masterPdmObjs, ref IDictionary<string, PdmRelation> searchDocIDtoIDispatchDictionary, ref HashSet<RefCadFileNodeForSync> relevantFoldersForSearch, ref List<TypedMessage> fileNeededForApproval, ref ModeF2 parentDocToCompInfoDocInfo, ref TempFileWriter tempFileWriter) : base(innovator, pwbExtConfig, methodXmlElement, ref processedXmlElement, ref masterPdmObjs, ref searchDocIDtoIDispatchDictionary, ref relevantFoldersForSearch, ref fileNeededForApproval, ref parentDocToCompInfoDocInfo, ref tempFileWriter)
		{
			this.nodeElementName = childStrucModeStr;
			if (this.FilePdmNodeForSync != null)
			{
				this.FilePdmNodeForSync.WriteLog("auxFilePdmNodeForSync");
			}
			this.ExtraPdmNode = ((StructurePsnNodeForSync)parentBOM).CustomSyncInfos();
            try
            {
                // Document info is stored only when all of these hold: not in BOM part-structure
                // mode, a post-processing new-item command is configured, the base sync info has a
                // nonzero status, and its class is a CAD class.
                if (!this.Context.IsUseBomPartStructure())
                {
                    string cmdInfo = this.Context.GetPostProcNewItem();
                    if (cmdInfo != null && !cmdInfo.Equals("") && base.CustomSyncInfos().PdmStatus() != 0 && this.Context.IsCadClass(base.CustomSyncInfos().PdmClass()))
                    {
                        base.CustomSyncInfos().GetPdmObject().StoreDocInfo(this.CreatedFromId2(), "", this.IncludePart2(), this.IncludeDrawing());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the document-info step is only logged, so construction still
                // finishes; with no TempWriter the error is dropped.
                if (this.TempWriter != null)
                {
                    this.TempWriter.WriteLine("ChildStrucPsnNodeForSync.ChildStrucPsnNodeForSync -> caught error:'" + ex.Message + "'", true);
                    this.TempWriter.WriteLine(ex.StackTrace, true);
                }
            }
        }

		/// <summary>
		/// True only when a structure relation sync node exists and its status is ModeF.Fourth.
		/// </summary>
		public bool GetContext()
		{
			return this.StructRelPdmNodeForSync != null && this.StructRelPdmNodeForSync.PdmStatus() == ModeF.Fourth;
		}

		public void Process(IDictionary<string, string> dictionary, string createNewVersionString, bool loadAndUpdateMissingConnectedFile, string dirPath, bool reconnect)
		{
			this.TempWriter.WriteLine("ChildStrucPsnNodeForSync.Process -> CreateNewVersionStr:'" + createNewVersionString + "'", true);
			// flag is the new-version decision the file node derives from the caller's string; it
			// gates the new-version branch further down.
			bool flag = this.FilePdmNodeForSync.GetCreateNewVersionValue(createNewVersionString);
			this.TempWriter.WriteLine("ChildStrucPsnNodeForSync.Process -> CreateNewVersion:'" + flag.ToString() + "'", true);
			base.SetPartDialogAttributes(dictionary);
			ICollection<PdmObject2> collection = new List<PdmObject2>();
			ICollection<PdmRelation> collection2 = new List<PdmRelation>();
			// Reconnect runs only outside BOM mode, when the caller asks for it, and when the file
			// node exists with a status other than ModeF.Third; it also needs a
			// reconnect-at-update method name in the session.
			if (!this.IsBom() && reconnect && this.FilePdmNodeForSync != null && this.FilePdmNodeForSync.PdmStatus() != ModeF.Third)
			{
				ArasUtil aras = new ArasUtil(this.Context);
				string mOCheckLocation = this.Context.GetReconnectAtUpdateMethod();
				if (!((ArasUtilities)aras).IsNullOrEmpty(mOCheckLocation))
				{
					PdmNodeUtil nodeUtil = new PdmNodeUtil();
					IDictionary<string, string> reqHeader = this.GetPdmAttributes();
					// Asks PdmNodeUtil for an item to reconnect to, passing the file class, this
					// node's PDM attributes and both sets of dialog attributes.
					Item item = nodeUtil.GetReconnectedObject(this.Innovator, this.Context, this.TempWriter, this.FilePdmNodeForSync.PdmClass(), reqHeader, this.cadDocDialogAttributes, this.partDialogAttributes, aras);
					if (item != null && !item.isEmpty())
					{
						// More than one match is replaced by an error item that names the method
						// and the object, and that error item is what RequireItem receives.
						if (item.isCollection())
						{
							item = this.Innovator.newError(mOCheckLocation + " returned an ambiguous result for " + ((PdmNodeBase)this.FilePdmNodeForSync.GetPdmObject()).Describe());
						}
						((ArasUtilities)aras).RequireItem(item);
						if (item.node != null)
						{
							// NonBomInBomMode is on only for the GetPdmNodeForExistingItem call
							// and is reset before any further work.
							this.Context.SetNonBomInBomMode(true);
							bool flag2 = this.FilePdmNodeForSync.GetPdmNodeForExistingItem(item);
							this.TempWriter.WriteLine("ReconnectAtUpdate " + (flag2 ? "true" : "false"), true);
							this.Context.SetNonBomInBomMode(false);
							if (flag2)
							{
								ExpandUtil expandUtil = new ExpandUtil(aras);
								// After a reconnect, items related through the doc-structure main
								// class go into relatedNodes keyed by relation item id; an
								// existing key is overwritten, so the last relation with a given
								// id wins.
								IEnumerable<Item> enumerable = expandUtil.GetRelatedItems(this.Innovator, this.FilePdmNodeForSync.PdmObjectId(), this.Context.GetDocStructMainClass());
								foreach (Item item2 in enumerable)
								{
									PdmRelation relation = new PdmRelation(this.Innovator, this.Context, item2, true, ref this.TempWriter, "*", "*");
									if (this.relatedNodes.ContainsKey(((PdmNodeBase)relation).CurrentItem().getID()))
									{
										this.relatedNodes[((PdmNodeBase)relation).CurrentItem().getID()] = relation;
									}
									else
									{
										this.relatedNodes.Add(((PdmNodeBase)relation).CurrentItem().getID(), relation);
									}
								}
								string pdmConnectionGetCommandName = this.Context.GetFilePartNumberAttr();
								this.Entries.Add(new TypedMessage("Reconnected " + this.FilePdmNodeForSync.GetPdmObject().GetItemProperty(pdmConnectionGetCommandName) + " to existing item", MessageType.Information));
							}
						}
					}
				}
			}
			// Runs only outside BOM mode, with loadAndUpdateMissingConnectedFile set, a part node
			// present, no custom create-part method, and a file status of default(ModeF). Related
			// parts are collected, and a part is created only if none was found, the part status
			// is also default, and ShouldCreatePart agrees.
			if (!this.IsBom() && loadAndUpdateMissingConnectedFile && this.PartPdmNodeForSync != null && string.IsNullOrEmpty(this.customMethodCreatePartForCad) && this.FilePdmNodeForSync.PdmStatus() == default(ModeF))
			{
				this.GetRelatedPartObject(ref collection2, ref collection);
				if (collection.Count == 0 && this.PartPdmNodeForSync.PdmStatus() == default(ModeF) && this.ShouldCreatePart())
				{
					this.CreatePdmObject2(ref this.PartPdmNodeForSync);
				}
			}
			// A file with default status is created. A normal part gets a new PDM object, linked
			// to the part object when the part node's status is not default. A standard part is
			// first queried by its key and is created only if the query finds nothing.
			if (this.FilePdmNodeForSync.PdmStatus() == default(ModeF))
			{
				if (!this.IsStandardPart())
				{
					PdmObject2 partPdmObj = null;
					if (this.PartPdmNodeForSync != null)
					{
						this.TempWriter.WriteLine("ChildStrucPsnNodeForSync.Process -> _PartPdmNode.PdmStatusString:'" + this.PartPdmNodeForSync.GetContext() + "'", true);
						if (this.PartPdmNodeForSync.PdmStatus() != default(ModeF))
						{
							partPdmObj = this.PartPdmNodeForSync.GetPdmObject();
						}
					}
					this.CreatePdmObjectForNode(ref this.FilePdmNodeForSync, dirPath, partPdmObj);
				}
				else
				{
					string standardPartKey = this.PsnNode.RootElement();
					this.Entries.Add(new TypedMessage("Standard part PDM item exists, querying for it (CAD structure mode).", MessageType.Information));
					this.Context.SetPermissionFlagTwo(true);
					bool bbool = this.FilePdmNodeForSync.QueryExistingStandardPart(this.PsnNode, standardPartKey, null);
					this.Context.SetPermissionFlagTwo(false);
					if (bbool)
					{
						this.Entries.Add(new TypedMessage("Standard part file PDM item exists, expanding for it (CAD structure mode).", MessageType.Information));
					}
					else
					{
						this.CreatePdmObject2(ref this.FilePdmNodeForSync);
					}
				}
			}
			else if (flag && this.FilePdmNodeForSync.NewVersionRequested() && ((PdmNodeBase)this.FilePdmNodeForSync.GetPdmObject()).CurrentItem().getProperty(this.Context.GetNativeFileAttribute()) != null && this.PsnNode.IsModified())
			{
				// Reached for an existing file only when a new version was asked for, the file
				// node requests one, the native file property is present and the PSN node is
				// modified. After CreateNewVersion the node is marked EXISTING with ModeF.Third
				// and NOT_RELATED_TO_PART, its id is refreshed from the current item, and the part
				// counts as synced.
				this.Entries.Add(new TypedMessage("New version of child document is created in PDM: " + ((PdmNodeBase)this.FilePdmNodeForSync.GetPdmObject()).Describe(), MessageType.Information));
				this.WriteLog(((PdmNodeBase)this.FilePdmNodeForSync.GetPdmObject()).CurrentItem().getID());
				this.FilePdmNodeForSync.CreateNewVersion(this.PsnNode, ref this.psnNodes, ref this.relatedNodes, ref this.relatedFileNodes, ref this.TempWriter, this.cadDocDialogAttributes);
				this.FilePdmNodeForSync.StatusText("EXISTING");
				this.FilePdmNodeForSync.PdmStatus(ModeF.Third);
				this.FilePdmNodeForSync.PdmInfo("NOT_RELATED_TO_PART");
				this.FilePdmNodeForSync.PdmObjectId(((PdmNodeBase)this.FilePdmNodeForSync.GetPdmObject()).CurrentItem().getID());
				this.SetIsPartSynced(true);
			}
			if (!this.IsBom())
			{
				// A file in ModeF.Second goes to the custom create-part method when one is set.
				// Otherwise it is related to the part when the part status is Second or Third and
				// no related part was found; collection is still empty here unless the earlier
				// part branch filled it.
				if (loadAndUpdateMissingConnectedFile && this.PartPdmNodeForSync != null)
				{
					if (!string.IsNullOrEmpty(this.customMethodCreatePartForCad) && this.FilePdmNodeForSync.PdmStatus() == ModeF.Second)
					{
						this.CallCustomMethodCreatePartForCad();
					}
					else if (this.FilePdmNodeForSync.PdmStatus() == ModeF.Second && (this.PartPdmNodeForSync.PdmStatus() == ModeF.Second || this.PartPdmNodeForSync.PdmStatus() == ModeF.Third) && collection.Count == 0)
					{
						this.CreateRelationToCad();
					}
				}
			}
			// The sync entry is added last, after any creation or new version above.
			if (this.FilePdmNodeForSync != null && this.PsnNode != null)
			{
				this.FilePdmNodeForSync.AddSyncEntry(this.PsnNode, ref this.relatedFileNodes);
			}
		}

		/// <summary>
		/// Returns the PSN node's IsActivated value as "True" or "False", or "-" when there is no
		/// PSN node.
		/// </summary>
		public string CustomSyncInfos()
		{
			string text = "-";
			if (this.PsnNode != null)
			{
				text = this.PsnNode.IsActivated().ToString();
			}
			return text;
		}

		public PdmRelation ParentNode()
		{
			return this.parentNode;
		}

		public void ParentNode(PdmRelation value)
		{
			this.parentNode = value;
		}

		public override XmlElement GetResponseXmlElement()
		{
			XmlElement xmlElement = base.GetResponseXmlElement();
			if (this.StructRelPdmNodeForSync != null)
			{
				// Without instance information the relation is written with no instance name.
				xmlElement.AppendChild(this.StructRelPdmNodeForSync.CreatePdmXmlNode(this.PsnInstanceInformation?.RootElement(), this.relatedNodes));
			}
			if (this.PsnInstanceInformation != null)
			{
				this.TempWriter.WriteLine("ChildStructurePsnNodeForSync.GetResponseXmlElement -> _InstanceInfoNode.CadInstanceName:'" + this.PsnInstanceInformation.RootElement() + "'", true);
				xmlElement.AppendChild(this.PsnInstanceInformation.BuildPsnInstanceInformation());
			}
			return xmlElement;
		}
	}
}
