using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using PwbServerAddin.Base;

using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	///<summary>
	/// Retrieves and prepares main CAD node info
	///</summary>
	internal class MainCadPsnNodeInfo : BaseStructurePsnNode
	{
		///<summary>
		/// CTOR 
		///</summary>
		public MainCadPsnNodeInfo
			(
				   Innovator InnovatorObj
				 , PdmSessionInfo PdmSessionInfoObj
				 , XmlElement RequestMainPsnNodeXmlElement
				 , ref List<UserMessage> UserMessages
				 , ref XmlElement ResponseFunctionXmlElement
				 , ref TempFileWriter Log
			)
			: base
			(
				   InnovatorObj
				 , PdmSessionInfoObj
				 , RequestMainPsnNodeXmlElement
				 , ref UserMessages
				 , ref ResponseFunctionXmlElement
				 , ref Log
			)
		{
			// The log text uses a different class name than this one; search the log for
			// "PreProcMainPsnNode" when tracing this node.
			WriteLine("PreProcMainPsnNode.PreProcMainPsnNode ->");
		}

		/// <summary>
		/// These getters only expose fields of the base class. GetPublicObject reads PsnNode first
		/// and DrwNode second to choose the node kind.
		/// </summary>
		public PsnNodeForSync PsnNode { get { return _PsnNode; } }
		public DrwNodeForSync DrwNode { get { return _DrwNode; } }
		public PdmNodeForSync PartPdmNode { get { return _PartPdmNode; } }
		public PdmNodeForSync FilePdmNode { get { return _FilePdmNode; } }
		public InstanceInfoNodeForSync InstanceInfoNode { get { return _InstanceInfoNode; } }
		public PdmNodeForSync StructRelNode { get { return _StructRelNode; } }
	}
	///<summary>
	/// Retrieves and prepares BOM child nodes.
	///</summary>
	internal class BomChildInfo : BaseStructurePsnNode
	{
		/// <summary>
		/// There is one dictionary per BOM child row, in request order. Each dictionary maps an
		/// attribute name to its text.
		/// </summary>
		private List<IDictionary<string, string>> _BomChildren = new List<IDictionary<string, string>>();
		///<summary>
		/// CTOR 
		///</summary>
		public BomChildInfo
			(
				   Innovator InnovatorObj
				 , PdmSessionInfo PdmSessionInfoObj
				 , XmlElement RequestBomChildPsnNodes
				 , ref List<UserMessage> UserMessages
				 , ref XmlElement ResponseFunctionXmlElement
				 , ref TempFileWriter Log
			)
			: base
			(
				   InnovatorObj
				 , PdmSessionInfoObj
				 , RequestBomChildPsnNodes
				 , ref UserMessages
				 , ref ResponseFunctionXmlElement
				 , ref Log
			)
		{
			//nodes like BomChildPsnNode are containing BomChild nodes for all the BOM Part structure level's child nodes
			WriteLine("PreProcBomChildInfo.PreProcBomChildInfo ->");
			XmlUtil XmlUtilObj = new XmlUtil();
			// Each "r" element is one BOM child. Its "a" elements are name/value pairs, with the
			// name taken from the "name" attribute and the value from the inner text.
			foreach (XmlElement ChildBomChildElement in XmlUtilObj.GetChildXmlElements(RequestBomChildPsnNodes, "r"))
			{
				IList<XmlElement> ChildRowElements = XmlUtilObj.GetChildXmlElements(ChildBomChildElement, "a");
				// Rows without any "a" element are skipped, so the child count can be lower than
				// the number of "r" elements.
				if (ChildRowElements.Count > 0)
				{
					IDictionary<string, string> Child = new Dictionary<string, string>(ChildRowElements.Count);
					foreach (XmlElement ChildRowElem in ChildRowElements)
					{
						// Dictionary.Add throws ArgumentException if one row repeats an attribute
						// name, which aborts the whole group.
						Child.Add(ChildRowElem.GetAttribute("name"), ChildRowElem.InnerText);
					}
					_BomChildren.Add(Child);
				}
			}
		}
		/// <summary>
		/// Valid indexes for GetBomChild run from 0 to this count minus one.
		/// </summary>
		public int GetBomChildrenCount() { return _BomChildren.Count; }
		public IDictionary<string, string> GetBomChild(int i) { return _BomChildren[i]; }
	}
	/// <summary>
	/// Base class for CAD nodes in Structure handling. It extracts all the meaningful information
	/// for Part-Structure synchronization with specific items, which are optionally included in a Promisedata.
	/// </summary>
	internal class CadPsnNodeGroupInfo
	{
		private XmlUtil _XmlUtilObj;
		private Innovator _InnovatorObj;
		private PdmSessionInfo _PdmSessionInfoObj;
		private XmlElement _RequestPsnNodeGroupXmlElement;
		private XmlElement _ResponseFunctionXmlElement;
		protected List<UserMessage> _UserMessages;
		private TempFileWriter _Log;
		///<summary>
		/// Handling of the main CAD node. It can be a file node, part node or a drawing.
		///</summary>
		private MainCadPsnNodeInfo _MainPsnNodeInfoObj;
		///<summary>
		/// Handling of the production BOM Child nodes (the single level BOM for all the nodes of the structure)
		///</summary>
		private BomChildInfo _BomChildInfoObj;

		///<summary>
		/// Base CTOR for building CAD item nodes to add items to Aras item structures.
		/// It extracts data from an XML xsd_ComplexCadNodeDescriptor complex type element.
		///</summary>
		/// <param name="InnovatorObj">current Innovator object, that we will use before calling this method </param>
		/// <param name="PdmSessionInfoObj">PdmSessionInfo object containing all the actual session info we received from Aras client</param>
		/// <param name="RequestPsnNodeGroupXmlElement">The request's XML node contains the info regarding this CAD node group</param>
		/// <param name="ResponseFunctionXmlElement">The functional response XML node to write results to</param>
		/// <param name="UserMessages">The UserMessages list to report back to the client</param>
		/// <param name="Log">The PwbServerAddinLog object to write data to the Addin log</param>
		public CadPsnNodeGroupInfo
			(
				 Innovator InnovatorObj
				, PdmSessionInfo PdmSessionInfoObj
				, XmlElement RequestPsnNodeGroupXmlElement
				, ref XmlElement ResponseFunctionXmlElement
				, ref List<UserMessage> UserMessages
			    , ref TempFileWriter Log
			)
		{
			_InnovatorObj = InnovatorObj;
			_PdmSessionInfoObj = PdmSessionInfoObj;
			_RequestPsnNodeGroupXmlElement = RequestPsnNodeGroupXmlElement;
			_ResponseFunctionXmlElement = ResponseFunctionXmlElement;
			_UserMessages = UserMessages;
			_Log = Log;

			_XmlUtilObj = new XmlUtil();

			// extract and store the main node info part
			XmlElement MainNodeXmlElem = _XmlUtilObj.GetFirstChildXmlElement(_RequestPsnNodeGroupXmlElement, "mainPsnNodeForSync");
			// If "mainPsnNodeForSync" is absent, the lookup result goes unchecked into the base
			// constructor.
			_MainPsnNodeInfoObj = new MainCadPsnNodeInfo( _InnovatorObj, _PdmSessionInfoObj, MainNodeXmlElem, ref _UserMessages, ref _ResponseFunctionXmlElement, ref _Log);

			// extract and store the BOM Child's info part
			XmlElement BomChildXmlElem = _XmlUtilObj.GetFirstChildXmlElement(_RequestPsnNodeGroupXmlElement, "bomChildPsnNodesForSync");
			_BomChildInfoObj = new BomChildInfo(_InnovatorObj, _PdmSessionInfoObj, BomChildXmlElem, ref _UserMessages, ref _ResponseFunctionXmlElement, ref _Log);
		}
		public CadNodeInfo GetPublicObject()
		{
			CadNodeInfo CadNodeInfoObj = null;
			// This copies the list but not the rows. The dictionaries are the same instances that
			// BomChildInfo holds.
			List<IDictionary<string, string>> BomChildrenList = new List<IDictionary<string, string>>();
			for (int i = 0; i < _BomChildInfoObj.GetBomChildrenCount(); i++)
			{
				BomChildrenList.Add(_BomChildInfoObj.GetBomChild(i));
			}
			// The node kind is chosen in a fixed order: a part or file node (PsnNode) first, then
			// a drawing, then neither. All three branches read PartPdmNode and FilePdmNode.
			if (_MainPsnNodeInfoObj.PsnNode != null)
			{
				_Log.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> PsnNode", true);
				CadNodeInfoObj = new CadNodeInfo(
						  _MainPsnNodeInfoObj.PsnNode.IsModified
						, _MainPsnNodeInfoObj.PsnNode.CadPartNumber
						, _MainPsnNodeInfoObj.PsnNode.CadFileName
						, _MainPsnNodeInfoObj.PsnNode.CadStdAttrs
						, _MainPsnNodeInfoObj.PsnNode.UserDefCadAttrs
						, _MainPsnNodeInfoObj.PsnNode.SpecialCadProperties
						, _MainPsnNodeInfoObj.PartPdmNode.ToDictionary()
						, _MainPsnNodeInfoObj.FilePdmNode.ToDictionary()
						, BomChildrenList
				);
			}
			else if (_MainPsnNodeInfoObj.DrwNode != null)
			{
				_Log.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> DrwNode", true);
				// A drawing carries no part number and no CAD attributes, so empty values are
				// passed and the node is always flagged as modified.
				CadNodeInfoObj = new CadNodeInfo(
						  true
						, ""
						, _MainPsnNodeInfoObj.DrwNode.CadFileName
						, new Dictionary<string, string>()
						, new Dictionary<string, string>()
						, new Dictionary<string, string>()
						, _MainPsnNodeInfoObj.PartPdmNode.ToDictionary()
						, _MainPsnNodeInfoObj.FilePdmNode.ToDictionary()
						, BomChildrenList
				);
			}
			else
			{
				_Log.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> none", true);
				// With no CAD node, only the PDM part and file data and the BOM children are
				// passed on.
				CadNodeInfoObj = new CadNodeInfo(
						 true
						, ""
					    , ""
					    , new Dictionary<string, string>()
					    , new Dictionary<string, string>()
					    , new Dictionary<string, string>()
					    , _MainPsnNodeInfoObj.PartPdmNode.ToDictionary()
					    , _MainPsnNodeInfoObj.FilePdmNode.ToDictionary()
					    , BomChildrenList
					);
			}
			return CadNodeInfoObj;
		}
		///<summary>
		/// Writes a Log line only if Log is available.
		///</summary>
		private void WriteLine(string Info) { if (_Log != null) { _Log.WriteLine(Info, true); } }
	}


}
