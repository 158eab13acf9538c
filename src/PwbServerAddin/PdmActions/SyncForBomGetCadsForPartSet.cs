/*
 * Treats each "o" element of the request as a part, calls the configured server method on it and
 * lists the CAD objects it returns. Each returned object is written into the response function
 * element through the response factory. Each part also gets a "t" element carrying partId, with
 * one "c" child for each returned CAD carrying its cadid.
 */
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    class SyncForBomGetCadsForPartSet : PdmAction
    {
        public SyncForBomGetCadsForPartSet(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("SyncForBomGetCadsForPartSet.PerformAction");

            string[] a = { "a" };
            string methodname = _PdmSessionInfoObj.GetSyncToBomGetCadsForPartMethod();

            foreach (XmlElement request_object_xel in _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o"))
            {
                string sIdAttribute = _XmlUtilObj.GetFirstXmlNodeValue(request_object_xel, a, "name", GetSessionInfo().GetKeyAttribute());
                string sClassAttribute = _XmlUtilObj.GetFirstXmlNodeValue(request_object_xel, a, "name", GetSessionInfo().GetClassAttribute());
                sClassAttribute = _PdmNodeUtilObj.GetPdmMainClass(sClassAttribute);

                _Log.WriteLine("PdmAction.SyncForBomGetPartsForCadSet -> SourceObjectClass:'" + sClassAttribute + "', SourceObjectKey:'" + sIdAttribute + "'");

                // The configured method name is used as the item's action, and apply runs it on an
                // item whose id is the part key from the request.
                Item pwbRequest = _Innovator.newItem(sClassAttribute, methodname);
                pwbRequest.setID(sIdAttribute);

                Item checkdrawingstatusResult = null;

                // The "t" element is appended before the call, so a failed call still leaves an
                // empty "t" that carries the partId.
                XmlElement result_object_xel = _ResponseXmlDoc.CreateElement("t");
                _ResponseFunctionXmlElement.AppendChild(result_object_xel);

                // add some rextra info to the responseitem
                result_object_xel.SetAttribute("partId", sIdAttribute);
                

                try
                {
                    checkdrawingstatusResult = pwbRequest.apply();
                    _ArasUtilObj.CheckItem(checkdrawingstatusResult);
                }
                catch (PwbException ex)
                {
                    _Log.WriteLine(ex.Message);
                    continue;
                }

                int count = checkdrawingstatusResult.getItemCount();

                // Each result item produces one object element and one "c" child. For example, two
                // returned CADs give two of each.
                for (int i = 0; i < count; i++)
                {
                    Item it = checkdrawingstatusResult.getItemByIndex(i);
                    PdmObject pdmobj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref it, ref _Log);
                    _ResponseFactory.GetXmlElement(pdmobj, ref _ResponseFunctionXmlElement);

                    XmlElement cad_xel = _ResponseXmlDoc.CreateElement("c");
                    result_object_xel.AppendChild(cad_xel);
                    cad_xel.SetAttribute("cadid", pdmobj.InternalItem.getID());
                }
            }

            return _XmlResponseStringInfoObj;
        }

    }
}
