/*
 * Asks a configured server method for nomenclature data about one CAD object and turns the reply
 * into numbered response elements. The request's first <o> element becomes an item of the mapped
 * main class whose action is the configured method name. CopyXmlAttributesToItem copies that
 * element's <a> children and cadProperties onto the item, and does the same for an optional
 * context object and any sibling objects. After the item is applied, each result contributes
 * Description_i, Nomenclature_i, UseNomenclatureForInstanceName_i and Info_i entries plus a Count.
 * Any 'message' in a result is shown to the user.
 */
#region

using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using PwbServerAddin.Base;
using System.Xml;

#endregion

namespace PdmActions;

internal class FetchNomenclatureAction : CadSync.PdmAction
{
    public FetchNomenclatureAction(Innovator innovator, XmlElement callingMethodElem, CadSync.PdmSessionInfo requestObj, ref PwbArasCommon.TempFileWriter logFile)
        : base(innovator, callingMethodElem, requestObj, ref logFile)
    {
    }


    public override CadSync.ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("FetchNomenclature.PerformAction", true);

        //* fetch server method
        var methodName = SessionInfo.GetFetchNomenclatureMethod();
        // The method name is checked with IsNullOrEmpty before use, and the configured-method
        // check throws when it reports true. The same check guards the attribute reads below.
        if (ArasHelper.IsNullOrEmpty(methodName))
        {
            throw new PwbArasCommon.PwbException("FetchNomenclatureMethod not defined", "");
        }

        var partXmlElem = XmlQuery.FindFirstChild(RequestElement, "o");
        var className = XmlQuery.FindFirstChild(partXmlElem, "a", "name", "Class").InnerText;
        var pdmClass = ClassNameMapper.GetMainClass(className);
        // The configured method name is passed as the item's action, so apply() below runs the
        // item with that action.
        var epmDocXItem = Innovator.newItem(pdmClass, methodName);
        CopyXmlAttributesToItem(ref epmDocXItem, partXmlElem);

        var context = XmlQuery.FindFirstChild(RequestElement, new List<string> { "context", "o" });
        if (context != null)
        {
            var childItem = Innovator.newItem("Context");
            CopyXmlAttributesToItem(ref childItem, context);
            epmDocXItem.setPropertyItem("Context", childItem);
        }

        // Sibling i is attached as property item sibling_i and siblingCount gives how many were
        // sent, e.g. three siblings give sibling_0, sibling_1, sibling_2 and siblingCount "3".
        IList<XmlElement> siblings = XmlQuery.FindChildElements(RequestElement, new List<string> { "siblings", "o" });
        if (siblings != null)
        {
            for (var i = 0; i < siblings.Count; i++)
            {
                var siblingXml = siblings[i];
                var siblingItem = Innovator.newItem("sibling");
                CopyXmlAttributesToItem(ref siblingItem, siblingXml);
                epmDocXItem.setPropertyItem("sibling_" + i, siblingItem);
            }

            epmDocXItem.setAttribute("siblingCount", siblings.Count.ToString());
        }


        epmDocXItem.setProperty(SessionInfo.GetConfigurationItemNameKey(),
            SessionInfo.GetSessionData().SessionState.Name);

        var resultItem = epmDocXItem.apply();
        // A null reply returns the response with no nomenclature entries and no Count.
        if (resultItem == null)
        {
            return ResponseFunction;
        }

        ArasHelper.RequireItem(resultItem);
        // An empty result, checked after RequireItem, likewise returns without entries or Count.
        if (resultItem.isEmpty())
        {
            return ResponseFunction;
        }

