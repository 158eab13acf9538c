/*
 * Turns one Aras Item into a mapping attribute by copying its pwb_ properties into a new
 * UserDefAttribute.
 */
using Aras.IOM;

namespace PwbServerAddin.Base
{
    class UserDefAttribute : MappingAttribute
    {
        private string _CadLabel;
        public string CadLabel
        {
            get { return _CadLabel; }
            private set { _CadLabel = value; }
        }

        /// <summary>
        /// Fills and returns a fresh instance and leaves this one unchanged; this is the only place
        /// in the class that sets CadLabel.
        /// </summary>
        public UserDefAttribute CreateUserAttribute (Item CurrentItem, Innovator InnovatorObj)
        {
            UserDefAttribute Attr = new UserDefAttribute();
            Attr.RelationType = CurrentItem.getProperty ("pwb_relation_type");
            Attr.InnovatorName = CurrentItem.getProperty ("pwb_innovator_name");
            Attr.Direction = CurrentItem.getProperty("pwb_direction");
            Attr.CadLabel = CurrentItem.getProperty("pwb_catia_label");
            Attr.Group = CurrentItem.getProperty("pwb_group");

            // Reads pwb_cad_label only when pwb_catia_label came back null; an empty string does
            // not trigger it.
            if (Attr.CadLabel == null)
                Attr.CadLabel = CurrentItem.getProperty("pwb_cad_label");
            return Attr;
        }
    }
	}
