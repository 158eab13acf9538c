/*
 * Looks up Aras Property definitions for an item type and caches them per item type and property
 * name. It then answers questions about them: whether a property references another item, its data
 * source name, its stored length, and whether a string value fits that length. Single lookups go
 * through GetProperty, which calls GetPropertyInternal only on a cache miss. CacheProperties fills
 * the same cache for several names with one query. GetPropertyInternal either sends an AML get
 * query or applies a configured server method, depending on the session settings.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using System.Collections.Generic;
using System.Linq;
using System.Collections;


namespace PwbServerAddin.Base
{
    class PdmTypeInfo
    {
        protected Aras.IOM.Innovator _Innovator;
        protected ArasUtil _ArasUtil;
        protected PdmSessionInfo _PdmSessionInfo;

        /// <summary>
        /// The outer key is the item type name and the inner key is the property name; the value is
        /// the Property item exactly as the query returned it. Nothing here ever removes entries,
        /// so the cache lasts as long as this instance.
        /// </summary>
        protected IDictionary<string, IDictionary<string, Aras.IOM.Item>> _PropertiesInfo;

        // ---------------------------------------------------------------------
        public PdmTypeInfo(Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoInfo)
        {
            this._Innovator = InnovatorObj;
            this._ArasUtil = new ArasUtil(PdmSessionInfoInfo);
            this._PdmSessionInfo = PdmSessionInfoInfo;
            this._PropertiesInfo = new Dictionary<string, IDictionary<string, Aras.IOM.Item>>();
        }

        // ---------------------------------------------------------------------
        private Aras.IOM.Item GetPropertyInternal(string ItemType, string PropName)
        {
            Aras.IOM.Item queryResult = null;

            // When the session names a custom method, that method is applied with ItemType,
            // PropertyName and the active configuration name; otherwise an AML query is built
            // instead.
            var IomMethodNameStr = this._PdmSessionInfo.GetTypeInfoPropertyCustomMethodName();
            this._PdmSessionInfo.Log("PdmTypeInfo.GetPropertyInternal -> " +
                    "TypeInfoPropertyCustomMethodName:'" + IomMethodNameStr + "'", 2);
            if (this._ArasUtil.IsNullOrEmpty(IomMethodNameStr))
            {
                var SelectAttrListStr = this._PdmSessionInfo.GetTypeInfoPropertySelectAttrsStr();
                this._PdmSessionInfo.Log("PdmTypeInfo.GetPropertyInternal -> " +
                        "SelectAttrListStr:'" + SelectAttrListStr + "'", 2);
                string AmlQueryStr = "";
                if (this._ArasUtil.IsNullOrEmpty(SelectAttrListStr))
                {
                    // PropName sits inside quotes within an "in" condition, so CacheProperties can
                    // pass several names joined with "','". For example, "a','b" becomes 'a','b'
                    // in the query.
                    AmlQueryStr = String.Format(@"
					<AML>
						<Item type='Property' action='get'>
							<name condition='in'>'{0}'</name>
							<source_id>
								<Item type='ItemType' action='get' select='id'>
									<keyed_name>{1}</keyed_name>
								</Item>
							</source_id>
						</Item>
					</AML>
					", PropName, ItemType);
                }
                else
                {
                    // Same query as above, except that select limits the returned columns to the
                    // configured attribute list.
                    AmlQueryStr = String.Format(@"
					<AML>
						<Item type='Property' action='get' select='{0}' >
							<name condition='in'>'{1}'</name>
							<source_id>
								<Item type='ItemType' action='get' select='id'>
									<keyed_name>{2}</keyed_name>
								</Item>
							</source_id>
						</Item>
					</AML>
					", SelectAttrListStr, PropName, ItemType);
                }
                this._PdmSessionInfo.Log("PdmTypeInfo.GetPropertyInternal -> " +
                        "'" + ItemType + @"'/'" + PropName + @"' -> " +
                        "AmlQuery:'" + AmlQueryStr + "'", 2);
                queryResult = this._Innovator.applyAML(AmlQueryStr);
            }
            else
            {
                Aras.IOM.Item method = this._ArasUtil.CreateMethodItem(IomMethodNameStr);
                method.setProperty("ItemType", ItemType);
                method.setProperty("PropertyName", PropName);
                method.setProperty(this._PdmSessionInfo.PwbConfigurationItemNameStr,
                                    this._PdmSessionInfo.SessionInfoDataObj.ActiveConfigurationObj.Name);

                queryResult = method.apply();
            }

            // An error item with code "0" is replaced by a message naming the property and item
            // type; any other error item is returned unchanged.
            if (queryResult.isError() && queryResult.getErrorCode() == "0")
            {
                return this._Innovator.newError("Property '" + PropName + "' not found for item type '" + ItemType + "'.");
            }

            // This block only logs the result XML. An exception while logging is written to the
            // session log and swallowed, so the query result is still returned.
            try
            {
                if (queryResult.isCollection())
                {
                    int x = 0;
                    int y = queryResult.nodeList.Count;
                    this._PdmSessionInfo.WriteLine("Collection with size " + y.ToString() + ":", 1);
                    foreach (XmlElement e in queryResult.nodeList)
                    {
                        _PdmSessionInfo.Log("PdmTypeInfo.GetPropertyInternal -> PropertyObj " +
                                    (++x).ToString() + "/" + y.ToString() + ":" + System.Environment.NewLine +
                                    "'" + e.OuterXml + "'", 2);
                    }
                }
                else
                {
                    _PdmSessionInfo.Log("PdmTypeInfo.GetPropertyInternal -> PropertyObj:" + System.Environment.NewLine +
                                    "'" + queryResult.node.OuterXml + "'", 2);

                }
            }
            catch (Exception ex)
            {
                _PdmSessionInfo.WriteLine("PdmTypeInfo.GetPropertyInternal -> caught exception:" + ex.Message, 1);
                _PdmSessionInfo.WriteLine(ex.StackTrace, 1);
            }
            return queryResult;
        }

        // ---------------------------------------------------------------------
        public Aras.IOM.Item GetProperty(string ItemType, string PropName)
        {
            IDictionary<string, Aras.IOM.Item> TypeProps = null;
            // Check if the item type property info has been retrieved before
            if (!this._PropertiesInfo.TryGetValue(ItemType, out TypeProps))
            {
                // The empty inner dictionary is registered before the property lookup, so the item
                // type keeps an entry even if the fetch below throws.
                TypeProps = new Dictionary<string, Aras.IOM.Item>();
                this._PropertiesInfo.Add(ItemType, TypeProps);
            }

            Aras.IOM.Item Prop = null;
            if (!TypeProps.TryGetValue(PropName, out Prop))
            {
                // The result is stored only after CheckItem returns. If CheckItem returns for an
                // error item, that error is cached and handed back on every later call for this
                // name.
                Prop = this.GetPropertyInternal(ItemType, PropName);
                this._ArasUtil.CheckItem(Prop);
                TypeProps.Add(PropName, Prop);
            }
            return Prop;
        }

        // ---------------------------------------------------------------------
        public void CacheProperties(string ItemType, List<string> PropertyNames)
        {
            IDictionary<string, Aras.IOM.Item> TypeProps = null;
            // Check if the item type property info has been retrieved before
            if (!this._PropertiesInfo.TryGetValue(ItemType, out TypeProps))
            {
                TypeProps = new Dictionary<string, Aras.IOM.Item>();
                this._PropertiesInfo.Add(ItemType, TypeProps);
            }

            // The loop walks backwards so that RemoveAt does not shift entries still to be
            // visited. The caller's list is modified: ["a","b"] with "a" already cached leaves
            // ["b"].
            for (int i = PropertyNames.Count - 1; 0 <= i; i--)
            {
                if (TypeProps.ContainsKey(PropertyNames[i]))
                {
                    PropertyNames.RemoveAt(i);
                }
            }
            if (0 < PropertyNames.Count)
            {
                // One query covers all names that are still missing. Each result is keyed by the
                // "name" it carries rather than by the requested name, and Add throws if that name
                // is already in the cache.
                Aras.IOM.Item Props = this.GetPropertyInternal(ItemType, String.Join("','", PropertyNames));
                int y1 = Props.getItemCount();
                for (int i = 0; i < y1; i++)
                {
                    Aras.IOM.Item Prop = Props.getItemByIndex(i);
                    this._ArasUtil.CheckItem(Prop);
                    var PropName = Prop.getProperty("name");
                    this._PdmSessionInfo.WriteLine("PdmTypeInfo.CacheProperties -> " +
                        "PropName:'" + PropName + "'", 1);
                    TypeProps.Add(PropName, Prop);
                }
            }
        }

        // ---------------------------------------------------------------------
        public bool IsItemProperty(Aras.IOM.Innovator InnovatorObj, string ItemType, string PropName, PwbArasCommon.TempFileWriter Log)
        {
            // A data_type of "item" marks a reference to another item. A missing data_type is
            // treated as empty and yields false.
            string PropType = this.GetProperty(ItemType, PropName).getProperty("data_type");

            if (PropType == null)
            {
                PropType = "";
            }

            Log.WriteLine("PdmTypeInfo.IsItemProperty -> '" + ItemType + "' / '" + PropName + "' has the data type '" + PropType + "'", true);

            return ("item" == PropType);

        }

        // ---------------------------------------------------------------------
        public string GetPropertyDataSourceType(Aras.IOM.Innovator InnovatorObj, string ItemType, string PropName)
        {
            Aras.IOM.Item typePropertyObj = this.GetProperty(ItemType, PropName);
            // This reads the name attribute on the data_source element, not the element's own
            // value.
            string PropSourceType = typePropertyObj.getPropertyAttribute("data_source", "name");
            this._PdmSessionInfo.WriteLine(
                    "PdmTypeInfo.GetPropertyDataSourceType -> '" +
                    ItemType + "': '" + PropName + "' -> '" + PropSourceType + "'", 1);
            return PropSourceType;
        }

        // ---------------------------------------------------------------------
        public bool CheckProperty(Aras.IOM.Item TargetObj, string PropName, string PropValue, IDictionary<string, string> Attributes,
            out Aras.IOM.Item ErrorObj)
        {
            // This returns true when the value passes or needs no check. It returns false with
            // ErrorObj set when a string is too long, and rethrows any exception after setting
            // ErrorObj.
            this._ArasUtil.CheckItem(TargetObj);
            this._ArasUtil.CheckForNull(PropName);

            ErrorObj = null;
            try
            {
                // No value to check
                if (PropValue == null) return true;

                // Check the input length / max value / ...
                Aras.IOM.Item typePropertyObj = this.GetProperty(TargetObj.getType(), PropName);
                this._ArasUtil.CheckItem(typePropertyObj);

                var dataType = typePropertyObj.getProperty("data_type");
                this._PdmSessionInfo.WriteLine(
                        "PdmTypeInfo.GetPropertyDataSourceType -> '" +
                        TargetObj.getType() + "': '" + PropName + @"'/'data_type' -> '" + dataType + "'", 1);
                // Only "string" properties are length checked; every other data type passes.
                if ("string" != dataType)
                {
                    return true;
                }

                var PropLen = typePropertyObj.getProperty("stored_length");
                this._PdmSessionInfo.WriteLine(
                        "PdmTypeInfo.GetPropertyDataSourceType -> '" +
                        TargetObj.getType() + "': '" + PropName + @"'/'stored_length' -> '" + PropLen + "'", 1);
                // int.Parse throws if stored_length is missing or not numeric; the catch below
                // then sets ErrorObj and rethrows.
                int lenToVerify = int.Parse(
                                    PropLen);
                // For example, with stored_length "32" and a 40-character value, 32 < 40, so the
                // method returns false with an error message.
                if (lenToVerify < PropValue.Length)
                {
                    var InputAttributeStr = new StringBuilder();
                    foreach (var attribute in Attributes)
                    {
                        // The checked property is left out of the attribute list because its value
                        // is already shown in the message.
                        if (attribute.Key != PropName)
                            InputAttributeStr.Append("(" + attribute.Key + " ,\"" + attribute.Value + "\")");
                    }
                    string InputAttributes = "[" + InputAttributeStr.ToString() + "]";

                    var err = "String exceeds the property length. " +
                            "Type: [" + TargetObj.getType() +
                            "], Property: [" + PropName +
                            "], Value: [" + PropValue +
                            "], Length: [" + lenToVerify +
                            "], Attributes: " + InputAttributes;
                    ErrorObj = this._Innovator.newError(err);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Because ErrorObj is an out parameter, the caller's variable already holds this
                // error item if it catches the rethrown exception.
                ErrorObj = this._Innovator.newError(ex.Message);
                throw;
            }
        }

        // ---------------------------------------------------------------------
        public bool GetPropertyLength(Aras.IOM.Innovator InnovatorObj, string type, string propName, out string propLen)
        {
            Aras.IOM.Item typePropertyObj = this.GetProperty(type, propName);
            this._ArasUtil.CheckItem(typePropertyObj);

            // propLen is the raw stored_length string and is not parsed or validated. The method
            // returns true whenever no exception is thrown.
            propLen = typePropertyObj.getProperty("stored_length");

            this._PdmSessionInfo.WriteLine(
                    "PdmTypeInfo.GetPropertyLength -> '" +
                    type + "': '" + propName + @"'/'stored_length' -> '" + propLen + "'", 1);

            return true;

        }

    }
}
