/*
 * Merges name/value pairs from the request's o/d/a elements into the session value dictionary,
 * then returns all session values as attributes of one PDM object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using PwbArasCommon;
using CadSync;
using Mappings;

namespace PdmActions
{
	internal class SetSessionInfoAction : PdmAction
	{
		public SetSessionInfoAction(Aras.IOM.Innovator innovator, XmlElement methodXmlElement, PdmSessionInfo pwbExtConfig, ref TempFileWriter tempFileWriter) : base(innovator, methodXmlElement, pwbExtConfig, ref tempFileWriter)
		{
		}

		public override ResponseStringInfo CreateResponse()
		{
			LogWriter.WriteLine("SetPwbSessionInfo.PerformAction", true);
			
			// Changes go into the dictionary returned here, and the final loop reads this same
			// currentKA.
			IDictionary<string, string> currentKA = base.GetSessionInfo2().GetSessionValues();
			ItemQueryService scd = new ItemQueryService(Innovator, SessionInfo, LogWriter);
			IDictionary<string, string> cachedParamsSCD = this.GetSessionInfo2().GetSessionValues();
			
            foreach (object obj in RequestElement.SelectNodes("o/d/a"))
			{
                try
                {
					XmlNode xmlNode2 = (XmlNode)obj;
					// An a element with no name attribute throws here; the outer handler catches
					// it, so that entry is skipped.
					string name = xmlNode2.Attributes["name"].Value;
					string innerText = xmlNode2.InnerText;
                    try
                    {
                        // A failure in the default-template check is logged, but the value is
                        // still stored.
                        base.GetSessionInfo2().CheckForDefaultTemplateFileInfo(scd, name, innerText, ref cachedParamsSCD);
                    }
	                catch (System.Exception ex) 
	                {		                
		                LogWriter.WriteLine("SetPwbSessionConfig.PerformAction -> caught exception (1):" + ex.Message + "'", true);
	                    LogWriter.WriteLine(ex.StackTrace, true);
	                }
					
					// New names are added and existing ones are overwritten, so when one request
					// repeats a name the last value wins.
					if (!currentKA.ContainsKey(name))
					{
						LogWriter.WriteLine("SetPwbSessionConfig.PerformAction -> adding '" + name + "'/'" + xmlNode2.InnerText + "'", true);
						currentKA.Add(name, xmlNode2.InnerText);
					}
					else
					{
                        string oldValue = currentKA[name];
						LogWriter.WriteLine("SetPwbSessionConfig.PerformAction -> changing '" + name + "'/'" + oldValue + "' to '" + xmlNode2.InnerText + "'", true);
						currentKA[name] = xmlNode2.InnerText;
					}
				}
                catch (System.Exception ex)
                {					
	                LogWriter.WriteLine("SetPwbSessionConfig.PerformAction -> caught exception (2):'" + ex.Message + "'", true);
                    LogWriter.WriteLine(ex.StackTrace, true);
                }
            }
            
            // Every entry in currentKA, not only those from this request, becomes an attribute of
            // the response object.
            PdmObject2 item = new PdmObject2(this.GetSessionInfo2());
            foreach (KeyValuePair<string, string> pair in currentKA) {
                item.AddPdmAttribute(pair.Key, pair.Value, false);
            }
			
			ResponseBuilder.AppendNode((PdmNodeBase)item, ref ResponseElement);
            return base.ResponseFunction;
		}
	}
}
