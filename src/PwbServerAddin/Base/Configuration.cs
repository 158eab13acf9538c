/*
 * Loads one named PwbConfiguration item from Aras Innovator with a single AML query, including its
 * related settings, CAD attribute mappings and derived-file rules. It exposes them as read-only
 * lists and a settings dictionary. The constructor runs the query, passes the result to CheckItem,
 * and then getConfiguration copies each relationship group into typed objects. Each attribute
 * mapping also receives a ConfigString from the PdmSessionInfo instance, so that session must be
 * usable during construction. Bad individual entries are skipped and reported through the
 * UserWarning out parameter or the session log, and the rest of the configuration still loads.
 */
using System;
using System.Security;
using System.Collections.Generic;
using Aras.IOM;
using PwbServerAddin.Base;

namespace PwbServerAddin.Base
{
    class Configuration
    {        
        private string _Name;
        private string _Description;
        private Dictionary<string, string> _Settings;
        private string _ModifiedOn;        
        private List<StandardAttribute> _StandardAttributes;
        private List<InertiaAttribute> _InertiaAttributes;
        private List<UserDefAttribute> _UserAttributes;
        private List<DrawingAttribute> _DrawingAttributes;
        private List<DerivedFile> _DerivedFiles;

        public string Name 
        { 
            get { return _Name; }
            private set { _Name = value; }
        }
        public string Description 
        { 
            get { return _Description; }
            private set { _Description = value; }
        }
        public Dictionary<string, string> Settings
        { get { return _Settings; }
          private set { _Settings = value; }
        }
        public string ModifiedOn
        { get { return _ModifiedOn; }
          private set { _ModifiedOn = value; }
        }
        /// <summary>
        /// Looks up a setting loaded by getConfiguration. Names are matched exactly with the
        /// default string comparer. A missing name raises PwbException rather than returning null.
        /// </summary>
        public string GetSetting(string SettingName)
        {
            if (!_Settings.ContainsKey(SettingName))
            {
                throw new PwbArasCommon.PwbException("Server setting '" + SettingName + "' does not exist.", "");
            }
            return Settings[SettingName];
        }
        public List<StandardAttribute> StandardAttributes 
        { 
            get { return _StandardAttributes; }
            private set { _StandardAttributes = value; }
        }
        public List<InertiaAttribute> InertiaAttributes 
        { 
            get { return _InertiaAttributes; }
            private set { _InertiaAttributes = value; }
        }
        public List<UserDefAttribute> UserAttributes 
        { 
            get { return _UserAttributes ; }
            private set { _UserAttributes = value; }
        }
        public List<DrawingAttribute> DrawingAttributes
        {
            get { return _DrawingAttributes; }
            private set { _DrawingAttributes = value; }
        }
        public List<DerivedFile> DerivedFiles
        {
            get { return _DerivedFiles; }
            private set { _DerivedFiles = value; }
        } 

        /// <summary>
        /// UserWarning stays empty when every entry was accepted. Otherwise it holds only the last
        /// problem message, because each skipped entry overwrites it.
        /// </summary>
        public Configuration(
            string Name,
            Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            ArasUtil ArasUtilObj,
            out string UserWarning)
        {
            Item ConfigItem = getMappingConfigurationByName(Name, InnovatorObj);
            ArasUtilObj.CheckItem(ConfigItem);
            this.getConfiguration(ConfigItem, InnovatorObj, out UserWarning, PdmSessionInfoObj);
        }

