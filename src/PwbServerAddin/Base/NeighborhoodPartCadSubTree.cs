/*
 * Holds one CAD structure attached to a part in the nonBomChildren dictionaries:
 * NeighborhoodTreeElement walks its tree from cadId, names that subtree by partCadId and reads
 * bounding boxes from productFileItem.
 */
namespace PwbServerAddin.Base
{
    internal class NeighborhoodPartCadSubTree
    {
        public string partCadId { get; private set; }
        public string cadId { get; private set; }
        public PwbServerAddin.Base.PdmTree tree { get; private set; }
        public PdmObject productFileItem { get; private set; }
        public Aras.IOM.Item partCadItem { get; private set; }

        /// <summary>
        /// Only copies its arguments; the ref parameters are never written back.
        /// </summary>
        public NeighborhoodPartCadSubTree(ref string PartCadId, ref string CadId, ref PwbServerAddin.Base.PdmTree Tree, ref PdmObject ProductFileItem, Aras.IOM.Item PartCadItem)
        {
            this.partCadId = PartCadId;
            this.cadId = CadId;
            this.tree = Tree;
            this.productFileItem = ProductFileItem;
            this.partCadItem = PartCadItem;
        }
    }
}
