/*
 * Revises each requested BOM object type, CAD document or design table, or creates a new
 * generation when the request function name is not "revise". For each "o" node, the item is loaded
 * by OBID and Class and must be on the latest major revision. Once the new item is created without
 * error, the original is refreshed and unlocked. With NX, family relations are updated and the new
 * item is locked. The response gets the new object, the original, any family members found through
 * the family relation, changed CAD-type items marked as latest version, and, with NX, the changed
 * relations. A failure on one node is reported and logged, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
  class Revise : PdmAction
  {
    public Revise(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {

    }
    public override XmlResponseStringInfo PerformAction()
    {
      _Log.WriteLine("Revise.PerformAction", true);

      string xmlFunctionName = _RequestFunctionElement.GetAttribute("name");
      _Log.WriteLine("Revise.PerformAction -> FunctionName:'" + xmlFunctionName + "'", true);

      foreach (XmlNode reqNode in _RequestFunctionElement.SelectNodes("o"))
      {
        string objId = _XmlUtilObj.GetNodeValueByXPath(reqNode, "a[@name=\"OBID\"]");
        _Log.WriteLine("Revise.PerformAction: OBID=[" + objId + "]", true);
        string pdmClass = _XmlUtilObj.GetNodeValueByXPath(reqNode, "a[@name=\"Class\"]");
        pdmClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
        _Log.WriteLine("Revise.PerformAction: PdmClass=[" + pdmClass + "]", true);
        string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
        if (_PdmSessionInfoObj.IsArasBomObjectType(pdmMainClass) || _PdmSessionInfoObj.IsCadDoc(pdmMainClass) || _PdmSessionInfoObj.IsDesignTable(pdmMainClass))
        {
          try
          {
            Item pdmObjItem = _Innovator.getItemById(pdmClass, objId);
            _ArasUtilObj.CheckItem(pdmObjItem, "Object of type '" + pdmClass + "' does not exist.");
            PdmObject pdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref pdmObjItem, ref _Log);

            // A non-current item may still be revised when its major_rev matches the latest
            // version's. For example, "B" against a latest "B" passes, while "B" against a latest
            // "C" throws a PwbException that the catch below reports.
            if (pdmObjItem.getProperty("is_current") == "0")
            {
              var latestVer = pdmObj.GetLatest(false);
              string latestMajorVersion = latestVer.GetPdmAttrVal("major_rev");
              string rev = pdmObj.GetPdmAttrVal("major_rev");
              if (!latestMajorVersion.Equals(rev))
              {
                _Log.WriteLine("Revise.PerformAction -> cannot revise uncurrent item", true);
                throw new PwbException("Error during item revision: Newer item revision exists on server for: " + pdmObjItem.getProperty("item_number"));
              }
            }

            string itemName = pdmObj.GetIdentifyingName(true);

            Item NewItem = null;

            // Any function name other than exactly "revise" creates a new generation instead. The
            // user messages below make the same choice.
            if (xmlFunctionName.Equals("revise"))
            {
              NewItem = pdmObj.Revise();
            }
            else
            {
              NewItem = pdmObj.CreateNewGeneration();
            }
            _ArasUtilObj.CheckItem(NewItem);
            PdmObject newPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref NewItem, ref _Log);

            foreach (string name in pdmObj.ListOfChangedObjNames)
            {
              if (xmlFunctionName.Equals("revise"))
              {
                AddMessageToUser("Revised PDM object '" + name + "'.");
              }
              else
              {
                AddMessageToUser("Created new version of PDM object '" + name + "'.");
              }
            }

            // Failures in refreshing or unlocking the original are only logged, so the response is
            // still built.
            if (!NewItem.isError())
            {
              try
              {
                pdmObj.Refresh();
                pdmObj.Unlock();
              }
              catch (Exception exception)
              {
                _Log.WriteLine("Revise.PerformAction -> error with OriginalPdmObj.Unlock():'" + exception.Message + "'", true);
              }
            }


            // With NX, family relations are updated in two cases: a part whose first direct child
            // CAD object is a family template, and a family template itself.
            if (_PdmSessionInfoObj.UseNx() && pdmObj.IsPart())
            {
              if (pdmObj.ListOfDirectChildCadObjs.Count > 0 && pdmObj.ListOfDirectChildCadObjs[0].IsFamilyTemplate())
              {
                pdmObj.UpdateFamilyRelations();
              }
            }
            else if (_PdmSessionInfoObj.UseNx() && pdmObj.IsFamilyTemplate())
            {
              pdmObj.UpdateFamilyRelations();
            }

            if (_PdmSessionInfoObj.UseNx())
            {
              // The new item is found among the changed items by comparing ids. If nothing
              // matches, nothing is locked.
              PdmObject pdmObjNew = pdmObj.ListOfChangedItems.Find(changedItem => changedItem.GetPdmAttrVal("id").Equals(NewItem.getID()));
              if (pdmObjNew != null)
              {
                pdmObjNew.Lock();
              }
            }

            // The new object is refreshed, after the locking above, before it is written to the
            // response.
            newPdmObj.Refresh();
            _ResponseFactory.GetXmlElement(newPdmObj, ref _ResponseFunctionXmlElement);

            // Related-part locking runs when the session uses a BOM part structure, or under NX
            // when the create-part mode is the string "true". A failure there is only logged.
            if (GetSessionInfo().UseBomPartStructure() || (_PdmSessionInfoObj.UseNx() && _PdmSessionInfoObj.GetNXCreatePartMode().Equals("true")))
            {
              try
              {
                newPdmObj.LockUnlockRelatedPart(newPdmObj.InternalItem, true);
              }
              catch (Exception exception)
              {
                _Log.WriteLine("Revise.PerformAction -> error with OriginalPdmObj.Unlock():'" + exception.Message + "'", true);
              }
            }

            // The original is refreshed again after the unlock and family updates, then written
            // after the new object.
            pdmObj.Refresh();
            _ResponseFactory.GetXmlElement(pdmObj, ref _ResponseFunctionXmlElement);

            // For NX family templates, the original is expanded along the family relation and
            // every object found is added to the response.
            if (_PdmSessionInfoObj.UseNx() && _PdmSessionInfoObj.IsFamilyTemplateType(pdmObj.GetPdmClass()))
            {
              PdmTree expandedTree = new PdmTree(_Innovator, _PdmSessionInfoObj, pdmObj, ref _Log);

              string relationClass = _PdmSessionInfoObj.GetFamilyRelation();
              string infoMsg = "";
              if (expandedTree.Expand(relationClass, false, "", ref infoMsg))
              {
                foreach (PdmObject pdmObjAdded in expandedTree.GetObjects())
                {
                  _ResponseFactory.GetXmlElement(pdmObjAdded, ref _ResponseFunctionXmlElement);
                }
              }
            }

            // Changed items are refreshed and written only when they are a CAD file type or a
            // design table (or any type under NX) and their PwbIsLatestVersion info is "true". The
            // old CAD file name is attached as extra info when present.
            foreach (PdmObject changedPdmObj in pdmObj.ListOfChangedItems)
            {
              changedPdmObj.Refresh();
              string pdmObjType = changedPdmObj.GetPdmMainClass();
              if (_PdmSessionInfoObj.IsCadFileType(pdmObjType) ||
                _PdmSessionInfoObj.IsDesignTable(pdmObjType) ||
                _PdmSessionInfoObj.UseNx())
              {
                string isLatestVersion = changedPdmObj.GetPwbInfoAttributeValue("PwbIsLatestVersion").Key;
                if (isLatestVersion != null && isLatestVersion.Equals("true"))
                {
                  string oldCadFileName = changedPdmObj.GetPwbInfoAttributeValue(_PdmSessionInfoObj.GetOldFileNamePwbAttr()).Key;
                  IDictionary<string, string> additionalInfo = null;
                  if (!_ArasUtilObj.IsNullOrEmpty(oldCadFileName))
                  {
                    additionalInfo = new Dictionary<string, string>();
                    additionalInfo.Add(_PdmSessionInfoObj.GetOldFileNamePwbAttr(), oldCadFileName);
                    _Log.WriteLine("Revise.PerformAction -> PwbOldCadFileName:'" + oldCadFileName + "'", true);
                  }
                  _ResponseFactory.GetXmlElement(changedPdmObj, additionalInfo, ref _ResponseFunctionXmlElement);
                }
              }
            }

            if (_PdmSessionInfoObj.UseNx())
            {
              foreach (PdmRelation changedPdmRelation in pdmObj.ListOfChangedRelations)
              {
                _ResponseFactory.GetXmlElement(changedPdmRelation, ref _ResponseFunctionXmlElement);
              }
            }

            _Log.WriteLine("Revise.PerformAction -> '" + itemName + "'", true);
          }
          catch (PwbException pwbException)
          {
            // A PwbException reports its attached error item when there is one, otherwise its
            // message. Any other exception reports its message. Both are logged, and the loop
            // continues with the next node.
            Item engineeringItem = pwbException.ErrorItem;
            if (engineeringItem != null)
            {
              AddErrorMessageToUser(engineeringItem);
            }
            else
            {
              AddMessageToUser(pwbException.Message, MessageType.Error);
            }
            _Log.WriteLine("Revise.PerformAction -> caught PwbException:'" + pwbException.Message + "'", true);
            _Log.WriteLine(pwbException.StackTrace, true);
          }
          catch (Exception exception)
          {
            AddMessageToUser(exception.Message, MessageType.Error);
            _Log.WriteLine("Revise.PerformAction -> caught Exception:'" + exception.Message + "'", true);
            _Log.WriteLine(exception.StackTrace, true);
          }
        }
      }
      return _XmlResponseStringInfoObj;
    }
  }
}
