/*
 * Expands the structure below one item to the requested levels and relation types, then writes the
 * tree, with files and values, into the response. PerformAction first narrows the attributes to
 * return from the information attribute. It then reads the expand parameters, loads the root item,
 * runs the multi-level expand and reports the counts. When the BOM part structure is in use, it
 * collects the ids of all expanded parts and passes them to GetFilteredCadDocsForParts. A
 * TimeTrace wraps the whole run and logs a timing after each stage.
 */
using System.Collections.Generic;
using System.Xml;

using Aras = Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
  class GetConfiguredStructure : PdmAction
  {
    public GetConfiguredStructure(Aras.Innovator InnovatorObj, XmlElement RequestFunctionElement,
      PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    { }

    public override XmlResponseStringInfo PerformAction()
    {
      using (TimeTrace tt = new TimeTrace("GetConfiguredStructure.PerformAction", _PdmSessionInfoObj, true))
      {
        _Log.WriteLine("GetConfiguredStructure.PerformAction", true);
        try
        {
            if (_RequestFunctionElement.HasAttribute("information"))
            {
                // The information attribute holds space-separated attribute names; for example, "a
                // b" becomes a two-element array stored on the session. Consecutive spaces leave
                // empty entries in the array.
                string additionalInfoRequested = _RequestFunctionElement.GetAttribute("information");
                _Log.WriteLine("GetConfiguredStructure.PerformAction -> Information:'" + additionalInfoRequested + "'", true);
                if (!_ArasUtilObj.IsNullOrEmpty(additionalInfoRequested))
                {
                    string[] infoStringArray = additionalInfoRequested.Split(new char[] { ' ' });
                    _Log.WriteLine("GetConfiguredStructure.PerformAction -> InfoStringArray.Length:'" + infoStringArray.Length.ToString() + "'", true);

                    _PdmSessionInfoObj.SetPdmAttrsToReturn(infoStringArray);
                }
            }

            string itemId, itemType, direction;
            bool validInput, lvl0AllLevels;
            string levels, relTypesExpand, mlrRelTypesExpand;
            GetExpandInformation(out itemId, out itemType, out direction, out validInput, out lvl0AllLevels, out levels, out relTypesExpand);
          // A false validInput means the direction read from the request cannot be used, and the
          // whole action fails.
          if (!validInput)
            throw new System.ApplicationException("GetConfiguredStructure.PerformAction -> relation direction '" + direction + "' is not valid !");

          string expandType = GetRightType(levels);
          // An AdditionalInfo value of "*" is passed to the expand as an empty string.
          mlrRelTypesExpand = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "r", "a" }, "name", "AdditionalInfo");
          if (mlrRelTypesExpand == "*")
            mlrRelTypesExpand = string.Empty;

          Aras.Item itemToExpand = this._Innovator.getItemById(itemType, itemId);
          _ArasUtilObj.CheckItem(itemToExpand, "Object of type '" + itemType + "' does not exist.");

          PdmTree expTree = GetExpandTree(ref itemToExpand);
          tt.Log("after preparation");
          expTree.LeftToRightMultiExpand(itemId, itemType, levels, relTypesExpand, expandType, mlrRelTypesExpand);
          // An expand that yields no children under the root only adds an information message and
          // does not fail.
          if (!expTree.HasChildren(itemId))
              AddMessageToUser("No item returned from multi expand.", MessageType.Information);
          tt.Log("after expand");

            var withFiles = true;
            var addValues = true;

          expTree.AppendToXML(withFiles, addValues , ref _ResponseFunctionXmlElement);
          tt.Log("after appending to XML");
          var psnCol = expTree.GetObjects();
          var prelCol = expTree.GetRelations();
          this.AddMessageToUser("Expanded " + psnCol.Count.ToString() + " Part items and " + prelCol.Count.ToString() + " Part BOM relations.",
            MessageType.Information);
          if (_PdmSessionInfoObj.UseBomPartStructure())
          {
            List<string> partItemIds = new List<string>();

            // Every expanded object must have a non-empty id; an empty one aborts the action with
            // a PwbException.
            foreach (PdmObject psn in expTree.GetObjects())
            {
              Aras.Item partItem = psn.InternalItem;
              _ArasUtilObj.CheckItem(partItem);
              string partInternalItemId = partItem.getID();
              if (string.IsNullOrEmpty(partInternalItemId))
                throw new PwbException("GetConfiguredStructure.PerformAction -> PartInternalItemId:'" + partInternalItemId + "'", "");
              partItemIds.Add(partInternalItemId);
            }
            tt.Log("after collecting part items");
            GetFilteredCadDocsForParts(partItemIds, true);
            tt.Log("after GetFilteredCadDocsForParts");
            // Messages gathered so far are written into the response only in this branch.
            this.AddUserMessagesToResponseXml();
          }
        }
        catch (PwbException)
        {
          throw;
        }
        catch (System.Exception ex)
        {
          // Non-PWB exceptions are logged with their stack trace and add the no-item message
          // before being rethrown unchanged; a PwbException skips both steps.
          _Log.WriteLine("GetConfiguredStructure.PerformAction -> caught exception: '" + ex.Message + "'", true);
          _Log.WriteLine(ex.StackTrace, true);
          this.AddMessageToUser("No item returned from multi expand.", MessageType.Information);
          throw;
        }

        return this._XmlResponseStringInfoObj;
      }
    }
  }
}
