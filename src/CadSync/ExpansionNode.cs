/*
 * Holds one step of an expansion: a relation, the versioned context it was reached in, an Aras
 * item and a PdmObject2 child node. Each value is read through a method named after it. The item
 * and child node also have same-named setter overloads, while the relation and context stay fixed
 * once the constructor has run.
 */
using Aras.IOM;

using Mappings;

namespace CadSync
{
    internal class ExpansionNode
    {
        private PdmRelation relation;
        private global::Aras.IOM.Item item;
        private PdmObject2 childNode;
        private VersionedItemInfo context;
        /// <summary>
        /// Arguments are stored exactly as given; none of them is checked for null.
        /// </summary>
        public ExpansionNode(PdmRelation relation, VersionedItemInfo context, global::Aras.IOM.Item item, PdmObject2 childNode)
        {
            this.relation = relation;
            this.item = item;
            this.childNode = childNode;
            this.context = context;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public PdmRelation Relation()
        {
            return this.relation;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public global::Aras.IOM.Item Item()
        {
            return this.item;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void Item(global::Aras.IOM.Item item)
        {
            this.item = item;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public PdmObject2 ChildNode()
        {
            return this.childNode;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void ChildNode(PdmObject2 childNode)
        {
            this.childNode = childNode;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public VersionedItemInfo Context()
        {
            return this.context;
        }
    }
}