        // A collection reply numbers entries by result index and skips empty values, e.g. three
        // results where only the second has a Description give just Description_1, while Count is
        // still "3".
        if (resultItem.isCollection())
        {
            for (var i = 0; i < resultItem.getItemCount(); i++)
            {
                var singleItem = resultItem.getItemByIndex(i);
                var lineStr = singleItem.getAttribute("message", "");
                if (!ArasHelper.IsNullOrEmpty(lineStr))
                {
                    ShowInformation(lineStr);
                }

                var descriptionStr = singleItem.getAttribute("Description", "");
                if (!ArasHelper.IsNullOrEmpty(descriptionStr))
                {
                    ResponseFunction.AppendElement("Description_" + i, descriptionStr);
                }

                var nomenclatureStr = singleItem.getAttribute("Nomenclature", "");
                if (!ArasHelper.IsNullOrEmpty(nomenclatureStr))
                {
                    ResponseFunction.AppendElement("Nomenclature_" + i, nomenclatureStr);

                    // The instance-name flag is only written when this same result also has a
                    // nomenclature value.
                    var useNomenclatureAsNameStr = singleItem.getAttribute("UseNomenclatureForInstanceName", "");
                    if (!ArasHelper.IsNullOrEmpty(useNomenclatureAsNameStr))
                    {
                        ResponseFunction.AppendElement("UseNomenclatureForInstanceName_" + i, useNomenclatureAsNameStr);
                    }
                }

                var infoStr = singleItem.getAttribute("Info", "");
                if (!ArasHelper.IsNullOrEmpty(infoStr))
                {
                    ResponseFunction.AppendElement("Info_" + i, infoStr);
                }
            }

            ResponseFunction.AppendElement("Count", resultItem.getItemCount().ToString());
        }
        else
        {
            // A single reply uses index 0 throughout and always reports Count "1".
            var lineStr = resultItem.getAttribute("message", "");
            if (!ArasHelper.IsNullOrEmpty(lineStr))
            {
                ShowInformation(lineStr);
            }

            var descriptionStr = resultItem.getAttribute("Description", "");
            if (!ArasHelper.IsNullOrEmpty(descriptionStr))
            {
                ResponseFunction.AppendElement("Description_0", descriptionStr);
            }

            var nomenclatureStr = resultItem.getAttribute("Nomenclature", "");
            if (!ArasHelper.IsNullOrEmpty(nomenclatureStr))
            {
                ResponseFunction.AppendElement("Nomenclature_0", nomenclatureStr);

                var useNomenclatureAsNameStr = resultItem.getAttribute("UseNomenclatureForInstanceName", "");
                if (!ArasHelper.IsNullOrEmpty(useNomenclatureAsNameStr))
                {
                    ResponseFunction.AppendElement("UseNomenclatureForInstanceName_0", useNomenclatureAsNameStr);
                }
            }

            var infoStr = resultItem.getAttribute("Info", "");
            if (!ArasHelper.IsNullOrEmpty(infoStr))
            {
                ResponseFunction.AppendElement("Info_0", infoStr);
            }

            ResponseFunction.AppendElement("Count", "1");
        }

        return ResponseFunction;
    }


    /// <summary>
    /// Copies each &lt;a name="X"&gt;value&lt;/a&gt; child of InputXElem onto the item as attribute
    /// X. It then gathers the &lt;cadProperties&gt;&lt;a&gt; children into a separate
    /// "cadProperties" item and attaches that item as a property item. Attribute names come from
    /// the 'name' attribute and values from the element text.
    /// </summary>
    private void CopyXmlAttributesToItem(ref Item OutputXItem, XmlElement InputXElem)
    {
        var attributeNodes = XmlQuery.FindChildElements(InputXElem, "a");
        if (attributeNodes != null && attributeNodes.Count > 0)
        {
            foreach (XmlElement attrNode in attributeNodes)
            {
                // setAttribute replaces an existing attribute, so a later <a> with a repeated name
                // overwrites the earlier value.
                OutputXItem.setAttribute(attrNode.GetAttribute("name"), attrNode.InnerText);
            }
        }

        var cadPropertyNodes = XmlQuery.FindChildElements(InputXElem, new List<string> { "cadProperties", "a" });
        if (cadPropertyNodes != null && cadPropertyNodes.Count > 0)
        {
            // The cadProperties item is created only when at least one such child exists, so an
            // element without CAD properties adds no cadProperties property.
            var propsItem = Innovator.newItem("cadProperties");
            foreach (XmlElement attrNode in cadPropertyNodes)
            {
                propsItem.setAttribute(attrNode.GetAttribute("name"), attrNode.InnerText);
            }

            OutputXItem.setPropertyItem("cadProperties", propsItem);
        }
    }
}
