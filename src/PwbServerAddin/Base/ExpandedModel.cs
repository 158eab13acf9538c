/*
 * Bundles a part id with three Innovator items named Part, PartCad and Cad. All four values are
 * set once in the constructor and exposed read-only.
 */
using Aras.IOM;
using System.Security;
using PwbServerAddin.Base;

namespace PwbServerAddin.Base
{
    class ExpandedModel
    {
        private string _PartId;
        private Item _Part;
        private Item _PartCad;
        private Item _Cad;
        public string PartId
        {
            get { return this._PartId; }
        }
        public Item Part
        {
            get { return this._Part; }
        }
        public Item PartCad
        {
            get { return this._PartCad; }
        }
        public Item Cad
        {
            get { return this._Cad; }
        }
        /// <summary>
        /// Arguments arrive with Cad before Part, unlike the field order.
        /// </summary>
        public ExpandedModel(
            string PartId, 
            Item Cad, 
            Item Part, 
            Item PartCad)
        {
            this._PartId = PartId;
            this._Part = Part;
            this._PartCad = PartCad;
            this._Cad = Cad;
        }
    }
}
