/*
 * Stores an item with its type, a class from CAD and a new-version flag for later processing,
 * exposed as four read-write properties.
 */
using Aras.IOM;
using CadSync;

namespace Mappings
{
    class PendingObjectRecord
    {
        private Item _Item;
        private string _Type;
        private string _ClassFromCad;
        private bool _CreateNewVersion;

        public PendingObjectRecord(Item ItemObj, string Type, string ClassFromCad, bool CreateNewVersion)
        {
            var ArasUtil = new ArasUtilities();
            // Only the item and the type are checked at construction; ClassFromCad may be null,
            // and the setters below accept any value, null included.
            ArasUtil.RequireNotNull(ItemObj, "Parameter ItemObj is null.");
            ArasUtil.RequireNotNull(Type, "Parameter Type is null.");
            _Item = ItemObj;
            _Type = Type;
            _ClassFromCad = ClassFromCad;
            _CreateNewVersion = CreateNewVersion;
        }

        public Item ItemToBeRefreshed { get => _Item; set => _Item = value; }

        public string Type { get => _Type; set => _Type = value; }

        public string ClassFromCad { get => _ClassFromCad; set => _ClassFromCad = value; }

        public bool CreateNewVersion { get => _CreateNewVersion; set => _CreateNewVersion = value; }
    }
}
