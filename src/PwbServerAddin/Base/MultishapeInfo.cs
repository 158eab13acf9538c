/*
 * Parses a multishape string into a tree of nodes. Each node holds string attributes and children
 * keyed by the value of a chosen key attribute. Paths are separated by '|||' and nodes within a
 * path by '||'; paths that share leading keys are merged, so common prefixes appear once.
 * ToString(string,bool,string) writes the tree back as one path per leaf, and DeleteInstances
 * prunes instance subtrees and reports context files no longer referenced. Every node needs
 * SetKeyAttr before it can be keyed.
 */
using System;
using System.Collections.Generic;
using PwbServerAddin.Base;

namespace PwbServerAddin.Base
{
	#region Multishape

	internal class MultishapeInfo
	{
        #region Public Static Functions
        /// <summary>
        /// Example: 'IN=a||IN=b|||IN=a||IN=c' in the form ToString writes, with key attribute IN,
        /// gives root → a → {b, c}. Both paths start at a, so the second merges into the first
        /// instead of being added twice. Empty input leaves the root without children.
        /// </summary>
        public static MultishapeInfo MultishapeStringToDataStructure(
			PdmSessionInfo pdmSessionInfo, 
			string sInfoNodeInformation, 
			string sInstanceNameAttribute, 
			ref PwbArasCommon.TempFileWriter Log)
		{
			MultishapeInfo multishapeRootNode = new MultishapeInfo(pdmSessionInfo, ref Log);
			multishapeRootNode.SetKeyAttr(sInstanceNameAttribute);

			// StringSplitOptions.RemoveEmptyEntries drops empty segments, so an empty input
			// yields no paths and the root stays without children.
			string[] arrayOfMultishape = sInfoNodeInformation.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string linkedInfoNodeString in arrayOfMultishape)
			{
				MultishapeInfo InfoNodeOnCurrentFirstNode = 
                    StringToLinkedInfoNodeList(
                        pdmSessionInfo, 
                        linkedInfoNodeString, 
                        sInstanceNameAttribute, 
                        ref Log);
				if (InfoNodeOnCurrentFirstNode != null)
					MultishapeAddPathToDataStructure(InfoNodeOnCurrentFirstNode, ref multishapeRootNode);
			}
			return multishapeRootNode;
		}

		public static MultishapeInfo StringToLinkedInfoNodeList(
			PdmSessionInfo pdmSessionInfo, 
			string sInfoNodeValues, 
			string sInstanceNameAttribute, 
			ref PwbArasCommon.TempFileWriter Log)
		{
			// Builds a single chain: the first segment becomes the returned head and each later
			// segment the only child of the one before, so SetChildNode cannot meet a duplicate
			// key here. Split keeps empty segments.
			MultishapeInfo infoNodeOnCurrentFirstNode = null;
			string[] singleNodeDefinition = sInfoNodeValues.Split(new string[] { "||" }, StringSplitOptions.None);
			MultishapeInfo prevInfoNode = null;
			bool first = true;
			foreach (string sNodeDefinition in singleNodeDefinition)
			{
				MultishapeInfo newInfoNode = new MultishapeInfo(pdmSessionInfo, ref Log);
				newInfoNode.SetKeyAttr(sInstanceNameAttribute);
				newInfoNode.BuildFromString(sNodeDefinition);
				if (first == true)
				{
					first = false;
					infoNodeOnCurrentFirstNode = newInfoNode;
				}
				else
				{
					prevInfoNode.SetChildNode(newInfoNode, true);
				}
				prevInfoNode = newInfoNode;
			}
			return infoNodeOnCurrentFirstNode;
		}

		public static void MultishapeAddPathToDataStructure(
			MultishapeInfo InfoNodeOnCurrentFirstNode,
			ref MultishapeInfo multishapeRootNode)
		{
			// The path's first node is matched against the root's children by key value. A match
			// merges the whole path into the existing branch; otherwise the path becomes a new
			// branch.
			string infoNodeOnCurrentFirstNodeKeyAttributeValue = InfoNodeOnCurrentFirstNode.GetKeyAttrValue();

			if (multishapeRootNode.ChildNodeExists(infoNodeOnCurrentFirstNodeKeyAttributeValue))
			{
				//merge CurrentFirstNodeWithRootNodesFirstNode
				MultishapeInfo InfoNodeOnExistingStructure = multishapeRootNode.GetChildNode(infoNodeOnCurrentFirstNodeKeyAttributeValue);
				MergeInfoNodeStructuresWithSameInstanceNames(InfoNodeOnCurrentFirstNode, ref InfoNodeOnExistingStructure, "OP");
			}
			else
			{
				//add it to root
				multishapeRootNode.SetChildNode(InfoNodeOnCurrentFirstNode, true);
			}
		}

