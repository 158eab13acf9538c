/*
 * Maps neutral setting keys to the attribute, tag, class and relation-type names for the current
 * authoring environment, and offers one getter per key. PrepareEnvironmentSpecificAttrs fills the
 * string map _SessionInfoDataObj._EnvironmentSpecificAttr once. It uses Catia-prefixed names when
 * UseCatiaSpecificAttributes() is true and Cad-prefixed names otherwise. Both branches register
 * the same keys in the same order, so every map getter works in either environment. Most getters
 * are a single lookup in that map and need it filled first. A few read SessionInfoHashtable
 * instead, one returns a fixed name, and two build string sets from server settings.
 */
using System;
using System.Collections.Generic;
using PwbServerAddin.PdmBase;
using Aras.IOM;
using Aras.PwbServerAddin;

namespace PwbServerAddin.Base
{
    partial class PdmSessionInfo
    {
        #region Methods
        /// <summary>
        /// Load settings of environment specific attributes
        /// </summary>
        private void PrepareEnvironmentSpecificAttrs()
        {
            // A filled map ends the call at once. The environment chosen on the first call
            // therefore stays for this session object, even if UseCatiaSpecificAttributes() would
            // answer differently later. A map that exists but holds no entries is treated like a
            // missing one and is rebuilt from scratch.
            if (_SessionInfoDataObj._EnvironmentSpecificAttr != null && _SessionInfoDataObj._EnvironmentSpecificAttr.Count > 0) // already loaded - no need to repeat again
                return;
            // A fresh dictionary replaces any empty one before entries are added. Dictionary.Add
            // throws ArgumentException on a key already present, so each key may appear only once
            // per branch.
            _SessionInfoDataObj._EnvironmentSpecificAttr = new System.Collections.Generic.Dictionary<string, string>();
            // Exactly one branch runs: the CATIA branch returns right after its last entry, and
            // the default entries below run only when this check is false. A key added to one
            // branch only would make its getter throw KeyNotFoundException in the other
            // environment, so new keys belong in both.
            if (UseCatiaSpecificAttributes())
            {
                // Keys on the left are environment-neutral and are what the getters look up;
                // values are the names returned for CATIA. For example, GetInstanceNamePdmAttr
                // returns pwb_catia_instance_name here and pwb_cad_instance_name in the default
                // branch.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstNamePdmAttr", "pwb_catia_instance_name");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstanceNamePwbInfoAttr", "CatiaInstanceName");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OrigInstNamePwbInfoAttr", "OrigCatiaInstanceName");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstDescrNamePwbInfoAttr", "CatiaInstanceDescription");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstActivateNamePwbInfoAttr", "CatiaInstanceActivateBOM");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ActivateBomStatePwbInfoAttr", "CatiaActivateBomState");
                // The plural ...Names and ...States keys are separate entries from the singular
                // ones above and differ by one letter. GetInstanceNamesPwbInfoAttr and
                // GetInstanceNamePwbInfoAttr therefore return different names.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstanceNamesPwbInfoAttr", "CatiaInstanceNames");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OrigInstNamesPwbInfoAttr", "OrigCatiaInstanceNames");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstDescrNamesPwbInfoAttr", "CatiaInstanceDescriptions");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ActivateBomStatesPwbInfoAttr", "CatiaActivateBomStates");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixAttrName", "CatiaMatrix");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixIndexAttrName", "CatiaMatrixIndices");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StdPropsAttribute", "CatiaStdProps");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PartNumberPwbAttribute", "CatiaPartNumber");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrwAttrNamesPwbAttr", "CatiaDrwAttrNames");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrwAttrValuesPwbAttr", "CatiaDrwAttrValues");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FileNamePwbAttr", "CatiaFileName");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StandardAttributeNames", "CatiaStandardAttributes");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPNamesAttribute", "CatiaUDPNames");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPDisplayNamesAttribute", "CatiaUDPDisplayNames");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPValuesAttribute", "CatiaUDPValues");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPDirectionsAttribute", "CatiaUDPUpdateDirection");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OldFileNamePwbAttr", "PwbOldCatiaFileName");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadUnitPwbAttr", "CatiaUnit");
                // Relation types and item classes follow the same scheme. For example,
                // DocStructRelType maps to CatiaDocStructRelType here and to CadDocStructRelType
                // in the default branch.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructRelType", "CatiaDocStructRelType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocToDrwRelType", "CatiaDocToDrwRelType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ModelLinkRelType", "CatiaModelLinkRelType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableRelType", "CatiaDesignTableRelType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructMainClass", "CatiaDocStructMainClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructSubClass", "CatiaDocStructSubClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("GeometryLinkSubClass", "CatiaGeometryLinkSubClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingLinkSubClass", "CatiaDrawingLinkSubClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessProductLinkSubClass", "CatiaProcessProductLinkSubClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessResourceLinkSubClass", "CatiaProcessResourceLinkSubClass");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocAuthoringTool", "CatiaDocAuthoringTool");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessProductRelType", "CatiaProcessProductRelType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessResourcesRelType", "CatiaProcessResourcesRelType");
                // The BOM, document-structure and CAD-instance groups each pair an ...Attr key
                // with an ...AttrVal key holding a second name. In each branch, the BOM and
                // document-structure instance-name values equal the InstNamePdmAttr value.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstTrafoAttr", "CatiaTrafoAttr");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstNameAttr", "CatiaInstanceNameAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstNameAttrVal", "pwb_catia_instance_name");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstDescriptionAttr", "CatiaInstanceDescriptionAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstDescriptionAttrVal", "pwb_catia_instance_description");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstActivateBomAttr", "BomInstActivateBomAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstActivateBomAttrVal", ""); // = No relevant info in env. CATIA exists.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructTrafoAttr", "CatiaDocStructTrafoAttr");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceNameAttr", "CatiaDocStructInstanceNameAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceNameAttrVal", "pwb_catia_instance_name");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceDescriptionAttr", "CatiaDocStructInstanceDescriptionAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceDescriptionAttrVal", "pwb_catia_instance_description");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstTrafoAttr", "CatiaCadInstTrafoAttr");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstNameAttr", "CatiaCadInstNameAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstDescriptionAttr", "CatiaCadInstDescriptionAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstActivateBomAttr", "CatiaInstActivateBomAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstActivateBomAttrVal", ""); // = No relevant info in env. CATIA exists.
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PartNumberAttribute", "catiaPartNumberAttribute");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FilePartNumberAttr", "CatiaCadFilePartNumberAttr");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableFileDocNumberAttr", "CatiaDesignTableFileDocNumberAttr");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FileTypeAttr", "CatiaFileType");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DescriptionReferenceAttr", "CatiaDescriptionReference");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingPdmDocAttr", "CatiaDrawingPdmDocAttributes");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingCadFileAttr", "CatiaDrawingCadFileAttributes");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DefinitionAttr", "CatiaDefinition");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("NomenclatureAttr", "CatiaNomenclature");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RevisionAttr", "CatiaRevision");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StdAttrNameAttr", "pwb_catia_name");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UsrAttrLabelAttr", "pwb_catia_label");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PropertiesTag", "catiaProperties");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixTag", "catiaMatrix");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableTag", "catiaDesignTable");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RefFileNodeAttr", "refCatiaFileNodeForSync");
                _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RefFileNodesAttr", "refCatiaFileNodesForSync");
                // Returning here keeps the default entries below from being added on top of the
                // CATIA ones; the first repeated key would make Add throw.
                return;
            }
            // ELSE -> default: CAD
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstNamePdmAttr", "pwb_cad_instance_name");
            // Default branch: the same keys as above in the same order, each value carrying a Cad
            // prefix instead of Catia. Keep the two lists aligned key for key when editing either.
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstanceNamePwbInfoAttr", "CadInstanceName");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OrigInstNamePwbInfoAttr", "OrigCadInstanceName");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstDescrNamePwbInfoAttr", "CadInstanceDescription");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstActivateNamePwbInfoAttr", "CadInstanceActivateBOM");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ActivateBomStatePwbInfoAttr", "CadActivateBomState");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstanceNamesPwbInfoAttr", "CadInstanceNames");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OrigInstNamesPwbInfoAttr", "OrigCadInstanceNames");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("InstDescrNamesPwbInfoAttr", "CadInstanceDescriptions");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ActivateBomStatesPwbInfoAttr", "CadActivateBomStates");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixAttrName", "CadMatrix");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixIndexAttrName", "CadMatrixIndices");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StdPropsAttribute", "CadStdProps");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PartNumberPwbAttribute", "CadPartNumber");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrwAttrNamesPwbAttr", "CadDrwAttrNames");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrwAttrValuesPwbAttr", "CadDrwAttrValues");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FileNamePwbAttr", "CadFileName");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StandardAttributeNames", "CadStandardAttributes");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPNamesAttribute", "CadUDPNames");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPDisplayNamesAttribute", "CadUDPDisplayNames");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPValuesAttribute", "CadUDPValues");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UDPDirectionsAttribute", "CadUDPUpdateDirection");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("OldFileNamePwbAttr", "PwbOldCadFileName");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadUnitPwbAttr", "CadUnit");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructRelType", "CadDocStructRelType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocToDrwRelType", "CadDocToDrwRelType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ModelLinkRelType", "CadModelLinkRelType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableRelType", "CadDesignTableRelType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructMainClass", "CadDocStructMainClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructSubClass", "CadDocStructSubClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("GeometryLinkSubClass", "CadGeometryLinkSubClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingLinkSubClass", "CadDrawingLinkSubClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessProductLinkSubClass", "CadProcessProductLinkSubClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessResourceLinkSubClass", "CadProcessResourceLinkSubClass");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocAuthoringTool", "CadDocAuthoringTool");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessProductRelType", "CadProcessProductRelType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("ProcessResourcesRelType", "CadProcessResourcesRelType");
            // Here BomInstTrafoAttr and CadInstTrafoAttr map to names equal to their keys. The
            // CATIA branch maps them to CatiaTrafoAttr and CatiaCadInstTrafoAttr.
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstTrafoAttr", "BomInstTrafoAttr");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstNameAttr", "BomInstNameAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstNameAttrVal", "pwb_cad_instance_name");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstDescriptionAttr", "BomInstDescriptionAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstDescriptionAttrVal", "pwb_cad_instance_description");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstActivateBomAttr", "BomInstActivateBomAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("BomInstActivateBomAttrVal", ""); // = No relevant info in env. CAD exists.
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructTrafoAttr", "CadDocStructTrafoAttr");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceNameAttr", "CadDocStructInstanceNameAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceNameAttrVal", "pwb_cad_instance_name");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceDescriptionAttr", "CadDocStructInstanceDescriptionAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DocStructInstanceDescriptionAttrVal", "pwb_cad_instance_description");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstTrafoAttr", "CadInstTrafoAttr");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstNameAttr", "CadInstNameAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstDescriptionAttr", "CadInstDescriptionAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstActivateBomAttr", "CadInstActivateBomAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("CadInstActivateBomAttrVal", ""); // = No relevant info in env. CAD exists.
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PartNumberAttribute", "cadPartNumberAttribute");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FilePartNumberAttr", "CadFilePartNumberAttr");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableFileDocNumberAttr", "CadDesignTableFileDocNumberAttr");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("FileTypeAttr", "CadFileType");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DescriptionReferenceAttr", "CadDescriptionReference");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingPdmDocAttr", "CadDrawingPdmDocAttributes");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DrawingCadFileAttr", "CadDrawingCadFileAttributes");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DefinitionAttr", "CadDefinition");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("NomenclatureAttr", "CadNomenclature");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RevisionAttr", "CadRevision");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("StdAttrNameAttr", "pwb_cad_name");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("UsrAttrLabelAttr", "pwb_cad_label");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("PropertiesTag", "cadProperties");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("MatrixTag", "cadMatrix");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("DesignTableTag", "cadDesignTable");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RefFileNodeAttr", "refCadFileNodeForSync");
            _SessionInfoDataObj._EnvironmentSpecificAttr.Add("RefFileNodesAttr", "refCadFileNodesForSync");
        }
        /// <summary>
        /// Every getter below that indexes _EnvironmentSpecificAttr assumes
        /// PrepareEnvironmentSpecificAttrs has already run. For a missing key, the Dictionary
        /// indexer throws KeyNotFoundException rather than returning null. Each getter returns the
        /// name chosen by that first fill, e.g. refCatiaFileNodesForSync or refCadFileNodesForSync
        /// here.
        /// </summary>
        public string GetRefFileNodesAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["RefFileNodesAttr"];
        }
        /// <summary>
        /// Singular counterpart of the getter above: returns refCatiaFileNodeForSync or
        /// refCadFileNodeForSync.
        /// </summary>
        public string GetRefFileNodeAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["RefFileNodeAttr"];
        }
        /// <summary>
        /// RevisionAttr, NomenclatureAttr and DefinitionAttr map to CatiaRevision,
        /// CatiaNomenclature and CatiaDefinition, or to the same names with a Cad prefix.
        /// </summary>
        public string GetRevisionAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["RevisionAttr"];
        }
        public string GetNomenclatureAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["NomenclatureAttr"];
        }
        public string GetDefinitionAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DefinitionAttr"];
        }
        /// <summary>
        /// The three tag getters return names with a lowercase prefix, such as catiaDesignTable or
        /// cadDesignTable, unlike the capitalized attribute names around them.
        /// </summary>
        public string GetDesignTableTag()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DesignTableTag"];
        }
        public string GetMatrixTag()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["MatrixTag"];
        }
        public string GetPropertiesTag()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["PropertiesTag"];
        }
        /// <summary>
        /// UsrAttrLabelAttr and StdAttrNameAttr map to pwb_-prefixed names: pwb_catia_label and
        /// pwb_catia_name, or pwb_cad_label and pwb_cad_name.
        /// </summary>
        public string GetUsrAttrLabelAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["UsrAttrLabelAttr"];
        }
        public string GetStdAttrNameAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["StdAttrNameAttr"];
        }
        public string GetDescriptionReferenceAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DescriptionReferenceAttr"];
        }
        public string GetFileTypeAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["FileTypeAttr"];
        }
        public string GetDesignTableFileDocNumberAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DesignTableFileDocNumberAttr"];
        }
        /// <summary>
        /// Under CATIA this key's value contains both prefixes: CatiaCadFilePartNumberAttr. Under
        /// Cad it is CadFilePartNumberAttr.
        /// </summary>
        public string GetFilePartNumberAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["FilePartNumberAttr"];
        }
        /// <summary>
        /// Reads key PartNumberAttribute (catiaPartNumberAttribute or cadPartNumberAttribute), not
        /// PartNumberPwbAttribute; that other key is served by GetEnvPartNumberAttribute.
        /// </summary>
        public string GetPartNumberAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["PartNumberAttribute"];
        }
        public string GetCadInstDescriptionAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadInstDescriptionAttr"];
        }
        /// <summary>
        /// Both branches store the same value for this key, so the result does not change with the
        /// environment.
        /// </summary>
        public string GetCadInstActivateBomAttrVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadInstActivateBomAttrVal"];
        }
        public string GetCadInstActivateBomAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadInstActivateBomAttr"];
        }
        /// <summary>
        /// Method name and key differ: this reads CadInstNameAttr, just as the next getter reads
        /// CadInstTrafoAttr.
        /// </summary>
        public string GetCadEnvInstNameAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadInstNameAttr"];
        }
        public string GetCadEnvInstTrafoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadInstTrafoAttr"];
        }
        /// <summary>
        /// Returns the same string as GetBomInstDescriptionAttrVal in either environment, since
        /// both keys get the same name in each branch.
        /// </summary>
        public string GetDocStructInstanceDescriptionAttrVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructInstanceDescriptionAttrVal"];
        }
        public string GetDocStructInstanceDescriptionAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructInstanceDescriptionAttr"];
        }
        /// <summary>
        /// Returns the same string as GetBomInstNameAttributeVal and GetInstanceNamePdmAttr,
        /// because all three keys share one value per branch.
        /// </summary>
        public string GetDocStructInstanceNameAttrVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructInstanceNameAttrVal"];
        }
        /// <summary>
        /// Reads key DocStructInstanceNameAttr; the Env in the method name is not part of the key,
        /// and likewise for the trafo getter below.
        /// </summary>
        public string GetDocStructEnvInstanceNameAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructInstanceNameAttr"];
        }
        public string GetDocStructEnvTrafoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructTrafoAttr"];
        }
        public string GetBomInstDescriptionAttrVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstDescriptionAttrVal"];
        }
        public string GetBomInstDescriptionAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstDescriptionAttr"];
        }
        /// <summary>
        /// Like GetCadInstActivateBomAttrVal, this key holds the same value in both branches.
        /// </summary>
        public string GetBomInstActivateBomAttrVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstActivateBomAttrVal"];
        }
        public string GetBomInstActivateBomAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstActivateBomAttr"];
        }
        /// <summary>
        /// Reads key BomInstNameAttrVal; the getter spells out Attribute while the key is
        /// abbreviated.
        /// </summary>
        public string GetBomInstNameAttributeVal()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstNameAttrVal"];
        }
        public string GetBomInstNameAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstNameAttr"];
        }
        /// <summary>
        /// Reads key BomInstTrafoAttr, giving CatiaTrafoAttr under CATIA and BomInstTrafoAttr
        /// otherwise.
        /// </summary>
        public string GetEnvBomInstTrafoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["BomInstTrafoAttr"];
        }
        /// <summary>
        /// The class and relation-type getters each return a prefixed name, e.g.
        /// CatiaDocAuthoringTool or CadDocAuthoringTool here.
        /// </summary>
        public string GetDocAuthoringTool()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocAuthoringTool"];
        }
        public string GetDrawingLinkSubClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DrawingLinkSubClass"];
        }
        public string GetProcessProductLinkSubClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ProcessProductLinkSubClass"];
        }
        public string GetProcessResourceLinkSubClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ProcessResourceLinkSubClass"];
        }
        public string GetGeometryLinkSubClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["GeometryLinkSubClass"];
        }
        public string GetDocStructSubClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructSubClass"];
        }
        public string GetDocStructMainClass()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructMainClass"];
        }
        public string GetDesignTableRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DesignTableRelType"];
        }
        public string GetModelLinkRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ModelLinkRelType"];
        }
        public string GetDocToDrwRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocToDrwRelType"];
        }
        public string GetDocStructRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DocStructRelType"];
        }
        /// <summary>
        /// The two process relation keys differ in number, ProcessProductRelType against
        /// ProcessResourcesRelType, and each getter name matches its key exactly.
        /// </summary>
        public string GetProcessProductRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ProcessProductRelType"];
        }
        public string GetProcessResourcesRelType()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ProcessResourcesRelType"];
        }
        /// <summary>
        /// The key keeps Cad in its name even under CATIA, where its value is CatiaUnit.
        /// </summary>
        public string GetCadUnitPwbAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["CadUnitPwbAttr"];
        }
        public string GetOldFileNamePwbAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["OldFileNamePwbAttr"];
        }
        /// <summary>
        /// The four UDP getters read separate keys for names, display names, values and directions.
        /// The directions value ends in UpdateDirection (CatiaUDPUpdateDirection or
        /// CadUDPUpdateDirection).
        /// </summary>
        public string GetUDPDirectionsAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["UDPDirectionsAttribute"];
        }
        public string GetUDPValuesAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["UDPValuesAttribute"];
        }
        public string GetUDPDisplayNamesAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["UDPDisplayNamesAttribute"];
        }
        public string GetUDPNamesAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["UDPNamesAttribute"];
        }
        public string GetStandardAttributeNames()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["StandardAttributeNames"];
        }
        /// <summary>
        /// Unlike the getters above, this reads SessionInfoHashtable. It does not depend on
        /// PrepareEnvironmentSpecificAttrs and is not switched by the Catia/Cad choice made there.
        /// </summary>
        public string GetInertiaAttributeNames()
        {
            return _SessionInfoDataObj.SessionInfoHashtable["InertiaAttributeNames"];
        }
        /// <summary>
        /// The key here is the member ArchiveRootPartNumber rather than a literal, so the entry
        /// looked up is whatever that member holds. The next getter works the same way with
        /// ArchiveContentFileName.
        /// </summary>
        public string GetArchiveRootPartNumberAttr()
        {
            return _SessionInfoDataObj.SessionInfoHashtable[ArchiveRootPartNumber];
        }
        public string GetArchiveContentFileNameAttr()
        {
            return _SessionInfoDataObj.SessionInfoHashtable[ArchiveContentFileName];
        }
        /// <summary>
        /// Reads FileNamePwbAttr (CatiaFileName or CadFileName); the previous file name has its own
        /// key, read by GetOldFileNamePwbAttr.
        /// </summary>
        public string GetFileNamePwbAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["FileNamePwbAttr"];
        }
        public string GetDrwAttrValuesPwbAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DrwAttrValuesPwbAttr"];
        }
        public string GetDrwAttrNamesPwbAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["DrwAttrNamesPwbAttr"];
        }
        /// <summary>
        /// Reads key PartNumberPwbAttribute (CatiaPartNumber or CadPartNumber); for key
        /// PartNumberAttribute use GetPartNumberAttribute.
        /// </summary>
        public string GetEnvPartNumberAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["PartNumberPwbAttribute"];
        }
        public string GetStdPropsAttribute()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["StdPropsAttribute"];
        }
        /// <summary>
        /// Returns a fixed name with no map lookup. The result is the same under CATIA and Cad, and
        /// the map need not be filled first.
        /// </summary>
        public string GetUserDefPropsAttribute()
        {
            return "CadUserDefProps";
        }
        /// <summary>
        /// MatrixIndexAttrName and MatrixAttrName map to CatiaMatrixIndices and CatiaMatrix, or to
        /// their Cad forms. The separate MatrixTag key yields catiaMatrix or cadMatrix.
        /// </summary>
        public string GetMatrixIndexAttrName()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["MatrixIndexAttrName"];
        }
        public string GetMatrixAttrName()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["MatrixAttrName"];
        }
        /// <summary>
        /// The PwbInfo getters below form singular/plural pairs over distinct keys. For example,
        /// InstDescrNamePwbInfoAttr gives CatiaInstanceDescription, while InstDescrNamesPwbInfoAttr
        /// gives CatiaInstanceDescriptions.
        /// </summary>
        public string GetInstDescrNamePwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstDescrNamePwbInfoAttr"];
        }
        public string GetActivateBomStatePwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ActivateBomStatePwbInfoAttr"];
        }
        public string GetInstActivateNamePwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstActivateNamePwbInfoAttr"];
        }
        public string GetOrigInstNamePwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["OrigInstNamePwbInfoAttr"];
        }
        public string GetInstanceNamePwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstanceNamePwbInfoAttr"];
        }
        public string GetInstDescrNamesPwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstDescrNamesPwbInfoAttr"];
        }
        public string GetActivateBomStatesPwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["ActivateBomStatesPwbInfoAttr"];
        }
        public string GetOrigInstNamesPwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["OrigInstNamesPwbInfoAttr"];
        }
        public string GetInstanceNamesPwbInfoAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstanceNamesPwbInfoAttr"];
        }
        /// <summary>
        /// Reads key InstNamePdmAttr. Its value, pwb_catia_instance_name or pwb_cad_instance_name,
        /// equals the BOM and document-structure instance-name values.
        /// </summary>
        public string GetInstanceNamePdmAttr()
        {
            return _SessionInfoDataObj._EnvironmentSpecificAttr["InstNamePdmAttr"];
        }
        /// <summary>
        /// Builds the set lazily on first call and caches it in _ReturnAttributeItemsOfTypeSet.
        /// Later calls return that same HashSet instance, so a change to the setting string after
        /// the first call is not picked up. A caller that adds or removes entries also changes what
        /// every later caller sees.
        /// </summary>
        public HashSet<string> ReturnAttributeItemsOfType()
        {
            if (_ReturnAttributeItemsOfTypeSet == null)
            {
                // Converts the setting string _ReturnAttributeItemsOfTypeStr into a set. If
                // GetHashSetFromServerSettingValue returns null, the cache stays null and the
                // conversion runs again on the next call.
                _ReturnAttributeItemsOfTypeSet = GetHashSetFromServerSettingValue(_ReturnAttributeItemsOfTypeStr);
            }
            return _ReturnAttributeItemsOfTypeSet;
        }
        /// <summary>
        /// Returns the HashSet of additional files which will be delivered back with the WebService response.
        /// </summary>
        /// <returns>HashSet of file names to be attached to the response</returns>
        public HashSet<string> GetDerivedFiles()
        {
            // A new set is built on each call, so callers may change it freely. A missing
            // DerivedFiles entry yields an empty set.
            HashSet<string> derivedFileList = new HashSet<string>();
            if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey("DerivedFiles"))
            {
                // Entries are split on commas only, with no trimming. For example, the value
                // a.pdf, b.stp,a.pdf yields the set {a.pdf, " b.stp"}, keeping the leading space.
                // A trailing comma adds an empty-string entry.
                foreach (string addFile in _SessionInfoDataObj.SessionInfoHashtable["DerivedFiles"].Split(','))
                {
                    // HashSet.Add ignores a name already present, so repeated file names collapse
                    // to one, and the listed order is not kept.
                    derivedFileList.Add(addFile);
                }
            }
            return derivedFileList;
        }
        #endregion
    }
}
