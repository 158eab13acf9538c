/*
 * Holds one mapped attribute as five read-only values: an identifier, a label, a PdmTreeExpander
 * mapping, a PdmObject2 attribute and the Aras Item it came from. All values are set once in the
 * constructor, and the private setters keep them fixed afterwards.
 */
using Aras.IOM;
using Mappings;
using PdmActions;

namespace CadSync
{
    internal class AttributeEntry
    {
        private string identifier;
        private string label;
        private PdmTreeExpander mapping;
        private PdmObject2 attribute;
        private Item source;

        public string Identifier
        {
            get { return identifier; }
            private set { identifier = value; }
        }

        public string Label
        {
            get { return label; }
            private set { label = value; }
        }

        public PdmTreeExpander Mapping
        {
            get { return mapping; }
            private set { mapping = value; }
        }

        public PdmObject2 Attribute
        {
            get { return attribute; }
            private set { attribute = value; }
        }

        public Item Source
        {
            get { return source; }
            private set { source = value; }
        }

        /// <summary>
        /// The four ref parameters are only read here and never reassigned, so the caller's
        /// variables keep their values. The Item is passed by value.
        /// </summary>
        public AttributeEntry(ref string identifierObj, ref string labelObj, ref PdmTreeExpander mappingObj, ref PdmObject2 attributeObj, Item sourceObj)
        {
            Identifier = identifierObj;
            Label = labelObj;
            Mapping = mappingObj;
            Attribute = attributeObj;
            Source = sourceObj;
        }
    }
}