        /// <summary>
        /// Builds one AML request that fetches the configuration and, through nested relationship
        /// queries, all six related item groups in a single server round trip. It selects only the
        /// properties read later.
        /// </summary>
        private Item getMappingConfigurationByName(string Name, Innovator InnovatorObj)
        {
            // SecurityElement.Escape turns XML-special characters in the name, such as < or &,
            // into entities, so the name cannot break or change the structure of the AML document.
            string SqlConfig = string.Format(@"
					<AML>
						<Item type='PwbConfiguration' action='get' select='pwb_name, pwb_description, modified_on'>
							<pwb_name>{0}</pwb_name>
							<Relationships>
								<Item type='PwbConfigurationToSetting' action='get' select='related_id'>
									<related_id>
										<Item type='PwbSetting' action='get' select='pwb_name, pwb_value'>
										</Item>
									</related_id>
								</Item>
								<Item type='PwbConfigurationToStdAtt' action='get' select='related_id'>
									<related_id>
										<Item type='PwbCadStandardAttribute' action='get' select='pwb_cad_name, pwb_direction, pwb_innovator_name, pwb_relation_type'>
										</Item>
									</related_id>
								</Item>
								<Item type='PwbConfigurationToInertiaAtt' action='get' select='related_id'>
									<related_id>
										<Item type='PwbCadInertiaAttribute' action='get' select='pwb_cad_name, pwb_direction, pwb_innovator_name, pwb_relation_type'>
										</Item>
									</related_id>
								</Item>
								<Item type='PwbConfigurationToUserAtt' action='get' select='related_id'>
									<related_id>
										<Item type='PwbCadUserAttribute' action='get' select='pwb_cad_label, pwb_direction, pwb_innovator_name, pwb_relation_type, pwb_group'>
										</Item>
									</related_id>
								</Item>
								<Item type='PwbConfigurationToDrwAtt' action='get' select='related_id'>
									<related_id>
										<Item type='PwbCadDrawingAttribute' action='get' select='pwb_cad_name, pwb_direction, pwb_innovator_name, pwb_relation_type'>
										</Item>
									</related_id>
								</Item>
								<Item type='PwbConfigurationToDerivedFile' action='get' select='related_id'>
									<related_id>
										<Item type='PwbDerivedFile' action='get' select='pwb_source_format, pwb_derived_format, pwb_derived_item_property, pwb_create_derived'>
										</Item>
									</related_id>
								</Item>
							</Relationships>
						</Item>
					</AML>
				", SecurityElement.Escape(Name));

            Item ConfigItems = InnovatorObj.applyAML(SqlConfig);
            // Null and error results are both reported as 'no configuration item'. The error is
            // returned as an item rather than thrown, so the caller decides how to react.
            if (ConfigItems == null || ConfigItems.isError())
            { 
                return InnovatorObj.newError("There is no configuration item (PwbConfiguration) with name: '" + Name + "'.");
            }
            else if (ConfigItems.getItemCount() > 1)
            {
                return InnovatorObj.newError("There is more than one configuration item (PwbConfiguration) with name: '" + Name + "'.");
            }
            return ConfigItems;
        }

        /// <summary>
        /// Fills every property from the fetched item. Each list is recreated here, so a
        /// configuration holds only what this call read.
        /// </summary>
        private void getConfiguration(
            Item ConfigItem,
            Innovator InnovatorObj,
            out string UserWarning,
            PdmSessionInfo PdmSessionInfoObj)
        {
            UserWarning = "";
            ArasUtilBase ArasUtilObj = new ArasUtilBase();
            
            Description = ConfigItem.getProperty("pwb_description");
            // Name comes from the stored item, not from the argument given to the constructor.
            Name = ConfigItem.getProperty("pwb_name");
            this.ModifiedOn = ConfigItem.getProperty("modified_on");

            // settings
            this._Settings = new Dictionary<string,string>();
            Item SettingItems = ConfigItem.getRelationships("PwbConfigurationToSetting");
            // A relationship whose related setting is missing, or a setting with an empty name, is
            // skipped with a warning. A repeated name keeps the last value read, e.g. rows
            // Timeout=10 then Timeout=20 leave 20.
            for (int i = 0; i < SettingItems.getItemCount(); i++)
            {
                Item currentItem = SettingItems.getItemByIndex(i).getRelatedItem();
                if (currentItem == null)
                {
                    UserWarning = "Problem with configuration item found. Please contact your administrator.";
                    continue;
                }
                string name = currentItem.getProperty("pwb_name");
                string value = currentItem.getProperty("pwb_value");
                if (ArasUtilObj.IsNullOrEmpty(name))
                {
                    UserWarning = "Empty configuration entry found. Please contact your administrator.";
                    continue;
                }
                else
                {
                    if (_Settings.ContainsKey(name))
                    {
                        _Settings[name] = value;
                    }
                    else
                    {
                        _Settings.Add(name, value);
                    }
                }
            }

            // standard attributes
            StandardAttributes = new List<StandardAttribute>();
            Item StdAttItems = ConfigItem.getRelationships("PwbConfigurationToStdAtt");
            for (int i = 0; i < StdAttItems.getItemCount(); i++)
            {
                Item currentItem = StdAttItems.getItemByIndex(i).getRelatedItem();
                // pwb_catia_name is tried first; pwb_cad_name is used only when that returns null.
                // DrawingAttribute applies the same fallback.
                string CadName = currentItem.getProperty("pwb_catia_name");
                if (CadName == null)
                {
                    CadName = currentItem.getProperty("pwb_cad_name");
                }
                // The CadPartNumber mapping may only flow from CAD to Innovator. Any other
                // direction drops just that mapping and sets a warning, while the remaining
                // mappings still load.
                if (CadName == "CadPartNumber"
                    && currentItem.getProperty("pwb_direction") != "Cad -> Innovator")
                {
                    UserWarning = "Problem with Standard Attribute mapping found (special case CadPartNumber: the only allowed direction is 'Cad -> Innovator'). Please contact your administrator.";
                    continue;
                }
                else
                {
                    StandardAttribute StdAtt = new StandardAttribute();
                    _StandardAttributes.Add(StdAtt.CreateStandardAttribute(currentItem, InnovatorObj));
                }
            }
            // ConfigString is filled in a second pass once all standard mappings exist. Inertia
            // attributes below do the same work inside their own loop.
            foreach (StandardAttribute a in _StandardAttributes)
            {
                a.ConfigString = PdmSessionInfoObj.GetAttrMappingConfigString(a);
            }

            // inertia attributes
            InertiaAttributes = new List<InertiaAttribute>();
            Item InertiaAttItems = ConfigItem.getRelationships("PwbConfigurationToInertiaAtt");
            for (int i = 0; i < InertiaAttItems.getItemCount(); i++)
            {
                Item currentItem = InertiaAttItems.getItemByIndex(i).getRelatedItem();
                InertiaAttribute InertAtt = new InertiaAttribute();
                InertAtt = InertAtt.CreateInertiaAttribute(currentItem, InnovatorObj);
                InertAtt.ConfigString = PdmSessionInfoObj.GetAttrMappingConfigString(InertAtt);
                InertiaAttributes.Add(InertAtt);
            }

            // user attributes
            UserAttributes = new List<UserDefAttribute>();
            Item UserAttItems = ConfigItem.getRelationships("PwbConfigurationToUserAtt");
            for (int i = 0; i < UserAttItems.getItemCount(); i++)
            {
                Item currentItem = UserAttItems.getItemByIndex(i).getRelatedItem();
                UserDefAttribute UserAtt = new UserDefAttribute();
                UserAttributes.Add(UserAtt.CreateUserAttribute(currentItem, InnovatorObj));
            }
            foreach (UserDefAttribute a in _UserAttributes)
            {
                a.ConfigString = PdmSessionInfoObj.GetAttrMappingConfigString(a);
            }

            // drawing attributes
            DrawingAttributes = new List<DrawingAttribute>();
            Item DrwAttItems = ConfigItem.getRelationships("PwbConfigurationToDrwAtt");
            for (int i = 0; i < DrwAttItems.getItemCount(); i++)
            {
                Item currentItem = DrwAttItems.getItemByIndex(i).getRelatedItem();
                DrawingAttribute DrwAtt = new DrawingAttribute();
                DrawingAttributes.Add(DrwAtt.CreateDrwAttribute(currentItem, InnovatorObj));
            }
            foreach (DrawingAttribute a in _DrawingAttributes)
            {
                a.ConfigString = PdmSessionInfoObj.GetAttrMappingConfigString(a);
            }

            // derived files
            DerivedFiles = new List<DerivedFile>();
            Item DerivedFileItems = ConfigItem.getRelationships("PwbConfigurationToDerivedFile");
            // Unlike the attribute groups, derived-file rows are checked both for a missing
            // relationship item and for a missing related item. Each miss is written to the
            // session log at level 1 with its 1-based position, such as 3/5, and the row is
            // skipped without a user warning.
            for (int i=0;i<DerivedFileItems.getItemCount();i++)
            {
                Item currentItem = DerivedFileItems.getItemByIndex(i);
                if (currentItem == null)
                {
                    PdmSessionInfoObj.WriteLine("Configuration.getConfiguration -> DerivedFileItems "+(i+1).ToString()+"/"+DerivedFileItems.getItemCount().ToString()+": currentItem == null", 1);
                    continue;
                }
                Item relatedItem = currentItem.getRelatedItem();
                if (relatedItem == null)
                {
                    PdmSessionInfoObj.WriteLine("Configuration.getConfiguration -> DerivedFileItems "+(i+1).ToString()+"/"+DerivedFileItems.getItemCount().ToString()+": relatedItem == null", 1);
                    continue;
                }
                DerivedFile DerivedF = new DerivedFile();
                DerivedFiles.Add(DerivedF.CreateDerivedFile(relatedItem, InnovatorObj));
            }
        }
    }
}
