/*
 * Groups one root PdmObject2 with a list of PdmRelation nodes. Callers add relations one at a time
 * and can remove an instance from a relation by relation id; the relation is dropped once it has
 * no instance items left. GetRelationsByKey indexes the relations by an attribute value, or by
 * their instance names when that value is empty.
 */
using System.Collections.Generic;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
    class PdmRelationGroup
    {
        private PdmObject2 _PdmObj;
        private List<PdmRelation> _Relations;

        public PdmRelationGroup(PdmObject2 orignode)
        {
            // The root is kept as given and can be replaced later through the Root setter.
            _PdmObj = orignode;
            _Relations = new List<PdmRelation>();
        }

        public void AddRelation(PdmRelation relToOldChilds)
        {
            _Relations.Add(relToOldChilds);
        }

        public PdmObject2 Root
        {
            get { return _PdmObj; }
            set { _PdmObj = value; }
        }

        public List<PdmRelation> Relations
        {
            get { return _Relations; }
        }

        /// <summary>
        /// Throws if the root is null.
        /// </summary>
        public string GetRootId()
        {
            return ((PdmNodeBase)_PdmObj).CurrentItem().getID();
        }


        /// <summary>
        /// Finds the first relation whose id equals masterID and removes the instance named
        /// Attribute from it. The relation leaves the list only when its instance list ends up
        /// empty. Both branches break, which is required because the list is changed inside the
        /// foreach.
        /// </summary>
        public void RemoveRelation(string masterID, string Attribute)
        {
            foreach (PdmRelation relation in _Relations)
            {
                string Id = ((PdmNodeBase)relation).CurrentItem().getID();
                if (Id.Equals(masterID))
                {

                    bool IsEmptyInstancename;
                    relation.RemoveInstanceItem(Attribute, out IsEmptyInstancename);
                    if (IsEmptyInstancename == false)
                        break;
                    _Relations.Remove(relation);
                    break;
                }
            }
        }

        /// <summary>
        /// Keys relations by an attribute value. When the attribute value is empty, the
        /// relation's instance names are used as keys instead; a duplicate instance name there
        /// throws ArgumentException from Add. A duplicate attribute value throws PwbException.
        /// </summary>
        public IDictionary<string, PdmRelation> GetRelationsByKey(string AttributeName, ArasUtil arasUtil)
        {
            IDictionary<string, PdmRelation> PdmRelDic = new Dictionary<string, PdmRelation>();
            foreach (PdmRelation childRel in _Relations)
            {
                string AttributeValue = ((PdmNodeBase)childRel).GetItemProperty(AttributeName);
                if (((ArasUtilities)arasUtil).IsNullOrEmpty(AttributeValue))
                {
                    IDictionary<string, Item> AttributeIRs = childRel.IsLockedByUser2();
                    foreach (KeyValuePair<string, Item> item in AttributeIRs)
                    {
                        PdmRelDic.Add(item.Key, childRel);
                    }

                }
                else
                {
                    if (!PdmRelDic.ContainsKey(AttributeValue))
                    {
                        PdmRelDic.Add(AttributeValue, childRel);
                    }
                    else
                    {
                        throw new PwbArasCommon.PwbException("ExpandTarget.GetPdmRelDictionary -> '" + AttributeName + "' not unique ('" + AttributeValue + "') !", "");
                    }
                }
            }
            return PdmRelDic;
        }
    }
}
