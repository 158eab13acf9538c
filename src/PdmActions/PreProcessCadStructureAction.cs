/*
 * Forwards a pre-process request to a configured server method. The method name comes from the
 * validate-structure-changes setting, or from the pre-process setting when that one is empty. The
 * request's outer XML is passed under the key RequestContent, and a non-null result is handed to
 * ProcessResultItem. A PwbException becomes an error report, which uses the attached error item
 * when there is one.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Microsoft.CSharp;
using System.Diagnostics;
using System.Security.Cryptography;

using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;

namespace PdmActions
{
    internal class PreProcessCadStructureAction : PdmAction // PreProcessCadStructure
    {
        public PreProcessCadStructureAction(Aras.IOM.Innovator inn, System.Xml.XmlElement inData, PdmSessionInfo settings, ref TempFileWriter logWriter) : base(inn, inData, settings, ref logWriter)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
			this.LogWriter.WriteLine("PreProcessCadStructure.PerformAction", true);
            string functionName = this.RequestElement.GetAttribute("name");
            this.LogWriter.WriteLine("PreProcessCadStructure.PerformAction -> FunctionName:'" + functionName + "'", true);

            try
            {
                // The validate-structure-changes setting takes priority, and the pre-process
                // setting is read only as the fallback.
                string preProcessCadStructureMethodName = this.SessionInfo.GetValidateStructureChanges();
                if (string.IsNullOrEmpty(preProcessCadStructureMethodName))
                {
                    preProcessCadStructureMethodName = this.SessionInfo.GetPreProcessCadStructure();
                }
                
                // The flag is taken from IsNullOrEmpty on the method name; when it is true the
                // action reports the setting as undefined and returns without calling anything.
                bool isPreProcessCadStructureMethodNameMissing = this.ArasHelper.IsNullOrEmpty(preProcessCadStructureMethodName);

                if (isPreProcessCadStructureMethodNameMissing)
                {
                    // The message always names the pre-process key, even when the validate setting
                    // was also empty.
                    this.ShowMessage("The setting '" + this.SessionInfo.GetPreProcessCadStructureKey() + "' is not defined!", PwbServerAddin.Base.MessageType.Error);
                    
                    return this.ResponseFunction;
                }
                this.LogWriter.WriteLine("PreProcessCadStructure.PerformAction -> trying to call '" + preProcessCadStructureMethodName + "'", true);

                // setup TransferObject
                IDictionary<string, string> incomingData = new Dictionary<string, string>();
                // The whole request element, as outer XML, is the only entry that the custom
                // method receives.
                incomingData.Add("RequestContent", this.RequestElement.OuterXml);

                Aras.IOM.Item result = null;
                try
                {
                    PdmNodeUtil nodeUtil = new PdmNodeUtil();
                    result = nodeUtil.CallCustomServerMethodWithInputDict(this.Innovator, this.SessionInfo, this.SessionInfo.GetTempFileWriter(), this.ArasHelper, preProcessCadStructureMethodName, incomingData);
                    this.ArasHelper.RequireItem(result);
                }
                catch (Exception e)
                {
                    // Any failure of the call, including RequireItem rejecting the result, is
                    // logged with its stack trace and rethrown. A PwbException then reaches the
                    // outer catch, while other exception types leave this method.
                    this.LogWriter.WriteLine("PreProcessCadStructure.PerformAction -> caught error while trying to call '" + preProcessCadStructureMethodName + "': '" + e.Message + "'", true);
                    this.LogWriter.WriteLine(e.StackTrace, true);
                    throw;
                }
                // A null result returns the response unchanged and skips ProcessResultItem.
                if (result == null)
                {
                    return this.ResponseFunction;
                }

                // success, parse result to XML
                this.ProcessResultItem(result);
            }
            catch (PwbArasCommon.PwbException pwbE)
            {
				// Uses the server's error item when the exception carries one; otherwise the
				// exception text is shown as an error.
				Aras.IOM.Item errorResponse = pwbE.ErrorItem;
				if (errorResponse != null) 
				{
					this.ReportItemError(errorResponse);
				}
				else 
				{
					this.ShowMessage(pwbE.Message, MessageType.Error);
				}
            }
            return this.ResponseFunction;
        }
    }
}
