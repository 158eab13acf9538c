/*
 * An immutable record that ties a key to three Aras items: a configuration, a child and a parent.
 * The fields are set only by the constructor and exposed through getter-only properties.
 */
using Aras.IOM;

namespace CadSync
{
    internal class ConfigurationLink
    {
        private string key;
        private Item childItem;
        private Item parentItem;
        private Item configItem;

        public string Key
        {
            get { return key; }
        }

        public Item ChildItem
        {
            get { return childItem; }
        }

        public Item ParentItem
        {
            get { return parentItem; }
        }

        public Item ConfigItem
        {
            get { return configItem; }
        }

        /// <summary>
        /// The arguments come in the order key, config, child, parent, which differs from the order
        /// in which the fields are assigned.
        /// </summary>
        public ConfigurationLink(string _key, Item _configItem, Item _childItem, Item _parentItem)
        {

            key = _key;
            childItem = _childItem;
            parentItem = _parentItem;
            configItem = _configItem;
        }
    }
}