		private static void MergeInfoNodeStructuresWithSameInstanceNames(
			MultishapeInfo InfoNodeOnNewStructure,
			ref MultishapeInfo InfoNodeOnExistingStructure,
			string sAttrToCheck)
		{
			if (!string.IsNullOrEmpty(sAttrToCheck))
			{
				string attrValOnInfoNodeOnExistingStructure = InfoNodeOnExistingStructure.GetAttr(sAttrToCheck);
				string attrValOnInfoNodeOnNewStructure = InfoNodeOnNewStructure.GetAttr(sAttrToCheck);
				if (attrValOnInfoNodeOnExistingStructure != attrValOnInfoNodeOnNewStructure)
				{
					string s3 = InfoNodeOnExistingStructure.ToString();
					string s4 = InfoNodeOnNewStructure.ToString();
				}
			}
			// Merges recursively. A child whose key already exists under the existing node
			// descends into that match, and an unmatched child is attached with its whole subtree.
			// SetChildNode is reached only for absent keys, so its duplicate check never throws
			// here.
			foreach (MultishapeInfo infoNodeOnNewStructureChildNode in InfoNodeOnNewStructure.GetChildNodes())
			{
				string infoNodeOnNewStructureChildNodeKeyAttrValue = infoNodeOnNewStructureChildNode.GetKeyAttrValue();
				if (InfoNodeOnExistingStructure.ChildNodeExists(infoNodeOnNewStructureChildNodeKeyAttrValue))
				{
					MultishapeInfo matchingChildNode = InfoNodeOnExistingStructure.GetChildNode(infoNodeOnNewStructureChildNodeKeyAttrValue);
					MergeInfoNodeStructuresWithSameInstanceNames(infoNodeOnNewStructureChildNode, ref matchingChildNode, sAttrToCheck);
				}
				else
				{
					InfoNodeOnExistingStructure.SetChildNode(infoNodeOnNewStructureChildNode, true);
				}
			}
		}

		#endregion Public Static Functions

		#region Private Members

		/// <summary>
		/// Single-valued attributes; BuildFromString replaces this whole dictionary.
		/// </summary>
		private IDictionary<string, string> m_StrValAttrHt = new Dictionary<string, string>();
		/// <summary>
		/// Names in the order SetAttr first added them.
		/// </summary>
		private IList<string> m_StrValAttrNames = new List<string>();
		/// <summary>
		/// List-valued attributes, consulted by AttrExists only when the non-string type is
		/// requested.
		/// </summary>
		private IDictionary<string, IList<string>> m_StrListValAttrHt = new Dictionary<string, IList<string>>();
		/// <summary>
		/// Children keyed by their key attribute value, so two children with the same value cannot
		/// coexist.
		/// </summary>
		private IDictionary<string, MultishapeInfo> m_NextNodesHt = new Dictionary<string, MultishapeInfo>();
		private string m_sKeyAttr;
        private readonly ArasUtil _ArasUtilObj;

		#endregion Private Members

		#region Public Functions

		#region Ctor
		public MultishapeInfo(PdmSessionInfo PdmSessionInfoObj, 
            ref PwbArasCommon.TempFileWriter Log)
		{
            _ArasUtilObj = new ArasUtil(
                PdmSessionInfoObj,
                Log);
		}
		#endregion

		#region Attribute Functions

		private void SetAttr(string sName, string sValue)
		{
            if (m_StrValAttrHt.ContainsKey(sName))
            {
                m_StrValAttrHt[sName] = sValue;
            }
            else
            {
                m_StrValAttrNames.Add(sName);
                m_StrValAttrHt.Add(sName, sValue);
            }
		}

		private void SetAttr(string sName, IList<string> Values)
		{
            if (string.IsNullOrEmpty(sName))
            {
                throw new PwbArasCommon.PwbException("Arribute name is empty", "");
            }

            if (m_StrListValAttrHt.ContainsKey(sName))
            {
                m_StrListValAttrHt[sName] = Values;
            }
            else
			    m_StrListValAttrHt.Add(sName, Values);
		}
		
        private void GetAttr(string sName, ref IList<string> Values)
		{
			Values = m_StrListValAttrHt[sName];
		}
		
		private bool AttrExists(
			string sAttrName, 
			MultishapeInfoNodeAttrType AttrType = MultishapeInfoNodeAttrType.PWB_INFONODE_ATTRTYPE_STRING)
		{
			if (AttrType == MultishapeInfoNodeAttrType.PWB_INFONODE_ATTRTYPE_STRING)
			{
				return m_StrValAttrHt.ContainsKey(sAttrName);
			}
			else
			{
				return m_StrListValAttrHt.ContainsKey(sAttrName);
			}
		}
		#endregion Attribute Functions

