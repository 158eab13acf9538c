/*
 * Runs a server method named in the request and puts its result into the response. The method
 * name, item body and fallback additional information come from request elements whose names are
 * looked up in session values. Without additional information the method is applied directly with
 * the body. Otherwise a method item carrying the body, the information and the configuration name
 * is applied, and a successful result is processed further. Item results are appended as PDM
 * objects, one per collection member; a result without a node becomes a plain "Result" element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
    class GetMethodResultAction : PdmAction
    {
        public GetMethodResultAction(Innovator pInnovator, XmlElement pActionNode, PdmSessionInfo pActionInfo, ref TempFileWriter pDebugFile)
            :base(pInnovator, pActionNode, pActionInfo, ref pDebugFile)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            PdmSessionInfo actionInfoObj = GetSessionInfo2();
            IDictionary<string, string> vAdditionalInfoDictionary = actionInfoObj.GetSessionValues();
            LogWriter.WriteLine("GetMethodResult.PerformAction", true);

            string getMethodResultMethod = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "a" }, "name", vAdditionalInfoDictionary["GetMethodResultMethodAttribute"]);
            string getMethodResultMethodItemBody = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "a" }, "name", vAdditionalInfoDictionary["GetMethodResultMethodItemBodyAttribute"]);

            string additionalInfo = RequestElement.GetAttribute("information");
            string additionalInfo2 = XmlQuery.GetElementValue(RequestElement, new List<string>() { "o", "a" }, "name", vAdditionalInfoDictionary["GetMethodResultMethodAdditionalInfoAttribute"]);
            LogWriter.WriteLine("GetMethodResult.PerformAction -> AdditionalInfoXmlStr:'" + additionalInfo + "', AdditionalInfoXmlStr2:'" + additionalInfo2 + "'", true);

            // "-" counts as no information. Example: information "-" with an element value "x"
            // makes additionalInfo "x". A non-empty information attribute other than "-" always
            // takes precedence.
            if ((ArasHelper.IsNullOrEmpty(additionalInfo) || additionalInfo.Equals("-")) && !ArasHelper.IsNullOrEmpty(additionalInfo2))
            {
                additionalInfo = additionalInfo2;
            }

            Item methodResult = null;
            LogWriter.WriteLine("GetMethodResult.PerformAction -> executing method '" + getMethodResultMethod + "' with item arguments '"
                                            + getMethodResultMethodItemBody + "' and additional information '" + additionalInfo + "'", true);

            try
            {
                // This placeholder is replaced in both branches below.
                methodResult = Innovator.newItem();

                // After the fallback, empty or "-" still selects the direct call with only the
                // item body.
                if (ArasHelper.IsNullOrEmpty(additionalInfo) || additionalInfo.Equals("-"))
                {
                    methodResult = Innovator.applyMethod(getMethodResultMethod, getMethodResultMethodItemBody);
                }
                else
                {
                    Item methodCompleteResult = ArasHelper.CreateMethodItem(getMethodResultMethod);
                    methodCompleteResult.setProperty("InputAttrXmlString", getMethodResultMethodItemBody);
                    methodCompleteResult.setProperty("AdditionalInfoXmlString", additionalInfo);
                    // The session's configuration name is sent under a property whose name also
                    // comes from the session.
                    methodCompleteResult.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);
                    methodResult = methodCompleteResult.apply();

                    // Only a non-error result from the method item is passed to ProcessResultItem.
                    if ((methodResult != null) && !methodResult.isError())
                    {
                        ProcessResultItem(methodResult);
                    }
                }

                // Checks the result of whichever branch ran.
                ArasHelper.RequireItem(methodResult, "Executed method with errors.", null);
            }
            catch (PwbException eObj)
            {
                LogWriter.WriteLine("GetMethodResult.PerformAction -> caught PWB exception: " + eObj.Message, true);
                throw;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine("GetMethodResult.PerformAction -> caught exception: " + e.Message, true);

                //In case of an exception, we will just return an empty item
                if (getMethodResultMethod == "PwbGetFilterConditionSetNames")
                {
                    methodResult = Innovator.newItem();
                }
                else
                {
                    LogWriter.WriteLine(e.StackTrace, true);
                    throw new PwbException(e.Message, "");
                }
            }

            if (methodResult != null)
            {
                // Each member of a collection becomes its own PDM object node in the response.
                if (methodResult.isCollection())
                {
                    for (int vItemIndex = 0; vItemIndex < methodResult.getItemCount(); vItemIndex++)
                    {
                        Item currentItem = methodResult.getItemByIndex(vItemIndex);

                        PdmObject2 pdmObject = new PdmObject2(Innovator, actionInfoObj, ref currentItem, ref LogWriter);
                        ResponseBuilder.AppendNode(pdmObject, ref ResponseElement);
                    }
                }
                else
                {
                    // A result without an XML node is returned as text in a "Result" element.
                    if (methodResult.node != null)
                    {
                        PdmObject2 pdmObject = new PdmObject2(Innovator, actionInfoObj, ref methodResult, ref LogWriter);
                        ResponseBuilder.AppendNode(pdmObject, ref ResponseElement);
                    }
                    else
                    {
                        LogWriter.WriteLine("GetMethodResult.PerformAction -> Result:'" + methodResult.getResult() + "'", true);
                        ResponseFunction.AppendElement("Result", methodResult.getResult());
                    }
                }
            }
            return ResponseFunction;
        }
    }
}
