/*
 * Keeps per-session lookup data in a SessionInfoData object and reuses it across requests through
 * the session cache under one fixed key. SessionInfoFactory.Create takes that object from the
 * cache when caching is requested, and otherwise starts an empty one. It passes the object by
 * reference to the PdmSessionInfo constructor, then writes whatever object the reference holds
 * afterwards back to the cache.
 */
using Aras.IOM;
using Mappings;
using PwbArasCommon;
using PwbServerAddin;
using PwbServerAddin.Base;
using System.Collections.Generic;
using System.Security.Policy;

namespace CadSync
{
    internal class SessionInfoData
    {
        public List<string> ItemNames;
        public List<string> ItemAliases;
        public List<string> ItemTags;
        public Dictionary<string, string> Values;

        private ConfigurationLoader _sessionState;
        public bool FromCache;
        /// <summary>
        /// Overwrites the value when the key already exists, so a repeated key never throws as
        /// Dictionary.Add would.
        /// </summary>
        public void SetValue(string key, string value)
        {
            if (Entries.ContainsKey(key))
            {
                Entries[key] = value;
                return;
            }
            Entries.Add(key, value);
        }
        public Dictionary<string, string> Entries
        {
            get
            {
                return _entries;
            }
            set
            {
                _entries = value;
            }
        }
        public ConfigurationLoader SessionState
        {
            get
            {
                return this._sessionState;
            }
            set
            {
                this._sessionState = value;
            }
        }
        public Dictionary<string, Item> Items = new Dictionary<string, Item>();
        private Dictionary<string, string> _entries = new Dictionary<string, string>();
    }

    internal static class SessionInfoFactory
    {
        public static PdmSessionInfo Create(Aras.IOM.Innovator inn, ref TempFileWriter pwbTempFileWriter, bool checkReadOnlyDocuments, string purpose, string inFileName, string inFileId, bool useSessionCache, out string message, PwbServerApi currentApi = null, List<string> foundPartNumbers = null, List<string> foundDocNumbers = null, List<string> dateLockedDocNumbers = null)
        {
            SessionInfoData dataObj = null;
            object dataObjTest;
            // A cached null counts as a miss and yields a fresh object, while a non-null entry of
            // another type throws below.
            if (useSessionCache && CachingHelper.TryGetFromSessionCache(_pwbSessioDataKey, out dataObjTest) && dataObjTest != null)
            {
                dataObj = dataObjTest as SessionInfoData;
                if (dataObj == null)
                {
                    throw new PwbResponseBuildException("SessionInfoDataObj == null");
                }
                // FromCache is only set here, so a freshly created object keeps the default false.
                dataObj.FromCache = true;
            }
            else
            {
                dataObj = new SessionInfoData();
            }
            PdmSessionInfo sessionInfo = new PdmSessionInfo(inn, ref pwbTempFileWriter, checkReadOnlyDocuments, purpose, inFileName, inFileId, out message, ref dataObj, currentApi, foundPartNumbers, foundDocNumbers, dateLockedDocNumbers);
            if (useSessionCache)
            {
                // Runs after construction, so a new object is cached on first use, and any
                // replacement assigned through ref is what later calls read.
                CachingHelper.AddOrUpdateSessionCache(_pwbSessioDataKey, dataObj);
            }
            return sessionInfo;
        }

        private static string _pwbSessioDataKey = "PwbSessionInfoData";
    }
}
