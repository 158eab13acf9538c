/*
 * Indexes expansion nodes at two levels: a group key selects a NodeGroup, and an entry key selects
 * a node inside it.
 */
using System.Collections.Generic;

namespace CadSync
{
    internal class NodeIndex
    {
        private IDictionary<string, NodeGroup> groups;
        public NodeIndex()
        {
            this.groups = new Dictionary<string, NodeGroup>();
        }
        /// <summary>
        /// Creates the group on first use. With the default dictionary, AddToGroup("g","a",n1)
        /// followed by AddToGroup("g","b",n2) leaves one group with two entries. Adding "a" to "g"
        /// again throws from Dictionary.Add, while the same entry key under a different group is
        /// allowed.
        /// </summary>
        public void AddToGroup(string groupKey, string entryKey, ExpansionNode node)
        {
            NodeGroup group = null;
            if (this.groups.ContainsKey(groupKey))
            {
                group = this.groups[groupKey];
            }
            else
            {
                group = new NodeGroup();
                this.groups.Add(groupKey, group);
            }
            group.Entries().Add(entryKey, node);
        }
        [System.Runtime.CompilerServices.SpecialName]
        public IDictionary<string, NodeGroup> Groups()
        {
            return this.groups;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void Groups(IDictionary<string, NodeGroup> groups)
        {
            this.groups = groups;
        }
    }
}
