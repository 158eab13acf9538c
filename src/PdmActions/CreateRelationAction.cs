/*
 * Creates a relationship between two existing items from a CreateRelation request. It loads both
 * ends by their mapped classes. For BOM structure relations, or when CAD instances are used, it
 * refuses a duplicate, and for document structure relations it also checks across CAD generations.
 * It may generate an instance name, adds a classification from the subclass, and creates the
 * relationship through the left object. BOM relations, and document relations in CAD instance
 * mode, then get instance relations from the request or a single default one. The response
 * receives the locked relationship followed by its right node with generation change info.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class CreateRelationAction : PdmAction
    {
        public CreateRelationAction(global::Aras.IOM.Innovator innovator, XmlElement request, PdmSessionInfo sessionInfo, ref PwbArasCommon.TempFileWriter writer) : base(innovator, request, sessionInfo, ref writer)
        {
        }
        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("CreateRelation.PerformAction", true);
            // The first "o" child describes the whole relation; anything other than an element
            // there is rejected with ArgumentException.
            XmlNode leftNode = this.RequestElement.SelectSingleNode("o");
            if (!(leftNode is XmlElement))
            {
                throw new ArgumentException("Cannot load left object: Node + '" + leftNode.OuterXml + "' is not an XmlElement");
            }
            RelationshipData relationData = new RelationshipData((XmlElement)leftNode);
            // Lookups use the mapped main classes. relationData.ClassName is used unmapped below,
            // both for the CAD related relation test and for GetSubClass.
            string altleftClass = this.ClassNameMapper.GetMainClass(relationData.LeftClassName);
            string altrightClass = this.ClassNameMapper.GetMainClass(relationData.RightClassName);
            string relationClass = this.ClassNameMapper.GetMainClass(relationData.ClassName);
            IDictionary<string, string> attributes = relationData.Attributes;
            global::Aras.IOM.Item leftItem = this.Innovator.getItemById(altleftClass, relationData.LeftId);
            this.ArasHelper.RequireItem(leftItem, "Object of type '" + altleftClass + "' does not exist.", null);
            global::Aras.IOM.Item rightItem = this.Innovator.getItemById(altrightClass, relationData.RightId);
            this.ArasHelper.RequireItem(rightItem, "Object of type '" + altrightClass + "' does not exist.", null);
            PdmObject2 leftObject = new PdmObject2(this.Innovator, this.SessionInfo, ref leftItem, ref this.LogWriter);
            // Duplicate checks only run for the BOM structure main class or when the session uses
            // CAD instances.
            if (relationClass == this.GetSessionInfo2().GetBomPartStructMainClass() || this.GetSessionInfo2().IsUseCadInstance())
            {
                global::Aras.IOM.Item existingRelation = this.ArasHelper.GetRelations(this.Innovator, leftItem, rightItem, relationClass);
                // Null means there is no existing relation. An error item is reported. Any other
                // result counts as a duplicate, which gives a warning and returns without creating
                // anything.
                if (existingRelation != null)
                {
                    if (existingRelation.isError())
                    {
                        this.ReportItemError(existingRelation);
                        return this.ResponseFunction;
                    }
                    else
                    {
                        PdmObject2 existingRight = new PdmObject2(this.Innovator, this.SessionInfo, ref rightItem, ref this.LogWriter);
                        this.ShowMessage("Relation between " + ((PdmNodeBase)leftObject).Describe() + " and " + ((PdmNodeBase)existingRight).Describe() + " already exists", PwbServerAddin.Base.MessageType.Warning);
                        return this.ResponseFunction;
                    }
                }
                // For document structure relations, a different generation of the right item
                // already under the left item blocks creation with an error message.
                if (relationClass.Equals(this.GetSessionInfo2().GetDocStructMainClass()))
                {
                    string message = null;
                    if (this.CheckCadStructure(leftItem, rightItem, relationClass, out message))
                    {
                        this.ShowMessage(message, PwbServerAddin.Base.MessageType.Error);
                        return this.ResponseFunction;
                    }
                }
            }
            // ClearAttributes() on leftObject returns a flag. Together with the forced-version
            // setting, it decides whether attributes are reloaded and logged, and it is called
            // again below to choose the version mode.
            if (this.SessionInfo.IsCreateNewVersionForced() && leftObject.ClearAttributes())
            {
                leftObject.GetAttributes();
                leftObject.PrintAttributes();
            }
            if (relationData.ClassName == this.GetSessionInfo2().GetCadRelatedRelation() && !this.GetSessionInfo2().IsUseCadInstance())
            {
                string instanceNameAttr = this.GetSessionInfo2().GetDocStructInstanceNameAttr();
                // An instance name is generated only for the CAD related relation without CAD
                // instance mode, and only when the request did not supply one.
                if (!attributes.ContainsKey(instanceNameAttr))
                {
                    string partNumber = rightItem.getProperty(this.GetSessionInfo2().GetFilePartNumberAttr());
                    global::Aras.IOM.Item foundRelation = null;
                    int counter = 1;
                    string instanceName = null;
                    // Tries partNumber.1, partNumber.2 and so on until no relation of this class
                    // between the two ids has that name. With P.1 and P.2 taken, the loop ends
                    // with P.3 and counter at 4.
                    do
                    {
                        instanceName = partNumber + "." + counter.ToString();
                        foundRelation = this.ArasHelper.GetRelations(this.Innovator, relationData.LeftId, relationData.RightId, relationClass, instanceNameAttr, instanceName);
                        counter++;
                    } while (foundRelation != null);
                    attributes.Add(instanceNameAttr, instanceName);
                }
            }
            string subClass = this.ClassNameMapper.GetSubClass(relationData.ClassName);
            PdmRelation relation = null;
            try
            {
                if (!this.ArasHelper.IsNullOrEmpty(subClass))
                {
                    attributes.Add("classification", subClass);
                }
                // The version mode is Unspecified when leftObject.ClearAttributes() is true, and
                // KeepVersion otherwise. The created relation item is then wrapped together with
                // both ends.
                global::Aras.IOM.Item relationItem = leftObject.CreateRelation2(rightItem, relationClass, attributes, leftObject.ClearAttributes() ? ArasUtil.VersionMode.Unspecified : ArasUtil.VersionMode.KeepVersion, null, null, null);
                PdmObject2 rightObject = new PdmObject2(this.Innovator, this.SessionInfo, ref rightItem, ref this.LogWriter);
                relation = new PdmRelation(this.Innovator, this.GetSessionInfo2(), leftObject, relationItem, rightObject, true, ref this.LogWriter);
            }
            catch (PwbException ex)
            {
                GetExceptionMessage(ex);
                return ResponseFunction;
            }
            // Both flags need the main class and the subclass to match. Because && binds tighter
            // than ||, BOM relations always qualify, while document relations also need CAD
            // instance mode.
            bool isBomRelation = relationClass == this.GetSessionInfo2().GetBomPartStructMainClass() && subClass == this.GetSessionInfo2().GetBomPartStructSubClass();
            bool isDocRelation = relationClass == this.GetSessionInfo2().GetDocStructMainClass() && subClass == this.GetSessionInfo2().GetDocStructSubClass();
            if (isBomRelation || isDocRelation && this.GetSessionInfo2().IsUseCadInstance())
            {
                string rightPartNumber = rightItem.getProperty(this.GetSessionInfo2().GetCadPartNumberAttr());
                // Stays true when the fetch returns null, returns an error or throws, so a failed
                // check still leads to adding instances. Only an existing instance relation
                // suppresses them.
                bool addDefaultInstance = true;
                try
                {
                    string instanceClass = "";
                    if (isBomRelation)
                    {
                        instanceClass = this.SessionInfo.GetPdmBomInstanceClass();
                    }
                    else
                    {
                        instanceClass = this.SessionInfo.GetPdmCadInstanceClass();
                    }
                    global::Aras.IOM.Item result = ((PdmNodeBase)relation).CurrentItem().fetchRelationships(instanceClass);
                    if (result == null)
                    {
                        this.LogWriter.WriteLine("CreateRelation.PerformAction -> Result ('" + instanceClass + "') is null !", true);
                    }
                    else if (result.isError())
                    {
                        this.LogWriter.WriteLine("CreateRelation.PerformAction -> Result ('" + instanceClass + "') is error:", true);
                        this.LogWriter.WriteLine(result.getErrorString(), true);
                    }
                    else
                    {
                        // Counts relationship items anywhere under the result; one or more means
                        // instance relations already exist.
                        int relationCount = result.getItemsByXPath("//Item/Relationships/Item").getItemCount();
                        this.LogWriter.WriteLine("CreateRelation.PerformAction -> " + relationCount.ToString() + " relation(s) of type '" + instanceClass + "' exist(s)", true);
                        if (relationCount > 0)
                        {
                            addDefaultInstance = false;
                            this.LogWriter.WriteLine("CreateRelation.PerformAction -> not adding default instance relation", true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.LogWriter.WriteLine("CreateRelation.PerformAction -> caught exception '" + ex.Message + "'", true);
                    this.LogWriter.WriteLine(ex.StackTrace, true);
                }
                if (addDefaultInstance)
                {
                    // Each instance element in the request becomes one instance relation. If there
                    // are none, a single default instance is added instead.
                    XmlNodeList instanceNodes = this.RequestElement.SelectNodes("children/instance");
                    if (instanceNodes != null && instanceNodes.Count > 0)
                    {
                        foreach (XmlNode instanceNode in instanceNodes)
                        {
                            if (instanceNode is XmlElement)
                            {
                                ChildPartInstanceInfo instanceInfo = new ChildPartInstanceInfo((XmlElement)instanceNode, this.SessionInfo);
                                this.AddInstanceToRelation(instanceInfo.PartNumber, instanceInfo.Revision, string.Empty, relation, null, null, null, null);
                            }
                        }
                    }
                    else
                    {
                        TransformOps transform = new TransformOps();
                        // The default instance is named after the right item's CAD part number
                        // plus .1, so X becomes X.1. It gets a 4x4 identity transform in flat
                        // string form.
                        this.AddInstanceToRelation(rightPartNumber + ".1", transform.CreateIdentity(4).ToFlatString(), string.Empty, relation, null, null, null, null);
                    }
                }
            }
            ((PdmNodeBase)relation).Lock();
            // The relationship is locked before it is appended, and the right node is appended
            // after it.
            this.ResponseBuilder.AppendNode(relation, ref this.ResponseElement);
            // relation.ClearAttributes() yields the right-hand PdmObject2. It gets generation
            // change info relative to the left object's current item before being saved and
            // appended.
            PdmObject2 rightNode = relation.ClearAttributes();
            this.AddGenerationChangeInfo(relationData.LeftObject, ((PdmNodeBase)leftObject).CurrentItem(), ref rightNode);
            List<PdmObject2> changedObjects = new List<PdmObject2>
            {
                rightNode
            };
            // Flexible item info is retrieved and saved under the CreateRelation label for the
            // right node only.
            this.SessionInfo.RetrieveAndSaveFlexibleItemInfo("CreateRelation", changedObjects);
            this.ResponseBuilder.AppendNode(rightNode, ref this.ResponseElement);
            return this.ResponseFunction;
        }
        /// <summary>
        /// Returns true when an item already related to the left item through relationClass
        /// resolves to the same generation ID as the right item. The right item's generation ID is
        /// resolved first and the related items are collected; then each one is resolved and
        /// compared. The loop logs every item rather than stopping at a match. Exceptions are
        /// logged and swallowed, and the flag is returned as set so far, so a lookup that fails
        /// before any match lets creation go on.
        /// </summary>
        private bool CheckCadStructure(global::Aras.IOM.Item leftItem, global::Aras.IOM.Item rightItem, string relationClass, out string message)
        {
            bool exists = false;
            message = "";
            try
            {
                string rightName = "";
                string rightRevision = "";
                string rightInfo;
                string rightId = this.ArasHelper.GetItemGenerationInfo(this.Innovator, rightItem, ref rightName, ref rightRevision, out rightInfo, null).getID();
                this.LogWriter.WriteLine("CreateRelation.CheckCadStructure -> existing right item'" + rightName + "' / '" + rightRevision + "' -> '" + rightId + "'", true);
                this.LogWriter.WriteLine("CreateRelation.CheckCadStructure -> expanded right items:", true);
                IList<global::Aras.IOM.Item> relatedItems = new List<global::Aras.IOM.Item>();
                ExpandUtil expandUtil = new ExpandUtil(this.ArasHelper);
                foreach (global::Aras.IOM.Item relationItem in expandUtil.GetRelatedItems(this.Innovator, leftItem.getID(), relationClass))
                {
                    global::Aras.IOM.Item relatedItem = relationItem.getRelatedItem();
                    relatedItems.Add(relatedItem);
                }
                foreach (global::Aras.IOM.Item relatedItem in relatedItems)
                {
                    string name = "";
                    string revision = "";
                    string info;
                    global::Aras.IOM.Item generationItem = this.ArasHelper.GetItemGenerationInfo(this.Innovator, relatedItem, ref name, ref revision, out info, null);
                    this.LogWriter.WriteLine("-> '" + name + "' / '" + revision + "' -> '" + generationItem.getID() + "'", true);
                    if (rightId.Equals(generationItem.getID()))
                    {
                        this.LogWriter.WriteLine("CreateRelation.CheckCadStructure -> found the same ID, item exists in the structure", true);
                        exists = true;
                        message = "Relation already exists (different generation)";
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogWriter.WriteLine("CreateRelation.CheckCadStructure -> caught exception '" + ex.Message + "'", true);
                this.LogWriter.WriteLine(ex.StackTrace, true);
            }
            return exists;
        }
    }
}
