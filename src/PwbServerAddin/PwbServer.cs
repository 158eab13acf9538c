/*
 * Entry point of the server add-in. ProcessRequest reads the request XML from the input item's
 * Content property, settles whether the server session cache is used, opens a log writer, stores
 * session values when they were not yet cached, and then calls
 * ProcessRequestDependingOnFunctionName inside the writer's using block. That method reads client
 * attributes from the root element, builds a PdmSessionInfo through SessionInfoFactory, checks the
 * configuration timestamp, picks one PdmAction by the function element's name and runs it. The
 * action's response is extended with configured additional objects and, when tracing is on, time
 * trace records, then returned as an XML string. Errors from running the action are logged and
 * rethrown as ServiceFaultException, except Innovator server errors in legacy mode.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text;
using Aras.IOM;
using System.IO;
using PwbArasCommon;
using CadSync;
using Mappings;
using PdmActions;

namespace PwbServerAddin
{
    public class PwbServer
    {
        /// <summary>
        /// Order matters here: the cache flag must be final before session values are loaded, the
        /// writer is opened with the cache values, and the store step needs the writer's results;
        /// the using block disposes the writer whether the dispatch returns or throws.
        /// </summary>
        public string ProcessRequest(Aras.IOM.Innovator InnovatorObj, Aras.IOM.Item InputItem)
        {
            const String PWB_USE_SERVER_SESSION_CACHE = "PwbUseServerSessionCache";
            // Starting value of the cache flag, from the named Innovator variable; the function
            // element below may still override it.
            Boolean UseServerSessionCache = ArasUtilitiesObj.IsVariableTrue(InnovatorObj, PWB_USE_SERVER_SESSION_CACHE);

            // Construct .NET XML doc from input data
            XmlUtils XmlHelperObj = new XmlUtils();
            // Parsing runs before any log writer exists, so malformed request XML fails without a
            // log entry from this method.
            GetReceivedXmlInfo(InputItem, XmlHelperObj, out XmlElement InputRootElem, out XmlElement TransientFunctionElem, out String FunctionName);

            // check whether a PWB server setting overrules the session cache value
            const String USE_SESSION_CACHE = "UseServerSessionCache";
            // The function element can switch the flag either way, but only the exact lowercase
            // strings count. Example: flag true and attribute 'false' gives false; attribute
            // 'False' or 'no' leaves it true.
            if (TransientFunctionElem.HasAttribute(USE_SESSION_CACHE))
            {
                string setPwbSessionConfigUseServerSessionCache = TransientFunctionElem.GetAttribute(USE_SESSION_CACHE);
                if ((UseServerSessionCache) && (setPwbSessionConfigUseServerSessionCache == "false")) { UseServerSessionCache = false; }
                else if ((!UseServerSessionCache) && (setPwbSessionConfigUseServerSessionCache == "true")) { UseServerSessionCache = true; }
            }

            // set temporary variables
            String LogDirectory = "PwbServerLogDir";
            // These hold the names under which values are loaded and stored, not the values; the
            // Cache variables below receive the values themselves.
            String UserNameStr = "PwbUserName";
            String DbNameStr = "PwbDatabaseName";
            String RestrictLogListStr = "PwbRestrictLogToUsers";
            String CacheDirectory = "";
            String CacheLogin = "";
            String CacheDatabase = "";
            String CacheRestrictedUsers = null;
            Boolean ReadFromSkipAttrCache = false;

            // With the cache on, a non-null CacheDirectory from LoadSessionValues is taken to mean
            // the values are already cached, which later skips storing them again.
            if (UseServerSessionCache)
            {
                ArasUtilitiesObj.LoadSessionValues(LogDirectory, UserNameStr, DbNameStr, RestrictLogListStr, out CacheDirectory, out CacheLogin, out CacheDatabase, out CacheRestrictedUsers);
                if (CacheDirectory != null) { ReadFromSkipAttrCache = true; }
            }

            // create the log file writer
            const string LOG_DIR = "PwbServerLogDir";
            const string PREFIX_OF_FILE = "PwbServerLog_";
            const string RESTRICT_DBG_LOG_TO_USERS_DIR = "PwbRestrictLogToUsers";
            // The four cache values go in by ref, so the writer may fill or replace them; whatever
            // they hold afterwards is what gets logged and, on a first call, stored.
            TempFileWriter FirstTmpWriter = ArasUtilitiesObj.OpenTempFileWriter(InnovatorObj, LOG_DIR, RESTRICT_DBG_LOG_TO_USERS_DIR, PREFIX_OF_FILE, ref CacheDirectory, ref CacheLogin, ref CacheDatabase, ref CacheRestrictedUsers, false);

            using (TempFileWriter TmpWriter = FirstTmpWriter)
            {
                TmpWriter.WriteLine("PwbServer.ProcessRequest -> :'" + FunctionName + "', UseServerSessionCache:'" + UseServerSessionCache + "' -> '" + CacheDirectory + "' / '" + CacheLogin + "' / '" + CacheDatabase + "' / '" + CacheRestrictedUsers + "'", true);

                // Stores only when the cache is on and nothing was loaded from it, that is on a
                // request that found no cached directory.
                if ((UseServerSessionCache) && (!ReadFromSkipAttrCache))
                {
                    TmpWriter.WriteLine("'" + FunctionName + "' -> saving values to session cache", true);
                    try
                    {
                        ArasUtilitiesObj.StoreSessionValues(PWB_USE_SERVER_SESSION_CACHE, UseServerSessionCache, LogDirectory, UserNameStr, DbNameStr, RestrictLogListStr, CacheDirectory, CacheLogin, CacheDatabase, CacheRestrictedUsers);
                    }
                    catch (Exception e)
                    {
                        TmpWriter.WriteLine("PwbServer.ProcessRequest -> '" + FunctionName + "': caught exception '" + e.Message + "'", true);
                        TmpWriter.WriteLine(e.StackTrace, true);
                        // A failed store aborts the whole request before any action runs; it is
                        // logged and rethrown as a PwbException carrying the input values.
                        throw new PwbArasCommon.PwbException("PwbServer.ProcessRequest -> '" + FunctionName + "': caught exception '" + e.Message + "', stack trace:\n" + e.StackTrace + ".\nInput values:\n'" + CacheDirectory + "' / '" + CacheLogin + "' / '" + CacheDatabase + "' / '" + CacheRestrictedUsers + "'", "");
                    }
                }

                // Returning from inside the using block still disposes the writer after the
                // dispatch completes.
                return ProcessRequestDependingOnFunctionName(InnovatorObj, XmlHelperObj, InputRootElem, TransientFunctionElem, FunctionName, TmpWriter, UseServerSessionCache);
            }   // using (TmpWriter)
        }

        // process the request depending on the passed FunctionName
        private string ProcessRequestDependingOnFunctionName(Aras.IOM.Innovator InnovatorObj, XmlUtils XmlHelperObj, XmlElement InputRootElem, XmlElement FunctionElem, String FunctionName, TempFileWriter TmpWriter, Boolean UseServerSessionCache)
        {
            // '?' is sent when the request has no cadClient attribute; the value goes to
            // SessionInfoFactory.Create as the signature profile id.
            string signatureProfileId = "?";
            if (InputRootElem.HasAttribute("cadClient"))
            {
                signatureProfileId = InputRootElem.GetAttribute("cadClient");
            }

            // PWB client config
            string ServerConfigName = null;
            // Without a serverConfig attribute the name stays null when passed to the factory.
            if (InputRootElem.HasAttribute("serverConfig"))
            {
                ServerConfigName = InputRootElem.GetAttribute("serverConfig");
                TmpWriter.WriteLine("PwbServer.ProcessRequest -> ServerConfigName:'" + ServerConfigName + "'", true);
            }

            // read environment
            List<String> EnvAttributeNamesList = null;
            List<String> EnvAttributeCsvValuesList = null;
            List<String> EnvAttributeDefaultValuesList = null;

            // Environment attributes are used only when all three attributes are present;
            // otherwise all three lists stay null for the factory. Names, values and defaults are
            // each split on '|' with the same options and passed as three separate lists.
            if (InputRootElem.HasAttribute("envAttrNames") && InputRootElem.HasAttribute("envAttrVals") && InputRootElem.HasAttribute("envAttrDefaultVals"))
            {
                string env_attr_names_str = InputRootElem.GetAttribute("envAttrNames");
                TmpWriter.WriteLine("PwbServer.ProcessRequest -> envAttrNames:'" + env_attr_names_str + "'", true);

                string env_attr_values_csv_str = InputRootElem.GetAttribute("envAttrVals");
                TmpWriter.WriteLine("PwbServer.ProcessRequest -> envAttrVals:'" + env_attr_values_csv_str + "'", true);

                string env_attr_default_values_csv_str = InputRootElem.GetAttribute("envAttrDefaultVals");
                TmpWriter.WriteLine("PwbServer.ProcessRequest -> envAttrDefaultVals:'" + env_attr_default_values_csv_str + "'", true);

                EnvAttributeNamesList = ArasUtilitiesObj.SplitToList(env_attr_names_str, "|", StringSplitOptions.None);

                EnvAttributeCsvValuesList = ArasUtilitiesObj.SplitToList(env_attr_values_csv_str, "|", StringSplitOptions.None);

                EnvAttributeDefaultValuesList = ArasUtilitiesObj.SplitToList(env_attr_default_values_csv_str, "|", StringSplitOptions.None);
            }

            TmpWriter.WriteLine("PwbServer.ProcessRequest -> FunctionElem.Name:'" + FunctionElem.Name + "', FunctionName:'" + FunctionName + "'", true);

            Boolean ModifySessionInformation = false;
            // These two functions are the ones allowed to change session information; the same
            // flag also exempts them from the timestamp check below.
            if ((FunctionName.Equals("getPwbSessionInformation")) || (FunctionName.Equals("setPwbSessionConfig")))
            {
                ModifySessionInformation = true;
            }

            // create the transient PDM server info object
            string EnvAttrStr = "";
            // EnvAttrStr comes back from the factory and is later handed to PerformAction;
            // TmpWriter is passed by ref here, as to every action constructor below.
            PdmSessionInfo PdmSessionInfoObj = SessionInfoFactory.Create(InnovatorObj, ref TmpWriter, ModifySessionInformation, ServerConfigName, FunctionName, signatureProfileId, UseServerSessionCache, out EnvAttrStr, null, EnvAttributeNamesList, EnvAttributeCsvValuesList, EnvAttributeDefaultValuesList);
            // Thrown before the try below, so this error is not turned into a
            // ServiceFaultException.
            if (PdmSessionInfoObj == null)
            {
                throw new PwbResponseBuildException("PdmSessionInfoObj == null");
            }

            // The trace scope spans building the action, running it and the catch blocks, and the
            // using block disposes it whether the method returns or throws.
            using (TraceScope tt = new TraceScope("PwbServer.ProcessRequest", PdmSessionInfoObj, true))
            {
                // The check runs only for ordinary functions and only when the client sent a
                // timestamp; a mismatch with the session's configuration timestamp stops the
                // request before any action is built.
                if ((!ModifySessionInformation) && (!FunctionName.Equals("login")) && (!FunctionName.Equals("logout")) && (InputRootElem.HasAttribute("PwbConfigItemTimeStamp")))
                {
                    if (!PdmSessionInfoObj.GetConfigItemTimeStamp().Equals(InputRootElem.GetAttribute("PwbConfigItemTimeStamp")))
                    {
                        throw new ServiceFaultException("Action not possible. PWB Server Configuration changed. Please logout and login again.", "");
                    }
                }

                // Both settings are copied into the session info before the action object is
                // created, so they are already set when its constructor runs.
                string PwbAutonameRuleStr = XmlHelperObj.GetSingleNodeValue(FunctionElem, "pwbAutonameRule");
                PdmSessionInfoObj.SetAutonameRule(PwbAutonameRuleStr);

                string CreatePartMode = XmlHelperObj.GetSingleNodeValue(FunctionElem, "createPartMode");
                PdmSessionInfoObj.SetNxCreatePartMode(CreatePartMode);
                tt.WriteMessage("before passing control");

                // pass control to PdmAction instance
                PdmAction CurrentPdmAction;
                // Matching is exact and case-sensitive; checkIn and checkOut share
                // LockUnlockAction, revise and createNewVersion share ReviseAction, and any other
                // name, including an empty one, falls to DefaultAction. Constructors run outside
                // the try below, so their exceptions skip the ServiceFaultException conversion.
                switch (FunctionName)
                {
                    case "login":
                        CurrentPdmAction = new LoginAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "logout":
                        CurrentPdmAction = new LogoutAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "getPwbSessionInformation":
                        CurrentPdmAction = new GetPdmSessionInfoAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "query":
                        CurrentPdmAction = new QueryAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "execute":
                        CurrentPdmAction = new ExecuteAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "expand":
                        CurrentPdmAction = new ExpandAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "multiExpand":
                        CurrentPdmAction = new MultiExpandAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "expandNeighborhood":
                        CurrentPdmAction = new ExpandNeighborhoodAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter, false, null);
                        break;

                    case "updatePdmFileData":
                        CurrentPdmAction = new UpdatePdmFileData(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "createItem":
                        CurrentPdmAction = new CreateObjectAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "createRelation":
                        CurrentPdmAction = new CreateRelationAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "delete":
                        CurrentPdmAction = new DeleteAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "checkIn":
                    case "checkOut":
                        CurrentPdmAction = new LockUnlockAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "updateItem":
                        CurrentPdmAction = new UpdateItemAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "synchronizePart":
                        CurrentPdmAction = new SynchronizePdmStructure(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "synchronizeSubParts":
                        CurrentPdmAction = new SynchronizeSubPartsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "GetPdmStructureForToCatia":
                        CurrentPdmAction = new GetPdmStructureForToCatiaAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "customExpand":
                        CurrentPdmAction = new CustomExpandAction2(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "customExpandByCusMethod":
                        CurrentPdmAction = new CustomExpandAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "getFilteredModelsForPartSet":
                        CurrentPdmAction = new GetFilteredModelsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "delNewestFileOfBusObj":
                        CurrentPdmAction = new DeleteNewestCadDocGenerationAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "promote":
                        CurrentPdmAction = new PromoteAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "revise":
                    case "createNewVersion":
                        CurrentPdmAction = new ReviseAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "updateSubCmpRels":
                        CurrentPdmAction = new UpdateSubComponentRelsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "setPwbSessionConfig":
                        CurrentPdmAction = new SetSessionInfoAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "syncStrucFileToPart":
                        CurrentPdmAction = new SyncStrucCadToBomAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "getMethodResult":
                        CurrentPdmAction = new GetMethodResultAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "callServerMethod":
                        CurrentPdmAction = new ServerMethodAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "getConfiguredStructure":
                        CurrentPdmAction = new GetConfiguredStructureAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "setConfigInfoToRelations":
                        CurrentPdmAction = new SetConfigInfoToRelsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "getPdmObjects":
                        CurrentPdmAction = new GetPdmObjectsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "syncForBomGetPartsForCadSet":
                        CurrentPdmAction = new SyncBomGetPartsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "syncForBomGetCadsForPartSet":
                        CurrentPdmAction = new SyncBomGetCadsAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "fetchPartnumber":
                        CurrentPdmAction = new FetchPartNumberAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "fetchNomenclature":
                        CurrentPdmAction = new FetchNomenclatureAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "PreProcessCadStructure":
                        CurrentPdmAction = new PreProcessCadStructureAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    case "ProcessMultishape":
                        CurrentPdmAction = new ProcessMultishapeAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;

                    default:
                        CurrentPdmAction = new DefaultAction(InnovatorObj, FunctionElem, PdmSessionInfoObj, ref TmpWriter);
                        break;
                }

                try
                {
                    // The steps run in a fixed order: checks, the action, post checks, additional
                    // objects, then time traces, so trace records written during the earlier steps
                    // can appear in the response.
                    PreProcessingChecks(PdmSessionInfoObj, TmpWriter);
                    tt.WriteMessage("before CurrentPdmAction.PerformAction");

                    // perform function that was passed
                    ResponseStringInfo ResponseWriterObj = CurrentPdmAction.PerformAction(EnvAttrStr);

                    tt.WriteMessage("after CurrentPdmAction.PerformAction");
                    PerformPostActionChecks(PdmSessionInfoObj, TmpWriter);
                    tt.WriteMessage("after PerformPostActionChecks");

                    // add additional objects
                    ReturnAdditionalObjects(InnovatorObj, PdmSessionInfoObj, ref ResponseWriterObj, ref TmpWriter);
                    tt.WriteMessage("after ReturnAdditionalObjects");

                    // write time trace item to response writer
                    if (PdmSessionInfoObj.IsTraceEnabled() == true)
                        WriteTimeTraceToResponse(PdmSessionInfoObj, ref ResponseWriterObj);

                    string OutputStr = "";
                    if (FunctionName.Equals("query"))
                    {
                        OutputStr = ResponseWriterObj.GetDocumentXml();
                    }
                    else
                    {
                        OutputStr = ResponseWriterObj.GetDocumentXml();
                    }
                    // return response stream
                    return OutputStr;
                }
                // Exceptions to be passed back to the Client as thrown by the PdmPowerBrowserServer
                catch (PwbArasCommon.PwbException e)
                {
                    // The server API name is preferred as the fault's second argument; the
                    // exception's own InternalResponseString is used only when that name is null
                    // or empty.
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> PwbException: '" + e.Message + "' / '" + e.InternalResponseString + "' / '" + PdmSessionInfoObj.GetServerApiName() + "'", true);
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> Stack Trace:", true);
                    TmpWriter.WriteLine(e.StackTrace, true);
                    string OldResponseString = PdmSessionInfoObj.GetServerApiName();
                    if (String.IsNullOrEmpty(PdmSessionInfoObj.GetServerApiName()))
                    {
                        OldResponseString = e.InternalResponseString;
                    }
                    throw new ServiceFaultException(e.Message, OldResponseString);
                }
                catch (Aras.Server.Core.InnovatorServerException InnServerExceptionObj)
                {
                    // In legacy mode the Innovator exception is rethrown unchanged with a bare
                    // throw, keeping its stack trace; otherwise it is wrapped like the other
                    // errors.
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> InnServerExceptionObj: '" + InnServerExceptionObj.Message + "'", true);
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> Stack Trace:", true);
                    TmpWriter.WriteLine(InnServerExceptionObj.StackTrace, true);
                    if (PdmSessionInfoObj.IsUseLegacyErrorReturnMethod())
                    {
                        throw;
                    }
                    throw new ServiceFaultException(InnServerExceptionObj.Message, PdmSessionInfoObj.GetServerApiName());
                }
                // Another exception happened
                catch (Exception e)
                {
                    // Catch-all for every remaining exception; it has to stay after the two
                    // specific catches, which C# enforces, or they would never be reached.
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> Exception: '" + e.Message + "'", true);
                    TmpWriter.WriteLine("PwbServer.ProcessRequest -> Stack Trace:", true);
                    TmpWriter.WriteLine(e.StackTrace, true);
                    throw new ServiceFaultException(e.Message, PdmSessionInfoObj.GetServerApiName());
                }
            }
        }

        // get required data from item that was passed to serveraddin
        private static void GetReceivedXmlInfo(Item InputItem, XmlUtils XmlHelperObj, out XmlElement InputRootElem, out XmlElement TransientFunctionElem, out String FunctionName)
        {
            // Setting InnerXml parses the content and throws XmlException on malformed input. Only
            // the first function child is used, and a missing name attribute yields an empty
            // FunctionName, which later selects DefaultAction.
            string XmlDocInnerXmlStr = InputItem.getProperty("Content");
            // read data from InnovatorItem
            XmlDocument InputDoc = new XmlDocument { InnerXml = XmlDocInnerXmlStr };
            InputRootElem = InputDoc.DocumentElement;
            TransientFunctionElem = XmlHelperObj.FindFirstChild(InputRootElem, "function");
            FunctionName = TransientFunctionElem.GetAttribute("name");
        }

        // checks and trace before the action is performed
        private void PreProcessingChecks(PdmSessionInfo _PdmSessionInfoObj, TempFileWriter TmpWriter)
        {
        }

        // checks and trace after the action is performed
        private void PerformPostActionChecks(PdmSessionInfo _PdmSessionInfoObj, TempFileWriter TmpWriter)
        {
        }

        // fill the response XML doc with additional objects
        private void ReturnAdditionalObjects(Innovator Inn, PdmSessionInfo _PdmSessionInfoObj, ref ResponseStringInfo ResponseWriterObj, ref TempFileWriter TmpWriter)
        {
            // Each configuration dictionary maps a type name to ids; only the ids are read, the
            // values are ignored. One query per type fetches all its ids, then each result is
            // wrapped in PdmObject2, its class path loaded with GetClassPath(true), and appended
            // to the response element through a fresh XmlResponseFactory on the response document.
            XmlElement ResponseElem = ResponseWriterObj.ResponseElement();
            ItemQueryService PdmLibraryObj = new ItemQueryService(Inn, _PdmSessionInfoObj, TmpWriter);
            XmlDocument ResponseDoc = ResponseElem.OwnerDocument;

            // iterate through types
            foreach (KeyValuePair<String, IDictionary<String, String>> TypeItemIdTuple in _PdmSessionInfoObj.GetConfigurationDictionaries())
            {
                String TypeStr = TypeItemIdTuple.Key;
                List<String> ItemIdStrList = new List<String>();

                // iterate through PDM IDs of additional objects
                foreach (KeyValuePair<String, String> ItemIdIsFetchedTuple in TypeItemIdTuple.Value)
                {
                    String IdStr = ItemIdIsFetchedTuple.Key;

                    TmpWriter.WriteLine("PwbServer.ReturnAdditionalObjects -> TypeStr:'" + TypeStr + "', IdStr:'" + IdStr + "'", true);
                    ItemIdStrList.Add(IdStr);
                }

                // expand all aml ids in ItemIdStrList
                List<Item> VirtualCatiaDocInfoObjList = PdmLibraryObj.GetItemsFromIdsWithSelect(TypeStr, ItemIdStrList, null);

                // write cascaded Item objects to response
                for (int i = 0; i < VirtualCatiaDocInfoObjList.Count; i++)
                {
                    Item CurrentAmlPart = VirtualCatiaDocInfoObjList[i];
                    // CurrentAmlPart is a local copy of the list entry because PdmObject2 takes it
                    // by ref; if the constructor reassigns it, only the local changes, not the
                    // list.
                    PdmObject2 CurrPdmFileObj = new PdmObject2(Inn, _PdmSessionInfoObj, ref CurrentAmlPart, ref TmpWriter);
                    CurrPdmFileObj.GetClassPath(true);
                    PdmObject2 PdmFileObj = CurrPdmFileObj;

                    // pass doc
                    XmlResponseFactory PdmCatiaObjCreatorObjOfCurrObj = new XmlResponseFactory(Inn, _PdmSessionInfoObj, TmpWriter, ResponseDoc);

                    // create XML-element
                    PdmCatiaObjCreatorObjOfCurrObj.AppendNode(PdmFileObj, ref ResponseElem);
                }
            } // iterate doc types to be added
        }

        /// <summary>
        /// Records are handed to AppendTimeTraces and, when at least one exists, also written as a
        /// timeTrace element under the document root rather than under the response element, with
        /// one tt child per record.
        /// </summary>
        private void WriteTimeTraceToResponse(PdmSessionInfo _PdmSessionInfoObj, ref ResponseStringInfo ResponseWriterObj)
        {
            XmlDocument ResponseDoc = ResponseWriterObj.ResponseElement().OwnerDocument;
            List<PdmSessionInfo.TraceRecord> TimeTraceItemsList = _PdmSessionInfoObj.GetTraceRecords();
            ResponseWriterObj.AppendTimeTraces(TimeTraceItemsList);

            if ((TimeTraceItemsList != null) && (TimeTraceItemsList.Count > 0))
            {
                XmlElement TimeTraceElem = ResponseDoc.CreateElement("timeTrace");
                TimeTraceElem.SetAttribute("containsLists", "tt");
                ResponseDoc.DocumentElement.AppendChild(TimeTraceElem);

                foreach (PdmSessionInfo.TraceRecord TimeTraceItemObj in TimeTraceItemsList)
                {
                    int CurrStackLevel;
                    String TimeTraceCustomText;
                    String TraceDescr;
                    String TraceStatus;
                    String TraceOperation;
                    String TraceSystemTime;
                    TimeTraceItemObj.GetValues(out CurrStackLevel, out TimeTraceCustomText, out TraceDescr, out TraceStatus, out TraceOperation, out TraceSystemTime);

                    // Example: custom text Load, status S, description d, operation O and time
                    // 12:00 give the text 'Load' -> S-"d" / O-"start" at 12:00.
                    StringBuilder TraceInfoSB = new StringBuilder("'");
                    TraceInfoSB.Append(TimeTraceCustomText + "' -> ");
                    TraceInfoSB.Append(TraceStatus + "-\"" + TraceDescr + "\" / ");
                    TraceInfoSB.Append(TraceOperation + "-\"" + "start\" at ");
                    TraceInfoSB.Append(TraceSystemTime);

                    XmlElement TracingElem = ResponseDoc.CreateElement("tt");
                    TimeTraceElem.AppendChild(TracingElem);
                    // The stack level goes into an attribute so nesting can be read without
                    // parsing the text.
                    TracingElem.SetAttribute("stack", CurrStackLevel.ToString());
                    XmlText TracingTextNode = ResponseDoc.CreateTextNode(TraceInfoSB.ToString());
                    TracingElem.AppendChild(TracingTextNode);
                }
            }
        }
        /// <summary>
        /// One instance per PwbServer, used for reading the cache variable, loading and storing
        /// session values, opening the log writer and splitting the environment attributes.
        /// </summary>
        private readonly ArasUtilities ArasUtilitiesObj = new ArasUtilities();
    }
}
