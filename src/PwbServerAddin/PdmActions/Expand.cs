/*
 * For each "o" element of the request, reads the source key, class, relation direction and
 * relation class, then expands each source object into a PdmTree. Exactly one request node with a
 * key of at most 32 characters is expanded directly; otherwise each key is split on '|' and every
 * part is expanded on its own. Successful expands add their tree to a shared list. Only after all
 * nodes are done is each tree flagged for family parts and appended to the response element.
 * Exceptions inside a single expand become user messages, so later keys are still processed.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using PwbServerAddin.Base;
using Aras.IOM;
using PwbArasCommon;


namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// expands the structure of a given object.
	/// the structure consists of the objects and the relations that are "below" the source item.
	/// </summary>
	internal class Expand : PdmAction
	{
		public Expand( Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
			: base( InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("Expand.PerformAction", true);
			// The count of these nodes also decides single-source mode further down.
			IList<XmlElement> sourceObjNodeList = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o");
			IList<PdmTree> expandedTreeList = new List<PdmTree>();

			foreach( XmlElement sourceObjNode in sourceObjNodeList)
			{
				string singleSourceObjectKey;
				string sourceObjectClass;
				string relationDirection;
				bool IsLeftToRight;
				bool IsRightToLeft;
				string relationClass;
				string relationClassification;

				GetExpandInformation(out singleSourceObjectKey,
					out sourceObjectClass, out relationDirection, out IsLeftToRight, out IsRightToLeft, out relationClass, 
					out relationClassification, sourceObjNode);
				if( _PdmSessionInfoObj.UseCadStructureVariantExpand())
				{
					_Log.WriteLine("Expand.PerformAction -> 'UseCadStructureVariantExpand' is set -> RelationClass:'" + relationClass + "' / '" + _PdmSessionInfoObj.GetCadDocStructMainClass() + "'", true);
				}

				// Single-source mode needs exactly one node and a short key. For example, two
				// 32-character keys joined by '|' give 65 characters, so they go through the split
				// branch instead.
				bool IsSingleSourceExpand = (sourceObjNodeList.Count == 1) &&
					(singleSourceObjectKey.Length <= 32);
				if (IsSingleSourceExpand)
				{
					string objId = singleSourceObjectKey;
					
					SingleExpandOfSingleSourceObjItem(
						expandedTreeList,
						sourceObjectClass,
						relationDirection,
						IsLeftToRight,
						IsRightToLeft,
						relationClass,
						relationClassification,
						IsSingleSourceExpand,
						objId);
				}
				else
				{
					// A key without '|' yields a one-element array, so each key of a multi-node
					// request is still expanded exactly once.
					string[] sourceObjectKeyArray = singleSourceObjectKey.Split('|');
					_Log.WriteLine("Expand.PerformAction -> SourceObjectKeyArray.Length:'" + sourceObjectKeyArray.Length + "'", true);
					foreach( string singleSourceObjectKeyLoopVar in sourceObjectKeyArray)
					{
						_Log.WriteLine("Expand.PerformAction -> SingleSourceObjectKey:'" + singleSourceObjectKeyLoopVar + "'", true);

						SingleExpandOfSingleSourceObjItem(expandedTreeList, sourceObjectClass, relationDirection, IsLeftToRight, IsRightToLeft,
							relationClass, relationClassification, IsSingleSourceExpand, singleSourceObjectKeyLoopVar);
					}
				}
			}

			// Passed to AppendToXML so that items are not calculated on the server side.
			bool calculateItemsOnTheServer = false; // must be on the client for the time being

			bool showNewestVersionInfo = _PdmSessionInfoObj.UseShowNewestVersionInfo();
			// Trees are written in the order their expands succeeded; source keys that failed have
			// no tree here.
			foreach (PdmTree currentTree in expandedTreeList)
			{
				currentTree.SetIsFamilyPartFlag();
				currentTree.AppendToXML(calculateItemsOnTheServer, showNewestVersionInfo, ref _ResponseFunctionXmlElement, false);
			}

			return _XmlResponseStringInfoObj;
		}


		/// <summary>
		/// Method performs a single expand of a single request item.
		/// After the single expand the expanded tree is added to the ExpandedTreeList.
		/// </summary>
		private void SingleExpandOfSingleSourceObjItem(IList<PdmTree> ExpandedTreeList, string SourceObjectClass,
			string RelationDirection, bool IsLeftToRight, bool IsRightToLeft, string RelationClass,
			string RelationClassification, bool IsSingleSourceExpand, string SingleSourceObjectKey)
		{
			try
			{
				using (TimeTrace timeTraceObj = new TimeTrace("Expand.PerformAction", _PdmSessionInfoObj, true))
				{
					// This exception is caught by the general handler below, which answers with
					// the bare source object instead of a structure.
					if (!IsLeftToRight && !IsRightToLeft)
						throw new System.ApplicationException("PwbServer.Expand -> relation direction '" + RelationDirection + "' is not valid !");

					// Both values are looked up on the whole request element, so every source key
					// in the request shares them.
					string expectedObjectClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] {"o", "r", "a"}, "name", "ExpectedObjectClass");
					string additionalInfo = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] {"o", "r", "a"}, "name", "AdditionalInfo");

					// A "*" value means that no additional info is passed to the expand.
					if (additionalInfo == "*")
					{
						additionalInfo = string.Empty;
					}

					Item sourceObjItem = _Innovator.getItemById(SourceObjectClass, SingleSourceObjectKey);
					_ArasUtilObj.CheckItem(sourceObjItem, "Object of type '" + SourceObjectClass + "' does not exist.");

					timeTraceObj.Log("after getItemById");
					PdmTree tree = GetExpandTree(ref sourceObjItem, expectedObjectClass);
					timeTraceObj.Log("after GetExpandTree");

					string actionLog = "";
					// Returns whether the expected configuration was found and fills actionLog by
					// reference with the explanation.
					bool expectedConfigFound = tree.Expand(RelationClass, RelationClassification, IsLeftToRight, expectedObjectClass, additionalInfo, 
						ref actionLog, true);

					timeTraceObj.Log("after tree.Expand");
					// As-saved ids are collected only for left-to-right expands over the
					// configured CAD document structure class.
					if( IsLeftToRight && RelationClass == _PdmSessionInfoObj.GetCadDocStructMainClass())
					{
						tree.CollectCadStructureAsSavedIds();
					}
					tree.ExpectedRelationClass = RelationClass;

					// The explanation is shown only in single-source mode, which keeps a multi-key
					// expand from producing one message per key.
					if (!expectedConfigFound & IsSingleSourceExpand)
					{
						AddMessageToUser(actionLog, MessageType.Information);
					}

					ExpandedTreeList.Add(tree);
					timeTraceObj.Log("done");
				}
			}
			catch (PwbException pwbExceptionObj)
			{
				_Log.WriteLine("Expand.PerformAction -> caught exception (1): '" + pwbExceptionObj.Message + "'", true);
				_Log.WriteLine(pwbExceptionObj.StackTrace, true);

				AddCustomTagToResponseXml("objectToDelete", SingleSourceObjectKey);
				AddMessageToUser(pwbExceptionObj.Message, MessageType.Error);
			}
			catch( Exception eObj)
			{
				_Log.WriteLine("Expand.PerformAction -> caught exception (2): '" + eObj.Message + "'", true);
				_Log.WriteLine(eObj.StackTrace, true);
				AddMessageToUser("No item returned from expand.", MessageType.Information);

				try
				{
					Item sourceObjItem = _Innovator.getItemById(SourceObjectClass, SingleSourceObjectKey);
					_ArasUtilObj.CheckItem(sourceObjItem, "Object of type '" + SourceObjectClass + "' does not exist.");

					PdmObject pdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref sourceObjItem, ref _Log);
					_ResponseFactory.GetXmlElement(pdmObj, false, ref _ResponseFunctionXmlElement);
				}
				catch( Exception e2)
				{
					// nothing more to be done
					_Log.WriteLine("Expand.PerformAction -> caught exception (3): '" + e2.Message + "'", true);
					_Log.WriteLine(e2.StackTrace, true);
				}
			}
		}
	}
}
