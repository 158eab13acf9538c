/*
 * Shared base for turning requested part IDs into the CAD documents linked to them. A caller first
 * uses ReadRequestedSourceIds to check the request's elements and collect per-part BOM child
 * instance names. It then passes those part IDs to GetFilteredCadDocsForParts, which expands them
 * and hands each Part, CAD and Part CAD triple to a caller-supplied ProcessResult delegate. The
 * constructor wires up the session info, XML helper and node helper. Subclasses read each request
 * element through GetSourceObjectInfoFromRequest and GetBomChildInstanceNames.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	internal abstract class AbstractFilteredModelExpand
	{
		protected PwbArasCommon.XmlUtil _XmlUtilObj;
		protected PwbServerAddin.Base.PdmSessionInfo _PdmSessionInfoObj;
		protected PwbServerAddin.Base.PdmNodeUtil _PdmNodeUtilObj;

		protected Aras.IOM.Innovator _InnovatorObj;
		protected PwbArasCommon.TempFileWriter _Log;
		protected readonly PwbServerAddin.Base.ArasUtil _ArasUtilObj;

		// delegate method which is associated with the method ProcessResult
		// type of the delegate method - OUTPUT parameters
		public delegate void ProcessResultItems(ref Item Part, ref Item Cad, ref Item PartCad,
			ref IDictionary<string, PdmObject> ListOfNonBomCadObjToExpand);

		/// <summary>
		/// Session info is read from ArasUtilObj's PdmSessionInfoObject, so this object and the
		/// ArasUtil helper take key and class attribute names from the same session object.
		/// </summary>
		public AbstractFilteredModelExpand(Innovator InnovatorObj, PwbServerAddin.Base.ArasUtil ArasUtilObj,
			TempFileWriter Log)
		{
			_PdmSessionInfoObj = ArasUtilObj.PdmSessionInfoObject;
			_InnovatorObj = InnovatorObj;
			_ArasUtilObj = ArasUtilObj;
			_Log = Log;
			_XmlUtilObj = new XmlUtil();
			_PdmNodeUtilObj = new PwbServerAddin.Base.PdmNodeUtil();
		}
		public abstract List<string> ReadRequestedSourceIds(IList<XmlElement> SourceObjectXmlElements, ref IDictionary<string, string> InstanceNamesToRemoveDict);
		public abstract IDictionary<string, PdmObject> GetFilteredCadDocsForParts(List<string> PartIds, bool IgnoreRepType, HashSet<string> SelectedRepTypes,
			ProcessResultItems ProcessResult, IDictionary<string, string> InstanceNamesToRemoveDict,
			out IDictionary<string, string> InstanceNamesToRemoveForCadDict, out int FilteredCadItemsCount);

		/// <summary>
		/// Reads the key and class attribute values from the element's 'a' children, matched by
		/// their name attribute, and then reduces the class to its PDM main class; both ref strings
		/// are always overwritten.
		/// </summary>
		protected void GetSourceObjectInfoFromRequest(XmlElement SourceObjectXmlElement, ref string SourceObjectKey, ref string SourceObjectClass)
		{
			SourceObjectKey = _XmlUtilObj.GetFirstXmlNodeValue(SourceObjectXmlElement,
				new List<string>() { "a" }, "name", _PdmSessionInfoObj.GetKeyAttribute());
			SourceObjectClass = _XmlUtilObj.GetFirstXmlNodeValue(SourceObjectXmlElement,
				new List<string>() { "a" }, "name", _PdmSessionInfoObj.GetClassAttribute());

			SourceObjectClass = _PdmNodeUtilObj.GetPdmMainClass(SourceObjectClass);
		}
		/// <summary>
		/// Returns the value of the 'a' child named bomChildren; callers treat null or empty as no
		/// instance names to remove for that part.
		/// </summary>
		protected string GetBomChildInstanceNames(XmlElement SourceObjectXmlElement)
		{
			return _XmlUtilObj.GetFirstXmlNodeValue(SourceObjectXmlElement,
				new List<string>() { "a" }, "name", "bomChildren");
		}
	}
}
