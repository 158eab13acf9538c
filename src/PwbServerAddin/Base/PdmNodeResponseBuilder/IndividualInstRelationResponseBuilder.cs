/*
 * Builds one response element per instance of a multi-quantity relation, so each instance looks
 * like a separate relation to the client. The attribute names for matrix, name and description are
 * chosen once from session info. The choice depends on whether BOM part structure mode is on and
 * whether the relation belongs to the CAD document structure class. Each element gets the instance
 * Item's ID as its key and a copy of the relation's regular attributes and PwbInfo entries. It
 * then receives the instance's own name, description, activation, configuration and transformation
 * matrix values.
 */
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

namespace PwbServerAddin.Base.PdmNodeResponseBuilder
{
    /// <summary>
    /// This class separates the multi-quantity relation into multiple pseudo-individual instance relations
    /// for the UI
    /// </summary>
    class IndividualInstRelationResponseBuilder : AbstractResponseBuilder
    {
        
        public IndividualInstRelationResponseBuilder(Innovator InnovatorObj, PdmNode PdmNode, IDictionary<string, string> AdditionalPwbInfoAttr,
                PdmSessionInfo PdmSessionInfo, bool GetLatestGeneration, XmlDocument XmlDoc
            ) : base(InnovatorObj, PdmNode, AdditionalPwbInfoAttr, GetLatestGeneration, PdmSessionInfo, XmlDoc)
        {
        }

