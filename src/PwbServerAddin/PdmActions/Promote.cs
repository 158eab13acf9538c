/*
 * Promotes each requested part, CAD document or design table to its next lifecycle state; objects
 * of other classes are skipped silently. For each "o" node, the OBID and Class attributes locate
 * the item. Its current state must be a key of a promotable-state dictionary taken from the
 * session, otherwise the user is told and the node is skipped. After a successful promote,
 * flexible item info is saved when that feature is on, and then every changed item is reported to
 * the user and written to the response.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
  class Promote : PdmAction
  {
    public Promote(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref PwbArasCommon.TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {

    }
    public override XmlResponseStringInfo PerformAction()
    {
      _Log.WriteLine("Promote.PerformAction", true);
      foreach (XmlNode reqNode in _RequestFunctionElement.SelectNodes("o"))
      {
        string objId = _XmlUtilObj.GetNodeValueByXPath(reqNode, "a[@name=\"OBID\"]");
        _Log.WriteLine("Promote.PerformAction: OBID=[" + objId + "]", true);
        string pdmClass = _XmlUtilObj.GetNodeValueByXPath(reqNode, "a[@name=\"Class\"]");
        pdmClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
        _Log.WriteLine("Promote.PerformAction: PdmClass=[" + pdmClass + "]", true);
        string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
        if (_PdmSessionInfoObj.IsPart(pdmMainClass) || _PdmSessionInfoObj.IsCadDoc(pdmMainClass) || _PdmSessionInfoObj.IsDesignTable(pdmMainClass))
        {
          // The state dictionary is chosen by category: "Part" for parts and "CAD" for CAD
          // documents. Design tables, and any category that yields no entries, fall back to the
          // dictionary for the empty category.
          Dictionary<string, string> lifeCycleStateToPromote = null;
          if (_PdmSessionInfoObj.IsPart(pdmMainClass))
          {
            _PdmSessionInfoObj.GetLifecycleStatesForPromote(out lifeCycleStateToPromote, "Part");
          }
          else if (_PdmSessionInfoObj.IsCadDoc(pdmMainClass))
          {
            _PdmSessionInfoObj.GetLifecycleStatesForPromote(out lifeCycleStateToPromote, "CAD");
          }
          if (lifeCycleStateToPromote == null || lifeCycleStateToPromote.Count == 0)
          {
            _PdmSessionInfoObj.GetLifecycleStatesForPromote(out lifeCycleStateToPromote, "");
          }

          try
          {
            Item pdmObjItem = _Innovator.getItemById(pdmClass, objId);
            _ArasUtilObj.CheckItem(pdmObjItem, "Object of type '" + pdmClass + "' does not exist.");
            PdmObject pdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref pdmObjItem, ref _Log);
            string itemName = pdmObj.GetIdentifyingName(true);
            string itemLifecycleState = pdmObj.GetPdmAttrVal("state");
            // Only the dictionary's keys are checked. An unlisted state skips this object with a
            // message, and the loop continues with the next request node.
            if (!lifeCycleStateToPromote.ContainsKey(itemLifecycleState))
            {
              _Log.WriteLine("Promote.PerformAction -> can not promote object '" + itemName + "' (lifecycle state is '" + itemLifecycleState + "').", true);
              AddMessageToUser(itemName + " can not be promoted from life cycle state '" + itemLifecycleState + "'.");
              continue;
            }


            Item resultItem = pdmObj.Promote();
            _ArasUtilObj.CheckItem(resultItem);

            if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
            {
              _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("Promote", pdmObj.ListOfChangedItems);
            }

            // The messages and the response XML both come from ListOfChangedItems after the
            // promote, not from the requested object alone.
            foreach (PdmObject changedPdmObj in pdmObj.ListOfChangedItems)
            {
              string lifeCycleState = changedPdmObj.GetPdmAttrVal("state");
              AddMessageToUser("Promoted  " + changedPdmObj.GetIdentifyingName(true) + " to life cycle state '" + lifeCycleState + "'.");
              _ResponseFactory.GetXmlElement(changedPdmObj, ref _ResponseFunctionXmlElement);
            }
          }
          catch (PwbException pwbException)
          {
            // A PwbException is reported with its attached error item when there is one, otherwise
            // with its message. Other exception types are not caught here and leave the action.
            Item engineeringItem = pwbException.ErrorItem;
            if (engineeringItem != null)
            {
              AddErrorMessageToUser(engineeringItem);
            }
            else
            {
              AddMessageToUser(pwbException.Message, MessageType.Error);
            }
          }
        }
      }
      return _XmlResponseStringInfoObj;
    }
  }
}
