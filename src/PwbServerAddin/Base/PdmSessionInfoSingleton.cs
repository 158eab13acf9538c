using Aras.IOM;
using System.Collections.Generic;


namespace PwbServerAddin.Base
{
    /// <summary>
    /// Used by <see cref="PdmSessionInfoSingleton"/>.
    /// </summary>
    internal class PdmSessionInfoData
    {
        public Dictionary<string, Item> _UserCache = new Dictionary<string, Item>();
        public Dictionary<string, string> SessionInfoHashtable { get; set; } = new Dictionary<string, string>();

        public List<string> _EnvironmentAttributeNames;
        public List<string> _EnvironmentAttributeValues;
        public List<string> _EnvironmentAttributeDefaultValues;
        public Dictionary<string, string> _EnvironmentSpecificAttr;
        public bool _FromCache = false;

        /// <summary>
        /// Overwrites an existing key instead of throwing like Dictionary.Add would; the last value
        /// written wins.
        /// </summary>
        public void AddToSessionInfoHashtable(string Key, string Value)
        {
            if (SessionInfoHashtable.ContainsKey(Key))
            {
                SessionInfoHashtable[Key] = Value;
            }
            else
            {
                SessionInfoHashtable.Add(Key, Value);
            }
        }

        public Configuration ActiveConfigurationObj { get; set; }
    }

    /// <summary>
    /// Only the PdmSessionInfoData part is shared through the session cache; the PdmSessionInfo
    /// itself is new per request.
    /// </summary>
    internal static class PdmSessionInfoSingleton
    {
        private static string _SessionInfoDataKey = "PwbSessionInfoData";

        /// <summary>
        /// If <paramref name="UseServerSessionCache"/> == true, then the <see cref="PdmSessionInfoData"/> variable is placed in the session cache
        /// and can be used / customized between different client requests in the same Innovator session.
        /// The actual <see cref="PdmSessionInfo"/> object is still created newly on each request, because it is needed to maintain request specific objects, e.g. the <paramref name="Log"/>.
        /// </summary>
        /// <param name="PwbServerApiObj">Pass this if there is a chance that activeConfiguration is not yet set and needed (e.g. in GetCurrentUserName), then Config will be waited for.</param>
        public static PdmSessionInfo GetSessionInfo(Innovator InnovatorObj, ref PwbArasCommon.TempFileWriter Log, bool CalledByGetPdmSessionInfo, string ServerConfigName, string CurrentFunctionName, string CadClient, bool UseServerSessionCache,
            out string UserWarning,
            PwbServerApi PwbServerApiObj = null,
            List<string> EnvironmentAttributeNames = null, List<string> EnvironmentAttributeValues = null, List<string> EnvironmentAttributeDefaultValues = null)
        {
            PdmSessionInfoData PdmSessionInfoDataObj = null;

            // A cache entry that exists but is null is treated like a miss and a fresh data object
            // is built. A non-null entry of another type is not a miss; it throws below.
            if (UseServerSessionCache && CachingHelper.TryGetFromSessionCache(_SessionInfoDataKey, out object SessionInfoDataObjFromCacheAsObject) && SessionInfoDataObjFromCacheAsObject != null)
            {
                PdmSessionInfoDataObj = SessionInfoDataObjFromCacheAsObject as PdmSessionInfoData;

                if (PdmSessionInfoDataObj == null)
                {
                    throw new Base.Exceptions.PwbInternalSrvExc("SessionInfoDataObj == null");

                }

                // Marks data reused from an earlier request in this session. A fresh object keeps
                // the default false.
                PdmSessionInfoDataObj._FromCache = true;
            }
            else
            {
                PdmSessionInfoDataObj = new PdmSessionInfoData();
            }

            // PdmSessionInfoDataObj is passed by ref, so the constructor may swap in a different
            // data object; the cache write below stores whatever it holds afterwards, not
            // necessarily the one read from the cache.
            var SessionInfoObj = new PdmSessionInfo(InnovatorObj, ref Log, CalledByGetPdmSessionInfo, ServerConfigName, CurrentFunctionName, CadClient, out UserWarning, ref PdmSessionInfoDataObj, PwbServerApiObj, EnvironmentAttributeNames, EnvironmentAttributeValues, EnvironmentAttributeDefaultValues);

            if (UseServerSessionCache)
            {
                // Written back on every cached request, also after a hit, so changes made during
                // this request are visible to later requests in the same session.
                CachingHelper.AddOrUpdateSessionCache(_SessionInfoDataKey, PdmSessionInfoDataObj);
            }


            return SessionInfoObj;
        }
    }
}
