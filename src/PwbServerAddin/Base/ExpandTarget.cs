/*
 * Groups the relations found under one expanded object, which is identified by its item id.
 * Relations are added one at a time. RemoveRelation takes away a BOM instance by name and drops
 * the relation once its last instance is gone. GetPdmRelDictionary indexes the relations by an
 * attribute value, or by their instance names when that value is empty.
 */
using System;
using System.Collections.Generic;

namespace PwbServerAddin.Base
{
    class ExpandTarget
    {
        public ExpandTarget(PdmObject PdmObj)
        {
            this._PdmObj = PdmObj;
            this._PdmRels = new List<PdmRelation>();
        }
        private PdmObject _PdmObj;
        public PdmObject PdmObj
        {
            get { return (_PdmObj); }
            set { _PdmObj = value; }
        }

        private List<PdmRelation> _PdmRels;
        public List<PdmRelation> PdmRels
        {
            get { return (_PdmRels); }
        }

        public string GetPdmObjKey()
        {
            return (_PdmObj.InternalItem.getID());
        }
        public void AddPdmRelation(PdmRelation PdmRel)
        {
            _PdmRels.Add(PdmRel);
        }
        /// <summary>
        /// Only the first relation whose id equals key is touched. If instances remain, the loop
        /// breaks. If none remain, the relation is removed and the method returns at once, so the
        /// foreach never resumes over the changed list.
        /// </summary>
        public void RemoveRelation(string key, string instanceName)
        {
            foreach (PdmRelation rel in _PdmRels)
            {
                if (rel.InternalItem.getID().Equals(key))
                {
                    Boolean isLast = false;
                    rel.RemoveBomInstance(instanceName, out isLast); 
                    if (!isLast)
                    {
                        break;
                    }
                    _PdmRels.Remove(rel);
                    return;
                }
            }
        }
        public IDictionary<string, PdmRelation> GetPdmRelDictionary(string AttrName, ArasUtil ArasUtilObj)
        {
            IDictionary<string, PdmRelation> RelDict = new Dictionary<string, PdmRelation>();
            foreach (PdmRelation PdmRelObj in _PdmRels)
            {
                string PdmRelKey = PdmRelObj.GetPdmAttrVal(AttrName);
                // An empty attribute value gives one entry per instance name instead of one per
                // relation.
                if (ArasUtilObj.IsNullOrEmpty(PdmRelKey))
                {
                    foreach (KeyValuePair<string, Aras.IOM.Item> bominstances in PdmRelObj.InstanceRelationDict)
                    {
                        // Dictionary.Add throws ArgumentException if this instance name is already
                        // a key, from another instance or from an attribute value.
                        RelDict.Add(bominstances.Key, PdmRelObj);
                    }
                }
                else
                {
                    if (!RelDict.ContainsKey(PdmRelKey))
                    {
                        RelDict.Add(PdmRelKey, PdmRelObj);
                    }
                    else
                    {
                        // A repeated attribute value is reported as a PwbException naming the
                        // attribute and the value.
                        throw new PwbArasCommon.PwbException("ExpandTarget.GetPdmRelDictionary -> '" + AttrName + "' not unique ('" + PdmRelKey + "') !", "");
                    }
                }
            }
            return (RelDict);
        }
    }
}
