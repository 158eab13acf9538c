/*
 * Collects pending attribute changes per item id and turns customSyncInfo XML into BomInstance
 * objects. UpdateObjSet keeps one ObjectUpdateInfo per id in the caller's dictionary, so repeated
 * calls for the same item merge their attributes. GetCustomSyncInfoList walks the customSyncInfos
 * elements to build the list and report a message type.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
    class AttributeUpdater
    {
        public void UpdateObjSet(Item ItemObj, string AttrName, string AttrVal,
            ref IDictionary<string, ObjectUpdateInfo> ObjsToBeUpdated, bool CreateNewVersion)
        {
            var ArasUtil = new ArasUtilities();
            ArasUtil.RequireNotNull(ItemObj, "Parameter ItemObj is null.");
            ArasUtil.RequireNotNull(AttrName, "Parameter AttrName is null.");

            string ItemId = ItemObj.getID();
            ArasUtil.RequireNotNull(ItemId, "Id cannot be null.");

            ObjectUpdateInfo TmpObj;
            // An existing entry is reused, so two calls for one id add both attributes to the same
            // ObjectUpdateInfo.
            if (ObjsToBeUpdated.ContainsKey(ItemId))
            {
                TmpObj = ObjsToBeUpdated[ItemId];
            }
            else
            {
                TmpObj = new ObjectUpdateInfo(ItemObj);
                ObjsToBeUpdated.Add(ItemId, TmpObj);
            }

            TmpObj.AddAttribute(AttrName, AttrVal);
            // The flag is overwritten on every call, so the last call for an id decides whether a
            // new version is made.
            TmpObj.CreateNewVersion = CreateNewVersion;
        }

        public List<BomInstance> GetCustomSyncInfoList(PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log,
               XmlElement ContainingXmlElement, out string MessageTypeStr)
        {
            List<BomInstance> CustomSyncInfoDataList = new List<BomInstance>();
            var Util = new XmlUtils();

            // Check, if update should be performed if CustomSyncInfo was returned
            var CustomSyncInfoList = Util.FindChildElements(ContainingXmlElement, "customSyncInfos");

            MessageTypeStr = "";

            foreach (XmlElement _CustomSyncInfo in CustomSyncInfoList)
            {
                // MessageTypeStr takes the first non-empty msgType; a customSyncInfos element
                // without that attribute yields "" and the next element is tried.
                if (MessageTypeStr == "")
                {
                    MessageTypeStr = _CustomSyncInfo.GetAttribute("msgType");
                }

                IList<XmlElement> ActionList = Util.FindChildElements(_CustomSyncInfo, "customSyncInfo");
                // Each customSyncInfo child becomes one BomInstance; with no matching elements the
                // method returns an empty list and MessageTypeStr stays "".
                if (ActionList.Count > 0)
                {
                    foreach (XmlElement _Action in ActionList)
                    {
                        BomInstance _CustomSyncInfoData = new BomInstance(Log, PdmSessionInfoObj, _Action);
                        CustomSyncInfoDataList.Add(_CustomSyncInfoData);
                    }
                }
            }
            return CustomSyncInfoDataList;
        }
    }
}
