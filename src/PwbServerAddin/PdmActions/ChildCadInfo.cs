using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// cad data object for rcp part in bom structure
    /// </summary>
    internal class ChildCadInfo
    {
        /// <summary>
        /// Pairs an existing CAD target with the part that has it as corresponding CAD.
        /// </summary>
        private ExpandTarget _RelatedCad;
        private PdmObject _CorrespondingPart;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="RelatedCad">related existing cad object</param>
        /// <param name="CorrespondingPart">related part object, which has to cad object as corresponding cad</param>
        public ChildCadInfo(ExpandTarget RelatedCad, PdmObject CorrespondingPart)
        {
            _RelatedCad = RelatedCad;
            _CorrespondingPart = CorrespondingPart;
        }

        public ExpandTarget RelatedCad { get { return _RelatedCad; } }
        /// <summary>
        /// Unlike RelatedCad, the part can be replaced after construction.
        /// </summary>
        public PdmObject CorrespondingPart { get { return _CorrespondingPart; } set { _CorrespondingPart = value; } }

    } // ChildCadInfo
}