		#region ChildNode Functions

		/// <summary>
		/// With bExceptionIfKeyAlreadyExists false, a child with the same key value replaces the
		/// previous one. With true, the call throws instead.
		/// </summary>
		private void SetChildNode(MultishapeInfo InfoNode, bool bExceptionIfKeyAlreadyExists)
		{
			string InfoNodeKeyAttributeValue = InfoNode.GetKeyAttrValue();

            if (m_NextNodesHt.ContainsKey(InfoNodeKeyAttributeValue))
            {
			    if (bExceptionIfKeyAlreadyExists)
			    {
				    throw new PwbArasCommon.PwbException("Multishape child node with key " + InfoNodeKeyAttributeValue + " already exists", "");
			    }
			    else
			    {
				    m_NextNodesHt[InfoNodeKeyAttributeValue] = InfoNode;
			    }
            }
            else
                m_NextNodesHt.Add(InfoNodeKeyAttributeValue, InfoNode);
		}

		private void RemoveChildNode(MultishapeInfo InfoNode)
		{
			string InfoNodeKeyAttributeValue = InfoNode.GetKeyAttrValue();
			if (m_NextNodesHt.ContainsKey(InfoNodeKeyAttributeValue))
			{
				m_NextNodesHt.Remove(InfoNodeKeyAttributeValue);
			}
		}

		private bool ChildNodeExists(string sKey)
		{
			return m_NextNodesHt.ContainsKey(sKey);
		}

		private MultishapeInfo GetChildNode(string sKey)
		{
			return m_NextNodesHt[sKey];
		}

		/// <summary>
		/// Returns a copied list, so callers may remove children while iterating over the result.
		/// </summary>
		private IList<MultishapeInfo> GetChildNodes()
		{
			IList<MultishapeInfo> lReturnValues = new List<MultishapeInfo>();
			foreach (System.Collections.Generic.KeyValuePair<string, MultishapeInfo> kvp in m_NextNodesHt)
			{
				lReturnValues.Add(kvp.Value);
			}
			return lReturnValues;
		}
		#endregion ChildNode Functions

		#region Build FULL/PARTIAL INFORMATION STRINGS
		public void BuildFromString(string sInformation)
		{
            m_StrValAttrHt = _ArasUtilObj.StringToStringDict(sInformation, "|", "=");
		}

		/// <summary>
		/// Without next nodes, returns only this node's non-empty attributes as name=value pairs
		/// joined by '|', in dictionary enumeration order. With next nodes, each leaf yields one
		/// full path prefixed by sContext and '||', and sibling paths are joined by '|||'. An empty
		/// context, as from a root without attributes, adds no leading '||'. E.g. node IN=a with
		/// children IN=b and IN=c gives 'IN=a||IN=b|||IN=a||IN=c'.
		/// </summary>
		public string ToString(string sInformation, bool bIncludeNextNodes, string sContext)
		{
			if (!bIncludeNextNodes)
			{
				sInformation = "";
			}

			string sFirstNodeInformation = "";
			int iCount = 0;
			foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in m_StrValAttrHt)
			{
				iCount++;
				if (!string.IsNullOrEmpty(kvp.Value))
				{
					if (iCount > 1)
					{
						sFirstNodeInformation += "|";
					}
					sFirstNodeInformation = sFirstNodeInformation + kvp.Key + "=" + kvp.Value;
				}
			}
			if (!bIncludeNextNodes)
			{
				return sFirstNodeInformation;
			}

			string sCurrentContext = sContext;
			if (!string.IsNullOrEmpty(sContext))
			{
				sCurrentContext += "||";
			}
			sCurrentContext += sFirstNodeInformation;

			IList<MultishapeInfo> lNextNodes = GetChildNodes();
			if (lNextNodes.Count == 0)
			{
				return sCurrentContext;
			}

