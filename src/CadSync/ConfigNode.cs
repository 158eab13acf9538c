/*
 * Holds a tree of attribute nodes parsed from a text format in which "|||" separates shapes, "||"
 * separates the nodes of one shape's parent-to-child chain, and each node's text is passed to
 * ArasUtil.ParseDictionary with "|" and "=" as separators. ParseShapes turns each shape into a
 * chain with ParseChain and merges the chains under a root that has no attributes, so chains that
 * start with the same key value share one subtree. Children are indexed by the value of the key
 * attribute named through SetKey, so that name must be set and present in a node's attributes
 * before the node is added anywhere. Serialize writes the tree back in the same shape and chain
 * format, and CollectInputNames prunes input branches and reports the main files that no longer
 * occur.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace CadSync
{
    internal class ConfigNode
    {
        /// <summary>
        /// Single-valued attributes of the node; LoadAttributes replaces the whole dictionary, and
        /// the key value is read from it.
        /// </summary>
        private IDictionary<string, string> attributes = new Dictionary<string, string>();
        private string keyAttributeName;
        /// <summary>
        /// Names in the order SetAttribute first added them; LoadAttributes does not update this
        /// list.
        /// </summary>
        private IList<string> attributeOrder = new List<string>();
        private readonly ArasUtil arasUtil;
        private IDictionary<string, IList<string>> listAttributes = new Dictionary<string, IList<string>>();
        /// <summary>
        /// Children keyed by their key attribute's value, so two siblings never share a key value.
        /// </summary>
        private IDictionary<string, ConfigNode> childNodes = new Dictionary<string, ConfigNode>();

        /// <summary>
        /// Example: with key K and two shapes whose chains have key values a&gt;b and a&gt;c, the
        /// first chain becomes root child a, and the second merges into it, leaving a with children
        /// b and c. Empty pieces between "|||" are dropped.
        /// </summary>
        public static ConfigNode ParseShapes(PdmSessionInfo session, string shapes, string keyName, ref TempFileWriter writer)
        {
            ConfigNode root = new ConfigNode(session, ref writer);
            root.SetKey(keyName);
            string[] shapeList = shapes.Split(new string[]
            {
                "|||"
            }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string shape in shapeList)
            {
                ConfigNode chain = ParseChain(session, shape, keyName, ref writer);
                if (chain != null)
                {
                    MergeNode(chain, ref root);
                }
            }
            return root;
        }

        public static ConfigNode ParseChain(PdmSessionInfo session, string chain, string keyName, ref TempFileWriter writer)
        {
            ConfigNode result = null;
            // Unlike the shape split, empty pieces are kept here, so an empty piece still becomes
            // a node.
            string[] nodeStrings = chain.Split(new string[]
            {
                "||"
            }, StringSplitOptions.None);
            ConfigNode parent = null;
            bool isFirst = true;
            foreach (string nodeString in nodeStrings)
            {
                ConfigNode node = new ConfigNode(session, ref writer);
                node.SetKey(keyName);
                node.LoadAttributes(nodeString);
                // The first node is the returned head; each later node becomes the only child of
                // the node before it, giving a straight parent-to-child chain.
                if (isFirst)
                {
                    isFirst = false;
                    result = node;
                }
                else
                {
                    parent.AddChildNode(node, true);
                }
                parent = node;
            }
            return result;
        }

        /// <summary>
        /// If target already has a child with the source's key value, the source's descendants are
        /// merged into that child; otherwise the whole source subtree is attached as a new child.
        /// </summary>
        public static void MergeNode(ConfigNode source, ref ConfigNode target)
        {
            string key = source.GetKey();
            if (target.HasChildNode(key))
            {
                ConfigNode existing = target.GetChildNode(key);
                MergeChildren(source, ref existing, "OP");
                return;
            }
            target.AddChildNode(source, true);
        }

        /// <summary>
        /// Walks both trees in parallel by key value: matching children recurse, and a source child
        /// with no counterpart is attached as the same object, so that subtree becomes part of the
        /// target.
        /// </summary>
        private static void MergeChildren(ConfigNode source, ref ConfigNode target, string compareAttribute)
        {
            if (!string.IsNullOrEmpty(compareAttribute))
            {
                string targetValue = target.HasAttribute(compareAttribute) ? target.GetAttribute(compareAttribute) : null;
                string sourceValue = source.HasAttribute(compareAttribute) ? source.GetAttribute(compareAttribute) : null;
                if (targetValue != sourceValue)
                {
                    target.ToString();
                    source.ToString();
                }
            }

            foreach (ConfigNode child in source.GetChildNodes())
            {
                string key = child.GetKey();
                if (target.HasChildNode(key))
                {
                    ConfigNode existing = target.GetChildNode(key);
                    MergeChildren(child, ref existing, compareAttribute);
                }
                else
                {
                    target.AddChildNode(child, true);
                }
            }
        }

        public ConfigNode(PdmSessionInfo session, ref TempFileWriter writer)
        {
            arasUtil = new ArasUtil(session, writer);
        }

        /// <summary>
        /// Picks the nodes to prune (this node, or every node FindNodes returns for OP equal to
        /// operationName), removes their direct children whose IN value is in inputNames, and
        /// gathers the .CATProduct main files of the removed subtrees. Only files that no longer
        /// occur anywhere under this node after the removal go into result; a removed X.CATProduct
        /// that a remaining branch also lists is left out. The tree is changed in place.
        /// </summary>
        public void CollectInputNames(string operationName, string[] inputNames, bool useThisNode, out IList<string> result)
        {
            result = new List<string>();
            IList<ConfigNode> nodes = new List<ConfigNode>();
            if (useThisNode)
            {
                nodes.Add(this);
            }
            else
            {
                nodes = FindNodes("OP", operationName);
            }
            List<string> removedFiles = new List<string>();
            foreach (ConfigNode node in nodes)
            {
                // GetChildNodes returns a fresh list, so removing a child inside this loop does
                // not disturb the iteration.
                foreach (ConfigNode child in node.GetChildNodes())
                {
                    if (child.HasAttribute("IN", ModeO.First))
                    {
                        string inputName = child.GetAttribute("IN");
                        if (Array.IndexOf<string>(inputNames, inputName) > -1)
                        {
                            node.RemoveChildNode(child);
                            foreach (string file in child.CollectMainFiles(null))
                            {
                                if (!removedFiles.Contains(file))
                                {
                                    removedFiles.Add(file);
                                }
                            }
                        }
                    }
                }
            }
            IList<string> remainingFiles = CollectMainFiles(null);
            foreach (string file in removedFiles)
            {
                if (!remainingFiles.Contains(file))
                {
                    result.Add(file);
                }
            }
        }

        /// <summary>
        /// Depth-first search that stops descending at a match, so the descendants of a matching
        /// node are never returned even if they also match.
        /// </summary>
        private IList<ConfigNode> FindNodes(string attributeName, string attributeValue)
        {
            IList<ConfigNode> list = new List<ConfigNode>();
            if (HasAttribute(attributeName, ModeO.First) && GetAttribute(attributeName) == attributeValue)
            {
                list.Add(this);
                return list;
            }
            foreach (ConfigNode child in GetChildNodes())
            {
                foreach (ConfigNode found in child.FindNodes(attributeName, attributeValue))
                {
                    list.Add(found);
                }
            }
            return list;
        }

        /// <summary>
        /// Gathers MF values from this node and all descendants without duplicates, keeping those
        /// whose extension (with its dot, compared case-sensitively by List.Contains) is in
        /// extensions; the default list holds only .CATProduct.
        /// </summary>
        private IList<string> CollectMainFiles(IList<string> extensions = null)
        {
            List<string> list = new List<string>();
            if (extensions == null)
            {
                extensions = new List<string>
                {
                    ".CATProduct"
                };
            }
            if (HasAttribute("MF", ModeO.First))
            {
                string mainFile = GetAttribute("MF");
                string extension = Path.GetExtension(mainFile);
                if (extensions.Contains(extension))
                {
                    list.Add(mainFile);
                }
            }
            foreach (ConfigNode child in GetChildNodes())
            {
                foreach (string file in child.CollectMainFiles(extensions))
                {
                    if (!list.Contains(file))
                    {
                        list.Add(file);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A new name is appended to attributeOrder; an existing name keeps its position and only
        /// gets the new value.
        /// </summary>
        private void SetAttribute(string name, string value)
        {
            if (attributes.ContainsKey(name))
            {
                attributes[name] = value;
                return;
            }
            attributeOrder.Add(name);
            attributes.Add(name, value);
        }

        private void SetListAttribute(string name, IList<string> values)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new PwbException("Arribute name is empty", "");
            }
            if (listAttributes.ContainsKey(name))
            {
                listAttributes[name] = values;
                return;
            }
            listAttributes.Add(name, values);
        }

        private void GetListAttribute(string name, ref IList<string> values)
        {
            values = listAttributes[name];
        }

        /// <summary>
        /// ModeO.First looks in the single-valued attributes; any other mode looks in the list
        /// attributes.
        /// </summary>
        private bool HasAttribute(string name, ModeO mode = ModeO.First)
        {
            if (mode == ModeO.First)
            {
                return attributes.ContainsKey(name);
            }
            return listAttributes.ContainsKey(name);
        }

        /// <summary>
        /// With failIfExists false a child with the same key value is replaced; with true the
        /// duplicate throws PwbException.
        /// </summary>
        private void AddChildNode(ConfigNode node, bool failIfExists)
        {
            string key = node.GetKey();
            if (childNodes.ContainsKey(key))
            {
                if (failIfExists)
                {
                    throw new PwbException("Multishape child node with key " + key + " already exists", "");
                }

                childNodes[key] = node;
                return;
            }
            childNodes.Add(key, node);
        }

        private void RemoveChildNode(ConfigNode node)
        {
            string key = node.GetKey();
            if (childNodes.ContainsKey(key))
            {
                childNodes.Remove(key);
            }
        }

        private bool HasChildNode(string key)
        {
            return childNodes.ContainsKey(key);
        }

        private ConfigNode GetChildNode(string key)
        {
            return childNodes[key];
        }

        private IList<ConfigNode> GetChildNodes()
        {
            IList<ConfigNode> list = new List<ConfigNode>();
            foreach (KeyValuePair<string, ConfigNode> entry in childNodes)
            {
                list.Add(entry.Value);
            }
            return list;
        }

        /// <summary>
        /// Replaces, rather than adds to, the current attributes.
        /// </summary>
        public void LoadAttributes(string text)
        {
            attributes = arasUtil.ParseDictionary(text, "|", "=");
        }

        /// <summary>
        /// Non-recursive mode returns only this node's attribute text, skipping empty values.
        /// Recursive mode appends that text to prefix with "||" and hands the result down as each
        /// child's prefix; a leaf returns its full chain and an inner node returns its children's
        /// chains joined by "|||", so its own text appears only inside them. Example: an
        /// attribute-less root with child K=a, which has children K=b and K=c, gives
        /// "K=a||K=b|||K=a||K=c", the form ParseShapes reads.
        /// </summary>
        public string Serialize(string name, bool recursive, string prefix)
        {
            if (!recursive)
            {
                name = "";
            }
            string attributeText = "";
            foreach (KeyValuePair<string, string> entry in attributes)
            {
                if (!string.IsNullOrEmpty(entry.Value))
                {
                    // The separator is added only after some attribute text has been written.
                    if (attributeText.Length > 0)
                    {
                        attributeText += "|";
                    }
                    attributeText = attributeText + entry.Key + "=" + entry.Value;
                }
            }
            if (!recursive)
            {
                return attributeText;
            }
            string chain = prefix;
            if (!string.IsNullOrEmpty(prefix))
            {
                chain += "||";
            }
            chain += attributeText;
            IList<ConfigNode> children = GetChildNodes();
            if (children.Count == 0)
            {
                return chain;
            }
            string shapes = "";
            int index = 0;
            foreach (ConfigNode child in children)
            {
                index++;
                string childText = child.Serialize("", true, chain);
                shapes += childText;
                if (index < children.Count)
                {
                    shapes += "|||";
                }
            }
            return shapes;
        }

        /// <summary>
        /// A name that is not present makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public string GetAttribute(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new PwbException("Arribute name is empty", "");
            }
            return attributes[name];
        }

        public void SetKey(string name)
        {
            keyAttributeName = name;
        }

        /// <summary>
        /// Reads the value of the key attribute, so SetKey and LoadAttributes must both have run
        /// first.
        /// </summary>
        public string GetKey()
        {
            return GetAttribute(GetKeyName());
        }

        private string GetKeyName()
        {
            return keyAttributeName;
        }
    }
}
