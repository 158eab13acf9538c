/*
 * Builds the session-info reply for a client. It starts from the session info dictionary and lets
 * each requested attribute under o/d/a add or replace default template file entries. It then
 * copies the dictionary into a PdmObject and checks that every named server method and autoname
 * rule exists, collecting the missing names. If a context product method is configured, numbered
 * context product attributes are added. The object is written into the response element first, and
 * the missing-item tags and warnings are appended after it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using System.Linq;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Works through state inherited from PdmAction (_Innovator, _Log, _ArasUtilObj,
    /// _ResponseFactory, the response element). It returns the inherited _XmlResponseStringInfoObj,
    /// which PerformAction never reassigns.
    /// </summary>
    class GetPdmSessionInfo : PdmAction
    {
        public GetPdmSessionInfo(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("GetPdmSessionInfo.PerformAction", true);

            // The whole body sits inside the using block, so the trace is disposed on return. The
            // ttrace.Log calls mark the end of each phase.
            using(TimeTrace ttrace = new TimeTrace("GetPdmSessionInfo.PerformAction", _PdmSessionInfoObj, true))
            {

            // The dictionary is read once here and passed by ref to each template check below.
            // Entries added or changed there therefore reach the attribute copy further down.
            IDictionary<string, string> SessionInfoDict = GetSessionInfo().GetSessionInfoDictionary();

            QueryUtil query = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);

            foreach (XmlNode attribNode in _RequestFunctionElement.SelectNodes("o/d/a"))
            {
                // A node without a "name" attribute throws on the next line, and any failure in
                // the template check is swallowed too. One bad attribute skips only itself and the
                // loop goes on.
                try
                {
                    string attrName = attribNode.Attributes["name"].Value;
                    string attrValue = attribNode.InnerText;
                    // check if attribute needs to be retrieved from outside info,
                    // e.g. SPAR_DefaultTitleBlockTemplateFile or
                    //      SPAR_DefaultTitleBlockTemplateFileId
                    GetSessionInfo().CheckForDefaultTemplateFileInfo(query, attrName, attrValue, ref SessionInfoDict);
                }
                catch
                {
                }
            }

            ttrace.Log( "after _RequestFunctionElement.SelectNodes(\"o/d/a\")" );

            PdmObject SessionInfoObj = new PdmObject(GetSessionInfo()); // load from client inc data

            // just use string attributes and filter out the ones that contain sheet data
            GetSessionInfo().ReturnOnlySimpleStrAttrs = true;

            // don't add most of the standard attributes as these are retrieved via config
            var SkipStdAttributes = new HashSet<string>();
            // Only ServerLicenseCheck is left out; every other entry becomes a string attribute,
            // including entries added by the template checks. Example: {ServerLicenseCheck, A, B}
            // yields attributes A and B.
            SkipStdAttributes.Add("ServerLicenseCheck");
            foreach (KeyValuePair<string, string> kv in SessionInfoDict)
            {
                if (!SkipStdAttributes.Contains(kv.Key))
                {
                    SessionInfoObj.AddPdmAttribute(kv.Key, kv.Value, false);
                }
            }

            ttrace.Log("after adding PDM attributes");

            // check if all required server methods exist
            XmlNode systemMethodNameNode = _RequestFunctionElement.SelectSingleNode("methods");
            // Without a "methods" element no method check runs and nothing is reported missing.
            if (systemMethodNameNode != null)
            {
                foreach (var methodNameNode in systemMethodNameNode.SelectNodes("a"))
                {

                    string strMethodName = ((XmlNode)methodNameNode).Attributes["name"].Value;
                    // Looks up a Method item by name, selecting only its ID. Single quotes are
                    // doubled so the name stays one SQL literal: O'Name becomes 'O''Name'. A count
                    // of zero records the name as missing and logs it.
                    Item methodItem = _ArasUtilObj.CreateMethodItem("get");
                    methodItem.setAttribute("select", "ID");
                    methodItem.setAttribute("where", "name='" + strMethodName.Replace("'", "''") + "'");
                    if (methodItem.apply().getItemCount() == 0)
                    {
                        SessionInfoObj.ListOfMissingServerMethods.Add(strMethodName);
                        _Log.WriteLine("Could not find " + strMethodName, true);
                        continue;
                    }
                }
            }

            XmlNode systemAutonameRuleNode = _RequestFunctionElement.SelectSingleNode("autonamerule");
            if (systemAutonameRuleNode != null)
            {
                foreach (var methodNameNode in systemAutonameRuleNode.SelectNodes("a"))
                {
                    string strRuleName = ((XmlNode)methodNameNode).Attributes["name"].Value;

                    // Each rule is checked as either a server Method or a Sequence, depending on
                    // the session setting. A missing rule goes to ListOfMissingServerMethods or
                    // ListOfMissingSequences, which decides which tag and message it gets later.
                    if (GetSessionInfo().UseServerMethodsForAutoname())
                    {
                        Item methodItem = _ArasUtilObj.CreateMethodItem("get");
                        methodItem.setAttribute("select", "ID");
                        methodItem.setAttribute("where", "name='" + strRuleName.Replace("'", "''") + "'");
                        if (methodItem.apply().getItemCount() == 0)
                        {
                            SessionInfoObj.ListOfMissingServerMethods.Add(strRuleName);
                            _Log.WriteLine("Could not find " + strRuleName, true);
                            continue;
                        }
                    }
                    else
                    {
                        Item sequItem = _Innovator.newItem("Sequence", "get");
                        sequItem.setAttribute("select", "ID");
                        sequItem.setAttribute("where", "name='" + strRuleName.Replace("'", "''") + "'");
                        if (sequItem.apply().getItemCount() == 0)
                        {
                            SessionInfoObj.ListOfMissingSequences.Add(strRuleName);
                            _Log.WriteLine("Could not find " + strRuleName, true);
                            continue;
                        }
                    }
                }
            }

            ttrace.Log("after having checked if requested methods exists on server");

            // This check keeps the server call from running when no method is configured.
            // fetchContextProducts repeats the test and throws if it is empty.
            string contextProductMethod = _PdmSessionInfoObj.GetContextProductMethod();
            if (!_ArasUtilObj.IsNullOrEmpty(contextProductMethod))
            {
                fetchContextProducts(ref SessionInfoObj);
            }

            ttrace.Log("after 'GetContextProductMethod'");

             // Serializes the object with all attributes gathered so far, including context
             // products, into _ResponseFunctionXmlElement.
             _ResponseFactory.GetXmlElement((PdmNode)SessionInfoObj, ref _ResponseFunctionXmlElement);

            ttrace.Log("after getting the response XML element");

            // needs to go after the above because it adds messages, and messages need to go
            // into function call response last since otherwise they are displayed in
            // a small pane that disappears immediately
            foreach (string strMissingMethod in SessionInfoObj.ListOfMissingServerMethods)
            {
                // Each missing method produces both a machine-readable tag and a warning for the
                // user. Missing sequences below are handled the same way with their own tag name.
                AddCustomTagToResponseXml("missingMethodOnServer", strMissingMethod);
                string strMsg = "Required method " + strMissingMethod + " does not exist on server.";
                AddMessageToUser(strMsg, MessageType.Warning);
            }
            foreach (string strMissingSequence in SessionInfoObj.ListOfMissingSequences)
            {
                AddCustomTagToResponseXml("missingSequenceOnServer", strMissingSequence);
                string strMsg = "Required sequence " + strMissingSequence + " does not exist on server.";
                AddMessageToUser(strMsg, MessageType.Warning);
            }

            ttrace.Log("after having added result of check for existing methods to response");

            return _XmlResponseStringInfoObj;
        } // using TimeTrace
        } // end of PerformAction

        /// <summary>
        /// Calls the configured server method, passing the active configuration's name under the
        /// property named by PwbConfigurationItemNameStr. Each returned item adds ContextProduct_i
        /// and ContextProductId_i (empty string when absent). Example: a two-item collection adds
        /// _0 and _1 pairs plus ContextProductCount "2"; a single item adds the _0 pair and count
        /// "1". A null or empty result adds nothing, not even ContextProductCount.
        /// </summary>
        private void fetchContextProducts(ref PdmObject GetSessionInfoObj)
        {
            string contextProductMethod = _PdmSessionInfoObj.GetContextProductMethod();
            if (_ArasUtilObj.IsNullOrEmpty(contextProductMethod))
                throw new PwbException("contextProductMethod not defined", "");

            Item sessionInfoItem = _ArasUtilObj.CreateMethodItem(contextProductMethod);
            sessionInfoItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

            Item contextProductItemList = sessionInfoItem.apply();
            if (contextProductItemList != null)
            {
                _ArasUtilObj.CheckItem(contextProductItemList);

                if (!contextProductItemList.isEmpty())
                {
                    // A single result is not a collection, so it is read directly rather than by
                    // index.
                    if (contextProductItemList.isCollection())
                    {
                        for (int i = 0; i < contextProductItemList.getItemCount(); i++)
                        {
                            Item currContextProduct = contextProductItemList.getItemByIndex(i);
                            string strContextProduct = currContextProduct.getAttribute("ContextProduct", "");
                            GetSessionInfoObj.AddPdmAttribute("ContextProduct_" + i.ToString(), strContextProduct, false);
                            string strContextProductId = currContextProduct.getAttribute("ContextProductId", "");
                            GetSessionInfoObj.AddPdmAttribute("ContextProductId_" + i.ToString(), strContextProductId, false);
                        }
                        GetSessionInfoObj.AddPdmAttribute("ContextProductCount", contextProductItemList.getItemCount().ToString(), false);
                    }
                    else
                    {
                        string strContextProduct = contextProductItemList.getAttribute("ContextProduct", "");
                        GetSessionInfoObj.AddPdmAttribute("ContextProduct_0", strContextProduct, false);
                        string strContextProductId = contextProductItemList.getAttribute("ContextProductId", "");
                        GetSessionInfoObj.AddPdmAttribute("ContextProductId_0", strContextProductId, false);
                        GetSessionInfoObj.AddPdmAttribute("ContextProductCount", "1", false);
                    }
                }
            }
        }
    }
}
