/*
 * Holds one attribute mapping as plain strings that are read back through getters. The full
 * constructor works out PdmType from the referenced type, and the name-only constructor leaves
 * every other string empty.
 */
using CadSync;

namespace Mappings
{
    class AttributeMapping
    {
        string AttributeName;
        string AttributeValue;
        string UpdateDirection;
        string RefType;
        string PdmType;

        public AttributeMapping(string Name, string Value, string Direction, string ReferencedType, string CadFileType)
        {
            var ArasUtil = new ArasUtilities();
            // Name, Direction and ReferencedType are passed to RequireNotNull; Value and
            // CadFileType are not checked here, so either may be null.
            ArasUtil.RequireNotNull(Name, "Parameter Name is null.");
            ArasUtil.RequireNotNull(Direction, "Parameter Direction is null.");
            ArasUtil.RequireNotNull(ReferencedType, "Parameter ReferencedType is null.");
            AttributeName = Name;
            AttributeValue = Value;
            UpdateDirection = Direction;
            RefType = ReferencedType;
            // PdmType is set only for RefType "Part" (to "Part") or "File" (to CadFileType); for
            // any other RefType it stays null.
            if (RefType == "Part")
            {
                PdmType = "Part";
            }
            if (RefType == "File")
            {
                PdmType = CadFileType;
            }
        }

        public AttributeMapping(string Name)
        {
            var ArasUtil = new ArasUtilities();
            ArasUtil.RequireNotNull(Name, "Parameter Name is null.");
            AttributeName = Name;
            // PdmType is not set in this constructor, so GetPdmType returns null for a mapping
            // built from a name alone.
            AttributeValue = "";
            UpdateDirection = "";
            RefType = "";
        }

        public string GetName()
        {
            return AttributeName;
        }

        public string GetDirection()
        {
            return UpdateDirection;
        }

        public string GetValue()
        {
            return AttributeValue;
        }

        public string GetReferencedType()
        {
            return RefType;
        }

        public string GetPdmType()
        {
            return PdmType;
        }
    }
}
