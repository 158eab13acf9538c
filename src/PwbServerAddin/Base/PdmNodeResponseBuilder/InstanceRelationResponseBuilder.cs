/*
 * Builds a single response element for a relation with several instances and packs the
 * per-instance values into PwbInfo lists. First it writes the relation's key, attributes and
 * PwbInfo entries. It then walks the relation's local instance names in order and looks up each
 * instance Item. For each one it appends the name, original name, description, activation flag,
 * index and 16 matrix values as {value} items to parallel StringBuilders. Instances removed by
 * filtering are skipped before anything is appended, so every list has the same number of items in
 * the same order. All lists are written as PwbInfo entries at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.IOM;
using System.Xml.XPath;
using PwbArasCommon;

namespace PwbServerAddin.Base.PdmNodeResponseBuilder
{
    class InstanceRelationResponseBuilder : AbstractResponseBuilder
    {
        public InstanceRelationResponseBuilder(Innovator InnovatorObj, PdmNode PdmNode, IDictionary<string, string> AdditionalPwbInfoAttr,
                PdmSessionInfo PdmSessionInfo, bool GetLatestGeneration, XmlDocument XmlDoc
            ) : base(InnovatorObj, PdmNode, AdditionalPwbInfoAttr, GetLatestGeneration, PdmSessionInfo, XmlDoc)
        {
        }

        /// <summary>
        /// Throws when the node is not a PdmRelation; otherwise it returns exactly one element.
        /// </summary>
        protected override IList<XmlElement> BuildResponse()
        {
            IList<XmlElement> retVal = new List<XmlElement>();
            PdmRelation Relation = _PdmNode as PdmRelation;

            if (Relation == null)
            {
                throw new PwbException("InstanceRelationResponseBuilder -> " + _PdmNode.InternalItem.getID() + " is not a PDM Relation!", "");
            }

            IDictionary<string, Item> instRelDict = Relation.InstanceRelationDict;

            XmlElement PdmRelationXml = _XmlDoc.CreateElement(Relation.MainXmlTag);

            // attribute that contains the key value
            AddPdmAttribute(_PdmSessionInfo.GetKeyAttribute(), Relation.InternalItem.getID(), ref PdmRelationXml);

            // copy all regular output attributes
            foreach (KeyValuePair<string, PdmAttrValue> attribIterator in Relation.PdmAttrDictIterator)
            {
                AddPdmAttribute(attribIterator.Key, attribIterator.Value, ref PdmRelationXml);
            }

            XmlElement PwbInfoXmlElem = CreatePwbInfoElement(ref PdmRelationXml);

            foreach (KeyValuePair<string, KeyValuePair<string, string>> PwbAttribKvpair in Relation.PwbInfoAttrIterator)
            {
                string attrName = PwbAttribKvpair.Key;
                string attrValue = PwbAttribKvpair.Value.Key;
                string updateDirection = PwbAttribKvpair.Value.Value;
                AddPwbInfoAttribute(attrName, attrValue, updateDirection, ref PwbInfoXmlElem);
            }


            // instance rel attributes PdmInstanceName, PdmInstDescription
            // are output on the relation itself. The values are extracted from the database


            bool bomOutputAsTrafoMatrix = false;
            // BOM instance attributes are used only in BOM part structure mode and only when the
            // node's main class is the Aras BOM part structure class. This flag also selects the
            // activation attribute and controls how the matrix string is parsed.
            if (_PdmSessionInfo.UseBomPartStructure() && _PdmNode.GetPdmMainClass() == _PdmSessionInfo.GetArasBomPartStructMainClass())
            {
                bomOutputAsTrafoMatrix = true;
            }

            // select the trafomatrix to be output
            string instTrafoMatrixAttr;
            string instNameAttr;
            string InstDescAttr;
            if (bomOutputAsTrafoMatrix)  // bom structure output as cad structure (no asm rel on part)
            {
                instTrafoMatrixAttr = _PdmSessionInfo.GetBomInstTrafoAttr();
                instNameAttr = _PdmSessionInfo.GetBomInstNameAttr();
                InstDescAttr = _PdmSessionInfo.GetBomInstDescAttr();
            }
            else  // otherwise bomOutputAsCadStruct is false
            {
                instTrafoMatrixAttr = _PdmSessionInfo.GetCadInstTrafoAttr();
                instNameAttr = _PdmSessionInfo.GetCadInstNameAttr();
                InstDescAttr = _PdmSessionInfo.GetCadInstDescAttr();
            }

            StringBuilder InstanceNames = new StringBuilder();
            StringBuilder OrigInstNames = new StringBuilder();
            StringBuilder InstDescNames = new StringBuilder();
            StringBuilder InstanceIndices = new StringBuilder();
            string instActivateAttr = bomOutputAsTrafoMatrix ? _PdmSessionInfo.GetBomInstActivateAttr() : _PdmSessionInfo.GetCadInstActivateAttr();               
            StringBuilder ActivationState = new StringBuilder();
            // Maps each matrix cell name to its brace list; each entry is created when the first
            // kept instance is processed.
            IDictionary<string, StringBuilder> MatrixNames = new Dictionary<string, StringBuilder>();

            int InstanceCounter = 0;
            IList<string> relInstanceNames = GetRelationInstanceNames();
            // Names with no Item in InstanceRelationDict are skipped without logging.
            foreach (string InstanceName in relInstanceNames)
            {
                if (instRelDict.ContainsKey(InstanceName))
                {
                    Item instRel = instRelDict[InstanceName];

                    //matrix
                    string trafoMatrix = instRel.getProperty(instTrafoMatrixAttr);

                    Matrix mx = new Matrix(4, 4);

                    // A missing or blank matrix property yields the 4x4 identity matrix.
                    if (trafoMatrix == null || trafoMatrix.Trim().Length == 0)
                    {
                        MatrixUtil matrixUtilObj = new MatrixUtil();
                        mx = matrixUtilObj.GetIdentity(4);
                    }
                    else
                    {
                        mx.ReadFromString(trafoMatrix, bomOutputAsTrafoMatrix);
                    }

                    //instancename
                    string InstName = instRel.getProperty(instNameAttr);

                    //original instancename
                    string OrigInstName = InstName;
                    // Maps the current name to the recorded original name; without a record, both
                    // values are the same.
                    if (Relation.OriginalInstanceNameDict != null && Relation.OriginalInstanceNameDict.ContainsKey(InstName))
                    {
                        OrigInstName = Relation.OriginalInstanceNameDict[InstName];
                    }

                    //instance desc
                    string InstDesc = instRel.getProperty(InstDescAttr);

                    string activFlag = null;
                    // relationship activation only if non-empty
                    if (!string.IsNullOrEmpty(instActivateAttr))
                    {
                        activFlag = instRel.getProperty(instActivateAttr);
                    }

                    bool addCurrentInstance = true;
                    // A null filter list keeps every instance; a non-null list keeps only the
                    // names it contains.
                    if (Relation.InstanceNamesAfterFiltering != null && !Relation.InstanceNamesAfterFiltering.Contains(InstName))
                    {
                        // remove from PwbInfo list "InstanceNamesAfterFiltering"
                        WriteLine("InstanceRelationResponseBuilder.BuildResponse -> instance name '" + InstName + "' has been filtered out, not adding it");
                        addCurrentInstance = false;
                    }

                    if (addCurrentInstance)
                    {
                        InstanceNames.Append("{" + InstName + "}");
                        OrigInstNames.Append("{" + OrigInstName + "}");
                        InstDescNames.Append("{" + InstDesc + "}");

                        if (!string.IsNullOrEmpty(instActivateAttr))
                        {
                            ActivationState.Append("{" + activFlag + "}");
                        }                        
                        // The counter grows only for kept instances, so the indices run 1, 2, 3
                        // without gaps even when some instances are filtered out.
                        InstanceIndices.Append("{" + (++InstanceCounter) + "}");

                        String TrafoMatrixAttrName = _PdmSessionInfo.GetMatrixAttrName();
                        for (int i = 0; i < 4; i++)
                        {
                            for (int j = 0; j < 4; j++)
                            {
                                // This is string concatenation, not addition: with matrix
                                // attribute name P, i=1 and j=2 give P23.
                                string MxIndex = TrafoMatrixAttrName + (i + 1) + (j + 1);
                                if (MatrixNames.ContainsKey(MxIndex))
                                {
                                    // For example, two kept instances with cell (1,1) values a and
                                    // b give {a}{b} under the key P11.
                                    MatrixNames[MxIndex].Append("{" + mx[i, j] + "}");
                                }
                                else
                                {
                                    MatrixNames.Add(MxIndex, new StringBuilder("{" + mx[i, j] + "}"));
                                }
                            }
                        }
                    }
                }
            }

            // output the InstanceNames
            AddPwbInfoAttribute(_PdmSessionInfo.GetInstanceNamesPwbInfoAttr(), InstanceNames.ToString(), "", ref PwbInfoXmlElem);
            // The lists are written even when empty. With no kept instance each list is an empty
            // string, and no matrix entries are added because MatrixNames stays empty.
            AddPwbInfoAttribute(_PdmSessionInfo.GetOrigInstNamesPwbInfoAttr(), OrigInstNames.ToString(), "", ref PwbInfoXmlElem);
            AddPwbInfoAttribute(_PdmSessionInfo.GetInstDescrNamesPwbInfoAttr(), InstDescNames.ToString(), "", ref PwbInfoXmlElem);
            // Uses the same check as inside the loop, so ActivationState either has one item per
            // kept instance or the entry is left out.
            if(!string.IsNullOrEmpty(instActivateAttr))
            {
                AddPwbInfoAttribute(_PdmSessionInfo.GetActivateBomStatesPwbInfoAttr(), ActivationState.ToString(), "", ref PwbInfoXmlElem);
            }            

            // output index list
            AddPwbInfoAttribute(_PdmSessionInfo.GetMatrixIndexAttrName(), InstanceIndices.ToString(), "", ref PwbInfoXmlElem);

            // output transformation matrix as list of values for each matrix index
            foreach (KeyValuePair<string, StringBuilder> MatrixValPair in MatrixNames)
            {
                AddPwbInfoAttribute(MatrixValPair.Key, MatrixValPair.Value.ToString(), "", ref PwbInfoXmlElem);
            }

            retVal.Add(PdmRelationXml);

            return retVal;
        }
    }
}
