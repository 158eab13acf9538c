/*
 * Collects the attribute values to be written to one PLM item, plus a flag for whether a new
 * version is wanted. A caller creates it with the item, adds each attribute through AddAttribute,
 * and then reads Attributes and CreateNewVersion back.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using CadSync;

namespace Mappings
{
    /// <summary>
    /// Pending attribute changes for one item. Each attribute name may be added only once, and a
    /// duplicate name throws instead of overwriting the existing value.
    /// </summary>
    class ObjectUpdateInfo
    {
        private Item _ItemToBeUpdated;
        private bool _CreateNewVersion;
        private IDictionary<string, string> _Attributes;
        private ArasUtilities _ArasUtilObj;

        public ObjectUpdateInfo(Item ItemObj)
        {
            _ArasUtilObj = new ArasUtilities();
            _ItemToBeUpdated = ItemObj;
            _Attributes = new Dictionary<string, string>();
        }

        public void AddAttribute(string Name, string Value)
        {
            _ArasUtilObj.RequireNotNull(Name, "Parameter Name is null.");

            if (_Attributes.ContainsKey(Name))
            {
                // The message includes the item's id, so a null item makes this throw a
                // NullReferenceException instead.
                throw new Exception("UpdatePdmFileData.ObjToBeUpdated.AddAttribute('" + Name +
                    "'/'" + Value + "') -> '" + _ItemToBeUpdated.getID() + "' already contains the attribute !");
            }
            else
            {
                _Attributes.Add(Name, Value);
            }
        }

        public Item ItemToBeUpdated { get => _ItemToBeUpdated; set => _ItemToBeUpdated = value; }
        /// <summary>
        /// Assigning a new dictionary here skips the duplicate check that AddAttribute enforces.
        /// </summary>
        public IDictionary<string, string> Attributes { get => _Attributes; set => _Attributes = value; }
        public bool CreateNewVersion { get => _CreateNewVersion; set => _CreateNewVersion = value; }
    }
}
