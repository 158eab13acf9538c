/*
 * Builds a StandardAttribute from an Aras item holding one mapping row. Relation type, Innovator
 * name and direction go into properties inherited from MappingAttribute, and the CAD-side name
 * goes into CadName.
 */
using Aras.IOM;

namespace PwbServerAddin.Base
{
    class StandardAttribute : MappingAttribute
    {
        private string _CadName;

        public string CadName
        {
            get { return _CadName; }
            private set
            {
                _CadName = value;
            }
        }

        /// <summary>
        /// Fills a new instance rather than this one. CadName is read from pwb_catia_name and falls
        /// back to pwb_cad_name only when the first lookup returns null.
        /// </summary>
        public StandardAttribute CreateStandardAttribute(Item CurrentItem, Innovator InnovatorObj)
        {
            StandardAttribute ResultStandardAttr = new StandardAttribute();

            ResultStandardAttr.RelationType = CurrentItem.getProperty("pwb_relation_type");
            ResultStandardAttr.InnovatorName = CurrentItem.getProperty("pwb_innovator_name");
            ResultStandardAttr.Direction = CurrentItem.getProperty("pwb_direction");

            ResultStandardAttr.CadName = CurrentItem.getProperty("pwb_catia_name");
            if (ResultStandardAttr.CadName == null)
            {
                ResultStandardAttr.CadName = CurrentItem.getProperty("pwb_cad_name");
            }

            return ResultStandardAttr;
        }
    }
}
