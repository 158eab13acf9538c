/*
 * Turns a method's output item into a name-to-value dictionary, reading the item's child elements
 * unless a session exists and the item is marked as a PWB result.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace PwbServerAddin.Base
{
    partial class ArasUtil
    {
        public IDictionary<string, string> CustomMethodOutputItemToDict(Item outputInfoItem)
        {
            if (this._PdmSessionInfoObject == null)
            {
                return DialogAttrsItemToDictionary(outputInfoItem);
            }
            
            IDictionary<string, string> assayInAutomSettingsDictAfter;
            if (outputInfoItem.getAttribute("isPwbResultItem") == "true")
            {
                // For marked items the dictionary comes from the session's stored method output
                // data, and the item's own properties are not read at all.
                this._PdmSessionInfoObject.GetServerApiEntry(PwbApi.ServerApiData.MethodOutputData.ToString()
                    , PwbApi.MethodOutputDataType.OutputInfoDict.ToString(), out assayInAutomSettingsDictAfter);
            }
            else
            {
                assayInAutomSettingsDictAfter = DialogAttrsItemToDictionary(outputInfoItem);
            }
            return assayInAutomSettingsDictAfter;
        }
    }
}
