/*
 * Holds one drawing attribute mapping: the inherited relation type, Innovator name and direction,
 * plus the CAD-side name read from an Innovator item.
 */
using Aras.IOM;

namespace PwbServerAddin.Base
{
    class DrawingAttribute : MappingAttribute
    {
        private string _CadName;

        public string CadName
        {
            get { return _CadName; }
            private set { _CadName = value; }
        }

        /// <summary>
        /// Returns a new instance filled from CurrentItem and leaves this one unchanged.
        /// pwb_catia_name takes precedence over pwb_cad_name whenever it is not null.
        /// </summary>
        public DrawingAttribute CreateDrwAttribute(
            Item CurrentItem,
            Innovator InnovatorObj)
        {
            DrawingAttribute DrwAtt = new DrawingAttribute();
            DrwAtt.RelationType = CurrentItem.getProperty("pwb_relation_type");
            DrwAtt.InnovatorName = CurrentItem.getProperty("pwb_innovator_name");
            DrwAtt.Direction = CurrentItem.getProperty("pwb_direction");
            DrwAtt.CadName = CurrentItem.getProperty("pwb_catia_name");
            if (DrwAtt.CadName == null)
            {
                DrwAtt.CadName = CurrentItem.getProperty("pwb_cad_name");
            }
            return DrwAtt;
        }
    }
}
