/*
 * Base class for the builders that turn a PDM node into XML response elements. Build first asks
 * the node to fill its attribute dictionary from the response options and detail flag, then calls
 * the subclass's BuildElements. The protected helpers write named values as <a> elements, write
 * <v> variables and create the PwbInfo wrapper. Attributes the session marks as multi-line become
 * GenericSimpleList line lists. Attributes holding embedded items become GenericObjectList, with
 * each item handed to a new XmlResponseFactory that recurses into these builders. StringBuilder
 * variants produce the same markup as text.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;
using CadSync;
using System.Linq;
using System.Text;
using Mappings;
using PwbServerAddin.Base;


namespace PdmActions
{
	internal abstract class ResponseBuilder
	{
		protected Innovator innovator;
		// The PdmNode object
		protected PdmNodeBase pdmNode;
		/// <summary>
		/// Passed to BuildAttributeDictionary; this is null when the builder comes from the
		/// factory's short constructor.
		/// </summary>
		protected IDictionary<string, string> responseOptions;
		/// <summary>
		/// Passed to BuildAttributeDictionary as its detail flag.
		/// </summary>
		protected bool includeDetails;
		protected PdmSessionInfo sessionInfo;
		protected XmlDocument document;
		protected PwbServerAddin.Base.ArasUtil arasUtil;
		/// <summary>
		/// Stays null until SetTempFileWriter is called; until then WriteLog writes nothing.
		/// </summary>
		protected PwbArasCommon.TempFileWriter tempFileWriter;
		protected XmlUtils simpleWriter = new XmlUtils();
		protected PdmNodeUtil attributeWriter = new PdmNodeUtil();

		// constructor
		protected ResponseBuilder(Innovator Inn, PdmNodeBase PdmNodeParam, IDictionary<string, string> PwbAttrDict, bool UseInstanceDict, PdmSessionInfo PdmSessionInfo, XmlDocument XmlDoc)
		{
			innovator = Inn;
			pdmNode = PdmNodeParam;
			responseOptions = PwbAttrDict;
			includeDetails = UseInstanceDict;
			sessionInfo = PdmSessionInfo;
			document = XmlDoc;
			arasUtil = new PwbServerAddin.Base.ArasUtil(sessionInfo, tempFileWriter);

		}
	    // End of constructor



		// The method a subclass must implement
		protected abstract IList<XmlElement> BuildElements();



		private void PreparePwbObjResponse()
		{
			// Throws before any output is built when no node was supplied.
			if (pdmNode == null)
			{
				throw new PwbException("AbstractResponseBuilder.PrepareResponseXml -> PdmNode property not initialized!", "");
			}

			this.pdmNode.BuildAttributeDictionary(responseOptions, includeDetails);

		}





		/// <summary>
		/// Fills the node's attribute dictionary from responseOptions and includeDetails before the
		/// subclass enumerates the node's attributes in BuildElements.
		/// </summary>
		public IList<XmlElement> Build()
		{
			PreparePwbObjResponse();
			return this.BuildElements();

		}



		public void SetTempFileWriter(PwbArasCommon.TempFileWriter writer)
		{
			tempFileWriter = writer;
		}





		// outputs a <a> object into the StringBuilder
		protected void AppendNamedValue(string AttrName, string AttrValue, ref StringBuilder NalStrBld)
		{
			// Multi-line attributes become a line list; all others become a plain <a name> element
			// whose value is appended as-is.
			if (IsAttrOnWhitelist(AttrName))
			{
				OutputSimpleListString(AttrName, AttrValue, ref NalStrBld);
			}
			else
			{
				OutputNalItemAttrStringWithoutEncoding(AttrName, AttrValue, ref NalStrBld);
			}
		}


		// outputs a <a> object into the XML structure
		protected void AppendNamedValueElement(string AttrName, string AttrValue, ref XmlElement XmlElemObj)
		{
			if (IsAttrOnWhitelist(AttrName))
			{
				OutputSimpleListElement(AttrName, AttrValue, ref XmlElemObj);
			}
			else
			{
				simpleWriter.AppendAttribute(AttrName, AttrValue, ref XmlElemObj);

			}
		}





		// outputs a <a> object into the StringBuilder
		protected void AppendNamedAttribute(string AttrName, QueryResult NamedAttrValueObj, ref StringBuilder NalStrBld)
		{
			if (IsAttrOnWhitelist(AttrName))
			{
				OutputSimpleListString(AttrName, NamedAttrValueObj.TypeName(), ref NalStrBld);
			}
			else
			{
				OutputNalItemAttrStringWithoutEncoding(AttrName, NamedAttrValueObj, ref NalStrBld);

			}
		}



		// outputs a <a> object into the XML structure
		protected void AppendNamedAttributeElement(string AttrName, QueryResult NamedAttrValueObj, ref XmlElement XmlElemObj)
		{
			// A multi-line attribute builds its list from the QueryResult's TypeName() text, not
			// from its embedded items.
			if (IsAttrOnWhitelist(AttrName))
			{
				OutputSimpleListElement(AttrName, NamedAttrValueObj.TypeName(), ref XmlElemObj);
			}
			else
			{
				// A QueryResult carrying embedded items becomes an object list; otherwise its
				// TypeName() text is the element's value.
				if (NamedAttrValueObj.Items.Count > 0)
				{
					OutputNalItemAttrStringStructured(AttrName, NamedAttrValueObj, ref XmlElemObj);
				}
				else
				{
					OutputNalItemAttrValue(AttrName, NamedAttrValueObj, ref XmlElemObj);
				}

			}
		}


		// returns the session information, logs when it is missing
		protected PdmSessionInfo GetSessionInfo()
		{
			// Logs a missing session but still returns null, so callers handle null themselves, as
			// IsAttrOnWhitelist does.
			if (sessionInfo == null)
			{
				this.WriteLog("AbstractResponseBuilder.GetPdmSessionInfoObj -> _PdmSessionInfo == null !");

			}
			return sessionInfo;
		}



		// tests whether the session lists the attribute name as a multi-line attribute
		private bool IsAttrOnWhitelist(string AttrName)
		{
			bool RetVal = false;
			PdmSessionInfo activeSessionInfo = GetSessionInfo();

			// Without session information no attribute counts as multi-line.
			if (activeSessionInfo != null)
			{
				RetVal = activeSessionInfo.IsMultiLineAttr(AttrName);
			}

			return RetVal;
		}
		//End of  tests whether the session lists the attribute name as a multi-line attribute



		// outputs a <a> object into the StringBuilder
		private void OutputNalItemAttrStringWithoutEncoding(string AttrName, string AttrValue, ref StringBuilder NalStrBld)
		{
			// Name and value are appended as-is, with no XML escaping.
			NalStrBld.Append("<a name=\"");
			NalStrBld.Append(AttrName);
			NalStrBld.Append("\">");
			NalStrBld.Append(AttrValue);
			NalStrBld.Append("</a>");
		}

		// outputs a <a> object into the StringBuilder
		private void OutputNalItemAttrStringWithoutEncoding(string AttrName, QueryResult NamedAttrValueObj, ref StringBuilder NalStrBld)
		{
			OutputNalStartTagIfo(AttrName, NamedAttrValueObj, ref NalStrBld);
			NalStrBld.Append(NamedAttrValueObj.TypeName());
			NalStrBld.Append("</a>");
		}

		// outputs a <a> object with its value text into the XML structure
		private void OutputNalItemAttrValue(string AttrName, QueryResult NamedAttrValueObj, ref XmlElement XmlElemObj)
		{
			XmlElement attrElement = CreateNamedAttributeElement(AttrName, NamedAttrValueObj, XmlElemObj);
			XmlNode textNode = null;
			textNode = document.CreateTextNode(NamedAttrValueObj.TypeName());
			attrElement.AppendChild(textNode);
		}

		// outputs a multiple line value as a simple list into the StringBuilder
		private void OutputSimpleListString(string AttrName, string AttrValue, ref StringBuilder NalStrBld)
		{
			NalStrBld.Append("<a name=\"");
			NalStrBld.Append(AttrName);
			NalStrBld.Append("\" type=\"GenericSimpleList\">");
			if (!string.IsNullOrEmpty(AttrValue))
			{
				// Splits on Environment.NewLine only. "a" + NewLine + "b" gives <v>a</v><v>b</v>,
				// a null or empty value gives an empty list, and a trailing newline adds an empty
				// <v>.
				foreach (string line in AttrValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
				{
					NalStrBld.Append("<v>");
					NalStrBld.Append(line);
					NalStrBld.Append("</v>");
				}
			}
			NalStrBld.Append("</a>");
		}

		// outputs a multiple line value as a simple list into the XML structure
		private void OutputSimpleListElement(string AttrName, string AttrValue, ref XmlElement XmlElemObj)
		{
			XmlElement listElement = document.CreateElement("a");
			XmlElemObj.AppendChild(listElement);
			listElement.SetAttribute("name", AttrName);
			listElement.SetAttribute("type", "GenericSimpleList");
			if (!string.IsNullOrEmpty(AttrValue))
			{
				foreach (string line in AttrValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
				{
					XmlElement valueElement = document.CreateElement("v");
					listElement.AppendChild(valueElement);
					XmlText valueText = document.CreateTextNode(line);
					valueElement.AppendChild(valueText);
				}
			}
		}

		// outputs the embedded objects of an attribute as an object list into the XML structure
		private void OutputNalItemAttrStringStructured(string AttrName, QueryResult NamedAttrValueObj, ref XmlElement XmlElemObj)
		{
			XmlElement listElement = CreateNamedAttributeElement(AttrName, NamedAttrValueObj, XmlElemObj);
			listElement.SetAttribute("type", "GenericObjectList");
			// Each embedded item is wrapped as a PdmObject2 and handed to a fresh
			// XmlResponseFactory, whose short constructor uses null response options and detailed
			// output; that factory selects a builder again, so nested items recurse.
			foreach (Item embItem in NamedAttrValueObj.Items)
			{
				Item embItemRef = embItem;
				PdmObject2 embPdmObject = new PdmObject2(innovator, sessionInfo, ref embItemRef, ref tempFileWriter);
				((ArasUtilities)arasUtil).RequireNotNull(embPdmObject, "PdmNode.PdmAttrsAmlToDict -> EmbPdmObject == null !");
				XmlResponseFactory factory = new XmlResponseFactory(innovator, sessionInfo, tempFileWriter, document);
				factory.AppendNode(embPdmObject, ref listElement);
			}
		}

		// outputs the start tag of a <a> object into the StringBuilder
		private void OutputNalStartTagIfo(string AttrName, QueryResult NamedAttrValueObj, ref StringBuilder NalStrBld)
		{
			string typeName, className, objectId;
			NamedAttrValueObj.GetParts(out typeName, out className, out objectId);
			NalStrBld.Append("<a name=\"");
			NalStrBld.Append(AttrName);
			NalStrBld.Append("\" ");
			// class and obid are written only for a non-empty class name. obid is the object id,
			// "-" for the related_id attribute, or "---" with no id. Name x, class C and id 7 give
			// <a name="x"  class="C"  obid="7" > with doubled spaces.
			if (className != null && !className.Equals(""))
			{
				NalStrBld.Append(" class=\"");
				NalStrBld.Append(className);
				NalStrBld.Append("\" ");
				NalStrBld.Append(" obid=\"");
				if (objectId != null)
				{
					if (!AttrName.Equals("related_id"))
					{
						NalStrBld.Append(objectId);
					}
					else
					{
						NalStrBld.Append("-");
					}
				}
				else
				{
					NalStrBld.Append("---");
				}
				NalStrBld.Append("\" ");
			}
			NalStrBld.Append(">");
		}

		// creates a <a> element carrying class, obid and checksum information
		private XmlElement CreateNamedAttributeElement(string AttrName, QueryResult NamedAttrValueObj, XmlElement ParentElem)
		{
			XmlElement attrElement = document.CreateElement("a");
			ParentElem.AppendChild(attrElement);
			string typeName, className, objectId;
			NamedAttrValueObj.GetParts(out typeName, out className, out objectId);
			attrElement.SetAttribute("name", AttrName);
			if (className != null && !className.Equals(""))
			{
				attrElement.SetAttribute("class", className);
				if (objectId != null)
				{
					if (!AttrName.Equals("related_id"))
					{
						attrElement.SetAttribute("obid", objectId);
					}
					else
					{
						attrElement.SetAttribute("obid", "-");
					}
				}
				else
				{
					attrElement.SetAttribute("obid", "---");
				}
				// Only File-class attributes get a checksum, taken from Information() and omitted
				// when empty.
				if (className.Equals("File"))
				{
					string checksum = NamedAttrValueObj.Information();
					if (!string.IsNullOrEmpty(checksum))
					{
						attrElement.SetAttribute("checksum", checksum);
					}
				}
			}
			return attrElement;
		}



		// outputs a <v> object into the StringBuilder
		protected void AppendVariable(string VarName, string VarValue, string Direction, ref StringBuilder NalStrBld)
		{
			// AppendVariable("X", "1", "in") gives <v name="X" direction="in">1</v>; with
			// string.Empty as direction, the direction attribute is left out.
			NalStrBld.Append("<v name=\"");
			NalStrBld.Append(VarName);
			if (Direction != string.Empty)
			{
				NalStrBld.Append("\" direction=\"");
				NalStrBld.Append(Direction);
			}
			NalStrBld.Append("\">");
			NalStrBld.Append(VarValue);
			NalStrBld.Append("</v>");
		}

		// outputs a <v> object into the XML structure
		protected void AppendVariableElement(string VarName, string VarValue, string Direction, ref XmlElement XmlElemObj)
		{
			attributeWriter.AppendValueElement(VarName, VarValue, Direction, ref XmlElemObj, ref document);
		}



		/// <summary>
		/// The wrapper is appended to ParentElem first and then returned, so callers add their
		/// &lt;v&gt; variables inside it.
		/// </summary>
		protected XmlElement AddPwbInfoElement(ref XmlElement ParentElem)
		{
			XmlElement RetElem;
			RetElem = document.CreateElement("a");
			ParentElem.AppendChild(RetElem);
			RetElem.SetAttribute("name", "PwbInfo");
			RetElem.SetAttribute("type", "GenericNameValueList");

			return RetElem;
		}

		// Gets the identifying attribute values of a relation
  		protected IList<string> GetRelationFields()
		{
 			// Non-relation nodes get an empty list, so a multi-instance loop over it writes no
 			// instances.
 			IList<string> RetVal = new List<string>();
 			
			PdmRelation relationObj = pdmNode as PdmRelation;
			if (relationObj != null)
			{
				RetVal = relationObj.GetIdentifyingAttributeValues();
			}

  			return RetVal;
 		}

		protected void WriteLog(string MessageStr)
		{
			// Messages are dropped when no writer has been set.
			if (tempFileWriter != null)
			{
				tempFileWriter.WriteLine(MessageStr, true);
			}
		}


	}
}
