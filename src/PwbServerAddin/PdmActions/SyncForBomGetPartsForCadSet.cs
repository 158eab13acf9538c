/*
 * Treats each "o" element of the request as a CAD object and calls the configured server method,
 * forwarding its istop flag. The method returns a usePart flag item followed by the parts. Each
 * CAD gets a "t" element with cadid, istop and usePart, plus one "p" child carrying the partId of
 * each part. The full part objects are also written through the response factory.
 */
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    class SyncForBomGetPartsForCadSet : PdmAction
    {
        public SyncForBomGetPartsForCadSet(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("SyncForBomGetPartsForCadSet.PerformAction");

            string[] a = { "a" };
            string methodname = _PdmSessionInfoObj.GetSyncToBomGetPartsForCadMethod();

            foreach (XmlElement request_object_xel in _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o"))
            {
                string sIdAttribute = _XmlUtilObj.GetFirstXmlNodeValue(request_object_xel, a, "name", GetSessionInfo().GetKeyAttribute());
                string sClassAttribute = _XmlUtilObj.GetFirstXmlNodeValue(request_object_xel, a, "name", GetSessionInfo().GetClassAttribute());
                sClassAttribute = _PdmNodeUtilObj.GetPdmMainClass(sClassAttribute);
                string sIsTopAttribute = _XmlUtilObj.GetFirstXmlNodeValue(request_object_xel, a, "name", "istop");

                _Log.WriteLine("PdmAction.SyncForBomGetPartsForCadSet -> SourceObjectClass:'" + sClassAttribute + "', SourceObjectKey:'" + sIdAttribute + "', istop: '" + sIsTopAttribute + "'");

                Item pwbRequest = _Innovator.newItem(sClassAttribute, methodname);
                pwbRequest.setID(sIdAttribute);
                // The istop flag is forwarded as an attribute on the request item so the server
                // method can see it.
                pwbRequest.setAttribute("istop", sIsTopAttribute);

                Item getdependenciesbySourceResult = null;

                // The "t" element is appended before the call, so it is already in the response if
                // the call throws.
                XmlElement result_object_xel = _ResponseXmlDoc.CreateElement("t");
                _ResponseFunctionXmlElement.AppendChild(result_object_xel);

                result_object_xel.SetAttribute("cadid", sIdAttribute);
                result_object_xel.SetAttribute("istop", sIsTopAttribute);
                
                try
                {
                    getdependenciesbySourceResult = pwbRequest.apply();
                    _ArasUtilObj.CheckItem(getdependenciesbySourceResult);
                }
                catch (PwbException)
                {
                    // The exception is rethrown unchanged, so a failing method ends the whole
                    // action instead of skipping the CAD.
                    throw;
                }

                // CadPart returns usePart
                result_object_xel.SetAttribute("usePart", "1");
                // usePart keeps its default "1" unless the result has at least one item, whose
                // usePart attribute then replaces it.
                int count = getdependenciesbySourceResult.getItemCount();
                if (count > 0)
                {
                    // For a top-level CAD with usePart "0", the action returns at once. This "t"
                    // keeps usePart "0" with no "p" children, and later "o" elements are not
                    // processed.
                    string usepdmobjectstruct = getdependenciesbySourceResult.getItemByIndex(0).getAttribute("usePart");
                    result_object_xel.SetAttribute("usePart", usepdmobjectstruct);
                    // Variable Bom , stops if CadPart has no Bomx
                    if (sIsTopAttribute.Equals("1") && usepdmobjectstruct.Equals("0"))
                        return _XmlResponseStringInfoObj;
                }

                // the first item in the result is just the usePart flag so start with index 1
                for (int i = 1; i < count; i++)
                {
                    // Item 0 only carries the flag. For example, a count of 3 gives "p" elements
                    // for items 1 and 2, and a count of 1 gives none.
                    Item it = getdependenciesbySourceResult.getItemByIndex(i);
                    PdmObject pdmobj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref it, ref _Log);
                    _ResponseFactory.GetXmlElement(pdmobj, ref _ResponseFunctionXmlElement);

                    XmlElement part_xel = _ResponseXmlDoc.CreateElement("p");
                    result_object_xel.AppendChild(part_xel);
                    part_xel.SetAttribute("partId", pdmobj.InternalItem.getID());
                }
            }

            return _XmlResponseStringInfoObj;
        }

    }
}
