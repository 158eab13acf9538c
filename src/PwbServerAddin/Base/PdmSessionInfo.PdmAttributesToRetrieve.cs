using System;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;
using Aras.Server.Core;
using PwbArasCommon.BomHandling;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Data handler of objects representing the global settings of the enclosing PDM server
    /// handles requests from plug ins in the same process.
    /// </summary>
    internal partial class PdmSessionInfo
    {
        #region public methods
        /// <summary>
        /// Returns true if secondary Geometry is set to a generic shape type 5
        /// </summary>
        /// <returns></returns>
        public bool IsGenericShapeType5(string PdmClass)
        {
            string valStr = GetSessionInfoDictionary()["GenericShapeType5"];
            return PdmClass.Equals(valStr);
        }

        /// <summary>
        /// Returns true if item type is equal to the type configured for family template
        /// </summary>
        /// <returns></returns>
        public bool IsFamilyTemplateType(string PdmClass)
        {
            string valStr = GetSessionInfoDictionary()["FamilyTemplate"];
            return PdmClass.Equals(valStr);
        }

        /// <summary>
        /// fills an Hashtable with attributenames saved in a globally configured array
        /// these attributes are read for every object
        /// </summary>
        /// <param name="PdmAttrsArray"></param>
        public void SetPdmAttrsToReturn(string[] PdmAttrsArray)
        {
            _PdmAttrsToReturn.Clear();

            // An empty array or a single "-" means every attribute is returned; the set stays
            // empty and ReturnPdmAttr answers true for any name.
            if ((PdmAttrsArray.Length == 0) ||
                (PdmAttrsArray.Length == 1 && PdmAttrsArray[0].Equals("-")))
            {
                _ReturnAllPdmAttrs = true;
                return;
            }

            _ReturnAllPdmAttrs = false;

            // A single "NONE" switches to filtered mode with an empty set, so ReturnPdmAttr then
            // answers false for every name.
            if (PdmAttrsArray.Length == 1 && PdmAttrsArray[0].Equals("NONE"))
            {
                return;
            }

            foreach (string actualName in PdmAttrsArray)
            {
                _Log.WriteLine("PdmSessionInfo.SetPdmAttrsToReturn -> '" + actualName + "'", true);

                // Duplicate names in the array are tolerated; the indexer overwrites instead of
                // letting Add throw on an existing key.
                if (_PdmAttrsToReturn.ContainsKey(actualName))
                {
                    _PdmAttrsToReturn[actualName] = actualName;
                }
                else
                {
                    _PdmAttrsToReturn.Add(actualName, actualName);
                }
            }
        }

        /// <summary>
        /// checks if an attribute should be returned
        /// </summary>
        /// <param name="AttrName"></param>
        /// <returns></returns>
        public bool ReturnPdmAttr(string AttrName)
        {
            if (_ReturnAllPdmAttrs)
            {
                return true;
            }

            return _PdmAttrsToReturn.ContainsKey(AttrName);
        }

        /// <summary>
        /// checks if all attribute should be returned
        /// </summary>
        public bool ReturnAllPdmAttrs()
        {
            return _ReturnAllPdmAttrs;
        }

        /// <summary>
        /// returns the HashSet of necessary part/docs node attributes
        /// </summary>
        public HashSet<string> NecessaryPdmAttrsNode
        {
            get
            {
                // The set is filled lazily on first read and then cached; later configuration
                // changes such as the superseded-by attribute or the flexible item switch are not
                // picked up while it is non-empty.
                if (_NecessaryPdmAttrsNode.Count == 0)
                {
                    _NecessaryPdmAttrsNode.Add("id");
                    _NecessaryPdmAttrsNode.Add("config_id");
                    _NecessaryPdmAttrsNode.Add("type");
                    _NecessaryPdmAttrsNode.Add("classification");
                    _NecessaryPdmAttrsNode.Add("keyed_name");
                    _NecessaryPdmAttrsNode.Add("state");
                    _NecessaryPdmAttrsNode.Add("locked_by_id");

                    if (!_ArasUtilObj.IsNullOrEmpty(GetObjSupersededByAttribute()))
                    {
                        _NecessaryPdmAttrsNode.Add(GetObjSupersededByAttribute());
                    }

                    if (FlexibleItemInfoIsSwitchedOn())
                    {
                        _NecessaryPdmAttrsNode.Add(GetClaimedIsNewGenAttr());
                    }
                }
                return _NecessaryPdmAttrsNode;
            }
        }

        /// <summary>
        /// returns the HashSet of necessary part/docs object attributes
        /// </summary>
        public HashSet<string> NecessaryPdmAttrsObject
        {
            get
            {
                // Cached after the first read, so RevisionAttribute() is evaluated only once per
                // instance.
                if (_NecessaryPdmAttrsObject.Count == 0)
                {
                    _NecessaryPdmAttrsObject.Add("generation");
                    _NecessaryPdmAttrsObject.Add(RevisionAttribute());
                    _NecessaryPdmAttrsObject.Add("is_current");
                }
                return _NecessaryPdmAttrsObject;
            }
        }

        /// <summary>
        /// returns the HashSet of necessary part/docs relation attributes
        /// </summary>
        public HashSet<string> NecessaryPdmAttrsRelation
        {
            get
            {
                if (_NecessaryPdmAttrsRelation.Count == 0)
                {
                    _NecessaryPdmAttrsRelation.Add("source_id");
                    _NecessaryPdmAttrsRelation.Add("related_id");
                }
                return _NecessaryPdmAttrsRelation;
            }
        }

        //======================================================

        private void AddNecessaryAttrsForType(string MainClass, bool IsObject, ref HashSet<string> NecessaryAttrs)
        {
            var customTypeSpecificAttrs = new List<string>();

            // Each branch collects attributes for one item kind only; a MainClass matching none of
            // the three still gets the node plus object or relation attributes.
            if (MainClass.Equals(GetCadFileType()))
            {
                customTypeSpecificAttrs.Add(GetCadFilePartNumberAttr());
                customTypeSpecificAttrs.AddRange(GetIdentifyingAttributes());
                customTypeSpecificAttrs.Add(GetNativeFileAttribute());
                customTypeSpecificAttrs.Add(GetModifiedOnAttribute());
                customTypeSpecificAttrs.Add(GetExternalOwnerAttrName());

                if (UseMultishape())
                {
                    customTypeSpecificAttrs.Add(GetSessionInfoAttribute("SpecificCadFilesAttr"));
                }

                if (!string.IsNullOrEmpty(GetSessionInfoAttribute("ExternalCadFormatAttr")))
                {
                    customTypeSpecificAttrs.Add(GetSessionInfoAttribute("ExternalCadFormatAttr"));
                }

                // file level standard attributes
                var standardAttributeNames = GetStandardAttributeNames();
                if (!string.IsNullOrEmpty(standardAttributeNames) && SessionInfoContainsAttr(standardAttributeNames))
                {
                    foreach (string sectionName in GetSessionInfoAttribute(standardAttributeNames).Split(','))
                    {
                        if (SessionInfoContainsAttr(sectionName))
                        {
                            foreach (string standardAttrMapping in GetSessionInfoAttribute(sectionName).Split(','))
                            {
                                string[] stdAttrMapping = standardAttrMapping.Split('|');
                                // Standard mappings have the form name|x|Kind; only entries with
                                // exactly three parts whose third part is "File" contribute the
                                // first part.
                                if (stdAttrMapping.Length==3 && stdAttrMapping[2] == "File")
                                {
                                    customTypeSpecificAttrs.Add(stdAttrMapping[0]);
                                }
                            }
                        }

                    }
                }

                // user-defined attributes
                var userDefinedAttrs = GetUserDefAttrMappings("");
                if (userDefinedAttrs != null && userDefinedAttrs.Count > 0)
                {
                    foreach (UserDefAttribute oneUserDefAttrMapping in userDefinedAttrs)
                    {
                        if (GetReferencedTypeFromValue(oneUserDefAttrMapping.ConfigString) == "File")
                        {
                            customTypeSpecificAttrs.Add(oneUserDefAttrMapping.InnovatorName);
                        }
                    }
                }

                if (SessionInfoContainsAttr(GetInertiaAttributeNames()))
                {
                    // Unlike the standard attributes, every section named in the inertia list is
                    // read without first checking that it exists in the session info.
                    foreach (string sectionName in GetSessionInfoAttribute(GetInertiaAttributeNames()).Split(','))
                    {
                        foreach (string inertFieldMapping in GetSessionInfoAttribute(sectionName).Split(','))
                        {
                            string[] inertiaFieldMapping = inertFieldMapping.Split('|');
                            if (inertiaFieldMapping.Length == 3 && inertiaFieldMapping[2] == "File")
                            {
                                customTypeSpecificAttrs.Add(inertiaFieldMapping[0]);
                            }
                        }
                    }
                }


                // Drawing mappings are kept only when their relation type equals the CAD file
                // type, so mappings for other kinds are skipped here.
                var drawingAttrMappings = GetDrawingAttrMappings();
                foreach (DrawingAttribute drawingAttr in drawingAttrMappings)
                {
                    if (drawingAttr.RelationType == GetCadFileType())
                    {
                        customTypeSpecificAttrs.Add(drawingAttr.InnovatorName);
                    }                    
                }
            }
            else if (MainClass.Equals(GetArasBomObjectType()))
            {
                customTypeSpecificAttrs.Add(GetBomPartNumberAttr());
                customTypeSpecificAttrs.AddRange(GetIdentifyingAttributes());
                customTypeSpecificAttrs.Add(GetExternalOwnerAttrName());

                if (UseMultishape())
                {
                    customTypeSpecificAttrs.Add(GetSessionInfoAttribute("MultishapeInfoAttr"));
                }

                var standardAttributeNames = GetStandardAttributeNames();
                if (!string.IsNullOrEmpty(standardAttributeNames) && SessionInfoContainsAttr(standardAttributeNames))
                {
                    foreach (string sectionName in GetSessionInfoAttribute(standardAttributeNames).Split(','))
                    {
                        if (SessionInfoContainsAttr(sectionName))
                        {
                            foreach (string standardAttrMapping in GetSessionInfoAttribute(sectionName).Split(','))
                            {
                                string[] stdAttrMapping = standardAttrMapping.Split('|');
                                // Same name|x|Kind format as for CAD files, but only "Part"
                                // entries are taken for the BOM object type.
                                if (stdAttrMapping.Length == 3 && stdAttrMapping[2] == "Part")
                                {
                                    customTypeSpecificAttrs.Add(stdAttrMapping[0]);
                                }
                            }
                        }

                    }
                }

                var userDefinedAttrs = GetUserDefAttrMappings("");
                {
                    // This branch reads Count without the null check the CAD file branch applies
                    // to the same call.
                    if (userDefinedAttrs.Count > 0)
                    {
                        foreach (UserDefAttribute oneUserDefAttrMapping in userDefinedAttrs)
                        {
                            if (GetReferencedTypeFromValue(oneUserDefAttrMapping.ConfigString) == "Part")
                            {
                                customTypeSpecificAttrs.Add(oneUserDefAttrMapping.InnovatorName);
                            }
                        }
                    }


                    if (SessionInfoContainsAttr(GetInertiaAttributeNames()))
                    {
                        foreach (string sectionName in GetSessionInfoAttribute(GetInertiaAttributeNames()).Split(','))
                        {
                            foreach (string inertFieldMapping in GetSessionInfoAttribute(sectionName).Split(','))
                            {
                                string[] inertiaFieldMapping = inertFieldMapping.Split('|');
                                if (inertiaFieldMapping.Length == 3 && inertiaFieldMapping[2] == "Part")
                                {
                                    customTypeSpecificAttrs.Add(inertiaFieldMapping[0]);
                                }
                            }
                        }
                    }

                    var drawingAttrMappings = GetDrawingAttrMappings();
                    foreach (DrawingAttribute drawingAttr in drawingAttrMappings)
                    {
                        if (drawingAttr.RelationType == GetArasBomObjectType())
                        {
                            customTypeSpecificAttrs.Add(drawingAttr.InnovatorName);
                        }                        
                    }
                }
            }
            else if (MainClass.Equals(GetCadDocStructMainClass()))
            {
                // A document structure gets only the position index attribute on top of the common
                // sets, and only when that attribute is configured.
                if (!string.IsNullOrEmpty(GetPositionIndexAttr()))
                {
                    customTypeSpecificAttrs.Add(GetPositionIndexAttr());
                }
            }

            // Node attributes are always included; object attributes are added for items and
            // source_id/related_id for relationships, so a relation query never asks for
            // generation or is_current.
            NecessaryAttrs.UnionWith(NecessaryPdmAttrsNode);
            if (IsObject)
            {
                NecessaryAttrs.UnionWith(NecessaryPdmAttrsObject);
            }
            else
            {
                NecessaryAttrs.UnionWith(NecessaryPdmAttrsRelation);
            }

            // Custom attributes can repeat ones already in the set or each other, for example a
            // name that is both an identifying attribute and a standard "File" mapping; the set
            // keeps one copy.
            foreach (string attrName in customTypeSpecificAttrs)
            {
                if (!NecessaryAttrs.Contains(attrName))
                {
                    NecessaryAttrs.Add(attrName);
                }
            }
        }

        private void AddOptionalAttrsForType(string MainClass, ref HashSet<string> OptionalAttrs)
        {
            string configStr = _OptionalPdmAttrSettingStr + MainClass;
            // This config option stores a list of "Required Attributes" for objects/relationships 
            // as configured in the pdmIntegration.config. 
            // This is needed when the client requests only parts of the data via this config option 
            // to make the content server return only those requested properties. This speeds up 
            // the performance and lowers overhead for data transfer
            // It allows to send only the data that the client is using. The default value is "*",
            // which means to send everything.
            // Only Optional TAgs are processed in this module - Necessary tags are added in the
            // module above.

            string configStrSetting = GetActiveConfigSetting(configStr);
            if (configStrSetting != null)
            {
                // Optional attributes in the configuration are separated by '|', for example
                // "a|b|c" gives three names; an empty setting yields one empty name.
                string[] attributes = configStrSetting.Split('|');
                if (attributes.Length > 0)
                {
                    foreach(string attr in attributes)
                    {
                        if (!OptionalAttrs.Contains(attr))
                        {
                            OptionalAttrs.Add(attr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the comma separated string of the attributes to retrieve,
        /// or returns null if all attributes are to be retrieved.
        /// </summary>
        public string GetPdmAttrsToRetrieve(string MainClass, bool IsObject, bool OnlyOptionalAttrs)
        {
            bool RetrieveAllAttributes = true;
            HashSet<string> PdmAttributesToRetrieve = new HashSet<string>();

            GetPdmAttrsToRetrieve(MainClass, IsObject, out RetrieveAllAttributes, ref PdmAttributesToRetrieve, OnlyOptionalAttrs);

            if (!RetrieveAllAttributes)
            {
                return BuildSelectAttrsString(PdmAttributesToRetrieve);
            }

            return null;
        }

        /// <summary>
        /// Based on the configuration setings in the pdmIntegration.config
        /// this method returns a bool RetrieveAllAttributes
        /// and fills a HashSet of strings with the attribute names to fetch
        /// </summary>
        /// <param name="MainClass"></param>
        /// <param name="IsObject"></param>
        /// <param name="RetrieveAllAttributes"></param>
        /// <param name="PdmAttributesToRetrieve"></param>
        /// <param name="OnlyOptionalAttrs"></param>
        public void GetPdmAttrsToRetrieve(string MainClass, bool IsObject, out bool RetrieveAllAttributes,
            ref HashSet<string> PdmAttributesToRetrieve, bool OnlyOptionalAttrs)
        {
            var configStr = this._OptionalPdmAttrSettingStr + MainClass;

            // This config option stores a list of "Required Attributes" for objects/relationships 
            // as configured in the pdmIntegration.config. 
            // This is needed when the client requests only parts of the data via this config option 
            // to make the content server return only those requested properties. This speeds up 
            // the performance and lowers overhead for data transfer
            // It allows to send only the data that the client is using. The default value is "*",
            // which means to send everything.
            if (GetActiveConfigSetting(configStr) == null)
            {
                RetrieveAllAttributes = true;
                return;
            }

            RetrieveAllAttributes = false;

            var necessaryAttrsForType = new HashSet<string>();
            AddNecessaryAttrsForType(MainClass, IsObject, ref necessaryAttrsForType);

            var optionalAttrsForType = new HashSet<string>();
            AddOptionalAttrsForType(MainClass, ref optionalAttrsForType);

            // With OnlyOptionalAttrs the necessary attributes are still computed but dropped; the
            // result then holds only what the configuration lists for this class.
            if (OnlyOptionalAttrs)
            {
                PdmAttributesToRetrieve.UnionWith(optionalAttrsForType);
            }
            else
            {
                PdmAttributesToRetrieve.UnionWith(necessaryAttrsForType);
                PdmAttributesToRetrieve.UnionWith(optionalAttrsForType);
            }
        }
        #endregion

        /// <summary>
        /// Gets the Necessary Attributes For Type.
        /// </summary>
        /// <param name="MainClassStr"></param>
        /// <param name="IsObject"></param>
        /// <returns></returns>
        public List<string> GetNecessaryAttrsForType(string MainClassStr, bool IsObject)
        {
            List<string> attrListResult = new List<string>();

            HashSet<string> necessaryAttrsForType = new HashSet<string>();
            AddNecessaryAttrsForType(MainClassStr, IsObject, ref necessaryAttrsForType);
            
            foreach (string attrName in necessaryAttrsForType)
            {
                attrListResult.Add(attrName);
            }

            return attrListResult;
        }

        /// <summary>
        /// Builds the select attrs string for.
        /// </summary>
        /// <param name="MainClassStr"></param>
        /// <param name="IsObject"></param>
        /// <param name="OptionalAttributes">Optional attributes list</param>
        /// <returns></returns>
        public string AddNecessaryAttrsForType(string MainClassStr, bool IsObject, string OptionalAttributes)
        {
            HashSet<string> optionalAttrsForType = new HashSet<string>();
            //Find the optional attributes from the given list.
            if (OptionalAttributes != null)
            {
                // The list may use '|' or ','; a single part after splitting on '|' triggers a
                // retry with ','. For example "a,b" gives a and b, while "a|b,c" gives a and
                // "b,c".
                string[] attributes = OptionalAttributes.Split('|');
                if (attributes.Length == 1)
                {
                    attributes = OptionalAttributes.Split(',');
                }

                if (attributes.Length > 0)
                {
                    foreach (string attr in attributes)
                    {
                        if (!optionalAttrsForType.Contains(attr))
                        {
                            optionalAttrsForType.Add(attr);
                        }
                    }
                }
            }
            // The necessary attributes are merged into the same set, so the returned string holds
            // both the requested and the mandatory names without duplicates.
            AddNecessaryAttrsForType(MainClassStr, IsObject, ref optionalAttrsForType);
            return BuildSelectAttrsString(optionalAttrsForType); 
        }

        /// <summary>
        /// builds a string with all attribute names separated by commata
        /// </summary>
        /// <param name="PdmAttrsToRetrieve"></param>
        private string BuildSelectAttrsString(HashSet<string> PdmAttrsToRetrieve)
        {
            System.Text.StringBuilder AttrsList = new System.Text.StringBuilder();

            // The separator goes between names only, so {a,b,c} gives "a,b,c" and an empty set
            // gives "". The order follows the HashSet enumeration and is not guaranteed.
            int i = 0;
            foreach (string actualName in PdmAttrsToRetrieve)
            {
                AttrsList.Append(actualName);
                if (++i < PdmAttrsToRetrieve.Count)
                {
                    AttrsList.Append(",");
                }
            }

            return AttrsList.ToString();
        }

        /// <summary>
        /// Returns a list of the elements from sessionInfoHashtable[HashtableKeyStr]
        /// </summary>
        /// <param name="HashtableKeyStr"></param>
        private List<String> GetStringValueListFromSessionInfo(String HashtableKeyStr)
        {
            List<String> listResult = new List<String>();

            String stringListFromConfigStr = _SessionInfoDataObj.SessionInfoHashtable[HashtableKeyStr];

            // A missing or empty value yields an empty list; empty parts such as in "a||b" are
            // skipped, giving a and b.
            if (String.IsNullOrEmpty(stringListFromConfigStr)) return listResult;

            foreach (String oneAttribute in stringListFromConfigStr.Split('|'))
            {
                if (!String.IsNullOrEmpty(oneAttribute))
                {
                    listResult.Add(oneAttribute);
                }                
            }

            return listResult;
        }
    }
}
