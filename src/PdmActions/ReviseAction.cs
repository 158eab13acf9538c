/*
 * Handles a revise or new-version request for each object listed in the request. For each "o"
 * entry of a part, CAD or design-table class, it loads the item and refuses a non-current item
 * whose major revision differs from the latest. It then obtains a new revision or version item,
 * reports the change, and reloads objects before appending both the new and the original object to
 * the response. Family members, latest-version related objects and, when IsNxClient is true,
 * config-label relations are appended too.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PwbArasCommon;
using CadSync;
using Mappings;
using Aras.IOM;
using PwbServerAddin.Base;

namespace PdmActions
{

	internal class ReviseAction : PdmAction
	{
		public ReviseAction(global::Aras.IOM.Innovator innovator, System.Xml.XmlElement methodXmlElement, global::CadSync.PdmSessionInfo pwbExtConfig, ref global::PwbArasCommon.TempFileWriter tempFileWriter) : base(innovator, methodXmlElement, pwbExtConfig, ref tempFileWriter)
		{
		}

		public override ResponseStringInfo CreateResponse()
		{
			LogWriter.WriteLine("Revise.PerformAction", true);

            // The request name picks the branch: exactly "revise" uses ResolvePdmClass for the new
            // item, while any other name uses GetArasUtil and words its messages as a new version.
            var cmdName = RequestElement.GetAttribute("name");
            LogWriter.WriteLine("Revise.PerformAction -> FunctionName:'" + cmdName + "'", true);


			// Each "o" child is processed on its own. A failure inside the try block is reported
			// and logged and the loop moves on, so one bad object does not stop the rest.
			foreach (XmlNode xmlNode in RequestElement.SelectNodes("o")) {
				string obid = XmlQuery.GetSingleNodeValue(xmlNode, "a[@name=\"OBID\"]");
				LogWriter.WriteLine("Revise.PerformAction: OBID=[" + obid + "]", true);

				string class1 = XmlQuery.GetSingleNodeValue(xmlNode, "a[@name=\"Class\"]");
				class1 = ClassNameMapper.GetMainClass(class1);
				LogWriter.WriteLine("Revise.PerformAction: PdmClass=[" + class1 + "]", true);
                // pdmClass runs the already mapped class through GetMainClass again and is used
                // only for the class check; class1 is used for the item lookup.
                string pdmClass = ClassNameMapper.GetMainClass(class1);

				// Objects of any other class are skipped with no message.
				if (SessionInfo.IsPartClass(pdmClass) || SessionInfo.IsCadType(pdmClass) || SessionInfo.IsDesignTableType(pdmClass))
				{
					try
					{
						Aras.IOM.Item parentItem = Innovator.getItemById(class1, obid);
						ArasHelper.RequireItem(parentItem, "Object of type '" + class1 + "' does not exist.", null);
						
                        PdmObject2 pdmObj = new PdmObject2(Innovator, SessionInfo, ref parentItem, ref LogWriter);
						// A non-current item is allowed only if its major_rev equals that of the
						// object returned by SetReadOnly(false); otherwise a PwbException stops
						// this object. Example: original B with latest C throws, while original B
						// with latest B goes ahead.
						if (parentItem.getProperty("is_current") == "0")
						{
                            string latestVersionRevision = ((PdmNodeBase)pdmObj.SetReadOnly(false)).GetItemProperty("major_rev");
							string originalRevision = ((PdmNodeBase)pdmObj).GetItemProperty("major_rev");
							if (!latestVersionRevision.Equals(originalRevision))
							{
								LogWriter.WriteLine("Revise.PerformAction -> cannot revise uncurrent item", true);
                                throw new PwbArasCommon.PwbException("Error during item revision: Newer item revision exists on server for: " + parentItem.getProperty("item_number"), "");
							}
						}
						var pdmObjInfo = ((PdmNodeBase)pdmObj).DescribeDetailed(true);
                        RevisionTarget revisionTarget = new RevisionTarget();
                        revisionTarget.Target = null;
                        if (cmdName.Equals("revise"))
                        {
                            revisionTarget.Target = pdmObj.ResolvePdmClass();
                        }
                        else
                        {
                            revisionTarget.Target = pdmObj.GetArasUtil();
                        }
				        ArasHelper.RequireItem(revisionTarget.Target);
                        PdmObject2 newPdmObj = new PdmObject2(Innovator, SessionInfo, ref revisionTarget.Target, ref LogWriter);
						// One message is shown per string from RefreshAttributes, worded by the
						// command name.
						foreach (string text in pdmObj.RefreshAttributes())
						{
                            if (cmdName.Equals("revise"))
                            {
                                this.ShowInformation("Revised PDM object '" + text + "'.");
                            }
                            else
                            {
                                this.ShowInformation("Created new version of PDM object '" + text + "'.");
                            }

						}
						// The original object is reloaded only when the new item is not an error;
						// a failure here is logged and does not stop the object.
						if (!revisionTarget.Target.isError())
						{
							try
							{
								((PdmNodeBase)pdmObj).Reload();
								pdmObj.GetAttributes();
							}
							catch (Exception ex)
							{
								LogWriter.WriteLine("Revise.PerformAction -> error with OriginalPdmObj.Unlock():'" + ex.Message + "'", true);
							}
						}
						if (SessionInfo.IsNxClient())
						{
							// A superseding object updates family relations only if its first
							// static-attribute entry can be checked in; otherwise the object
							// itself must be able to check in.
							if (pdmObj.Supersedes())
							{
								if (pdmObj.EnumerateStaticAttributes().Count > 0 && ((PdmNodeBase)pdmObj.EnumerateStaticAttributes()[0]).CanCheckIn())
								{
									pdmObj.UpdateFamilyRelations();
								}
							}
							else if (((PdmNodeBase)pdmObj).CanCheckIn())
							{
								pdmObj.UpdateFamilyRelations();
							}
							// Finds among the related objects the one whose id equals the new
							// item's id, using RevisionTarget.MatchesItemId.
							PdmObject2 pdmObj2 = pdmObj.EnumerateAttributes().Find(new global::System.Predicate<PdmObject2>(revisionTarget.MatchesItemId));
							if (pdmObj2 != null)
							{
								pdmObj2.PrintAttributes();
							}
						}
						((PdmNodeBase)newPdmObj).Reload();
						// The new object is appended before the original one, so the response
						// lists the new revision first.
						ResponseBuilder.AppendNode((PdmNodeBase)newPdmObj, ref ResponseElement);
						// The related part is locked for the new object in BOM part-structure
						// mode, or when IsNxClient is true and GetNxCreatePartMode returns "true";
						// a failure is only logged.
						if (this.GetSessionInfo2().IsUseBomPartStructure() || (SessionInfo.IsNxClient() && SessionInfo.GetNxCreatePartMode().Equals("true")))
						{
							try
							{
								newPdmObj.LockUnlockRelatedPart(((PdmNodeBase)newPdmObj).CurrentItem(), true);
							}
							catch (Exception ex2)
							{
								LogWriter.WriteLine("Revise.PerformAction -> error with OriginalPdmObj.Unlock():'" + ex2.Message + "'", true);
							}
						}
						((PdmNodeBase)pdmObj).Reload();
						ResponseBuilder.AppendNode((PdmNodeBase)pdmObj, ref ResponseElement);
						if (SessionInfo.IsNxClient())
						{
							// For a family template class, family members found through the
							// session's family relation are appended as well.
							if (SessionInfo.IsFamilyTemplateType(((PdmNodeBase)pdmObj).GetPdmClass()))
							{
								PdmTreeExpander treeExpander = new PdmTreeExpander(Innovator, SessionInfo, pdmObj, ref LogWriter);
								string searchPriority1 = SessionInfo.GetFamilyRelation();
								string text2 = "";
								if (treeExpander.ExpandWithDefaults(searchPriority1, false, "", ref text2))
								{
									foreach (PdmObject2 pdmObj3 in treeExpander.GetObjects())
									{
										ResponseBuilder.AppendNode((PdmNodeBase)pdmObj3, ref ResponseElement);
									}
								}
							}
						}
                        // Each related object is reloaded first; its class must be CAD or
                        // design-table unless IsNxClient is true.
                        foreach (PdmObject2 pdmObj3 in pdmObj.EnumerateAttributes())
						{
                            ((PdmNodeBase)pdmObj3).Reload();
                            var latestVersion = ((PdmNodeBase)pdmObj3).GetClassName();
							// Only related objects flagged PwbIsLatestVersion "true" are returned.
							// An extra old-file-name attribute is attached only when the name is
							// not empty.
							if (SessionInfo.IsCadClass(latestVersion) || SessionInfo.IsDesignTableType(latestVersion) || SessionInfo.IsNxClient())
							{
								string switch10 = ((PdmNodeBase)pdmObj3).GetStaticAttribute("PwbIsLatestVersion").Key;
							    if (switch10 != null && switch10.Equals("true"))
								{
									string name = ((PdmNodeBase)pdmObj3).GetStaticAttribute(SessionInfo.GetOldFileNamePwbAttr()).Key;
									IDictionary<string, string> dictionary = null;
									if (!ArasHelper.IsNullOrEmpty(name))
									{
										dictionary = new Dictionary<string, string>();
										dictionary.Add(SessionInfo.GetOldFileNamePwbAttr(), name);
										LogWriter.WriteLine("Revise.PerformAction -> PwbOldCadFileName:'" + name + "'", true);
									}
									ResponseBuilder.AppendNodeWithOptions((PdmNodeBase)pdmObj3, dictionary, ref ResponseElement);
								}
							}
						}
						if (SessionInfo.IsNxClient())
						{
							foreach (PdmRelation relation in pdmObj.ConfigLabel())
							{
                                ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
							}
						}
                        LogWriter.WriteLine("Revise.PerformAction -> '" + pdmObjInfo + "'", true);
                        
					} catch(PwbException pwbEx)
					{
                        // A PwbException carrying an error item is reported through that item;
                        // otherwise its message is shown. In both cases the loop continues with
                        // the next object.
                        Item errorItem = pwbEx.ErrorItem;
						if (errorItem != null)
						{
							ReportItemError(errorItem);
						}
						else
						{
							ShowMessage(pwbEx.Message, MessageType.Error);
						}
	                    LogWriter.WriteLine("Revise.PerformAction -> caught PwbException:'" + pwbEx.Message + "'", true);
	                    LogWriter.WriteLine(pwbEx.StackTrace, true);
					} catch (Exception ex) {
						ShowMessage(ex.Message, MessageType.Error);
	                    LogWriter.WriteLine("Revise.PerformAction -> caught Exception:'" + ex.Message + "'", true);
	                    LogWriter.WriteLine(ex.StackTrace, true);
					}

					
				}
			}
			// The response holds whatever was appended; if no object matched, this method adds
			// nothing to it.
			return base.ResponseFunction;
		}

        /// <summary>
        /// Holds the new item so that MatchesItemId can compare a related object's id property
        /// against it for List.Find.
        /// </summary>
        private sealed class RevisionTarget
        {
            public Item Target;

            internal bool MatchesItemId(PdmObject2 pdmObject)
            {
                return ((PdmNodeBase)pdmObject).GetItemProperty("id").Equals(this.Target.getID());
            }
        }
	}

}
