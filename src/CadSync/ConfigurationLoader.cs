/*
 * Loads a named PwbConfiguration from Innovator and exposes its settings and mapping lists. The
 * constructor fetches the item and all its related settings and attribute definitions in one AML
 * query. It passes the result to arasUtil.RequireItem and then fills the properties in
 * SetProperties. Bad entries are skipped rather than stopping the load, and a message describing
 * the problem is returned through the error out parameter. The PdmSessionInfo argument builds each
 * mapping's ConfigString and writes log lines for derived-file problems. GetSetting gives keyed
 * access to settings after loading.
 */
using System.Collections.Generic;
using System.Security;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using Mappings;

namespace CadSync
{
    class ConfigurationLoader
    {
        private  string configName;
        private string description;
        /// <summary>
        /// Keyed by each setting's pwb_name with the default ordinal, case-sensitive comparer. It
        /// is created anew in SetProperties.
        /// </summary>
        private Dictionary<string, string> settings;
        private string modifiedOn;
        private List<CatiaNameMapping> catiaStandardAttributes;
        private List<CadMappingAttribute> inertiaAttributes;
        private List<CatiaLabelMapping> userAttributes;
        private List<DrawingAttribute> drawingAttributes;
        private List<DerivedFile> derivedFileMappings;

        public string Name
        {
            get { return configName; }
            private set { configName = value; }
        }

        public string Description
        {
            get { return description; }
            private set { description = value; }
        }

        public Dictionary<string, string> Settings
        {
            get { return settings; }
            private set { settings = value; }
        }

        public string ModifiedOn
        {
            get { return modifiedOn; }
            private set { modifiedOn = value; }
        }

        /// <summary>
        /// Throws PwbException for an unknown key instead of returning null. Keys must match
        /// exactly, including case, because of the dictionary's default comparer.
        /// </summary>
        public string GetSetting(string key)
        {
            if (!settings.ContainsKey(key))
            {
                throw new PwbException("Server setting '" + key + "' does not exist.", "");
            }
            return Settings[key];
        }

        public List<CatiaNameMapping> StandardAttributes
        {
            get { return catiaStandardAttributes; }
            private set { catiaStandardAttributes = value; }
        }

        public List<CadMappingAttribute> InertiaAttributes
        {
            get { return inertiaAttributes; }
            private set { inertiaAttributes = value; }
        }

        public List<CatiaLabelMapping> UserAttributes
        {
            get { return userAttributes; }
            private set { userAttributes = value; }
        }

        public List<DrawingAttribute> DrawingAttributes
        {
            get { return drawingAttributes; }
            private set { drawingAttributes = value; }
        }

        public List<DerivedFile> DerivedFiles
        {
            get { return derivedFileMappings; }
            private set { derivedFileMappings = value; }
        }

        /// <summary>
        /// The steps run in this order: fetch, RequireItem, then SetProperties. GetConfiguration
        /// returns an error item rather than null when the lookup fails, so RequireItem always
        /// receives either the found item or that error.
        /// </summary>
        public ConfigurationLoader(string configNameSet, Innovator innovator, PdmSessionInfo logger, ArasUtil arasUtil, out string error)
        {
            Item configItem = GetConfiguration(configNameSet, innovator);
            arasUtil.RequireItem(configItem);
            SetProperties(configItem, innovator, out error, logger);
        }

        /// <summary>
        /// Escaping the name keeps characters such as &amp; or &lt; from breaking the AML; for
        /// example, "A&amp;B" is sent as "A&amp;amp;B". All six relationship types are requested in
        /// the same query, so SetProperties can read them from the returned item with
        /// getRelationships.
        /// </summary>
        private Item GetConfiguration(string configName, Innovator innovator)
        {
            string amlString = $@"
					<AML>
						<Item type='PwbConfiguration' action='get' select='pwb_name, pwb_description, modified_on'>
							<pwb_name>{SecurityElement.Escape(configName)}</pwb_name>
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
				";
            Item configItem = innovator.applyAML(amlString);
            // A null result or any error result, not just an empty one, is reported with the "no
            // configuration" message.
            if (configItem == null || configItem.isError())
            {
                return innovator.newError($"There is no configuration item (PwbConfiguration) with name: '{configName}'.");
            }
            // The name must match exactly one configuration. Two or more matches give an error
            // item instead of picking one.
            if (configItem.getItemCount() > 1)
            {
                return innovator.newError($"There is more than one configuration item (PwbConfiguration) with name: '{configName}'.");
            }
            return configItem;
        }

