/*
 * Handles one child node of a CAD structure during a sync to PDM. The constructor renames the
 * node's file node tag and links it to the main node's file node. If no BOM part structure is
 * used, it also prepares post-processing data for existing CAD file items. Process then runs in
 * fixed phases: an optional reconnect to an existing item, part creation, creating or versioning
 * the file item, relating part to file, and collecting referenced CAD file nodes. Every phase
 * writes into collections shared by reference through the base constructor: newly created
 * relations keyed by ID, user messages and referenced file nodes. GetResponseXmlElement adds the
 * structure relation and instance info to the base response.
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
	internal class ChildStrucPsnNodeForSync : StructurePsnNodeForSync
	{
		PdmRelation _PartToFilePdmRelation;

		public ChildStrucPsnNodeForSync(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
			XmlElement RequestMainPsnNodeXmlElement, string XmlTag, MainStrucPsnNodeForSync MainPsnNodeObj,
			ref XmlElement ResponseFunctionXmlElement,
			ref List<PdmObject> NewlyCreatedPdmObjs, ref IDictionary<string, PdmRelation> NewlyCreatedPdmRels,
			ref HashSet<RefCadFileNodeForSync> RefCadFileNodes, ref List<UserMessage> UserMessages, ref TransactionStatus Status, ref PwbArasCommon.TempFileWriter Log)
			: base(InnovatorObj, PdmSessionInfoObj, RequestMainPsnNodeXmlElement, ref ResponseFunctionXmlElement,
				ref NewlyCreatedPdmObjs, ref NewlyCreatedPdmRels, ref RefCadFileNodes, ref UserMessages, ref Status, ref Log)
		{
			_XmlTag = XmlTag;
			if(_FilePdmNode != null)
			{
				// Gives the child's file node the auxFilePdmNodeForSync tag; skipped when the base
				// constructor left no file node.
				_FilePdmNode.XmlTag = "auxFilePdmNodeForSync";
			}

			// Keeps the main node's file node so this child can refer to it.
			_MainFilePdmNode = MainPsnNodeObj.FilePdmNode;

			try
			{
				// Post-processing data is set only when all of these hold: no BOM part structure,
				// a non-empty method name, a file item that is not NEW, and a CAD file class.
				if(!_PdmSessionInfoObj.UseBomPartStructure())
				{
					String methodName = _PdmSessionInfoObj.GetPostProcNewItemMethodName();
					if(methodName != null && !methodName.Equals("") && FilePdmNode.PdmStatus != PdmStatus.NEW
					   && _PdmSessionInfoObj.IsCadFileType(FilePdmNode.PdmClass))
					{
						FilePdmNode.GetPdmObject().SetDataForPostProcNewItem(CreatedFromId(), "", IncludePart(), IncludeDrawing());
					}
				}
			}
			catch(Exception Ex)
			{
				// Any exception in this block is only logged, so construction still completes.
				if(_Log != null)
				{
					_Log.WriteLine("ChildStrucPsnNodeForSync.ChildStrucPsnNodeForSync -> caught error:'" + Ex.Message + "'", true);
					_Log.WriteLine(Ex.StackTrace, true);
				}
			}
		}

		/// <summary>
		/// False when there is no structure relation node; true only when that node is marked
		/// TO_BE_DELETED.
		/// </summary>
		public bool HasBeenDeletedInCad()
		{
			return (_StructRelNode != null && _StructRelNode.PdmStatus == PdmStatus.TO_BE_DELETED);
		}

		public void Process(IDictionary<string, string> PartDialogAttributesObj, string CreateNewVersionStr,
			bool CreatePartsInCadStructureMode, String CreateFromTemplate, bool ReconnectAtUpdate)
		{
			_Log.WriteLine("ChildStrucPsnNodeForSync.Process -> CreateNewVersionStr:'" + CreateNewVersionStr + "'", true);
			// The file node turns the raw request string into a bool; the result only matters for
			// the versioning branch below.
			bool CreateNewVersion = _FilePdmNode.GetCreateNewVersionValue(CreateNewVersionStr);
			_Log.WriteLine("ChildStrucPsnNodeForSync.Process -> CreateNewVersion:'" + CreateNewVersion.ToString() + "'", true);

			// Stored before any lookup or creation below, which reads the part dialog attributes.
			PartDialogAttributes = PartDialogAttributesObj;

			// Both lists stay empty unless GetRelatedPartObjects fills them; the later check that
			// PartPdmObjects is empty relies on that to decide whether RelatePartToFile still has
			// to run.
			ICollection<PdmObject> PartPdmObjects = new List<PdmObject>();
			ICollection<PdmRelation> PartFilePdmRelations = new List<PdmRelation>();

			if(!IsBOM())
			{
				// Reconnect is attempted only when requested and the file node is not already
				// EXISTING, and only if a reconnect method name is configured.
				if(ReconnectAtUpdate && _FilePdmNode != null && _FilePdmNode.PdmStatus != PdmStatus.EXISTING)
				{
					ArasUtil _ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);

					string ReconnectAtUpdateMethodName = _PdmSessionInfoObj.GetReconnectAtUpdateMethod();

					if(!_ArasUtilObj.IsNullOrEmpty(ReconnectAtUpdateMethodName))
					{
						PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();

						IDictionary<string, string> StdCadAttributes = GetCadStdAttrsDict();

						// Looks up an existing item from the PDM class, the standard CAD
						// attributes and both dialog attribute sets.
						Item ExistingItem = PdmNodeUtilObj.GetReconnectedObject(_Innovator, _PdmSessionInfoObj, _Log, _FilePdmNode.PdmClass,
							StdCadAttributes, _CadDocDialogAttributes, _PartDialogAttributes, _ArasUtilObj);

						if(ExistingItem != null && !ExistingItem.isEmpty())
						{
							// A collection means several matches; it is turned into an error item
							// naming the method and the document, so none of the matches is used.
							if(ExistingItem.isCollection())
							{
								ExistingItem = _Innovator.newError(ReconnectAtUpdateMethodName + " returned an ambiguous result for " + _FilePdmNode.GetPdmObject().GetIdentifyingName());
							}

							_ArasUtilObj.CheckItem(ExistingItem);

							if(ExistingItem.node != null)
							{
								// The session Reconnect flag is raised only around
								// GetPdmNodeForExistingItem and lowered right after.
								_PdmSessionInfoObj.Reconnect = true;

								bool Reconnected = _FilePdmNode.GetPdmNodeForExistingItem(ExistingItem);

								_Log.WriteLine("ReconnectAtUpdate " + (Reconnected ? "true" : "false"), true);

								_PdmSessionInfoObj.Reconnect = false;

								if(Reconnected)
								{
									ExpandUtil ExpandUtilObj = new ExpandUtil(_ArasUtilObj);

									// The reconnected item's existing structure relations are
									// loaded and registered by relation ID; an entry with the same
									// ID is replaced, not duplicated.
									foreach(Item PdmRelItem in ExpandUtilObj.GetRelatedItems(_Innovator, _FilePdmNode.PdmKey, _PdmSessionInfoObj.GetCadDocStructMainClass()))
									{
										PdmRelation NewPdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, PdmRelItem, true, ref _Log, "*", "*");

										if(_NewlyCreatedPdmRels.ContainsKey(NewPdmRel.InternalItem.getID()))
										{
											_NewlyCreatedPdmRels[NewPdmRel.InternalItem.getID()] = NewPdmRel;
										}
										else
										{
											_NewlyCreatedPdmRels.Add(NewPdmRel.InternalItem.getID(), NewPdmRel);
										}
									}

									string PartNumAttrKey = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
									// The message shows the file's part number, read from the
									// configured part number attribute.
									_UserMessages.Add(new UserMessage("Reconnected " + _FilePdmNode.GetPdmObject().GetPdmAttrVal(PartNumAttrKey) + " to existing item", MessageType.Information));
								}
							}
						}
					}
				}
				if(CreatePartsInCadStructureMode)
				{
					// A part is created here only for a NEW file, with a part node present and no
					// custom create-part method. It is also needed that no part is already
					// related, that the part node is NEW and that CheckWhetherToCreatePart agrees.
					if(_PartPdmNode != null && String.IsNullOrEmpty(_CustomMethod_CreatePartForCAD) && _FilePdmNode.PdmStatus == PdmStatus.NEW)
					{
						GetRelatedPartObjects(ref PartFilePdmRelations, ref PartPdmObjects);

						if(PartPdmObjects.Count == 0 && _PartPdmNode.PdmStatus == PdmStatus.NEW && CheckWhetherToCreatePart())
						{
							CreatePdmObject(ref _PartPdmNode);
						}
					}
				}
			}

			if((_FilePdmNode.PdmStatus == PdmStatus.NEW))
			{
				if(!IsStandardPart())
				{
					// Stays null unless the part node already exists in PDM; the file is then
					// created together with that existing part object.
					PdmObject PdmNodeFile = null;
					if(_PartPdmNode != null)
					{
						_Log.WriteLine("ChildStrucPsnNodeForSync.Process -> _PartPdmNode.PdmStatusString:'" + _PartPdmNode.PdmStatusString + "'", true);
						
						if(_PartPdmNode.PdmStatus != PdmStatus.NEW)
						{
							PdmNodeFile = _PartPdmNode.GetPdmObject();
						}
					}

					CreatePdmObject(ref _FilePdmNode, CreateFromTemplate, PdmNodeFile);
				}
				else
				{
					String pdmPartNumber = _PsnNode.CadPartNumber;
					_UserMessages.Add(new UserMessage("Standard part PDM item exists, querying for it (CAD structure mode).", MessageType.Information));

					// ReconnectStd is raised only for the query; a new file item is created only
					// if no existing standard part item was found.
					_PdmSessionInfoObj.ReconnectStd = true;
					bool result=_FilePdmNode.QueryExistingItem(_PsnNode, pdmPartNumber, null);
					_PdmSessionInfoObj.ReconnectStd = false;

					if (result)
					{
						_UserMessages.Add(new UserMessage("Standard part file PDM item exists, expanding for it (CAD structure mode).", MessageType.Information));
					}
					else
					{
						CreatePdmObject(ref _FilePdmNode);
					}
				}
			}
			else if(CreateNewVersion && _FilePdmNode.CreateNewVersionAtSync && _FilePdmNode.GetPdmObject().InternalItem.getProperty(_PdmSessionInfoObj.GetNativeFileAttribute()) != null)
			{
				{
					// Versioning needs all of these: a true request value, a node flagged to
					// version at sync, a non-null native file property and a modified CAD node.
					if(_PsnNode.IsModified)
					{
						_UserMessages.Add(new UserMessage("New version of child document is created in PDM: " + _FilePdmNode.GetPdmObject().GetIdentifyingName(), MessageType.Information));
						// The current ID is saved before CreateNewVersion, so OldVersionId holds
						// the previous version.
						OldVersionId = _FilePdmNode.GetPdmObject().InternalItem.getID();
						_FilePdmNode.CreateNewVersion(_PsnNode, ref _NewlyCreatedPdmObjs,
							ref _NewlyCreatedPdmRels, ref _RefCadFileNodes, ref _Log, _CadDocDialogAttributes);
						// After versioning, the node is reset to EXISTING, and its key takes the
						// item ID read after CreateNewVersion.
						_FilePdmNode.PdmStatusString = "EXISTING";
						_FilePdmNode.PdmStatus = PdmStatus.EXISTING;
						_FilePdmNode.PdmInfo = "NOT_RELATED_TO_PART";
						_FilePdmNode.PdmKey = _FilePdmNode.GetPdmObject().InternalItem.getID();

						NewVersionHasBeenCreated = true;
					}
				}
			}

			if(!IsBOM())
			{
				if(CreatePartsInCadStructureMode && _PartPdmNode != null)
				{
					// With a custom create-part method, that method runs instead of
					// RelatePartToFile, but only for a file created in this transaction.
					if(!String.IsNullOrEmpty(_CustomMethod_CreatePartForCAD) && _FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
					{
						CallCustomMethod_CreatePartForCAD();
					}
					else
					{
						if(_FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
						{
							// The part is linked only when it was created in this transaction or
							// already exists, and no related part was found earlier.
							if(_PartPdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION || _PartPdmNode.PdmStatus == PdmStatus.EXISTING)
							{
								if(PartPdmObjects.Count == 0)
								{
									RelatePartToFile();
								}
							}
						}
					}
				}
			}

			if(_FilePdmNode != null && _PsnNode != null)
			{
				// Runs last, after any creation or versioning, so the shared set receives the file
				// node's current state.
				_FilePdmNode.GetRefFileNode(_PsnNode, ref _RefCadFileNodes);
			}
		}

		public string GetCadInstanceActivationInfo()
		{
			// Returns "-" when there is no CAD node, otherwise "True" or "False" from the
			// activation flag.
			string CadInstanceActivationInfo = "-";

			if(PsnNode != null)
			{
				CadInstanceActivationInfo = PsnNode.IsActivated.ToString();
			}

			return CadInstanceActivationInfo;
		}

		/// <summary>
		/// The structure relation element is written with the instance name and the shared relation
		/// map, and is appended before the instance info element.
		/// </summary>
		public override XmlElement GetResponseXmlElement()
		{
			XmlElement ResponseXmlElement = base.GetResponseXmlElement();

			if(_StructRelNode != null)
			{
				ResponseXmlElement.AppendChild(_StructRelNode.GetResponseXmlElement(_InstanceInfoNode.CadInstanceName, _NewlyCreatedPdmRels));
			}

			if(_InstanceInfoNode != null)
			{
				_Log.WriteLine("ChildStructurePsnNodeForSync.GetResponseXmlElement -> _InstanceInfoNode.CadInstanceName:'" + _InstanceInfoNode.CadInstanceName + "'", true);
				ResponseXmlElement.AppendChild(_InstanceInfoNode.GetXmlElement());
			}

			return ResponseXmlElement;
		}

		public PdmRelation PartToFilePdmRelation
		{
			get
			{
				return _PartToFilePdmRelation;
			}

			set
			{
				_PartToFilePdmRelation = value;
			}
		}
	}
}
