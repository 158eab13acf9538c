/*
 * Handles a multi-expand request: each "o" child of the request names a source object, a relation
 * type and a direction, and is expanded into a PdmTree. The attributes fetched from the session
 * for the destination class and the relation type are passed to the expand. Trees are collected in
 * request order and, after every request node has been handled, each is flagged for family parts
 * and appended to the shared response element. Two optional request attributes set the expand
 * depth ("information" in the form ExpandLevels=n) and the number of nodes per response. A lone
 * request node with a short key is expanded from a loaded item; all other cases use the
 * multi-source expand on the key and class.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
  class MultiExpand : PdmAction
  {
    public MultiExpand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {

    }
    public override XmlResponseStringInfo PerformAction()
    {
      _Log.WriteLine("MultiExpand.PerformAction", true);
      using (TimeTrace timeTrace = new TimeTrace("MultiExpand.PerformAction", _PdmSessionInfoObj))
      {
        int expandLevels = CheckForExpandLevels();
        _Log.WriteLine("MultiExpand.PerformAction -> ExpandLevels:" + expandLevels, true);

        // NbNodesPerResponse is optional. When it is missing or is not an integer, the value stays
        // 0 and the parse failure is only logged.
        string nbNodesPerResponseStr = _RequestFunctionElement.GetAttribute("NbNodesPerResponse");
        int nbNodesPerResponse = 0;
        if (!_ArasUtilObj.IsNullOrEmpty(nbNodesPerResponseStr))
        {
          try
          {
            nbNodesPerResponse = int.Parse(nbNodesPerResponseStr);
          }
          catch (Exception exception)
          {
            _Log.WriteLine("MultiExpand.PerformAction -> caught exception:", true);
            _Log.WriteLine(exception.Message, true);
            _Log.WriteLine(exception.StackTrace, true);
          }
        }
        _Log.WriteLine("MultiExpand.Performaction -> number of nodes per response: '" + nbNodesPerResponseStr + "' / '" + nbNodesPerResponse + "'", true);

        IList<XmlElement> listOfReqNodes = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o");

        IList<PdmTree> expandedTreeList = new List<PdmTree>();
        foreach (XmlElement reqNode in listOfReqNodes)
        {
          string sourceObjectKey;
          string sourceObjectClass;
          string relationDirection;
          bool isLeftToRight;
          bool isRightToLeft;
          string relationType;
          string relationClassification;
          GetExpandInformation(out sourceObjectKey, out sourceObjectClass, out relationDirection,
            out isLeftToRight, out isRightToLeft, out relationType, out relationClassification, reqNode);

          if (_PdmSessionInfoObj.UseCadStructureVariantExpand())
          {
            _Log.WriteLine("MultiExpand.PerformAction -> 'UseCadStructureVariantExpand' is set -> RelationClass:'" + relationType + "' / '" + _PdmSessionInfoObj.GetCadDocStructMainClass() + "'", true);
          }

          // Example: one request node with a 32-character key gives true, and one with a
          // 33-character key gives false. Two or more request nodes always give false, whatever
          // their keys.
          bool singleExpand = listOfReqNodes.Count == 1 && sourceObjectKey.Length <= 32;

          try
          {
            // An ApplicationException is not a PwbException, so an invalid direction goes to the
            // generic catch below. That catch logs it, tells the user nothing was returned and
            // tries to add the source object alone.
            if (!(isLeftToRight || isRightToLeft))
            {
              throw new ApplicationException("MultiExpand.PerformAction -> relation direction '" + relationDirection + "' is not valid !");
            }

            string destinationObjectClass = "";
            if (isLeftToRight)
            {
              // For left-to-right the destination class comes from the relation type itself.
              destinationObjectClass = GetRightType(relationType);
            }
            else
            {
              // This reads the value from the current reqNode, so each source node uses its own value.
              destinationObjectClass = _XmlUtilObj.GetFirstXmlNodeValue(reqNode, new string[] { "r", "a" }, "name", "ExpectedObjectClass");
              // The ExpectedObjectClass value is reduced to its PDM main class before use.
              destinationObjectClass = _PdmNodeUtilObj.GetPdmMainClass(destinationObjectClass);
            }

            string additionalInfo = _XmlUtilObj.GetFirstXmlNodeValue(reqNode, new string[] { "r", "a" }, "name", "AdditionalInfo");
            // An AdditionalInfo of "*" is treated the same as no additional info.
            if (additionalInfo == "*")
            {
              additionalInfo = string.Empty;
            }
            timeTrace.Log("after getting expand information");

            PdmTree tree = null;
            _Log.WriteLine("SourceObjectKey:'" + sourceObjectKey + "', length:" + sourceObjectKey.Length, true);
            // The single-source path loads and checks the source item before building the tree
            // from it. The multi-source path builds the tree from the key and class alone.
            if (singleExpand)
            {
              Item sourceItem = _Innovator.getItemById(sourceObjectClass, sourceObjectKey);
              _ArasUtilObj.CheckItem(sourceItem, "Object of type '" + sourceObjectClass + "' does not exist.");
              tree = GetExpandTree(ref sourceItem);
            }
            else
            {
              tree = GetExpandTree(sourceObjectKey, sourceObjectClass);
            }

            tree.NbNodesPerResponse = nbNodesPerResponse;
            // The depth is overridden only when positive. The -1 default from
            // CheckForExpandLevels, or a 0 from a failed parse, keeps the tree's own setting.
            if (expandLevels > 0)
            {
              tree.LevelsToExpand = expandLevels;
            }
            timeTrace.Log("after GetExpandTree");

            if (isLeftToRight)
            {
              if (singleExpand)
              {
                tree.LeftToRightMultiExpand(sourceObjectKey, sourceObjectClass,
                relationType, relationClassification, destinationObjectClass, additionalInfo,
                _PdmSessionInfoObj.GetPdmAttrsToRetrieve(destinationObjectClass, true, false), _PdmSessionInfoObj.GetPdmAttrsToRetrieve(relationType, false, false));
              }
              else
              {
                tree.LeftToRightMultiExpandMultiSource(sourceObjectClass,
                  relationType, relationClassification, destinationObjectClass, additionalInfo,
                  _PdmSessionInfoObj.GetPdmAttrsToRetrieve(destinationObjectClass, true, false), _PdmSessionInfoObj.GetPdmAttrsToRetrieve(relationType, false, false));
              }
              timeTrace.Log("after tree.LeftToRightMultiExpand");

              // Only the single-source path reports an empty result to the user. With several
              // sources an empty tree is still added to the list.
              if (singleExpand && !tree.HasChildren(sourceObjectKey))
              {
                AddMessageToUser("No item returned from multi expand.", MessageType.Information);
              }
              // When the relation is the CAD document structure main class, the tree also collects
              // its as-saved ids.
              if (relationType == _PdmSessionInfoObj.GetCadDocStructMainClass())
              {
                tree.CollectCadStructureAsSavedIds();
              }
            }
            else
            {
              string infoMsg = "";
              bool found = tree.RightToLeftMultiExpand(relationType, relationClassification, destinationObjectClass, additionalInfo, ref infoMsg);
              timeTrace.Log("after tree.RightToLeftMultiExpand");
              // In the single-source right-to-left case, a miss ends the whole action at once with
              // the tree's message and no tree XML in the response.
              if (singleExpand && !found)
              {
                AddMessageToUser(infoMsg, MessageType.Information);
                return _XmlResponseStringInfoObj;
              }
            }

            expandedTreeList.Add(tree);
            timeTrace.Log("after ExpandedTreeList.Add(Tree)");
          }
          catch (PwbException pwbException)
          {
            // A PwbException is logged and rethrown. That skips the remaining request nodes and
            // the append loop below, so no tree XML is written.
            _Log.WriteLine("MultiExpand.PerformAction -> caught exception (1): '" + pwbException.Message + "'", true);
            _Log.WriteLine(pwbException.StackTrace, true);
            throw;
          }
          catch (Exception exception)
          {
            // Any other failure is logged and the user is told nothing was returned. The source
            // object alone is then added to the response; if that also fails it is only logged,
            // and the loop moves on to the next request node.
            _Log.WriteLine("MultiExpand.PerformAction -> caught exception (2): '" + exception.Message + "'", true);
            _Log.WriteLine(exception.StackTrace, true);

            AddMessageToUser("No item returned from multi expand.", MessageType.Information);

            try
            {
              Item parentItem = _Innovator.getItemById(sourceObjectClass, sourceObjectKey);
              _ArasUtilObj.CheckItem(parentItem, "Object of type '" + sourceObjectClass + "' does not exist.");
              PdmObject pdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref parentItem, ref _Log);
              _ResponseFactory.GetXmlElement(pdmObject, false, ref _ResponseFunctionXmlElement);
            }
            catch (Exception exception2)
            {
              _Log.WriteLine("Expand.PerformAction -> caught exception (3): '" + exception2.Message + "'", true);
              _Log.WriteLine(exception2.StackTrace, true);
            }
          }
        }

        // isPartOnly is always false here. unNecessaryInfos follows the session's
        // show-newest-version setting.
        bool isPartOnly = false;
        bool unNecessaryInfos = _PdmSessionInfoObj.UseShowNewestVersionInfo();
        timeTrace.Log("before tree.AppendToXML loop");

        // XML is written only after every request node has either produced a tree or been handled
        // by the generic catch, and it is written in request order.
        foreach (PdmTree tree in expandedTreeList)
        {
          tree.SetIsFamilyPartFlag();
          timeTrace.Log("before single tree.AppendToXML");
          tree.AppendToXML(isPartOnly, unNecessaryInfos, ref _ResponseFunctionXmlElement, false);
          timeTrace.Log("after single tree.AppendToXML");
        }
        timeTrace.Log("after tree.AppendToXML loop");

        return _XmlResponseStringInfoObj;
      }
    }
    /// <summary>
    /// Reads the expand depth from the request's information attribute in the form ExpandLevels=n;
    /// for example, "ExpandLevels=3" gives 3. A missing attribute, "-", a string without exactly
    /// one '=', or a different key gives -1. A non-integer value gives 0, because TryParse sets its
    /// out value to 0 on failure.
    /// </summary>
    private int CheckForExpandLevels()
    {
      int expandLevels = -1;
      if (_RequestFunctionElement.HasAttribute("information"))
      {
        string information = _RequestFunctionElement.GetAttribute("information");
        _Log.WriteLine("MultiExpand.CheckForExpandLevels -> Information:'" + information + "'", true);
        if (!_ArasUtilObj.IsNullOrEmpty(information) && !information.Equals("-"))
        {
          string[] infoArray = information.Split('=');
          if (infoArray.Length == 2)
          {
            if (infoArray[0].Equals("ExpandLevels"))
            {
              bool parseResult = int.TryParse(infoArray[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expandLevels);
              _Log.WriteLine("MultiExpand.CheckForExpandLevels -> ExpandLevels:" + expandLevels + ", ParseResult:" + parseResult, true);
            }
          }
          else
          {
            _Log.WriteLine("MultiExpand.CheckForExpandLevels -> StringArray.Length == " + infoArray.Length + " != 2 !", true);
          }
        }
      }
      return expandLevels;
    }
    /// <summary>
    /// Expands the source across multiple levels through ExpandRel, passing the fixed string
    /// "Mechanical/Assembly" as the second argument. It turns the resulting object and relation
    /// dictionaries into PdmObject and PdmRelation lists and reports both counts to the user. All
    /// objects are then written to the response before all relations.
    /// </summary>
    private void TestNewExpand(string SourceObjectKey, string SourceObjectClass, bool IsLeftToRight, string RelationClass, string RelationClassification)
    {
      using (TimeTrace timeTrace = new TimeTrace("MultiExpand.TestNewExpand", _PdmSessionInfoObj))
      {
        Dictionary<string, ExpandResult.Obj> objs = null;
        Dictionary<string, ExpandResult.Rel> rels = null;
        ExpandRel expandRelObj = new ExpandRel(_PdmSessionInfoObj);
        expandRelObj.ExpandMultiLevel(SourceObjectClass, "Mechanical/Assembly", SourceObjectKey, 
          RelationClass, RelationClassification, IsLeftToRight, out objs, out rels);
        timeTrace.Log("after ExpandRelObj.ExpandMultiLevel");

        ExpandUtil expandUtilObj = new ExpandUtil(_PdmSessionInfoObj);
        List<PdmObject> pdmObjs;
        List<PdmRelation> pdmRels;
        expandUtilObj.GetPdmNodes(objs, rels, out pdmObjs, out pdmRels);
        timeTrace.Log("after ExpandUtilObj.GetPdmNodes");

        AddMessageToUser("PwbServerApi.SyncToBomTest -> " + pdmObjs.Count + " PDM objects, " + pdmRels.Count + " PDM relations.", MessageType.Information);

        foreach (PdmObject pdmObj in pdmObjs)
        {
          _ResponseFactory.GetXmlElement(pdmObj, ref _ResponseFunctionXmlElement);
        }
        timeTrace.Log("after _ResponseFactory.GetXmlElement for objects");        
        
        foreach (PdmRelation pdmRel in pdmRels)
        {
          _ResponseFactory.GetXmlElement(pdmRel, ref _ResponseFunctionXmlElement);
        }
        timeTrace.Log("after _ResponseFactory.GetXmlElement for relations");
      }
    }
  }
}
