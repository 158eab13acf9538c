/*
 * Reads one versioned item's description from an XmlElement at construction. The identifier, class
 * and supersedes identifier come from "a" children picked by their name attribute. Properties come
 * from the "d" child, right relations from "r" elements under "rightRelations", and two version
 * flags from attributes. Nothing changes after construction, and missing property or relation
 * nodes give empty collections rather than null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CadSync
{
    class VersionedItemInfo
    {
        private const string CreateNewVersionAttribute = "PwbCreateNewVersion";
        private const string CreatedNewRevisionAttribute = "PwbCreatedNewRevision";
        private readonly string objectId;
        private readonly string className;
        private readonly string duplicateSupersedesId;
        private readonly List<RelationshipData> rightRelations;
        private readonly IDictionary<string, string> properties;
        private readonly string createNewVersionValue;
        private readonly string createdNewRevisionValue;
        private readonly ArasUtilities utilities;
        public VersionedItemInfo(XmlElement element)
        {
            utilities = new ArasUtilities();
            // Checked first, before any XPath lookup runs on the element.
            utilities.RequireNotNull(element);
            global::PdmActions.XmlUtils xmlUtils = new global::PdmActions.XmlUtils();
            objectId = xmlUtils.GetSingleNodeValue(element, "a[@name=\"OBID\"]");
            className = xmlUtils.GetSingleNodeValue(element, "a[@name=\"Class\"]");
            duplicateSupersedesId = xmlUtils.GetSingleNodeValue(element, "a[@name=\"PwbDuplicateSupersedesObj\"]");
            XmlNode propertiesNode = element.SelectSingleNode("d");
            if (propertiesNode != null)
            {
                properties = xmlUtils.ReadAttributes(propertiesNode, null, null, false);
            }
            else
            {
                properties = new Dictionary<string, string>();
            }
            XmlNode rightRelationsNode = element.SelectSingleNode("rightRelations");
            if (rightRelationsNode != null)
            {
                rightRelations = this.LoadRightRelations(rightRelationsNode);
            }
            else
            {
                rightRelations = new List<RelationshipData>();
            }
            // GetAttribute returns an empty string when the attribute is absent, so these fields
            // are never null.
            createNewVersionValue = element.GetAttribute(CreateNewVersionAttribute);
            createdNewRevisionValue = element.GetAttribute(CreatedNewRevisionAttribute);
        }
        /// <summary>
        /// Wraps each "r" child in a RelationshipData, in document order; a match that is not an
        /// element aborts the whole load with an ArgumentException carrying the parent node's XML.
        /// </summary>
        private List<RelationshipData> LoadRightRelations(XmlNode node)
        {
            List<RelationshipData> result = new List<RelationshipData>();
            foreach (XmlNode relationNode in node.SelectNodes("r"))
            {
                if (!(relationNode is XmlElement))
                {
                    throw new System.ArgumentException("Cannot load right relations: Node + '" + node.OuterXml + "' is not an XmlElement");
                }
                RelationshipData relation = new RelationshipData((XmlElement)relationNode);
                result.Add(relation);
            }
            return result;
        }
        public string ObjectId()
        {
            return objectId;
        }
        public string ClassName()
        {
            return className;
        }
        public string DuplicateSupersedesId()
        {
            return duplicateSupersedesId;
        }
        public IDictionary<string, string> Properties()
        {
            return properties;
        }
        public ICollection<RelationshipData> RightRelations()
        {
            return rightRelations;
        }
        /// <summary>
        /// An absent or empty attribute means yes; any other value is read as a flag, with false as
        /// the fallback.
        /// </summary>
        public bool ShouldCreateNewVersion()
        {
            if (utilities.IsNullOrEmpty(createNewVersionValue))
            {
                return true;
            }
            return utilities.ReadBoolFlag(createNewVersionValue, false);
        }
        public string CreatedNewRevisionValue()
        {
            return createdNewRevisionValue;
        }
        /// <summary>
        /// True when the created-revision attribute has a non-empty value.
        /// </summary>
        public bool HasNoCreatedRevision()
        {
            return !utilities.IsNullOrEmpty(createdNewRevisionValue);
        }
        /// <summary>
        /// Returns the first relation whose RightId equals the argument, compared as an ordinal
        /// string, or null when none does; the argument is matched against RightId.
        /// </summary>
        public RelationshipData FindRightRelation(string relationName)
        {
            return rightRelations.FirstOrDefault(relation => relation.RightId == relationName);
        }
    }
}