			string sExtendedInformation = "";
			int iNextNodesCount = 0;
			foreach (MultishapeInfo nextNode in lNextNodes)
			{
				iNextNodesCount++;
				string sNextNodeInformation = nextNode.ToString("", true, sCurrentContext);
				sExtendedInformation += sNextNodeInformation;
				if (iNextNodesCount < lNextNodes.Count)
				{
					sExtendedInformation += "|||";
				}
			}
			return sExtendedInformation;
		}
		#endregion Build FULL/PARTIAL INFORMATION STRINGS

		#region Get/Set Functions

		/// <summary>
		/// An empty name throws PwbException. A name that is not present throws
		/// KeyNotFoundException from the dictionary indexer, so check AttrExists first when the
		/// attribute is optional.
		/// </summary>
		public string GetAttr(string sName)
		{
            if (string.IsNullOrEmpty(sName))
            {
                throw new PwbArasCommon.PwbException("Arribute name is empty", "");
            }

            return m_StrValAttrHt[sName];
		}

		public void SetKeyAttr(string sKeyAttr)
		{
			m_sKeyAttr = sKeyAttr;
		}

		/// <summary>
		/// Requires SetKeyAttr to have been called and the node to hold that attribute; otherwise
		/// GetAttr throws.
		/// </summary>
		public string GetKeyAttrValue()
		{
			return this.GetAttr(this.GetKeyAttr());
		}
		#endregion Get/Set Functions

		#region Functions to get additional data, edit structure using additional data

		/// <summary>
		/// Under the chosen parents, removes each direct child whose IN value is listed, together
		/// with its subtree. The parent is this node when bParentIsContext is true; otherwise it is
		/// every node whose OP equals ParentPartNumber. A context file found in removed subtrees is
		/// reported only if no remaining node still has it as MF.
		/// </summary>
		public void DeleteInstances(string ParentPartNumber, string[] InstanceNamesToDelete, bool bParentIsContext, out IList<string> ContextFilenamesToRemove)
		{
			ContextFilenamesToRemove = new List<string>();
			IList<MultishapeInfo> rootNodes = new List<MultishapeInfo>();
			if (bParentIsContext)
			{
				rootNodes.Add(this);
			}
			else
			{
				rootNodes = this.GetInfoNodesByAttributeValue("OP", ParentPartNumber);
			}
			List<string> containedContextFilenames = new List<string>(); 
			foreach(MultishapeInfo rootNode in rootNodes)
			{
				foreach (MultishapeInfo childnode in rootNode.GetChildNodes())
				{
					if (childnode.AttrExists("IN", MultishapeInfoNodeAttrType.PWB_INFONODE_ATTRTYPE_STRING))
					{
						string sInstanceNameValue = childnode.GetAttr("IN");
						if (Array.IndexOf(InstanceNamesToDelete, sInstanceNameValue) > -1)
						{
							// remove tree
							rootNode.RemoveChildNode(childnode);
							foreach(string sFn in childnode.GetFilenamesInContext()) 
							{ 
								if (!containedContextFilenames.Contains(sFn))
								{
									containedContextFilenames.Add(sFn);
								}
							}
						}
					}
				}
			}
			// determine contextfiles that are no longer in the multishape
			IList<string> currentContextFilenames = this.GetFilenamesInContext();
			foreach (string sFilename in containedContextFilenames)
			{
				if (!currentContextFilenames.Contains(sFilename))
				{
					ContextFilenamesToRemove.Add(sFilename);
				}
			}
		}
		/// <summary>
		/// Depth-first search that stops descending at a matching node, so a match's own
		/// descendants are not returned even if they also match.
		/// </summary>
		private IList<MultishapeInfo> GetInfoNodesByAttributeValue(string AttributeName, string AttributeValue)
		{
			IList<MultishapeInfo> rootNodes = new List<MultishapeInfo>();
			if (AttrExists(AttributeName) && GetAttr(AttributeName) == AttributeValue)
			{
				rootNodes.Add(this);
				return rootNodes;
			}
			else
			{
				foreach (MultishapeInfo childnode in this.GetChildNodes())
				{
					foreach (MultishapeInfo subchildNode in childnode.GetInfoNodesByAttributeValue(AttributeName, AttributeValue))
					{
						rootNodes.Add(subchildNode);
					}
				}
			}
			return rootNodes;
		}
		/// <summary>
		/// Collects MF values whose extension is in Types (.CATProduct by default) from this node
		/// and all descendants, without duplicates. Path.GetExtension includes the dot, and the
		/// list comparison is case-sensitive.
		/// </summary>
		private IList<string> GetFilenamesInContext(IList<string> Types = null)
		{
			List<string> contextFilenames = new List<string>();
			if (Types == null)
			{
				Types = new List<string>() { ".CATProduct" };
			}

			if (AttrExists("MF"))
			{
				string sFilename = GetAttr("MF");
				string sFileExtension = System.IO.Path.GetExtension(sFilename);
				if (Types.Contains(sFileExtension))
				{
					// found a ProductModel/Context file
					contextFilenames.Add(sFilename); 
				}
			}
			foreach (MultishapeInfo childnode in this.GetChildNodes())
			{
				foreach (string sCTFilename in childnode.GetFilenamesInContext(Types))
				{
					if (!contextFilenames.Contains(sCTFilename))
					{
						contextFilenames.Add(sCTFilename);
					}
				}
			}
			return contextFilenames;
		}
		private string GetKeyAttr()
		{
			return m_sKeyAttr;
		}
		#endregion Functions to get additional data, edit structure using additional data

		#endregion Public Functions
	}
	#endregion Multishape
}
