/*
 * A drawing-attribute mapping that adds a CadName to the base mapping fields. FromItem reads the
 * relation type, Innovator name and direction from an Aras item. It takes the CAD name from
 * pwb_catia_name, or from pwb_cad_name when that property is null.
 */
namespace Mappings
{
	class DrawingAttribute : PwbServerAddin.Base.MappingAttribute
	{
        private string catiaDrawingView;

        public string CadName
        {
            get { return catiaDrawingView; }
            private set { catiaDrawingView = value; }
        }

		/// <summary>
		/// Returns a newly built object. The instance it is called on is left unchanged.
		/// </summary>
		public DrawingAttribute FromItem(Aras.IOM.Item attributeItem, Aras.IOM.Innovator innovator)
		{
			DrawingAttribute mapping = new DrawingAttribute();

			mapping.RelationType = attributeItem.getProperty("pwb_relation_type");
			mapping.InnovatorName = attributeItem.getProperty("pwb_innovator_name");
			mapping.Direction = attributeItem.getProperty("pwb_direction");
            mapping.CadName = attributeItem.getProperty("pwb_catia_name");
            if (mapping.CadName == null)
            {
                mapping.CadName = attributeItem.getProperty("pwb_cad_name");
            }

			return mapping;
		}
	}
}