        private void SetProperties(Item configurationItem, Innovator innovator, out string error, PdmSessionInfo logger)
        {
            // Starts empty. Each problem found below overwrites it, so the caller sees only the
            // last message while loading carries on past the bad entry.
            error = "";
            // Supplies the null-or-empty check used for setting names.
            ArasUtilities objectValidHelper = new ArasUtilities();

            Description = configurationItem.getProperty("pwb_description");
            Name = configurationItem.getProperty("pwb_name");
            ModifiedOn = configurationItem.getProperty("modified_on");
            settings = new Dictionary<string, string>();
            Item settingItems = configurationItem.getRelationships("PwbConfigurationToSetting");
            for (int i = 0; i < settingItems.getItemCount(); i++)
            {
                Item configurationToSettingItem = settingItems.getItemByIndex(i);
                Item setting = configurationToSettingItem.getRelatedItem();
                // A relationship with no related setting is recorded as an error and skipped.
                if (setting == null)
                {
                    error = "Problem with configuration item found. Please contact your administrator.";
                    continue;
                }
                string key = setting.getProperty("pwb_name");
                string value = setting.getProperty("pwb_value");
                // Entries with an empty name are skipped with an "empty entry" message and
                // are never added to the dictionary.
                if (objectValidHelper.IsNullOrEmpty(key))
                {
                    error = "Empty configuration entry found. Please contact your administrator.";
                    continue;
                }

                // Settings with the same name do not throw. The later one wins; for example, two
                // Timeout entries with values 10 and 20 leave 20.
                if (settings.ContainsKey(key))
                {
                    settings[key] = value;
                }
                else
                {
                    settings.Add(key, value);
                }
            }

            StandardAttributes = new List<CatiaNameMapping>();
            Item attributeItems = configurationItem.getRelationships("PwbConfigurationToStdAtt");
            for (int i = 0; i < attributeItems.getItemCount(); i++)
            {
                Item configurationToStdAttItem = attributeItems.getItemByIndex(i);
                Item attributeItem = configurationToStdAttItem.getRelatedItem();
                // The name is taken from pwb_catia_name when present, and from pwb_cad_name when
                // getProperty returns null.
                string attributeName = attributeItem.getProperty("pwb_catia_name");
                if (attributeName == null)
                {
                    attributeName = attributeItem.getProperty("pwb_cad_name");
                }

                // CadPartNumber is accepted only when the direction is exactly "Cad -> Innovator",
                // compared ordinally. Any other direction drops the mapping and sets the error
                // message.
                if (attributeName == "CadPartNumber")
                {
                    if (attributeItem.getProperty("pwb_direction") != "Cad -> Innovator")
                    {
                        error = "Problem with Standard Attribute mapping found (special case CadPartNumber: the only allowed direction is 'Cad -> Innovator'). Please contact your administrator.";
                        continue;
                    }
                }

                CatiaNameMapping mapping = new CatiaNameMapping();
                StandardAttributes.Add(mapping.FromItem(attributeItem, innovator));
            }

            // ConfigString is filled in a second pass, after every accepted standard attribute has
            // been added.
            foreach (CatiaNameMapping cStdAttMap in StandardAttributes)
            {
                cStdAttMap.ConfigString = logger.BuildMappingString(cStdAttMap);
            }

            InertiaAttributes = new List<CadMappingAttribute>();
            Item inertiaAttItems = configurationItem.getRelationships("PwbConfigurationToInertiaAtt");
            for (int i = 0; i < inertiaAttItems.getItemCount(); i++)
            {
                Item configurationToInertiaAttItem = inertiaAttItems.getItemByIndex(i);
                Item inertiaAttItem = configurationToInertiaAttItem.getRelatedItem();
                CadMappingAttribute mapping = new CadMappingAttribute();
                // Inertia mappings get their ConfigString in the same pass as they are added. They
                // have no name or direction checks.
                mapping = mapping.FromItem(inertiaAttItem, innovator);
                mapping.ConfigString = logger.BuildMappingString(mapping);
                InertiaAttributes.Add(mapping);
            }

            UserAttributes = new List<CatiaLabelMapping>();
            Item userAttItems = configurationItem.getRelationships("PwbConfigurationToUserAtt");
            for (int i = 0; i < userAttItems.getItemCount(); i++)
            {
                Item configurationToUserAttItem = userAttItems.getItemByIndex(i);
                Item userAttItem = configurationToUserAttItem.getRelatedItem();
                CatiaLabelMapping mapping = new CatiaLabelMapping();
                UserAttributes.Add(mapping.FromItem(userAttItem, innovator));
            }

            // As with standard attributes, ConfigString is set after the whole user-attribute list
            // is built.
            foreach (CatiaLabelMapping uAtt in UserAttributes)
            {
                uAtt.ConfigString = logger.BuildMappingString(uAtt);
            }

            DrawingAttributes = new List<DrawingAttribute>();
            Item drwAttItems = configurationItem.getRelationships("PwbConfigurationToDrwAtt");
            for (int i = 0; i < drwAttItems.getItemCount(); i++)
            {
                Item configurationToDrwAttItem = drwAttItems.getItemByIndex(i);
                Item drwAttItem = configurationToDrwAttItem.getRelatedItem();
                DrawingAttribute mapping = new DrawingAttribute();
                DrawingAttributes.Add(mapping.FromItem(drwAttItem, innovator));
            }

            // Drawing attributes get their ConfigString in a separate pass after the list is
            // built.
            foreach (DrawingAttribute dAtt in DrawingAttributes)
            {
                dAtt.ConfigString = logger.BuildMappingString(dAtt);
            }

            DerivedFiles = new List<DerivedFile>();
            Item derivedFileItems = configurationItem.getRelationships("PwbConfigurationToDerivedFile");
            // Unlike the other sections, missing items here are only logged at level 1 and
            // skipped; the error out parameter is left alone. The log shows a 1-based position,
            // such as "2/5" for the second of five.
            for (int i = 0; i < derivedFileItems.getItemCount(); i++)
            {
                Item derivedFileItem = derivedFileItems.getItemByIndex(i);
                if (derivedFileItem == null)
                {
                    logger.WriteLog($"Configuration.getConfiguration -> DerivedFileItems {i + 1}/{derivedFileItems.getItemCount()}: currentItem == null", 1);
                    continue;
                }
                Item derivedFile = derivedFileItem.getRelatedItem();
                if (derivedFile == null)
                {
                    logger.WriteLog($"Configuration.getConfiguration -> DerivedFileItems {i + 1}/{derivedFileItems.getItemCount()}: relatedItem == null", 1);
                    continue;
                }
                DerivedFile mapping = new DerivedFile();
                // CreateDerivedFile builds the mapping from the related PwbDerivedFile item. The
                // instance made here serves only to call it.
                DerivedFiles.Add(mapping.CreateDerivedFile(derivedFile, innovator));
            }
        }
    }
}
