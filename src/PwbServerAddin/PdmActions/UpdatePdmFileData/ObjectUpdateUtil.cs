using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    class ObjectUpdateUtil
    {
        /// <summary>
        /// Collects attribute updates by item id, so several calls for one item go into a single
        /// ObjToBeUpdated. Adding the same attribute twice to an item throws. The CreateNewVersion
        /// value from the most recent call replaces any earlier one.
        /// </summary>
        public void UpdateObjSet(Item ItemObj, string AttrName, string AttrVal,
            ref IDictionary<string, ObjToBeUpdated> ObjsToBeUpdated, bool CreateNewVersion)
        {
            var ArasUtil = new ArasUtilBase();
            ArasUtil.CheckForNull(ItemObj, "Parameter ItemObj is null.");
            ArasUtil.CheckForNull(AttrName, "Parameter AttrName is null.");

            string ItemId = ItemObj.getID();
            ArasUtil.CheckForNull(ItemId, "Id cannot be null.");

            ObjToBeUpdated TmpObj;
            if (ObjsToBeUpdated.ContainsKey(ItemId))
            {
                TmpObj = ObjsToBeUpdated[ItemId];
            }
            else
            {
                TmpObj = new ObjToBeUpdated(ItemObj);
                ObjsToBeUpdated.Add(ItemId, TmpObj);
            }

            TmpObj.AddAttribute(AttrName, AttrVal);
            TmpObj.CreateNewVersion = CreateNewVersion;
        }

        /// <summary>
        /// Builds one CustomSyncInfoData for each customSyncInfo element, across all
        /// customSyncInfos containers. MessageTypeStr takes the first non-empty msgType found; it
        /// stays "" if there is none or if the list is empty.
        /// </summary>
        public List<CustomSyncInfoData> GetCustomSyncInfoList(PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log,
               XmlElement ContainingXmlElement, out string MessageTypeStr)
        {
            List<CustomSyncInfoData> CustomSyncInfoDataList = new List<CustomSyncInfoData>();
            var Util = new XmlUtil();

            // Check, if update should be performed if CustomSyncInfo was returned
            var CustomSyncInfoList = Util.GetChildXmlElements(ContainingXmlElement, "customSyncInfos");

            MessageTypeStr = "";

            foreach (XmlElement _CustomSyncInfo in CustomSyncInfoList)
            {
                if (MessageTypeStr == "")
                {
                    MessageTypeStr = _CustomSyncInfo.GetAttribute("msgType");
                }

                IList<XmlElement> ActionList = Util.GetChildXmlElements(_CustomSyncInfo, "customSyncInfo");
                if (ActionList.Count > 0)
                {
                    foreach (XmlElement _Action in ActionList)
                    {
                        CustomSyncInfoData _CustomSyncInfoData = new CustomSyncInfoData(Log, PdmSessionInfoObj, _Action);
                        CustomSyncInfoDataList.Add(_CustomSyncInfoData);
                    }
                }
            }
            return CustomSyncInfoDataList;
        }
    }
}
