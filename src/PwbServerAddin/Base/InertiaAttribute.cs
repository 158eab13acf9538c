/*
 * Mapping attribute that adds a CAD-side name to the inherited Innovator name, direction and
 * relation type.
 */
using Aras.IOM;

namespace PwbServerAddin.Base
{
    internal class InertiaAttribute: MappingAttribute
    {
        private string _CadName;

        public string CadName { get => _CadName; private set => _CadName = value; }

        /// <summary>
        /// Returns a new instance filled only from CurrentItem's pwb_* properties; the instance it
        /// is called on stays unchanged.
        /// </summary>
        public InertiaAttribute CreateInertiaAttribute(Item CurrentItem, Innovator InnovatorObj)
        {
            return new InertiaAttribute
            {
                CadName = CurrentItem.getProperty("pwb_cad_name"),
                InnovatorName = CurrentItem.getProperty("pwb_innovator_name"),
                Direction = CurrentItem.getProperty("pwb_direction"),
                RelationType = CurrentItem.getProperty("pwb_relation_type")
            };
        }
    }
}
