/*
 * Attaches a configuration item to relation items listed in the request, or removes it from them.
 * The information attribute names one of four actions, compared with names configured in the
 * session: set or remove, at instance or at reference relations. For set actions the single o
 * element identifies the configuration item. The r elements are resolved to relation items, which
 * instance actions map to instance relation classes. Each relation is then updated through
 * ConfigFilterUtil with the configuration item's ID, or with an empty value to remove it. Failures
 * for one element or one update become messages, and the remaining relations are still processed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PdmActions
{
    class SetConfigInfoToRelsAction : PdmAction
    {
        /// <summary>
        /// Created once per action and used for every relation update.
        /// </summary>
        private ConfigFilterUtil delClsRelObj;

        public SetConfigInfoToRelsAction(Innovator pInnovator, XmlElement pActionNode, PdmSessionInfo pActionInfo, ref TempFileWriter pDebugFile)
            :base(pInnovator, pActionNode, pActionInfo, ref pDebugFile)
        {
            delClsRelObj = new ConfigFilterUtil(pInnovator, pActionInfo, pDebugFile);
        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("SetConfigInfoToRels.PerformAction", true);

            string actionName = RequestElement.GetAttribute("information");
            LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> " + "ActionStr:'" + actionName + "'", true);

            Item configItem = null;

            // Only set actions load a configuration item; remove actions ignore the o element.
            if (actionName.Equals(SessionInfo.GetSetConfigAtInstanceRelation()) || actionName.Equals(SessionInfo.GetSetConfigAtReferenceRelation()))
            {
                configItem = GetConfigurationItem();
            }

            // The text written to the log when no configuration item was loaded.
            string configItemIdStr = "<null>";

            if (configItem != null)
            {
                configItemIdStr = "'" + configItem.getType() + "/" + configItem.getID() + "'";
            }
            
            LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> ConfigurationItemStr:" + configItemIdStr, true);

            // Relations are resolved before the action is checked, so an unknown action still
            // fetches them.
            List<Item> relations = GetPdmRelations(actionName);

            foreach (Item tempRelation in relations)
            {
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> Found relation of type '" + tempRelation.getType() + "' with ID' " + tempRelation.getID() + "'", true);
            }

            if (actionName.Equals(SessionInfo.GetSetConfigAtInstanceRelation()))
            {
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> the action is SetConfigAtInstanceRelationAction", true);
                SetConfigItemToRelations(relations, configItem);
            }
            else if (actionName.Equals(SessionInfo.GetSetConfigAtReferenceRelation()))
            {
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> the action is SetConfigAtReferenceRelationAction", true);
                SetConfigItemToRelations(relations, configItem);
            }
            else if (actionName.Equals(SessionInfo.GetRemoveConfigAtInstanceRelation()))
            {
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> the action is RemoveConfigAtInstanceRelationAction", true);
                RemoveConfigItemFromRelations(relations);
            }
            else if (actionName.Equals(SessionInfo.GetRemoveConfigAtReferenceRelation()))
            {
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> the action is RemoveConfigAtReferenceRelationAction", true);
                RemoveConfigItemFromRelations(relations);
            }
            else
            {
                // An unknown action is only logged as a warning, and the response is returned
                // without changes.
                LogWriter.WriteLine("SetConfigInfoToRels.PerformAction -> " + "the action is unknown !", MessageType.Warning);
                return ResponseFunction;
            }
            
            return ResponseFunction;
        }


        /// <summary>
        /// Instance actions set useOnlyOneRelation. Each r element's ObjectId is then fetched from
        /// the instance class mapped from its main class, with no duplicate check. Reference
        /// actions fetch by RelationKey from the main class, and a key seen before is skipped.
        /// </summary>
        private List<Item> GetPdmRelations(string actionNameStr)
        {
            List<Item> pdmRelations = new List<Item>();
            bool useOnlyOneRelation = false;

            if (actionNameStr.Equals(SessionInfo.GetSetConfigAtInstanceRelation()) || actionNameStr.Equals(SessionInfo.GetRemoveConfigAtInstanceRelation()))
            {
                useOnlyOneRelation = true;
            }

            HashSet<string> innovatorIdHash = new HashSet<string>();

            string xPathFilter = "r";

            foreach (XmlNode relationNode in RequestElement.SelectNodes(xPathFilter))
            {
                // The try is inside the loop, so one bad r element produces a message and the loop
                // goes on with the next.
                try
                {
                    if (!(relationNode is XmlElement))
                    {
                        throw new ArgumentException("The node '" + relationNode.OuterXml + "'. is not an XmlElement");
                    }

                    RelationshipData relData = new RelationshipData((XmlElement)relationNode);

                    string relationClass = ClassNameMapper.GetMainClass(relData.ClassName);

                    // The session setting is checked for each relation's main class.
                    if (!GetSessionInfo2().IsUseSeparateRelationsForInstances(relationClass))
                    {
                        throw new PwbException("'UseSeparateRelationsForInstances' is not set. Please contact your administrator.", "");
                    }

                    // Only the BOM part structure and document structure main classes are
                    // accepted.
                    if (!relationClass.Equals(SessionInfo.GetBomPartStructMainClass()) && !relationClass.Equals(SessionInfo.GetDocStructMainClass()))
                    {
                        throw new PwbException("Invalid relation type '" + relationClass + "'. Please contact your administrator.", "");
                    }

                    if (useOnlyOneRelation)
                    {
                        // Example: a BOM part structure relation under an instance action is
                        // looked up in the PDM BOM instance class. A document structure relation
                        // is looked up in the PDM CAD instance class.
                        if (relationClass.Equals(SessionInfo.GetBomPartStructMainClass()))
                        {
                            relationClass = SessionInfo.GetPdmBomInstanceClass();
                        }
                        else if (relationClass.Equals(SessionInfo.GetDocStructMainClass()))
                        {
                            relationClass = SessionInfo.GetPdmCadInstanceClass();
                        }
                    }
                    
                    string relationItemIdStr = "";
                    
                    if (useOnlyOneRelation)
                    {
                        relationItemIdStr = relData.ObjectId;
                    }
                    else
                    {
                        relationItemIdStr = relData.RelationKey;
                    }

                    bool createNewRel = true;

                    // Example: two r elements with the same RelationKey are fetched once in
                    // reference mode. In instance mode the same ObjectId given twice is fetched
                    // twice, so it is updated twice.
                    if (!useOnlyOneRelation)
                    {
                        if (innovatorIdHash.Contains(relationItemIdStr))
                        {
                            createNewRel = false;
                        }
                        else
                        {
                            innovatorIdHash.Add(relationItemIdStr);
                        }
                    }

                    if (createNewRel)
                    {
                        LogWriter.WriteLine("SetConfigInfoToRels.SetConfigInfoToRels -> trying to retrieve relation with Id=[" + relationItemIdStr + "], PdmClass=[" + relationClass + "]", true);

                        Item relation = Innovator.getItemById(relationClass, relationItemIdStr);
                        ArasHelper.RequireItem(relation, "Relation of type '" + relationClass + "' with ID' " + relationItemIdStr + "' does not exist.", null);

                        pdmRelations.Add(relation);


                        LogWriter.WriteLine("SetConfigInfoToRels.SetConfigInfoToRels -> found relation with Id=[" + relation.getID() + "], PdmClass=[" + relation.getType() + "]", true);
                    }
                }
                catch (PwbException eObj)
                {
                    // A PwbException that carries an error item is reported through
                    // ReportItemError; otherwise its message is shown.
                    Item errorItem = eObj.ErrorItem;

                    if (errorItem != null)
                    {
                        ReportItemError(errorItem);
                    }
                    else
                    {
                        ShowMessage(eObj.Message, MessageType.Error);
                    }
                }
                catch (Exception pEx)
                {
                    ShowMessage(pEx.Message, MessageType.Error);
                }
            }
            return pdmRelations;
        }

        /// <summary>
        /// Returns null without a message when there is no o element. More than one o element, or
        /// one that is not an element, is thrown into the catch below. There the error is logged
        /// and shown and null is returned. A missing item in the configuration's class is handled
        /// the same way when RequireItem reports it.
        /// </summary>
        private Item GetConfigurationItem()
        {
            Item configItem = null;

            try
            {
                VersionedItemInfo objectData = null;

                string xPathFilter = "o";
                XmlNodeList objectNodeList = RequestElement.SelectNodes(xPathFilter);

                if (objectNodeList == null)
                {
                    LogWriter.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> ObjectNodes == null", true);
                }
                else
                {
                    LogWriter.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> " + "ObjectNodes.Count:" + objectNodeList.Count, true);

                    if (objectNodeList.Count > 0)
                    {
                        if (objectNodeList.Count > 1)
                        {
                            // Only one configuration item per request is allowed.
                            throw new PwbException("SetConfigInfoToRels.GetConfigurationItem -> too many object nodes, returning !", "");
                        }

                        XmlNode eachNode = objectNodeList[0];

                        if (!(eachNode is XmlElement))
                        {
                            throw new PwbException("SetConfigInfoToRels.GetConfigurationItem -> " + "The node '" + eachNode.OuterXml + "'. is not an XmlElement", "");
                        }

                        objectData = new VersionedItemInfo((XmlElement)eachNode);
                    }
                }

                if (objectData != null)
                {
                    LogWriter.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> " + objectData.ClassName() + ", " + objectData.ObjectId(), true);

                    configItem = Innovator.getItemById(objectData.ClassName(), objectData.ObjectId());
                    ArasHelper.RequireItem(configItem, "Object of type '" + objectData.ClassName() + "' with ID' " + objectData.ObjectId() + "' does not exist.", null);
                }
            }
            catch(Exception e)
            {
                LogWriter.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> caught exception:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
                ShowMessage(e.Message, MessageType.Error);
                return null;
            }

            return configItem;
        }


        /// <summary>
        /// With no configuration item, one error message is shown and no relation is changed.
        /// </summary>
        private void SetConfigItemToRelations(List<Item> pdmRelations, Item pdmConfigItem)
        {
            if (pdmConfigItem == null)
            {
                ShowMessage("No configuration item found, configuration could not be set.", MessageType.Error);
                return;
            }

            foreach (Item tempRelation in pdmRelations)
            {
                LogWriter.WriteLine("SetConfigInfoToRels.SetConfigItemToRelations -> Adding configuration item '" + pdmConfigItem.getType() + "/" + pdmConfigItem.getID() + " to relation of type '" + tempRelation.getType() + "' with ID' " + tempRelation.getID() + "'", true);

                // The configuration item's ID is written to each relation. A failed update only
                // adds a warning, and the loop continues with the other relations.
                Item result = delClsRelObj.UpdateItemProperty(tempRelation, pdmConfigItem.getID());

                if (result.isError())
                {
                    ShowMessage("Error with adding config item:'" + result.getErrorString() + "'", MessageType.Warning);
                }
                else
                {
                    ShowMessage("Set configuration to " + result.getType() + " relation.", MessageType.Information);
                }
            }
        }

        private void RemoveConfigItemFromRelations(List<Item> pdmRelations)
        {
            foreach (Item tempRelation in pdmRelations)
            {
                LogWriter.WriteLine("SetConfigInfoToRels.RemoveConfigItemFromRelations -> Removing configuration item from relation of type '" + tempRelation.getType() + "' with ID' " + tempRelation.getID() + "'", true);

                // An empty value clears the configuration from the relation. As with setting it, a
                // failure only adds a warning.
                Item result = delClsRelObj.UpdateItemProperty(tempRelation, "");

                if (result.isError())
                {
                    ShowMessage("Error with removing config item:'" + result.getErrorString() + "'", MessageType.Warning);
                }
                else
                {
                    ShowMessage("Removed configuration from " + result.getType() + " relation.", MessageType.Information);
                }
            }
        }
    }
}
