/*
 * Collects expansion nodes under string keys in a dictionary. The whole dictionary can be read or
 * swapped through the Entries overloads, and FirstEntry gives back one node from it.
 */
using System.Collections.Generic;

namespace CadSync
{
    internal class NodeGroup
    {
        private IDictionary<string, ExpansionNode> entries;
        public NodeGroup()
        {
            this.entries = new Dictionary<string, ExpansionNode>();
        }
        private void AddEntry(string key, ExpansionNode node)
        {
            this.entries.Add(key, node);
        }
        [System.Runtime.CompilerServices.SpecialName]
        public IDictionary<string, ExpansionNode> Entries()
        {
            return this.entries;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void Entries(IDictionary<string, ExpansionNode> entries)
        {
            this.entries = entries;
        }
        /// <summary>
        /// Returns the first value in the dictionary's enumeration order, or null when the
        /// dictionary is empty. A Dictionary's order is not sorted by key, so the node returned is
        /// only predictable when the group holds a single entry.
        /// </summary>
        public ExpansionNode FirstEntry()
        {
            if (this.entries.Count == 0)
            {
                return null;
            }
            foreach (ExpansionNode node in this.entries.Values)
            {
                return node;
            }
            return null;
        }
    }
}