        /// <summary>
        /// Throws when the node is not a relation or has no instance Items. Otherwise it returns
        /// one element per entry of InstanceRelationDict; for example, three instance Items give
        /// three elements.
        /// </summary>
        protected override IList<XmlElement> BuildResponse()
        {
            ArasUtilBase arasUtilObj = new ArasUtilBase();
            IList<XmlElement> retVal = new List<XmlElement>();
            PdmRelation Relation = _PdmNode as PdmRelation;
            if (Relation == null)
            {
                throw new PwbException("InstanceRelationResponseBuilder -> " + _PdmNode.InternalItem.getID() + " is not a relation!", "");
            }
            else
            {
                IDictionary<string, Item> instRelationDict = Relation.InstanceRelationDict;
                if(instRelationDict == null || instRelationDict.Count == 0)
                {
                    throw new PwbException("IndividualInstRelationResponseBuilder.BuildResponse -> No instance relations found on multi-quantity relation with id: '"
                        + Relation.InternalItem.getID() + "'", "");
                }

                // True only when BOM part structure mode is on and the relation's main class
                // differs from the CAD document structure main class. In that case BOM instance
                // attribute names are used for matrix, name and description.
                bool outputBomMatrixAsTrafoMatrix = (_PdmSessionInfo.UseBomPartStructure() && _PdmSessionInfo.GetCadDocStructMainClass() != Relation.GetPdmMainClass());
                string instMatrixAttr;
                string instNameAttr;
                string instDescAttr;
                string relInstActivateAttr;
                if (outputBomMatrixAsTrafoMatrix)  // bom structure output as cad structure (no asm rel on part)
                {
                    instMatrixAttr = _PdmSessionInfo.GetBomInstTrafoAttr();
                    instNameAttr = _PdmSessionInfo.GetBomInstNameAttr();
                    instDescAttr = _PdmSessionInfo.GetBomInstDescAttr();
                }
                else  // cad structure output as cad structure (or bom structure in traditional bom structure mode)
                {
                    instMatrixAttr = _PdmSessionInfo.GetCadInstTrafoAttr();
                    instNameAttr = _PdmSessionInfo.GetCadInstNameAttr();
                    instDescAttr = _PdmSessionInfo.GetCadInstDescAttr();
                }

                // Unlike the three names above, the activation attribute depends on BOM part
                // structure mode alone.
                if(_PdmSessionInfo.UseBomPartStructure())
                {
                    relInstActivateAttr = _PdmSessionInfo.GetBomInstActivateAttr();
                }
                else
                {
                    relInstActivateAttr = _PdmSessionInfo.GetCadInstActivateAttr();
                }

                foreach (KeyValuePair<string, Item> instRelIt in instRelationDict)
                {
                    // All elements share the relation's tag name and are not attached to a parent.
                    XmlElement indivInstRelation = _XmlDoc.CreateElement(Relation.MainXmlTag);
                    Item indivRelItem = instRelIt.Value;

                    // prepare pdm key attribute for individual relation
                    AddPdmAttribute(_PdmSessionInfo.GetKeyAttribute(), indivRelItem.getID(), ref indivInstRelation);

                    // copy all regular output attributes
                    foreach (KeyValuePair<string, PdmAttrValue> attribIterator in Relation.PdmAttrDictIterator)
                    {
                        // Every instance element repeats the same relation attributes, so only the
                        // key and the instance-specific values differ between them.
                        AddPdmAttribute(attribIterator.Key, attribIterator.Value, ref indivInstRelation);
                    }

                    XmlElement pwbInfo = CreatePwbInfoElement(ref indivInstRelation);
                    foreach (KeyValuePair<string, KeyValuePair<string, string>> pwbAttribKvpair in Relation.PwbInfoAttrIterator)
                    {
                        string pwbKeyVal = pwbAttribKvpair.Key;
                        string attrName = pwbAttribKvpair.Value.Key;
                        string updateDirection = pwbAttribKvpair.Value.Value;

                        // The PwbKey entry is rewritten to the instance Item's ID so each element
                        // has its own key; all other entries are copied unchanged.
                        if(pwbKeyVal == "PwbKey")
                        {
                            attrName = indivRelItem.getID();
                        }

                        AddPwbInfoAttribute(pwbKeyVal, attrName, updateDirection, ref pwbInfo);
                    }

                    // Keeps the parent relation's ID available, because the element's key is now
                    // the instance ID.
                    AddPwbInfoAttribute("PwbRelationKey", Relation.InternalItem.getID(), "", ref pwbInfo);

                    // extract name and description and create attributes
                    string instName = indivRelItem.getProperty(instNameAttr);
                    string instDesc = indivRelItem.getProperty(instDescAttr);
                    string activState = null;
                    // relationship activation only if non-empty
                    if(!String.IsNullOrEmpty(relInstActivateAttr))
                    {
                        // Stays null when no activation attribute is configured, and the matching
                        // PwbInfo entry below is then skipped too.
                        activState = indivRelItem.getProperty(relInstActivateAttr);
                    }

                    // The instance name is written here as a PDM attribute and again below as
                    // PwbInfo entries.
                    AddPdmAttribute(_PdmSessionInfo.GetInstanceNamePdmAttr(), instName, ref indivInstRelation);
                    string attr2DProdRel = _PdmSessionInfo.GetCadInst2DProductRelIdAttr();
                    // When a 2D product relation attribute is configured, its value and the
                    // instance matrix property are also written as plain PDM attributes.
                    if (!_ArasUtilObj.IsNullOrEmpty(attr2DProdRel))
                    {
                        string rel2DProdId = indivRelItem.getProperty(attr2DProdRel);
                        AddPdmAttribute(attr2DProdRel, rel2DProdId, ref indivInstRelation);

                        string matrix2DProdXform = indivRelItem.getProperty(instMatrixAttr);
                        AddPdmAttribute(instMatrixAttr, matrix2DProdXform, ref indivInstRelation);
                    }

                    // Optional tag for the configuration expression on the CAD_Structure_Instance_Config_Item
                    try
                    {
                        // Gets the value, hoping that there is an Item returned, where
                        // the name property contains the evaluation result
                        string itemPropName = _PdmSessionInfo.ConfigurationExpressionAttribute();

                        // if there is a the suppresionExection, display the value, otherwise the Item is empty
                        // and the keyed_name contains the value
                        string suppressionExecField = "keyed_name";
                        string pdmAttrName = _PdmSessionInfo.GetInstanceConfigItemAttribute();

                        // Reads the keyed_name XML attribute of the configuration property, not
                        // its text value. Nothing is added when that attribute is empty.
                        string configExpr = indivRelItem.getPropertyAttribute(itemPropName, suppressionExecField);
                        if (!arasUtilObj.IsNullOrEmpty(configExpr))
                        {
                            AddPdmAttribute(pdmAttrName, configExpr, ref indivInstRelation);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the configuration expression is logged, and the
                        // instance is still output without it.
                        _Log.WriteLine("IndividualInstRelationResponseBuilder.BuildResponse -> caught exception:'" + ex.Message + "'", true);
                        _Log.WriteLine(ex.StackTrace, true);
                    }
                    // End optional configuration expression attribute
                    // Adding INST_NAME to PwbInfo elements
                    AddPwbInfoAttribute(_PdmSessionInfo.GetInstanceNamePwbInfoAttr(), instName, "", ref pwbInfo);
                    // The original and current instance names receive the same value here.
                    AddPwbInfoAttribute(_PdmSessionInfo.GetOrigInstNamePwbInfoAttr(), instName, "", ref pwbInfo);
                    AddPwbInfoAttribute(_PdmSessionInfo.GetInstDescrNamePwbInfoAttr(), instDesc, "", ref pwbInfo);
                    if(!String.IsNullOrEmpty(relInstActivateAttr))
                    {
                        AddPwbInfoAttribute(_PdmSessionInfo.GetActivateBomStatePwbInfoAttr(), activState, "", ref pwbInfo);
                    }

                    // PdmNodeUtil writes the matrix entries from the instance Item, using the
                    // selected matrix attribute and the BOM flag.
                    _PdmNodeUtilObj.AddPwbInfoTrafoMatrixAttrs(_PdmSessionInfo, outputBomMatrixAsTrafoMatrix, instMatrixAttr, indivRelItem,
                        ref pwbInfo, ref _XmlDoc);

                    retVal.Add(indivInstRelation);
                }
            }

            return retVal;

        }
    }
}
