/*
 * Writes or clears a configuration item ID on relation items, as requested. PerformAction reads
 * the action name from the request's information attribute. For the two set actions it first loads
 * the single configuration object from the 'o' child. It then collects the relations named in the
 * 'r' children through GetRelationItems, and sets the configuration ID on each one or sets it to
 * an empty string through ConfigFilterUtil. Problems with single relations become user messages
 * rather than exceptions, and an unknown action name only logs a warning and changes no relation.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// This class sets or removes the ID of the Configuration item in the config_id attribute of
	/// the relevant Relation ItemTypes.
	/// Relation ItemTypes: Part BOM, CAD Structure, Part BOM Instance, CAD Structure Instance
	/// </summary>
	internal class SetConfigInfoToRels : PdmAction
	{
		/// <summary>
		/// Does the actual write of the configuration ID onto a relation; it is built with the same
		/// Innovator, session and log as this action.
		/// </summary>
		private readonly PwbServerAddin.BomConfig.ConfigFilterUtil _ConfigFilterUtilObj;

		public SetConfigInfoToRels(Innovator InnovatorObj, XmlElement RequestFunctionElement,
			PwbServerAddin.Base.PdmSessionInfo PdmSessionInfoObj, ref PwbArasCommon.TempFileWriter Log)
			: base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
			_ConfigFilterUtilObj = new PwbServerAddin.BomConfig.ConfigFilterUtil(InnovatorObj, PdmSessionInfoObj, Log);
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("SetConfigInfoToRels.PerformAction");

			// XmlElement.GetAttribute returns an empty string rather than null for a missing
			// attribute, so the Equals calls below cannot throw on a null.
			string actionStr = _RequestFunctionElement.GetAttribute("information");

			_Log.WriteLine("SetConfigInfoToRels.PerformAction -> ActionStr:'" + actionStr + "'");

			// Only the two set actions need the configuration item; the remove actions leave it
			// null.
			Item configurationItem = null;
			if (actionStr.Equals(_PdmSessionInfoObj.SetConfigAtInstanceRelationAction()) ||
				actionStr.Equals(_PdmSessionInfoObj.SetConfigAtReferenceRelationAction()))
			{
				configurationItem = GetConfigurationItem();
			}
			string configItemStr = "<null>";
			if (configurationItem != null)
			{
				configItemStr = "'" + configurationItem.getType() +
					"/" + configurationItem.getID() + "'";
			}
			_Log.WriteLine("SetConfigInfoToRels.PerformAction -> ConfigurationItemStr:" + configItemStr);

			// Relations are loaded before the action is checked, so an unknown action still runs
			// the lookups and may add their error messages.
			List<Item> relationItems = GetRelationItems(actionStr);

			foreach (Item oneItem in relationItems)
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> Found relation of type '" + oneItem.getType() +
					"' with ID' " + oneItem.getID() + "'");
			}

			if (actionStr.Equals(_PdmSessionInfoObj.SetConfigAtInstanceRelationAction()))
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> the action is SetConfigAtInstanceRelationAction");
			}
			else if (actionStr.Equals(_PdmSessionInfoObj.SetConfigAtReferenceRelationAction()))
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> the action is SetConfigAtReferenceRelationAction");
			}
			else if (actionStr.Equals(_PdmSessionInfoObj.RemoveConfigAtInstanceRelationAction()))
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> the action is RemoveConfigAtInstanceRelationAction");
			}
			else if (actionStr.Equals(_PdmSessionInfoObj.RemoveConfigAtReferenceRelationAction()))
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> the action is RemoveConfigAtReferenceRelationAction");
			}
			else
			{
				_Log.WriteLine("SetConfigInfoToRels.PerformAction -> the action is unknown !", MessageType.Warning);
				// An unrecognised action returns the response without changing any relation.
				return _XmlResponseStringInfoObj;
			}

			if (actionStr.Equals(_PdmSessionInfoObj.SetConfigAtInstanceRelationAction()) ||
				actionStr.Equals(_PdmSessionInfoObj.SetConfigAtReferenceRelationAction()))
			{
				// configurationItem is null here when the lookup failed; SetConfigItemToRelations
				// then reports an error and changes no relation.
				SetConfigItemToRelations(relationItems, configurationItem);
			}
			else
			{
				// Only the two remove actions reach this branch, because unknown actions returned
				// above.
				RemoveConfigItemFromRelations(relationItems);
			}
			return _XmlResponseStringInfoObj;
		}

		/// <summary>
		/// Get the relation items (Part BOM, ...) which need to be changed
		/// </summary>
		/// <param name="ActionStr"></param>
		/// <returns></returns>
		private List<Item> GetRelationItems(String ActionStr)
		{
			// Each 'r' child is handled in its own try block, so a bad relation is reported to the
			// user and skipped while the rest are still collected.
			List<Item> relationList = new List<Item>();
			// Instance actions target the instance relation types and identify relations by Obid;
			// reference actions target the main structure relation and use RelationKey.
			bool isInstance = false;
			if (ActionStr.Equals(_PdmSessionInfoObj.SetConfigAtInstanceRelationAction()) ||
				ActionStr.Equals(_PdmSessionInfoObj.RemoveConfigAtInstanceRelationAction()))
			{
				isInstance = true;
			}

			SortedSet<string> relationKeyIdInRequest = new SortedSet<string>();   // sorted management

			string query = "r";
			foreach (XmlNode relationNode in _RequestFunctionElement.SelectNodes(query))
			{
				try
				{
					if (!(relationNode is XmlElement))
						throw new System.ArgumentException("The node '" + relationNode.OuterXml + "'. is not an XmlElement");
					RelationInputData relationObject = new PwbServerAddin.Base.RelationInputData((XmlElement)relationNode);

					String relationClass = _PdmNodeUtilObj.GetPdmMainClass(relationObject.Class);

					// The setting is checked for each relation class; when it is off, every
					// element fails here and the returned list is empty.
					if (!GetSessionInfo().UseSeparateRelationsForInstances(relationClass))
					{
						throw new PwbException("'UseSeparateRelationsForInstances' is not set. " +
							"Please contact your administrator.");
					}

					// Only the BOM part structure and CAD document structure classes are accepted;
					// any other class is rejected before its ID is used.
					if (!relationClass.Equals(_PdmSessionInfoObj.GetArasBomPartStructMainClass()) &&
					    !relationClass.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass())) 
					{
						throw new PwbException("Invalid relation type '" + relationClass + "'. " +
							"Please contact your administrator.");
					}

					// For example, a BOM structure relation under an instance action switches to
					// the BOM instance type, so getItemById below queries the instance item type.
					if (isInstance)
					{
						if (relationClass.Equals(_PdmSessionInfoObj.GetArasBomPartStructMainClass()))
						{
							relationClass = _PdmSessionInfoObj.GetArasBomInstanceType();
						}
						else if (relationClass.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
						{
							relationClass = _PdmSessionInfoObj.GetArasCadInstanceType();
						}
					}

					string relationIdFromRequest = "";
					if (isInstance)
					{
						relationIdFromRequest = relationObject.Obid;
					}
					else
					{
						relationIdFromRequest = relationObject.RelationKey;
					}

					// Reference relations are de-duplicated by key, so a RelationKey listed twice
					// yields one item; instance relations are not, so a repeated Obid is loaded
					// and changed twice.
					bool addNewRelationToList = true;
					if (!isInstance)
					{
						if (relationKeyIdInRequest.Contains(relationIdFromRequest))
						{
							addNewRelationToList = false;
						}
						else
						{
							relationKeyIdInRequest.Add(relationIdFromRequest);
						}
					}

					if (addNewRelationToList)
					{
						_Log.WriteLine("SetConfigInfoToRels.SetConfigInfoToRels -> trying to retrieve relation with " +
							"Id=[" + relationIdFromRequest + "], PdmClass=[" + relationClass + "]");

						Item relationItem = _Innovator.getItemById(relationClass, relationIdFromRequest);
						_ArasUtilObj.CheckItem(relationItem, "Relation of type '" + relationClass +
							"' with ID' " + relationIdFromRequest + "' does not exist.");

						relationList.Add(relationItem);

						_Log.WriteLine("SetConfigInfoToRels.SetConfigInfoToRels -> found relation with " +
							"Id=[" + relationItem.getID() + "], PdmClass=[" + relationItem.getType() + "]");
					}
				}
				catch (PwbException e)
				{
					// A PwbException that carries an error item is passed on as that item;
					// otherwise only its message text reaches the user.
					Item errorItem = e.ErrorItem;
					if (errorItem != null)
					{
						AddErrorMessageToUser(errorItem);
					}
					else
					{
						AddMessageToUser(e.Message, MessageType.Error);
					}
				}
				catch (System.Exception e)
				{
					// Any other exception, including the ArgumentException for a non-element node,
					// is reported to the user by its message as an error.
					AddMessageToUser(e.Message, MessageType.Error);
				}
			}

			return relationList;
		}

		private Item GetConfigurationItem()
		{
			// Returns null when there is no 'o' child or when any exception occurs, including
			// those thrown for more than one 'o' child or a non-element node; these failures are
			// only logged here, and the caller reports the missing configuration.
			Item result = null;
			try
			{
				ObjectInputData configurationItemData = null;
				string query = "o";
				XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes(query);
				if (objectNodes == null)
				{
					_Log.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> ObjectNodes == null");
				}
				else
				{
					_Log.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> ObjectNodes.Count:" + objectNodes.Count);

					// This action should only be called once, 
					// when someone try to put the Configuration Item to selected Relation Item (s).
					// So there should be only one Object in this request.
					if (objectNodes.Count > 0)
					{
						if (objectNodes.Count > 1)
						{
							throw new PwbException("SetConfigInfoToRels.GetConfigurationItem -> too many object nodes, returning !");
						}
						XmlNode objectNode = objectNodes[0];
						if (!(objectNode is XmlElement))
						{
							throw new PwbException("SetConfigInfoToRels.GetConfigurationItem -> The node '" + objectNode.OuterXml + "'. is not an XmlElement");
						}
						configurationItemData = new ObjectInputData((XmlElement)objectNode);
					}
				}

				if (configurationItemData != null)
				{
					_Log.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> " + 
						configurationItemData.Class + ", " + configurationItemData.Obid);

					result = _Innovator.getItemById(configurationItemData.Class, configurationItemData.Obid);
					_ArasUtilObj.CheckItem(result, "Object of type '" + configurationItemData.Class + "' with ID' " +
						configurationItemData.Obid + "' does not exist.");
				}
			}
			catch (System.Exception e)
			{
				_Log.WriteLine("SetConfigInfoToRels.GetConfigurationItem -> caught exception:'" + e.Message + "'");
				_Log.WriteLine(e.StackTrace);
				return null;
			}
			return result;
		}


		/// <summary>
		/// Sets the ConfigurationId item attribute to the Configuration item
		/// </summary>
		/// <param name="RelationList"></param>
		/// <param name="ConfigItem"></param>
		private void SetConfigItemToRelations(List<Item> RelationList, Item ConfigItem)
		{
			// A null configuration item means the lookup failed or found nothing, so no relation
			// is changed and one error message is added.
			if (ConfigItem == null)
			{
				AddMessageToUser("No valid configuration item was found.", MessageType.Error);
				return;
			}
			foreach (Item oneItem in RelationList)
			{
				_Log.WriteLine("SetConfigInfoToRels.SetConfigItemToRelations -> Adding configuration item '" + 
					ConfigItem.getType() + "/" + ConfigItem.getID() + 
					" to relation of type '" + oneItem.getType() + "' with ID' " + oneItem.getID() + "'");

				Item resultItem = _ConfigFilterUtilObj.SetConfigItemIdToRelation(oneItem, ConfigItem.getID());
				// Each relation's outcome is reported on its own, so a failure on one relation
				// does not stop the others from being set.
				if (resultItem.isError())
				{
					AddMessageToUser("Error with adding config item:'" + resultItem.getErrorString() + "'",
						MessageType.Warning);
				}
				else
				{
					AddMessageToUser("Set configuration to " + resultItem.getType() + " relation.",
						MessageType.Information);
				}
			}
		}


		/// <summary>
		/// Removes the ConfigurationId item attribute from the Configuration item (sets it to empty string),
		/// thus usually removes it
		/// </summary>
		/// <param name="RelationList"></param>
		private void RemoveConfigItemFromRelations(List<Item> RelationList)
		{
			foreach (Item oneItem in RelationList)
			{
				_Log.WriteLine("SetConfigInfoToRels.RemoveConfigItemFromRelations -> Removing configuration item from relation of type '" + oneItem.getType() +
					"' with ID' " + oneItem.getID() + "'");

				// Removal reuses the set call with an empty ID, and each relation's result is
				// reported on its own as in the set case.
				Item resultItem = _ConfigFilterUtilObj.SetConfigItemIdToRelation(oneItem, "");

				if (resultItem.isError())
				{
					AddMessageToUser("Error with removing config item:'" + resultItem.getErrorString() + "'",
						MessageType.Warning);
				}
				else
				{
					AddMessageToUser("Removed configuration from " + resultItem.getType() + " relation.",
						MessageType.Information);
				}
			}
		}

	}
}
