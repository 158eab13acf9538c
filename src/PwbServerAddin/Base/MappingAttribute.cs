/*
 * Base record for one attribute mapping, holding direction, Innovator-side name, group, relation
 * type and a config string as plain string properties with no validation.
 */
using Aras.IOM;

namespace PwbServerAddin.Base
{
    public abstract class MappingAttribute
    {
        private string configString;
        private string direction;
        private string innovatorName;
        private string group;
        private string relationType;

        /// <summary>
        /// The only property with a public setter; the others can be set only from derived classes,
        /// as CadMappingAttribute.FromItem does.
        /// </summary>
        public string ConfigString
        {
            get
            {
                return configString;
            }
            set
            {
                configString = value;
            }
        }

        public string Direction
        {
            get
            {
                return direction;
            }
            protected set
            {
                direction = value;
            }
        }

        public string InnovatorName
        {
            get
            {
                return innovatorName;
            }
            protected set
            {
                innovatorName = value;
            }
        }

        public string RelationType
        {
            get
            {
                return relationType;
            }
            protected set
            {
                relationType = value;
            }
        }

        public string Group
        {
            get
            {
                return group;
            }
            protected set
            {
                group = value;
            }
        }
    }
}
