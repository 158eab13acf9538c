/*
 * Builds a single response element for a relation without splitting it into instances. After the
 * key, regular attributes and PwbInfo entries copied from the relation, it reads the
 * transformation matrix and instance description directly from the relation Item's XML with XPath
 * and adds them to PwbInfo. It chooses CAD instance or document structure attribute names
 * depending on the relation class. For relations other than the part-to-CAD-document relation, it
 * also adds the instance name.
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
    class RelationResponseBuilder : AbstractResponseBuilder
    {
        public RelationResponseBuilder(Innovator InnovatorObj, PdmNode PdmNode, IDictionary<string, string> AdditionalPwbInfoAttr, 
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
                throw new PwbException("RelationResponseBuilder.BuildResponse -> " + _PdmNode.InternalItem.getID() + " is not a relation!", "");
            }

            IDictionary<string, Item> instRelDict = Relation.InstanceRelationDict;

            XmlElement PdmRelationXml = _XmlDoc.CreateElement(Relation.MainXmlTag);

            // The main class name is used in the XPath type filter below, while the CAD 2D check
            // uses GetPdmClass instead.
            string pdmClassName = Relation.GetPdmMainClass();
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

            // extract additional values that are stored in the database (MATRIX, Instance_Desc), and add them to the XML
            bool isCad2DStructRel = (Relation.GetPdmClass() == _PdmSessionInfo.GetPartToCadDocRelation());
            string matrixAttrName = isCad2DStructRel ? _PdmSessionInfo.GetCadInstTrafoAttr() : _PdmSessionInfo.GetDocStructTrafoAttr();
            string instDescAttrName = isCad2DStructRel ? _PdmSessionInfo.GetCadInstDescAttr() : _PdmSessionInfo.GetDocStructInstanceDescAttr();

            Item itm = Relation.InternalItem;
            // Only the first matching property node is used, in document order across the whole
            // Item DOM.
            XPathNodeIterator matrixIter = itm.dom.CreateNavigator().Select("//Item[@type='" + pdmClassName + "']/" + matrixAttrName);
            if (matrixIter.Count > 0 && matrixIter.MoveNext())
            {
                string matrixString = matrixIter.Current.Value;
                Matrix Mx = new Matrix(4, 4);

                if (matrixString == null || matrixString.Trim().Length == 0)
                {
                    MatrixUtil matrixUtilObj = new MatrixUtil();
                    Mx = matrixUtilObj.GetIdentity(4);
                }
                else
                {
                    // Parsing here depends directly on BOM part structure mode, not on the
                    // relation's class.
                    Mx.ReadFromString(matrixString, _PdmSessionInfo.UseBomPartStructure());
                }

                // will be of the form: attrName, i, j with i=[1,4], j=[1,4]
                string TrafoMatrixAttrName = _PdmSessionInfo.GetMatrixAttrName();
                // Each cell holds a single value without braces, unlike the per-instance lists in
                // InstanceRelationResponseBuilder. With matrix attribute name P, the keys run from
                // P11 to P44.
                IDictionary<string, StringBuilder> MatrixEntries = new Dictionary<string, StringBuilder>();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        string MxIndex = TrafoMatrixAttrName + (i + 1) + (j + 1);
                        if (MatrixEntries.ContainsKey(MxIndex))
                        {
                            MatrixEntries[MxIndex].Append(Mx[i, j]);
                        }
                        else
                        {
                            MatrixEntries.Add(MxIndex, Mx[i, j]);
                        }
                    }
                }

                foreach (KeyValuePair<string, StringBuilder> MatrixValPair in MatrixEntries)
                {
                    AddPwbInfoAttribute(MatrixValPair.Key, MatrixValPair.Value.ToString(), "", ref PwbInfoXmlElem);
                }
            }

            XPathNodeIterator instDescIter = itm.dom.CreateNavigator().Select("//Item[@type='" + pdmClassName + "']/" + instDescAttrName);
            // The description is added only when its property element exists; an element that
            // exists but is empty still yields an empty entry.
            if (instDescIter.Count > 0 && instDescIter.MoveNext())
            {
                string instDescVal = instDescIter.Current.Value;
                AddPwbInfoAttribute(_PdmSessionInfo.GetInstDescrNamePwbInfoAttr(), instDescVal, "", ref PwbInfoXmlElem);
            }
            
            // output instance rel attributes instanceName, originalInstanceName if relation on part                          
            if (!isCad2DStructRel)  // for bom structure or mech-assy rel directly on part
            {                
                // The instance name comes from the relation Item's property and is written as both
                // the current and the original name.
                string instNameAttr = _PdmSessionInfo.GetDocStructInstanceNameAttr();
                string instName = itm.getProperty(instNameAttr);
                AddPwbInfoAttribute(_PdmSessionInfo.GetInstanceNamePwbInfoAttr(), instName, "", ref PwbInfoXmlElem);
                AddPwbInfoAttribute(_PdmSessionInfo.GetOrigInstNamePwbInfoAttr(), instName, "", ref PwbInfoXmlElem);
            }            

            retVal.Add(PdmRelationXml);

            return retVal;
        }
    }
}
