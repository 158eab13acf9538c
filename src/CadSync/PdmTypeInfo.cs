/*
 * Looks up Property definitions of item types on the server and keeps them in a two-level cache
 * keyed by item type, then property name. GetPropertyInternal fetches either with a direct AML
 * query or through a server method named in the session settings. GetCachedProperty and
 * CacheProperties fill the cache from it. The other public methods read data_type, data_source or
 * stored_length from cached definitions, so each definition is fetched from the server only on its
 * first request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace CadSync
{
	/// <summary>
	/// Reads and caches property definitions of item types.
	/// </summary>
	internal class PdmTypeInfo
	{
		protected Innovator Connection;
		protected ArasUtil ArasHelper;
		protected PdmSessionInfo Context;
		/// <summary>
		/// Outer key is the item type, inner key the property name; entries are added lazily and
		/// never removed here.
		/// </summary>
		protected IDictionary<string, IDictionary<string, Item>> PropertyCache;

		public PdmTypeInfo(Innovator connection, PdmSessionInfo context)
		{
			Connection = connection;
			ArasHelper = new ArasUtil(context);
			Context = context;
			PropertyCache = new Dictionary<string, IDictionary<string, Item>>();
		}

		/// <summary>
		/// Returns the server result for one property, or for several when the caller passes names
		/// already joined by "','": the AML wraps the argument in single quotes inside an 'in'
		/// condition, so names a and b become 'a','b'.
		/// </summary>
		private Item GetPropertyInternal(string itemType, string propertyName)
		{
			Item result = null;
			string customMethodName = Context.GetTypeInfoProperty();
			Context.Log("PdmTypeInfo.GetPropertyInternal -> TypeInfoPropertyCustomMethodName:'" + customMethodName + "'", 2);
			// The two branches depend on IsNullOrEmpty: one queries Property items directly with
			// AML, the other delegates to a server method named by the session settings.
			if (ArasHelper.IsNullOrEmpty(customMethodName))
			{
				string selectAttributes = Context.GetTypeInfoPropertySelectAttrs();
				Context.Log("PdmTypeInfo.GetPropertyInternal -> SelectAttrListStr:'" + selectAttributes + "'", 2);
				string aml = "";
				if (ArasHelper.IsNullOrEmpty(selectAttributes))
				{
					aml = string.Format("\r\n\t\t\t\t\t<AML>\r\n\t\t\t\t\t\t<Item type='Property' action='get'>\r\n\t\t\t\t\t\t\t<name condition='in'>'{0}'</name>\r\n\t\t\t\t\t\t\t<source_id>\r\n\t\t\t\t\t\t\t\t<Item type='ItemType' action='get' select='id'>\r\n\t\t\t\t\t\t\t\t\t<keyed_name>{1}</keyed_name>\r\n\t\t\t\t\t\t\t\t</Item>\r\n\t\t\t\t\t\t\t</source_id>\r\n\t\t\t\t\t\t</Item>\r\n\t\t\t\t\t</AML>\r\n\t\t\t\t\t", propertyName, itemType);
				}
				else
				{
					aml = string.Format("\r\n\t\t\t\t\t<AML>\r\n\t\t\t\t\t\t<Item type='Property' action='get' select='{0}' >\r\n\t\t\t\t\t\t\t<name condition='in'>'{1}'</name>\r\n\t\t\t\t\t\t\t<source_id>\r\n\t\t\t\t\t\t\t\t<Item type='ItemType' action='get' select='id'>\r\n\t\t\t\t\t\t\t\t\t<keyed_name>{2}</keyed_name>\r\n\t\t\t\t\t\t\t\t</Item>\r\n\t\t\t\t\t\t\t</source_id>\r\n\t\t\t\t\t\t</Item>\r\n\t\t\t\t\t</AML>\r\n\t\t\t\t\t", selectAttributes, propertyName, itemType);
				}
				Context.Log("PdmTypeInfo.GetPropertyInternal -> '" + itemType + "'/'" + propertyName + "' -> AmlQuery:'" + aml + "'", 2);
				result = Connection.applyAML(aml);
			}
			else
			{
				Item methodItem = ArasHelper.CreateMethodItem(customMethodName);
				methodItem.setProperty("ItemType", itemType);
				methodItem.setProperty("PropertyName", propertyName);
				methodItem.setProperty(Context.GetConfigurationItemNameKey(), Context.GetSessionData().SessionState.Name);
				result = methodItem.apply();
			}

			// An error with code "0" is replaced by a new error naming the property and item type;
			// any other error item is returned unchanged.
			if (result.isError() && result.getErrorCode() == "0")
			{
				return Connection.newError("Property '" + propertyName + "' not found for item type '" + itemType + "'.");
			}

			// Exceptions thrown while logging are caught and logged, so the fetched result is
			// still returned.
			try
			{
				if (result.isCollection())
				{
					int index = 0;
					int count = result.nodeList.Count;
					Context.Log("Collection with size " + count.ToString() + ":", 1);
					foreach (XmlElement element in result.nodeList)
					{
						index++;
						Context.Log("PdmTypeInfo.GetPropertyInternal -> PropertyObj " + index.ToString() + "/" + count.ToString() + ":" + Environment.NewLine + "'" + element.OuterXml + "'", 2);
					}
				}
				else
				{
					Context.Log("PdmTypeInfo.GetPropertyInternal -> PropertyObj:" + Environment.NewLine + "'" + result.node.OuterXml + "'", 2);
				}
			}
			catch (Exception ex)
			{
				Context.Log("PdmTypeInfo.GetPropertyInternal -> caught exception:" + ex.Message, 1);
				Context.Log(ex.StackTrace, 1);
			}
			return result;
		}

		/// <summary>
		/// Creates the per-type dictionary on first use, then fetches a missing property, checks it
		/// with ArasHelper.RequireItem and caches it; later calls for the same pair return the
		/// cached item without a server call.
		/// </summary>
		public Item GetCachedProperty(string itemType, string propertyName)
		{
			IDictionary<string, Item> typeCache = null;
			if (!PropertyCache.TryGetValue(itemType, out typeCache))
			{
				typeCache = new Dictionary<string, Item>();
				PropertyCache.Add(itemType, typeCache);
			}
			Item property = null;
			if (!typeCache.TryGetValue(propertyName, out property))
			{
				property = GetPropertyInternal(itemType, propertyName);
				ArasHelper.RequireItem(property);
				typeCache.Add(propertyName, property);
			}
			return property;
		}

		/// <summary>
		/// Removes names that are already cached from the caller's own list, so the list passed in
		/// is changed, and fetches the rest in one query.
		/// </summary>
		public void CacheProperties(string itemType, List<string> propertyNames)
		{
			IDictionary<string, Item> typeCache = null;
			if (!PropertyCache.TryGetValue(itemType, out typeCache))
			{
				typeCache = new Dictionary<string, Item>();
				PropertyCache.Add(itemType, typeCache);
			}
			// Walks backward so RemoveAt does not shift entries that are not yet visited.
			for (int i = propertyNames.Count - 1; i >= 0; i--)
			{
				if (typeCache.ContainsKey(propertyNames[i]))
				{
					propertyNames.RemoveAt(i);
				}
			}
			// An empty remaining list skips the server call.
			if (0 < propertyNames.Count)
			{
				Item properties = GetPropertyInternal(itemType, string.Join("','", propertyNames));
				int count = properties.getItemCount();
				for (int i = 0; i < count; i++)
				{
					Item property = properties.getItemByIndex(i);
					ArasHelper.RequireItem(property);
					string name = property.getProperty("name");
					Context.Log("PdmTypeInfo.CacheProperties -> PropName:'" + name + "'", 1);
					// Entries are keyed by the returned name property; Add throws if that name is
					// already cached for the type.
					typeCache.Add(name, property);
				}
			}
		}

		public bool IsItemProperty(Innovator innovator, string itemType, string propertyName, TempFileWriter logger)
		{
			string dataType = GetCachedProperty(itemType, propertyName).getProperty("data_type");
			// A missing data_type counts as empty, so only an exact "item" data type yields true.
			if (dataType == null)
			{
				dataType = "";
			}
			logger.WriteLine("PdmTypeInfo.IsItemProperty -> '" + itemType + "' / '" + propertyName + "' has the data type '" + dataType + "'", true);
			return "item" == dataType;
		}

		public string GetPropertyDataSourceName(Innovator innovator, string itemType, string propertyName)
		{
			// Reads the name attribute of the data_source property element.
			string dataSourceName = GetCachedProperty(itemType, propertyName).getPropertyAttribute("data_source", "name");
			Context.Log("PdmTypeInfo.GetPropertyDataSourceType -> '" + itemType + "': '" + propertyName + "' -> '" + dataSourceName + "'", 1);
			return dataSourceName;
		}

		/// <summary>
		/// Returns true for a null value, for non-string properties and for strings within
		/// stored_length. Example: stored_length 32 and a 40-character value yield false, with an
		/// error listing every other attribute as (key ,"value").
		/// </summary>
		public bool ValidateStringLength(Item item, string propertyName, string value, IDictionary<string, string> attributes, out Item error)
		{
			ArasHelper.RequireItem(item);
			ArasHelper.RequireNotNull(propertyName);
			error = null;
			try
			{
				if (value == null)
				{
					return true;
				}
				Item property = GetCachedProperty(item.getType(), propertyName);
				ArasHelper.RequireItem(property);
				string dataType = property.getProperty("data_type");
				Context.Log("PdmTypeInfo.GetPropertyDataSourceType -> '" + item.getType() + "': '" + propertyName + "'/'data_type' -> '" + dataType + "'", 1);
				if ("string" != dataType)
				{
					return true;
				}
				string storedLength = property.getProperty("stored_length");
				Context.Log("PdmTypeInfo.GetPropertyDataSourceType -> '" + item.getType() + "': '" + propertyName + "'/'stored_length' -> '" + storedLength + "'", 1);
				// int.Parse throws when stored_length is missing or not a number; the catch below
				// then sets error before rethrowing, so callers get both the exception and the
				// error item.
				int maxLength = int.Parse(storedLength);
				if (value.Length > maxLength)
				{
					StringBuilder otherAttributes = new StringBuilder();
					foreach (KeyValuePair<string, string> attribute in attributes)
					{
						if (attribute.Key != propertyName)
						{
							otherAttributes.Append("(" + attribute.Key + " ,\"" + attribute.Value + "\")");
						}
					}
					string attributeList = "[" + otherAttributes.ToString() + "]";
					error = Connection.newError("String exceeds the property length. Type: [" + item.getType() + "], Property: [" + propertyName + "], Value: [" + value + "], Length: [" + maxLength.ToString() + "], Attributes: " + attributeList);
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				error = Connection.newError(ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns true whenever it returns; storedLength holds the raw property value, which may
		/// be null.
		/// </summary>
		public bool GetPropertyLength(Innovator innovator, string itemType, string propertyName, out string storedLength)
		{
			Item property = GetCachedProperty(itemType, propertyName);
			ArasHelper.RequireItem(property);
			storedLength = property.getProperty("stored_length");
			Context.Log("PdmTypeInfo.GetPropertyLength -> '" + itemType + "': '" + propertyName + "'/'stored_length' -> '" + storedLength + "'", 1);
			return true;
		}
	}
}
