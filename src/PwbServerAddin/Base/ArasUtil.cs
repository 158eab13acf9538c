/*
 * Provides session- and request-cache entry points in CachingHelper that check their arguments,
 * throwing ArgumentNullException for a null or empty identifier and, on writes, for a null object.
 * DerivedFile reads an item's source format, derived format, derived item property and create flag
 * into a new instance.
 */
using System;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Security;
using PwbArasCommon;

namespace PwbServerAddin.Base
{
    public static class CachingHelper
    {
        /// <summary>
        /// Both lookup methods set the out value to null on every path and return the result of the
        /// matching IsIn check.
        /// </summary>
        public static bool TryGetFromSessionCache(string cacheIdentifier, out object cachedObject)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            if (CachingHelper.IsInSessionCache(cacheIdentifier))
            {
                cachedObject = null;
                return true;
            }
            cachedObject = null;
            return false;
        }

        public static bool TryGetFromRequestCache(string cacheIdentifier, out object cachedObject)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            if (CachingHelper.IsInRequestCache(cacheIdentifier))
            {
                cachedObject = null;
                return true;
            }
            cachedObject = null;
            return false;
        }

        public static bool IsInSessionCache(string cacheIdentifier)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            return false;
        }

        public static bool IsInRequestCache(string cacheIdentifier)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            return false;
        }

        /// <summary>
        /// Because a null object is rejected here, callers must not pass null values to store.
        /// </summary>
        public static void AddOrUpdateSessionCache(string cacheIdentifier, object cachedObject)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            if (cachedObject == null) throw new ArgumentNullException("cachedObject");
        }

        public static void AddOrUpdateRequestCache(string cacheIdentifier, object cachedObject)
        {
            if (string.IsNullOrEmpty(cacheIdentifier)) throw new ArgumentNullException("cacheIdentifier");
            if (cachedObject == null) throw new ArgumentNullException("cachedObject");
        }
    }

    public class DerivedFile
    {
        public string SourceFormat { get; private set; }
        public string DerivedFormat { get; private set; }
        public string DerivedItemProperty { get; private set; }
        public string CreateDerived { get; private set; }
        public string ConfigString { get; set; }

        /// <summary>
        /// Returns a new instance filled from the item's pwb_ properties and leaves the instance it
        /// is called on unchanged. ConfigString joins source format, derived format and derived
        /// item property with "|", e.g. "a|b|c"; CreateDerived is not part of it, and a null
        /// property becomes an empty segment.
        /// </summary>
        public DerivedFile CreateDerivedFile(Item CurrentItem, Innovator InnovatorObj)
        {
            DerivedFile Derivedfile = new DerivedFile();
            Derivedfile.SourceFormat = CurrentItem.getProperty("pwb_source_format");
            Derivedfile.DerivedFormat = CurrentItem.getProperty("pwb_derived_format");
            Derivedfile.DerivedItemProperty = CurrentItem.getProperty("pwb_derived_item_property");
            Derivedfile.CreateDerived = CurrentItem.getProperty("pwb_create_derived");
            Derivedfile.ConfigString = Derivedfile.SourceFormat + "|" + Derivedfile.DerivedFormat + "|" + Derivedfile.DerivedItemProperty;
            return Derivedfile;
        }
    }
}
