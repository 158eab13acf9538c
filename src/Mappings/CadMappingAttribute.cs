/*
 * Adds a CAD-side name to the mapping attribute and builds mapping records from an Aras item's
 * pwb_ properties.
 */
using PwbServerAddin.Base;
using Aras.IOM;

namespace Mappings
{
    internal class CadMappingAttribute : MappingAttribute
    {
        private string cadName;

        public string CadName
        {
            get
            {
                return cadName;
            }
            private set
            {
                cadName = value;
            }
        }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged; Group and ConfigString of the new
        /// instance are not set.
        /// </summary>
        public CadMappingAttribute FromItem(Item item, Innovator innovator)
        {
            CadMappingAttribute em = new CadMappingAttribute();
            em.CadName = item.getProperty("pwb_cad_name");
            em.InnovatorName = item.getProperty("pwb_innovator_name");
            em.Direction = item.getProperty("pwb_direction");
            em.RelationType = item.getProperty("pwb_relation_type");
            return em;
        }
    }
}
