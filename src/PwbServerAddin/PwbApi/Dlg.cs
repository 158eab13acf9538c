/*
 * Builds the XML text of a server-driven dialog step by step in one string. The constructor opens
 * a <dialog> element from the key, class and form entries of the general dialog info. BeginDialog
 * optionally adds title data and opens a <form> bound to the calling method's action, and the
 * widget, value and control-setting methods then append their fragments. EndDialog closes the form
 * and the dialog before ToXml hands out the string. Nothing checks this order, and the nested
 * entry classes render the <value> items of a widget's value list.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.IOM;
using PwbServerAddin.Base;
using static PwbServerAddin.PwbApi.GeneralDlgInfo;

#endregion

namespace PwbServerAddin.PwbApi;

public class Dlg
{
    /// <summary>
    /// Every builder method appends to this string, so the order of calls is the order of elements
    /// in the output.
    /// </summary>
    private string dialogXml;
    private readonly PwbServerApi serverApi;
    private readonly IDictionary<string, string> generalDialogInfo;
    private readonly string keyAttrName = "key";
    private readonly string classAttrName = "class";
    private readonly string formAttrName = "form";
    private readonly string changedAttrName = "changedAttr";
    private readonly string newAttrValName = "newAttrVal";
    private readonly string actionAttrName = "action";
    private readonly string actionDataAttrName = "actionData";
    /// <summary>
    /// Default to empty dictionaries; when the caller gives dictionaries, the constructor stores
    /// those same objects in their place.
    /// </summary>
    private readonly IDictionary<string, string> inputDialogValues = new Dictionary<string, string>();
    private readonly IDictionary<string, string> inputDialogTypes = new Dictionary<string, string>();

    public Dlg(PwbServerApi PwbServerApiObj,
        IDictionary<string, string> GeneralDialogInfoDict,
        IDictionary<string, string> InputDialogValueDict = null,
        IDictionary<string, string> InputDialogTypeDict = null,
        string DlgCtxStr = "")
    {
        serverApi = PwbServerApiObj;
        generalDialogInfo = GeneralDialogInfoDict;

        dialogXml = "<dialog ";
        // Indexing needs the key, class and form entries to be present; their values are placed
        // between single quotes as they stand.
        dialogXml = dialogXml + keyAttrName + "='" + generalDialogInfo[keyAttrName] + "' ";
        dialogXml = dialogXml + classAttrName + "='" + generalDialogInfo[classAttrName] + "' ";
        dialogXml = dialogXml + formAttrName + "='" + generalDialogInfo[formAttrName] + "' ";

        // The context attribute is written only for a non-empty context whose text is not the name
        // of DlgContext.Invalid.
        if (!string.IsNullOrEmpty(DlgCtxStr))
        {
            if (DlgCtxStr != DlgContext.Invalid.ToString())
            {
                dialogXml = dialogXml + CtxDynDlgServerStr + "='" + DlgCtxStr + "' ";
            }
        }

        dialogXml = dialogXml + ">";

        if (InputDialogValueDict != null)
        {
            inputDialogValues = InputDialogValueDict;
        }

        if (InputDialogTypeDict != null)
        {
            inputDialogTypes = InputDialogTypeDict;
        }
    }


    /// <summary>
    /// These properties read the general dialog info and return an empty string for a missing entry
    /// instead of failing.
    /// </summary>
    public string Key => GetGeneralInfoValue(keyAttrName);

    public string Class => GetGeneralInfoValue(classAttrName);

    public string Form => GetGeneralInfoValue(formAttrName);

    public string ChangedAttribute => GetGeneralInfoValue(changedAttrName);

    public string NewAttributeValue => GetGeneralInfoValue(newAttrValName);

    public CorrespondingPartAction Action
    {
        get
        {
            // A missing, empty or unrecognised action string gives
            // CorrespondingPartAction.Invalid.
            if (!Enum.TryParse(GetGeneralInfoValue(actionAttrName), out CorrespondingPartAction action))
            {
                action = CorrespondingPartAction.Invalid;
            }

            return action;
        }
    }

    public string ActionData => GetGeneralInfoValue(actionDataAttrName);

    public IDictionary<string, string> InputValueDict => inputDialogValues;

    public IDictionary<string, string> InputTypeDict => inputDialogTypes;


    public void BeginDialog()
    {
        AppendFormStart();
    }

    /// <summary>
    /// The title goes into a &lt;data&gt; block ahead of the &lt;form&gt; element, inserted as
    /// given; the list overload writes one &lt;v&gt; item per string.
    /// </summary>
    public void BeginDialog(string title)
    {
        dialogXml += "<data><o type=\"GenericObject\" ><a name=\"Title\" >" + title + "</a></o></data>";

        AppendFormStart();
    }

    public void BeginDialog(List<string> titleStrList)
    {
        var sb = new StringBuilder();
        sb.Append("<data><o type=\"GenericObject\" >");
        sb.Append("<a name=\"Title\" type=\"GenericSimpleList\" >");
        foreach (var titleStr in titleStrList)
        {
            sb.Append("<v>" + titleStr + "</v>");
        }

        sb.Append("</a></o></data>");

        dialogXml += sb.ToString();

        AppendFormStart();
    }

    private void AppendFormStart()
    {
        // The form's serverMethodForUpdate attribute is set to the action of the item returned by
        // GetCallingMethod.
        var action = serverApi.GetCallingMethod().getAction();

        dialogXml = dialogXml + "<form name=\"" + generalDialogInfo[formAttrName] + "\" serverMethodForUpdate=\"" + action +
            "\" containsLists=\"formAttribute\">";
    }

    public void AddDlgAttrWidget(IDictionary<string, string> xmlAttrs, List<ListValueEntry> values = null)
    {
        var sb = new StringBuilder("");
        sb.Append("<formAttribute ");

        var dataSourceName = string.Empty;
        // With a value list and no dataSource entry, a data source named after the widget is added
        // to the caller's own dictionary, e.g. name "Size" gives "SizeDataSource". This case needs
        // a "name" entry.
        if (values != null)
        {
            if (!xmlAttrs.ContainsKey("dataSource"))
            {
                dataSourceName = xmlAttrs["name"] + "DataSource";
                xmlAttrs.Add("dataSource", dataSourceName);
            }
            else
            {
                dataSourceName = xmlAttrs["dataSource"];
            }
        }


        // Attributes are written in the dictionary's enumeration order, with values placed as they
        // stand.
        foreach (var entry in xmlAttrs)
        {
            sb.Append(entry.Key + "=\"" + entry.Value + "\" ");
        }

        // Without values the widget is self-closing; with values its data source is nested inside
        // the formAttribute element.
        if (values == null)
        {
            sb.Append(" />");
        }
        else
        {
            sb.Append(" >");
            AppendDataSource(dataSourceName, values, ref sb);
            sb.Append("</formAttribute>");
        }

        dialogXml += sb.ToString();
    }

    public void AddActionDlgAttrWidget(IDictionary<string, string> xmlAttrs, List<ActionListValueEntry> actionValues)
    {
        var sb = new StringBuilder("");
        sb.Append("<formAttribute ");
        foreach (var entry in xmlAttrs)
        {
            sb.Append(entry.Key + "=\"" + entry.Value + "\" ");
        }

        if (actionValues == null)
        {
            sb.Append(" />");
        }
        else
        {
            sb.Append(" >");


            // This check runs only when action values are given. The data source name prefers
            // dataSource, otherwise takes name unchanged without the "DataSource" suffix, and
            // nothing is added to xmlAttrs.
            if (!xmlAttrs.ContainsKey("dataSource") && !xmlAttrs.ContainsKey("name"))
            {
                throw new PwbArasCommon.PwbException(
                    "PwbServerApi.AddDlgAttrWidget -> XML attribute 'dataSource' or 'name' needed !", "");
            }

            var dataSourceName = xmlAttrs.ContainsKey("dataSource") ? xmlAttrs["dataSource"] : xmlAttrs["name"];
            AppendDataSource(dataSourceName, actionValues, ref sb);
            sb.Append("</formAttribute>");
        }

        dialogXml += sb.ToString();
    }

    /// <summary>
    /// The values are escaped once, by BuildObjectXml as it writes them; the input dictionaries
    /// are left as they are.
    /// </summary>
    public void AddAttributeValues(IDictionary<string, string> StringAttrValues,
        IDictionary<string, List<string>> StringListAttrValues)
    {
        var converter = new PdmActions.XmlUtils();
        converter.BuildObjectXml("dlgValues", StringAttrValues, StringListAttrValues, ref dialogXml);
    }

    public void AddControlSettings(Dictionary<ControlSetting, string> ControlSettings)
    {
        IDictionary<string, string> tmpCtrlSettDict = new Dictionary<string, string>();
        foreach (var kvp in ControlSettings)
        {
            // Each key becomes the enum member's name followed by "FromServer", so a member named
            // M is written as MFromServer under the ctrlValues object.
            tmpCtrlSettDict.Add(kvp.Key.ToString() + "FromServer", kvp.Value);
        }

        var converter = new PdmActions.XmlUtils();
        converter.BuildObjectXml("ctrlValues", tmpCtrlSettDict, null, ref dialogXml);
    }

    public void EndDialog()
    {
        // Closes both the <form> opened by BeginDialog and the <dialog> opened by the constructor.
        dialogXml = dialogXml + "</form></dialog>";
    }

    public string ToXml()
    {
        return dialogXml;
    }


    /// <summary>
    /// The two AppendDataSource overloads write the same ValueList wrapper and differ only in the
    /// entry type, whose ToXml renders each value.
    /// </summary>
    private void AppendDataSource(string IdStr, List<ListValueEntry> values, ref StringBuilder sb)
    {
        sb.Append("<dataSource name=\"" + IdStr + "\" type=\"ValueList\">");

        foreach (var entry in values)
        {
            sb.Append(entry.ToXml());
        }

        sb.Append("</dataSource>");
    }

    private void AppendDataSource(string IdStr, List<ActionListValueEntry> values, ref StringBuilder sb)
    {
        sb.Append("<dataSource name=\"" + IdStr + "\" type=\"ValueList\">");

        foreach (var entry in values)
        {
            sb.Append(entry.ToXml());
        }

        sb.Append("</dataSource>");
    }

    private string GetGeneralInfoValue(string name)
    {
        if (generalDialogInfo.ContainsKey(name))
        {
            return generalDialogInfo[name];
        }

        return "";
    }


    /// <summary>
    /// One entry of a value list; ToXml escapes Name and DisplayName for XML and leaves out
    /// displayName when it is empty.
    /// </summary>
    public class ListValueEntry
    {
        public ListValueEntry(string name, string displayName = "")
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; set; }
        public string DisplayName { get; set; }

        public virtual string ToXml()
        {
            var sb = new StringBuilder();
            sb.Append("<value name=\"" + System.Security.SecurityElement.Escape(Name) + "\"");
            if (!string.IsNullOrEmpty(DisplayName))
            {
                sb.Append(" displayName=\"" + System.Security.SecurityElement.Escape(DisplayName) + "\"");
            }

            sb.Append(" />");
            return sb.ToString();
        }
    }

    public class ActionListValueEntry : ListValueEntry
    {
        public ActionListValueEntry(string name, CorrespondingPartAction action, string actionData = "",
            string displayName = "") : base(name, displayName)
        {
            Action = action;
            ActionData = actionData;
        }

        public CorrespondingPartAction Action { get; set; }
        public string ActionData { get; set; }

        /// <summary>
        /// Adds actionFromServer with the name of the Action enum member, e.g. "Invalid", and adds
        /// actionDataFromServer only when ActionData is non-empty; both are escaped like the base
        /// fields.
        /// </summary>
        public override string ToXml()
        {
            var sb = new StringBuilder();
            sb.Append("<value name=\"" + System.Security.SecurityElement.Escape(Name) + "\"");
            if (!string.IsNullOrEmpty(DisplayName))
            {
                sb.Append(" displayName=\"" + System.Security.SecurityElement.Escape(DisplayName) + "\"");
            }

            if (!string.IsNullOrEmpty(Action.ToString()))
            {
                sb.Append(" actionFromServer=\"" + System.Security.SecurityElement.Escape(Action.ToString()) + "\"");
            }

            if (!string.IsNullOrEmpty(ActionData))
            {
                sb.Append(" actionDataFromServer=\"" + System.Security.SecurityElement.Escape(ActionData) + "\"");
            }

            sb.Append(" />");
            return sb.ToString();
        }
    }
}
