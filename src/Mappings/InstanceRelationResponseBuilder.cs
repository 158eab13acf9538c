/*
 * Turns one PDM node into XML response elements. Four ResponseBuilder subclasses each handle one
 * shape of node: a relation whose instances become separate elements, a plain PDM object, a
 * relation whose instances are packed into one element as brace-delimited lists, and a relation
 * written without instances. Each BuildElements runs after the base Build has filled the node's
 * attribute dictionary. It writes the key attribute, the node's attributes and a PwbInfo list of
 * static attributes, then adds instance names, descriptions and transformation matrices. Property
 * names for instance data come from the session settings and switch between BOM and CAD variants
 * according to a parent-child inversion test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Aras.IOM;
using CadSync;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin.Base;


namespace Mappings
{
	// subclass IndividualInstanceRelationResponseBuilder
	//
	// class used only for individual instances, NOT multi-instances
	internal class IndividualInstanceRelationResponseBuilder : ResponseBuilder
	{
		// constructor
		public IndividualInstanceRelationResponseBuilder(Innovator Inn, PdmNodeBase PdmNodeParam, IDictionary<string, string> PwbAttrDict, PdmSessionInfo PdmSessionInfo, bool UseInstanceDict, XmlDocument XmlDoc) : base(Inn, PdmNodeParam, PwbAttrDict, UseInstanceDict, PdmSessionInfo, XmlDoc)
		{
		}

		// hook
		protected override IList<XmlElement> BuildElements()
		{
			// This separate utility instance is used only for the keyed_name check inside the
			// loop; the product relation id check uses the inherited arasUtil instead.
			ArasUtilities au = new ArasUtilities();

			// return
			IList<XmlElement> RetList = new List<XmlElement>();

			PdmRelation InstRelObj = pdmNode as PdmRelation;
			// Any node that is not a PdmRelation is rejected with a PwbException carrying the
			// current item's id.
			if (InstRelObj == null)
			{
				throw new PwbException("InstanceRelationResponseBuilder -> " + pdmNode.CurrentItem().getID() + " is not a relation!", "");
			}

			// instance items of the relation
			IDictionary<string, Item> InstTopPartItems = InstRelObj.IsLockedByUser2();


			// Test collection count
			if (InstTopPartItems == null || InstTopPartItems.Count == 0)
			{
				// A null or empty instance dictionary is an error for this builder; the factory
				// only picks it when IsLockedByUser2 reports at least one entry, so this check
				// matters only for other callers.
				throw new PwbException("IndividualInstRelationResponseBuilder.BuildResponse -> No instance relations found on multi-quantity relation with id: '" + ((PdmNodeBase)InstRelObj).CurrentItem().getID() + "'", "");
			}


			// Inversion applies only in BOM part-structure mode and when the relation class
			// differs from the document-structure main class.
			bool IsParentChildInversed = sessionInfo.IsUseBomPartStructure() && sessionInfo.GetDocStructMainClass() != InstRelObj.GetClassName();


			// Each property name has a BOM and a CAD variant. For example, with BOM part-structure
			// mode on and a relation class other than the document-structure main class, the
			// transformation is read from GetBomInstTrafoAttr(), otherwise from
			// GetCadInstTrafoAttr(); the inverted instance name comes from
			// GetCadDocInstanceRelation().
			string trafoPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstTrafoAttr() : sessionInfo.GetCadInstTrafoAttr();
			string instNamePropertyName = IsParentChildInversed ? sessionInfo.GetCadDocInstanceRelation() : sessionInfo.GetCadInstNameAttr();
			string instDescriptionPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstDescriptionAttr() : sessionInfo.GetCadInstDescriptionAttr();
			string activateBomPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstActivateBomAttr() : sessionInfo.GetCadInstActivateBomAttr();


			// loop through the set of instance items
			foreach (KeyValuePair<string, Item> kvp in InstTopPartItems)
			{
				// create the object tag
				XmlElement relationXmlElement = document.CreateElement(InstRelObj.ConfigLabel());

				// Aras instance item of the relation
				Item instPartItemObj = kvp.Value;

				// Each instance gets its own element whose key attribute is the instance item's
				// id, not the relation's id, so the returned elements can be told apart.
				AppendNamedValueElement(sessionInfo.GetKeyAttribute(), instPartItemObj.getID(), ref relationXmlElement);

				// The relation's attributes are copied unchanged onto every instance element, so N
				// instances repeat the same attribute set N times.
				foreach (KeyValuePair<string, QueryResult> attrKvp in InstRelObj.EnumerateAttributes())
				{
					AppendNamedAttributeElement(attrKvp.Key, attrKvp.Value, ref relationXmlElement);
				}

				XmlElement IndInstInfoWraperElement = AddPwbInfoElement(ref relationXmlElement);

				foreach (KeyValuePair<string, KeyValuePair<string, string>> kvp2 in InstRelObj.EnumerateStaticAttributes())
				{
					string attrName = kvp2.Key;
					string attrValue = kvp2.Value.Key;

					// The static PwbKey value is replaced by the instance item's id, matching the
					// key attribute written above; every other static attribute keeps the
					// relation's value.
					if (attrName == "PwbKey")
					{
						attrValue = instPartItemObj.getID();
					}
						

					string attrType = kvp2.Value.Value;
					AppendVariableElement(attrName, attrValue, attrType, ref IndInstInfoWraperElement);

				} // foreach

				// PwbRelationKey keeps the link back to the relation item, since the key attribute
				// of this element now holds the instance id.
				AppendVariableElement("PwbRelationKey", ((PdmNodeBase)InstRelObj).CurrentItem().getID(), "", ref IndInstInfoWraperElement);

				string instName = instPartItemObj.getProperty(instNamePropertyName);
				string instDescription = instPartItemObj.getProperty(instDescriptionPropertyName);
				string instActivateBom = null;
				// An empty activate-BOM property name means the setting is not configured;
				// instActivateBom then stays null and no activate-BOM variable is written further
				// down.
				if (!string.IsNullOrEmpty(activateBomPropertyName))
				{
					instActivateBom = instPartItemObj.getProperty(activateBomPropertyName);
				}

				AppendNamedValueElement(sessionInfo.GetInstNamePdmAttr(), instName, ref relationXmlElement);

				string prodRelIdAttrName = sessionInfo.GetInst2DProdRelIdAttr();
				// Product relation id and transformation are written only when the attribute name
				// is not empty.
				if (!((ArasUtilities)arasUtil).IsNullOrEmpty(prodRelIdAttrName))
				{
					string prodRelId = instPartItemObj.getProperty(prodRelIdAttrName);
					AppendNamedValueElement(prodRelIdAttrName, prodRelId, ref relationXmlElement);
					string trafoValue = instPartItemObj.getProperty(trafoPropertyName);
					AppendNamedValueElement(trafoPropertyName, trafoValue, ref relationXmlElement);
				}

				// Reads the keyed_name XML attribute of the property named by
				// GetConfigurationExpressionAttribute() and writes it under the name from
				// GetInstanceConfigItemAttribute() when it is non-empty. Any exception is logged
				// and swallowed, so one instance's lookup does not stop the remaining instances.
				try
				{
					string attributeNamespace = sessionInfo.GetConfigurationExpressionAttribute();
					string attributeName = "keyed_name";
					string embObjTypeAttrName = sessionInfo.GetInstanceConfigItemAttribute();
					string embObjType = instPartItemObj.getPropertyAttribute(attributeNamespace, attributeName);
					if (!au.IsNullOrEmpty(embObjType))
					{
						AppendNamedValueElement(embObjTypeAttrName, embObjType, ref relationXmlElement);
					}
				}
				catch (System.Exception ex)
				{
					tempFileWriter.WriteLine("IndividualInstRelationResponseBuilder.BuildResponse -> caught exception:'" + ex.Message + "'", true);
					tempFileWriter.WriteLine(ex.StackTrace, true);
				}

				// The instance name is written twice, under the current-name and the original-name
				// variables, with the same value.
				AppendVariableElement(sessionInfo.GetInstanceNamePwbInfoAttr(), instName, "", ref IndInstInfoWraperElement);
				AppendVariableElement(sessionInfo.GetOrigInstNamePwbInfoAttr(), instName, "", ref IndInstInfoWraperElement);
				AppendVariableElement(sessionInfo.GetInstDescrNamePwbInfoAttr(), instDescription, "", ref IndInstInfoWraperElement);
				if (!string.IsNullOrEmpty(activateBomPropertyName))
				{
					AppendVariableElement(sessionInfo.GetActivateBomStatePwbInfoAttr(), instActivateBom, "", ref IndInstInfoWraperElement);
				}

				// transformation matrix of the instance
				attributeWriter.WriteMatrixToXmlElement(sessionInfo, IsParentChildInversed, trafoPropertyName, instPartItemObj, ref IndInstInfoWraperElement, ref document);

				RetList.Add(relationXmlElement);

			} // foreach

			// One element per entry of the instance dictionary, in the dictionary's enumeration
			// order.
			return RetList;
		}
	}


	// subclass PdmObjectResponseBuilder
	//
	// outputs a single PDM object
	internal class PdmObjectResponseBuilder : ResponseBuilder
	{

		// constructor
		public PdmObjectResponseBuilder(Innovator Inn, PdmNodeBase PdmNodeParam, IDictionary<string, string> PwbAttrDict, PdmSessionInfo PdmSessionInfo, bool UseInstanceDict, XmlDocument XmlDoc) : base(Inn, PdmNodeParam, PwbAttrDict, UseInstanceDict, PdmSessionInfo, XmlDoc)
		{

		}



		// outputs a single element
		protected override IList<XmlElement> BuildElements()
		{
			PdmObject2 instRelObj = pdmNode as PdmObject2;
			if (instRelObj == null)
			{
				throw new PwbException("InstanceRelationResponseBuilder -> " + pdmNode.CurrentItem().getID() + " is not a PDM object !", "");
			}

			// [Elem Obj]
			XmlElement elementXmlElement = document.CreateElement(((PdmNodeBase)instRelObj).ConfigLabel());

			// The key attribute is skipped when there is no session information or no current
			// item, so the element can lack a key; the attribute and PwbInfo steps still run.
			if ( sessionInfo != null && ((PdmNodeBase)instRelObj).CurrentItem() != null )
			{
				 // [key attr name] [id: GUID]
				 AppendNamedValueElement(sessionInfo.GetKeyAttribute(), ((PdmNodeBase)instRelObj).CurrentItem().getID(), ref elementXmlElement);
			}


			// Write all attributes
			foreach (KeyValuePair<string, QueryResult> kvp in ((PdmNodeBase)instRelObj).EnumerateAttributes())
			{
				AppendNamedAttributeElement(kvp.Key, kvp.Value, ref elementXmlElement);
			} // foreach

			XmlElement infoWrapperElement = AddPwbInfoElement(ref elementXmlElement);

			// Static attributes go into PwbInfo unchanged; unlike the individual-instance builder,
			// there is no PwbKey override here.
			foreach (KeyValuePair<string, KeyValuePair<string, string>> kvp in ((PdmNodeBase)instRelObj).EnumerateStaticAttributes())
			{
				string attrName = kvp.Key;
				string attrValue = kvp.Value.Key;
				string attrType = kvp.Value.Value;
				AppendVariableElement(attrName, attrValue, attrType, ref infoWrapperElement);
			} // foreach

			List<XmlElement> RetList = new List<XmlElement>();
			RetList.Add(elementXmlElement);

			// This builder always returns a list with exactly one element.
			return RetList;
		}
	}


	// subclass InstanceRelationResponseBuilder
	//
	// outputs a multi-instance relation, the instance values are collected into lists
	internal class InstanceRelationResponseBuilder : ResponseBuilder
	{

		// constructor
		public InstanceRelationResponseBuilder(Innovator Inn, PdmNodeBase PdmNodeParam, IDictionary<string, string> PwbAttrDict, PdmSessionInfo PdmSessionInfo, bool UseInstanceDict, XmlDocument XmlDoc) : base(Inn, PdmNodeParam, PwbAttrDict, UseInstanceDict, PdmSessionInfo, XmlDoc)
		{
		}


		// hook
		protected override IList<XmlElement> BuildElements()
		{
			// return
			IList<XmlElement> RetList = new List<XmlElement>();

			PdmRelation instRelObj = pdmNode as PdmRelation;
			if (instRelObj == null)
			{
				throw new PwbException("InstanceRelationResponseBuilder -> " + pdmNode.CurrentItem().getID() + " is not a PDM Relation!", "");
			}

			// the instance items
			IDictionary<string, Item> instances = instRelObj.IsLockedByUser2();

			// A single element stands for the whole relation. Its key is the relation item's id,
			// and all instance data is collected into list-valued PwbInfo variables below.
			XmlElement objectTypeElement = document.CreateElement(instRelObj.ConfigLabel());
			AppendNamedValueElement(sessionInfo.GetKeyAttribute(), ((PdmNodeBase)instRelObj).CurrentItem().getID(), ref objectTypeElement);

			foreach (KeyValuePair<string, QueryResult> kvp in instRelObj.EnumerateAttributes())
			{
				AppendNamedAttributeElement(kvp.Key, kvp.Value, ref objectTypeElement);
			} // foreach

			XmlElement infoWrapperElement = AddPwbInfoElement(ref objectTypeElement);

			foreach (KeyValuePair<string, KeyValuePair<string, string>> kvp in instRelObj.EnumerateStaticAttributes())
			{
				string attrName = kvp.Key;
				string attrValue = kvp.Value.Key;
				string attrType = kvp.Value.Value;
				AppendVariableElement(attrName, attrValue, attrType, ref infoWrapperElement);
			} // foreach

			// This inversion test differs from the individual-instance builder: it requires the
			// node's class to equal the BOM part-structure main class, rather than to differ from
			// the document-structure main class.
			bool IsParentChildInversed = sessionInfo.IsUseBomPartStructure() && pdmNode.GetClassName() == sessionInfo.GetBomPartStructMainClass();

			string trafoPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstTrafoAttr() : sessionInfo.GetCadInstTrafoAttr();
			string instNamePropertyName = IsParentChildInversed ? sessionInfo.GetCadDocInstanceRelation() : sessionInfo.GetCadInstNameAttr();
			string instDescriptionPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstDescriptionAttr() : sessionInfo.GetCadInstDescriptionAttr();

			// Each builder collects one "{value}" segment per kept instance. For two kept
			// instances named A and B, the names variable becomes "{A}{B}" and the indices
			// variable "{1}{2}".
			StringBuilder instNames = new StringBuilder();
			StringBuilder instLabels = new StringBuilder();
			StringBuilder instDescriptions = new StringBuilder();
			StringBuilder instIndices = new StringBuilder();
			string activateBomPropertyName = IsParentChildInversed ? sessionInfo.GetBomInstActivateBomAttr() : sessionInfo.GetCadInstActivateBomAttr();
			StringBuilder instActivateBoms = new StringBuilder();
			// Maps each cell name to its collected "{value}" segments, one per kept instance, so
			// every cell list stays aligned position by position with the names list.
			IDictionary<string, StringBuilder> matrixValues = new Dictionary<string, StringBuilder>();
			int instanceIndex = 0;

			// Instances are visited in the order of the relation's identifying attribute values; a
			// key with no entry in the instance dictionary is skipped without any output.
			foreach (string instanceKey in GetRelationFields())
			{
				if (instances.ContainsKey(instanceKey))
				{
					Item instItem = instances[instanceKey];
					string trafoValue = instItem.getProperty(trafoPropertyName);
					Matrix2 trafoMatrix = new Matrix2(4, 4);
					// A null, empty or whitespace-only transformation is not parsed; the 4x4
					// matrix from CreateIdentity(4) is used instead.
					if (trafoValue == null || trafoValue.Trim().Length == 0)
					{
						TransformOps transformOps = new TransformOps();
						trafoMatrix = transformOps.CreateIdentity(4);
					}
					else
					{
						trafoMatrix.ReadFromString(trafoValue, IsParentChildInversed);
					}

					string instName = instItem.getProperty(instNamePropertyName);
					string instLabel = instName;
					// The label defaults to the instance name and is replaced by the relation's
					// attribute value stored under that name, when one exists.
					if (instRelObj.GetAttributes() != null && instRelObj.GetAttributes().ContainsKey(instName))
					{
						instLabel = instRelObj.GetAttributes()[instName];
					}
					string instDescription = instItem.getProperty(instDescriptionPropertyName);
					string instActivateBom = null;
					if (!string.IsNullOrEmpty(activateBomPropertyName))
					{
						instActivateBom = instItem.getProperty(activateBomPropertyName);
					}

					bool addInstance = true;
					// A non-null PrintAttributes collection acts as a filter: an instance whose
					// name is not in it is logged and left out entirely, and it does not use up an
					// index number.
					if (instRelObj.PrintAttributes() != null && !instRelObj.PrintAttributes().Contains(instName))
					{
						WriteLog("InstanceRelationResponseBuilder.BuildResponse -> instance name '" + instName + "' has been filtered out, not adding it");
						addInstance = false;
					}

					if (addInstance)
					{
						instNames.Append("{" + instName + "}");
						instLabels.Append("{" + instLabel + "}");
						instDescriptions.Append("{" + instDescription + "}");
						if (!string.IsNullOrEmpty(activateBomPropertyName))
						{
							instActivateBoms.Append("{" + instActivateBom + "}");
						}
						// The counter is incremented before it is appended, so numbering starts at
						// 1 and counts only kept instances.
						instanceIndex++;
						instIndices.Append("{" + instanceIndex.ToString() + "}");

						string matrixPrefix = sessionInfo.GetMatrixAttrName();
						for (int row = 0; row < 4; row++)
						{
							for (int col = 0; col < 4; col++)
							{
								// Cell names are the prefix plus the 1-based row and column
								// digits; with prefix "M" the sixteen names run from "M11" to
								// "M44".
								string cellName = matrixPrefix + (row + 1).ToString() + (col + 1).ToString();
								// The first kept instance creates the builder for each cell, and
								// later instances append to it.
								if (matrixValues.ContainsKey(cellName))
								{
									matrixValues[cellName].Append("{" + trafoMatrix.GetCell(row, col)?.ToString() + "}");
								}
								else
								{
									matrixValues.Add(cellName, new StringBuilder("{" + trafoMatrix.GetCell(row, col)?.ToString() + "}"));
								}
							}
						}
					}
				}
			}

			// If no instance was kept, the name, label, description and index variables are
			// written with empty values, and no matrix cell variables are written at all, because
			// matrixValues stays empty.
			AppendVariableElement(sessionInfo.GetInstanceNamesPwbInfoAttr(), instNames.ToString(), "", ref infoWrapperElement);
			AppendVariableElement(sessionInfo.GetOrigInstNamesPwbInfoAttr(), instLabels.ToString(), "", ref infoWrapperElement);
			AppendVariableElement(sessionInfo.GetInstDescrNamesPwbInfoAttr(), instDescriptions.ToString(), "", ref infoWrapperElement);
			if (!string.IsNullOrEmpty(activateBomPropertyName))
			{
				AppendVariableElement(sessionInfo.GetActivateBomStatesPwbInfoAttr(), instActivateBoms.ToString(), "", ref infoWrapperElement);
			}
			AppendVariableElement(sessionInfo.GetMatrixIndexAttrName(), instIndices.ToString(), "", ref infoWrapperElement);

			foreach (KeyValuePair<string, StringBuilder> cellKvp in matrixValues)
			{
				AppendVariableElement(cellKvp.Key, cellKvp.Value.ToString(), "", ref infoWrapperElement);
			}

			RetList.Add(objectTypeElement);
			return RetList;
		}
	}



	// subclass RelationResponseBuilder
	//
	// outputs a relation without instances
	internal class RelationResponseBuilder : ResponseBuilder
	{

		// Constructor
		public RelationResponseBuilder(Innovator Inn, PdmNodeBase PdmNodeParam, IDictionary<string, string> PwbAttrDict, PdmSessionInfo PdmSessionInfo, bool UseInstanceDict, XmlDocument XmlDoc) : base(Inn, PdmNodeParam, PwbAttrDict, UseInstanceDict, PdmSessionInfo, XmlDoc)
		{
		}
		// Constructor


		// Hook
		protected override IList<XmlElement> BuildElements()
		{
			// return
			IList<XmlElement> RetList = new List<XmlElement>();

			PdmRelation instRelObj = pdmNode as PdmRelation;
			if (instRelObj == null)
			{
				throw new PwbException("RelationResponseBuilder.BuildResponse -> " + pdmNode.CurrentItem().getID() + " is not a relation!", "");
			}

			instRelObj.IsLockedByUser2();

			// create the object tag
			XmlElement objectTypeElement = document.CreateElement(instRelObj.ConfigLabel());

			// relClassName limits the XPath queries below to an Item node of exactly this type.
			string relClassName = instRelObj.GetClassName();

			// Output the key attr
			AppendNamedValueElement(sessionInfo.GetKeyAttribute(), ((PdmNodeBase)instRelObj).CurrentItem().getID(), ref objectTypeElement);

			foreach (KeyValuePair<string, QueryResult> kvp in instRelObj.EnumerateAttributes())
			{
				AppendNamedAttributeElement(kvp.Key, kvp.Value, ref objectTypeElement);
			} // foreach

			XmlElement infoWrapperElement = AddPwbInfoElement(ref objectTypeElement);

			foreach (KeyValuePair<string, KeyValuePair<string, string>> kvp in instRelObj.EnumerateStaticAttributes())
			{
				string attrName = kvp.Key;
				string attrValue = kvp.Value.Key;
				string attrType = kvp.Value.Value;

				// Outputs the attribute values
				AppendVariableElement(attrName, attrValue, attrType, ref infoWrapperElement);
			} // foreach

			// Compares the relation's PDM class with the configured part-to-CAD-document relation
			// to choose CAD instance or document-structure property names for transformation and
			// description.
			bool isPartToCadDoc = instRelObj.GetPdmClass() == sessionInfo.GetPartToCadDocRelation();
			string trafoPropertyName = isPartToCadDoc ? sessionInfo.GetCadInstTrafoAttr() : sessionInfo.GetDocStructTrafoAttr();
			string descriptionPropertyName = isPartToCadDoc ? sessionInfo.GetCadInstDescriptionAttr() : sessionInfo.GetDocStructInstanceDescriptionAttr();
			Item relItem = ((PdmNodeBase)instRelObj).CurrentItem();

			// Selects the child elements named by trafoPropertyName directly under the relation
			// item's own node, and only if that node is an Item whose type attribute equals
			// relClassName; with no match, no matrix variables are written.
			XPathNodeIterator trafoIterator = relItem.node.CreateNavigator().Select("self::Item[@type='" + relClassName + "']/" + trafoPropertyName);
			// Only the first matching property element is used.
			if (trafoIterator.Count > 0 && trafoIterator.MoveNext())
			{
				string trafoValue = trafoIterator.Current.Value;
				Matrix2 trafoMatrix = new Matrix2(4, 4);
				if (trafoValue == null || trafoValue.Trim().Length == 0)
				{
					TransformOps transformOps = new TransformOps();
					trafoMatrix = transformOps.CreateIdentity(4);
				}
				else
				{
					// Here the parse flag is the session's BOM part-structure setting itself, not
					// an inversion test as in the instance builders.
					trafoMatrix.ReadFromString(trafoValue, sessionInfo.IsUseBomPartStructure());
				}

				string matrixPrefix = sessionInfo.GetMatrixAttrName();
				IDictionary<string, StringBuilder> matrixValues = new Dictionary<string, StringBuilder>();
				// A single relation gives one value per cell, written without braces, under the
				// prefix plus "11" to "44".
				for (int row = 0; row < 4; row++)
				{
					for (int col = 0; col < 4; col++)
					{
						string cellName = matrixPrefix + (row + 1).ToString() + (col + 1).ToString();
						if (matrixValues.ContainsKey(cellName))
						{
							matrixValues[cellName].Append(trafoMatrix.GetCell(row, col));
						}
						else
						{
							matrixValues.Add(cellName, trafoMatrix.GetCell(row, col));
						}
					}
				}

				foreach (KeyValuePair<string, StringBuilder> cellKvp in matrixValues)
				{
					AppendVariableElement(cellKvp.Key, cellKvp.Value.ToString(), "", ref infoWrapperElement);
				}
			}

			// Uses the same XPath pattern as the transformation; the description variable is
			// written only when that property element exists.
			XPathNodeIterator descriptionIterator = relItem.node.CreateNavigator().Select("self::Item[@type='" + relClassName + "']/" + descriptionPropertyName);
			if (descriptionIterator.Count > 0 && descriptionIterator.MoveNext())
			{
				string descriptionValue = descriptionIterator.Current.Value;
				AppendVariableElement(sessionInfo.GetInstDescrNamePwbInfoAttr(), descriptionValue, "", ref infoWrapperElement);
			}

			// Only document-structure relations get an instance name, written under both the
			// current and original name variables; part-to-CAD-document relations get none.
			if (!isPartToCadDoc)
			{
				string instNamePropertyName = sessionInfo.GetDocStructInstanceNameAttr();
				string instName = relItem.getProperty(instNamePropertyName);
				AppendVariableElement(sessionInfo.GetInstanceNamePwbInfoAttr(), instName, "", ref infoWrapperElement);
				AppendVariableElement(sessionInfo.GetOrigInstNamePwbInfoAttr(), instName, "", ref infoWrapperElement);
			}

			RetList.Add(objectTypeElement);

			return RetList;

		}
		// Hook
	}
}
