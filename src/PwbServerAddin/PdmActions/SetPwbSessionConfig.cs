/*
 * Applies the name/value pairs in the request's o/d/a elements to the session info dictionary, and
 * returns the whole resulting dictionary as one PdmObject in the response. Each pair is first
 * passed to the session's default-template check and then added or overwritten by name, so when a
 * name repeats the last value wins. A failure on one pair is logged and that pair is skipped.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
  class SetPwbSessionConfig : PdmAction
  {
    public SetPwbSessionConfig(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref PwbArasCommon.TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {

    }

    public override XmlResponseStringInfo PerformAction()
    {
      _Log.WriteLine("SetPwbSessionInfo.PerformAction", true);
      IDictionary<string, string> pwbSessionInfoDict = GetSessionInfo().GetSessionInfoDictionary();

      QueryUtil queryUtil = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);
      IDictionary<string, string> defaultTemplateInfo = GetSessionInfo().GetSessionInfoDictionary();
      foreach (XmlNode modifiedPwbAttrNode in _RequestFunctionElement.SelectNodes("o/d/a"))
      {
        try
        {
          // An "a" element without a name attribute throws here. The outer catch logs it and moves
          // on to the next element.
          string attrName = modifiedPwbAttrNode.Attributes["name"].Value;
          string attrVal = modifiedPwbAttrNode.InnerText;
          try
          {
            // A failure in the default-template check is only logged, and the value is still
            // stored in the dictionary.
            GetSessionInfo().CheckForDefaultTemplateFileInfo(queryUtil, attrName, attrVal, ref defaultTemplateInfo);
          }
          catch (Exception exception)
          {
            _Log.WriteLine("SetPwbSessionConfig.PerformAction -> caught exception (1):" + exception.Message + "'", true);
            _Log.WriteLine(exception.StackTrace, true);
          }

          if (!pwbSessionInfoDict.ContainsKey(attrName))
          {
            _Log.WriteLine("SetPwbSessionConfig.PerformAction -> adding '" + attrName + "'/'" + modifiedPwbAttrNode.InnerText + "'", true);
            pwbSessionInfoDict.Add(attrName, modifiedPwbAttrNode.InnerText);
          }
          else
          {
            string oldAttrVal = pwbSessionInfoDict[attrName];
            _Log.WriteLine("SetPwbSessionConfig.PerformAction -> changing '" + attrName + "'/'" + oldAttrVal + "' to '" + modifiedPwbAttrNode.InnerText + "'", true);
            pwbSessionInfoDict[attrName] = modifiedPwbAttrNode.InnerText;
          }
        }
        catch (Exception exception)
        {
          _Log.WriteLine("SetPwbSessionConfig.PerformAction -> caught exception (2):'" + exception.Message + "'", true);
          _Log.WriteLine(exception.StackTrace, true);
        }
      }

      // Every dictionary entry, not only the changed ones, is added as an attribute of the
      // returned object.
      PdmObject pwbSessionInfo = new PdmObject(GetSessionInfo());
      foreach (KeyValuePair<string, string> pwbSessionInfoEl in pwbSessionInfoDict)
      {
        pwbSessionInfo.AddPdmAttribute(pwbSessionInfoEl.Key, pwbSessionInfoEl.Value, false);
      }
      _ResponseFactory.GetXmlElement(pwbSessionInfo, ref _ResponseFunctionXmlElement);

      return _XmlResponseStringInfoObj;
    }
  }
}
