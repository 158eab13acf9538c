/*
 * Returns the server's session settings to the client as one PdmObject2 node. Parameters under
 * o/d/a can adjust the session values before they are copied. Methods and autoname rules named in
 * the request are looked up on the server. A configured context product method adds numbered
 * ContextProduct attributes. Names that are not found are gathered in two lists on the node and
 * reported after it as missingMethodOnServer and missingSequenceOnServer tags with warnings.
 */
using System.Collections.Generic;
using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class GetPdmSessionInfoAction : PdmAction
    {
        public GetPdmSessionInfoAction(Aras.IOM.Innovator CurrentInnovator, System.Xml.XmlElement CurrentRequestFunctionElement, PdmSessionInfo registeredPreWindchillSettings, ref PwbArasCommon.TempFileWriter Logger) :
            base(CurrentInnovator, CurrentRequestFunctionElement, registeredPreWindchillSettings, ref Logger)
        {

        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("GetPdmSessionInfo.PerformAction", true);

            using (TraceScope t = new TraceScope("GetPdmSessionInfo.PerformAction", SessionInfo, true))
            {
                // The dictionary is passed by ref to the template check below and is copied into
                // the response afterwards, so changes made there are returned to the client.
                IDictionary<string, string> PdmAttributes = GetSessionInfo2().GetSessionValues();

                ItemQueryService PreWindchillSettingsUtil = new ItemQueryService(Innovator, SessionInfo, LogWriter);

                // get sever settings
                foreach (System.Xml.XmlNode paramXml in RequestElement.SelectNodes("o/d/a"))
                {
                    try
                    {
                        // A parameter that fails, for example one without a name attribute, is
                        // skipped silently.
                        string name = paramXml.Attributes["name"].Value;
                        string value = paramXml.InnerText;

                        GetSessionInfo2().CheckForDefaultTemplateFileInfo(PreWindchillSettingsUtil, name, value, ref PdmAttributes);
                    }
                    catch
                    {

                    }
                }
                t.WriteMessage("after _RequestFunctionElement.SelectNodes(\"o/d/a\")");

                // The node is built from the session object, and the session is then disabled.
                PdmObject2 preWindchillModel = new PdmObject2(GetSessionInfo2());
                GetSessionInfo2().SetDisabled(true);

                // put sever settings into response
                HashSet<string> attrToIgnore = new HashSet<string>();
                // ServerLicenseCheck is never copied into the response.
                attrToIgnore.Add("ServerLicenseCheck");

                foreach (KeyValuePair<string, string> kvp in PdmAttributes)
                {
                    if (!attrToIgnore.Contains(kvp.Key))
                    {
                        preWindchillModel.AddPdmAttribute(kvp.Key, kvp.Value, false);
                    }
                }
                t.WriteMessage("after adding PDM attributes");

                // check methods
                System.Xml.XmlNode methods = RequestElement.SelectSingleNode("methods");
                if (methods != null)
                {
                    foreach (System.Xml.XmlNode paramXml in methods.SelectNodes("a"))
                    {
                        string methodName = paramXml.Attributes["name"].Value;
                        Aras.IOM.Item methodItem = ArasHelper.CreateMethodItem("get");
                        methodItem.setAttribute("select", "ID");
                        // Single quotes are doubled for the where clause. For example, a'b becomes
                        // a''b.
                        methodItem.setAttribute("where", "name='" + methodName.Replace("'", "''") + "'");
                        if (methodItem.apply().getItemCount() == 0)
                        {
                            // The node's GetReadOnly list collects the missing method names until
                            // they are reported below.
                            preWindchillModel.GetReadOnly().Add(methodName);
                            LogWriter.WriteLine("Could not find " + methodName, true);
                        }
                    }

                }

                // check autonamerule
                System.Xml.XmlNode autonamerule = RequestElement.SelectSingleNode("autonamerule");
                if (autonamerule != null)
                {
                    foreach (System.Xml.XmlNode paramXml in autonamerule.SelectNodes("a"))
                    {
                        string methodName = paramXml.Attributes["name"].Value;

                        // Autoname rules are checked as server Methods when the session uses
                        // methods for autoname, and as Sequence items otherwise.
                        if (GetSessionInfo2().IsUseServerMethodsForAutoname())
                        {
                            Aras.IOM.Item methodItem = ArasHelper.CreateMethodItem("get");
                            methodItem.setAttribute("select", "ID");
                            methodItem.setAttribute("where", "name='" + methodName.Replace("'", "''") + "'");
                            if (methodItem.apply().getItemCount() == 0)
                            {
                                preWindchillModel.GetReadOnly().Add(methodName);
                                LogWriter.WriteLine("Could not find " + methodName, true);
                            }
                        }
                        else
                        {
                            Aras.IOM.Item sequenceItem = Innovator.newItem("Sequence", "get");
                            sequenceItem.setAttribute("select", "ID");
                            sequenceItem.setAttribute("where", "name='" + methodName.Replace("'", "''") + "'");
                            if (sequenceItem.apply().getItemCount() == 0)
                            {
                                // Missing sequences go to the node's GetChildren list, kept apart
                                // from the missing methods.
                                preWindchillModel.GetChildren().Add(methodName);
                                LogWriter.WriteLine("Could not find " + methodName, true);
                            }
                        }

                    }

                }

                t.WriteMessage("after having checked if requested methods exists on server");

                string strContextProductMethod = SessionInfo.GetContextProductMethod();
                if (!ArasHelper.IsNullOrEmpty(strContextProductMethod))
                {
                    // get context product information
                    this.AddContextProducts(ref preWindchillModel);
                }

                t.WriteMessage("after 'GetContextProductMethod'");

                // The node is appended before the missing-name tags, so those tags follow it in
                // the response.
                ResponseBuilder.AppendNode((PdmNodeBase)preWindchillModel, ref ResponseElement);

                t.WriteMessage("after getting the response XML element");

                foreach (string missingMethod in preWindchillModel.GetReadOnly())
                {
                    AddCustomTagToResponse("missingMethodOnServer", missingMethod);

                    string msg = "Required method " + missingMethod + " does not exist on server.";
                    ShowMessage(msg, MessageType.Warning);
                }

                foreach (string missingSequence in preWindchillModel.GetChildren())
                {
                    AddCustomTagToResponse("missingSequenceOnServer", missingSequence);

                    string msg = "Required sequence " + missingSequence + " does not exist on server.";
                    ShowMessage(msg, MessageType.Warning);
                }

                t.WriteMessage("after having added result of check for existing methods to response");

                return ResponseFunction;
            }
        }

        /// <summary>
        /// Calls the configured context product method with the configuration item name of the
        /// session state and copies each result's ContextProduct and ContextProductId attributes
        /// onto the node.
        /// </summary>
        private void AddContextProducts(ref PdmObject2 preWindchillModel)
        {
            string strContextProductMethod = SessionInfo.GetContextProductMethod();
            if (ArasHelper.IsNullOrEmpty(strContextProductMethod))
            {
                throw new PwbArasCommon.PwbException("contextProductMethod not defined", "");
            }

            // the context product method produces one or more context products
            Aras.IOM.Item newItem = ArasHelper.CreateMethodItem(strContextProductMethod);
            newItem.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);

            Aras.IOM.Item resultItem = newItem.apply();
            if (resultItem != null)
            {
                ArasHelper.RequireItem(resultItem);

                // An empty result adds no attributes, not even a count.
                if (!resultItem.isEmpty())
                {
                    // the Method result should be a collection of Parts
                    if (resultItem.isCollection())
                    {
                        // Example: three results give ContextProduct_0 to ContextProduct_2, the
                        // matching ContextProductId_n attributes, and ContextProductCount 3.
                        for (int i = 0; i < resultItem.getItemCount(); i++)
                        {
                            Aras.IOM.Item partItem = resultItem.getItemByIndex(i);
                            string ContextProduct = partItem.getAttribute("ContextProduct", "");
                            preWindchillModel.AddPdmAttribute("ContextProduct_" + i.ToString(), ContextProduct, false);
                            string ContextProductId = partItem.getAttribute("ContextProductId", "");
                            preWindchillModel.AddPdmAttribute("ContextProductId_" + i.ToString(), ContextProductId, false);
                        }


                        preWindchillModel.AddPdmAttribute("ContextProductCount", resultItem.getItemCount().ToString(), false);
                    }
                    else // else if not a collection, then a single Part Item is returned
                    {
                        // A single result is stored with index 0 and a count of 1, the same layout
                        // as a one-item collection.
                        string ContextProduct = resultItem.getAttribute("ContextProduct", "");
                        preWindchillModel.AddPdmAttribute("ContextProduct_0", ContextProduct, false);
                        string ContextProductId = resultItem.getAttribute("ContextProductId", "");
                        preWindchillModel.AddPdmAttribute("ContextProductId_0", ContextProductId, false);

                        // now add the total count
                        preWindchillModel.AddPdmAttribute("ContextProductCount", "1", false);
                    }
                }
            }
        }
    }
}
