/*
 * Runs a server method named in the request and turns its result into response content. The method
 * name, item body and additional information come from request attributes whose names are looked
 * up in the session info dictionary. For the additional information, the request's information
 * attribute wins unless it is empty or "-". Without additional information the method is applied
 * directly to the item body. With it, a method item carries the body, the information and the
 * active configuration name as properties. A collection result becomes one response element per
 * item, a single node becomes one element, and anything else becomes a Result text element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras = Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
  class GetMethodResult : PdmAction
  {
    public GetMethodResult(Aras.Innovator InnovatorObj, XmlElement RequestFunctionElement,
      PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {
    }

    public override XmlResponseStringInfo PerformAction()
    {
      PdmSessionInfo locPdmSessionInfoObj = GetSessionInfo();
      IDictionary<string, string> pdmSessionInfoDictionary = locPdmSessionInfoObj.GetSessionInfoDictionary();
      _Log.WriteLine("GetMethodResult.PerformAction", true);

      // All three dictionary keys must be present, because the indexer throws when a key is
      // missing.
      string methodName = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name",
        pdmSessionInfoDictionary["GetMethodResultMethodAttribute"]);
      string stringItemBody = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name",
        pdmSessionInfoDictionary["GetMethodResultMethodItemBodyAttribute"]);
      string additionalInfoXmlString = _RequestFunctionElement.GetAttribute("information");
      string additionalInfoXmlString2 = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new string[] { "o", "a" }, "name",
        pdmSessionInfoDictionary["GetMethodResultMethodAdditionalInfoAttribute"]);
      _Log.WriteLine("GetMethodResult.PerformAction -> AdditionalInfoXmlStr:'" + additionalInfoXmlString +
        "', AdditionalInfoXmlStr2:'" + additionalInfoXmlString2 + "'", true);
      // Example: an information attribute of "-" together with an AdditionalInfo value "x" makes
      // "x" the additional information.
      if ((_ArasUtilObj.IsNullOrEmpty(additionalInfoXmlString) || additionalInfoXmlString.Equals("-")) &&
        !_ArasUtilObj.IsNullOrEmpty(additionalInfoXmlString2))
      {
        additionalInfoXmlString = additionalInfoXmlString2;
      }

      Aras.Item result = null;
      _Log.WriteLine("GetMethodResult.PerformAction -> executing method '" + methodName + "' with item arguments '" +
        stringItemBody + "' and additional information '" + additionalInfoXmlString + "'", true);
      try
      {
        result = this._Innovator.newItem();
        if (_ArasUtilObj.IsNullOrEmpty(additionalInfoXmlString) || additionalInfoXmlString.Equals("-"))
        {
          result = this._Innovator.applyMethod(methodName, stringItemBody);
        }
        else
        {
            _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, new string[] { "o", "a" }, "name",
                pdmSessionInfoDictionary["GetMethodResultMethodItemBodyAttribute"]);
          Aras.Item methodItem = _ArasUtilObj.CreateMethodItem(methodName);
          methodItem.setProperty("InputAttrXmlString", stringItemBody);
          methodItem.setProperty("AdditionalInfoXmlString", additionalInfoXmlString);
          methodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);
          result = methodItem.apply();
          // ProcessResultItemForResponse runs only for a successful result on the method-item
          // path, not on the applyMethod path.
          if ((result != null) && !result.isError())
            this.ProcessResultItemForResponse(result);
        }
        // CheckItem applies to the results of both paths.
        _ArasUtilObj.CheckItem(result, "Executed method with errors.");
      }
      catch (PwbException pwbEx)
      {
        _Log.WriteLine("GetMethodResult.PerformAction -> caught PWB exception: " + pwbEx.Message, true);
        throw;
      }
      catch (System.Exception ex)
      {
        _Log.WriteLine("GetMethodResult.PerformAction -> caught exception: " + ex.Message, true);
        // For PwbGetFilterConditionSetNames, a non-PWB exception is swallowed and the result
        // becomes an empty new item. For any other method, the exception is logged with its stack
        // trace and wrapped in a PwbException.
        if (methodName == "PwbGetFilterConditionSetNames")
          result = _Innovator.newItem();
        else
        {
          _Log.WriteLine(ex.StackTrace, true);
          throw new PwbException(ex.Message, "");
        }
      }

      if (result != null)
      {
        if (result.isCollection())
        {
          for (int i = 0; i < result.getItemCount(); i++)
          {
            Aras.Item singleItem = result.getItemByIndex(i);
            PdmObject singleNode = new PdmObject(_Innovator, locPdmSessionInfoObj, ref singleItem, ref this._Log);
            this._ResponseFactory.GetXmlElement(singleNode, ref this._ResponseFunctionXmlElement);
          }
        }
        else if (result.node != null)
        {
          PdmObject singleNode = new PdmObject(_Innovator, locPdmSessionInfoObj, ref result, ref this._Log);
          this._ResponseFactory.GetXmlElement(singleNode, ref this._ResponseFunctionXmlElement);
        }
        else
        {
          // A result without an item node is read as plain text through getResult and returned in
          // a Result element.
          _Log.WriteLine("GetMethodResult.PerformAction -> Result:'" + result.getResult() + "'", true);
          _XmlResponseStringInfoObj.AddTextXmlElementToResponse("Result", result.getResult());
        }
      }
      return _XmlResponseStringInfoObj;
    }
  }
}
