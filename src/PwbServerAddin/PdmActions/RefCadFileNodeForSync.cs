/*
 * Pairs a CAD structure node with its corresponding PDM node and a list of design table managers,
 * and renders them as one reference-file element in the response. GetResponseXmlElement appends
 * the psn node's XML when present, then the PDM node retagged "filePdmObj", then each design table
 * manager retagged "designTableMgrForSync". If no manager list was supplied, a single manager
 * built with null inputs is created and kept. PdmKey and PdmNodePartNumber read through to the two
 * nodes.
 */
using System.Collections.Generic;
using System.Xml;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Implementation of a PDM node that corresponds to a CAD reference file.
    /// </summary>
    internal class RefCadFileNodeForSync
    {
        /// <summary>
        /// May be null. The response then omits the psn element, but PdmNodePartNumber would throw
        /// NullReferenceException.
        /// </summary>
        private PsnNodeForSync _PsnNode;
        private PdmNodeForSync _CorrespondingPdmNode;
        /// <summary>
        /// Stays null until AddDesignTableMgrs is called or GetResponseXmlElement fills in the
        /// default.
        /// </summary>
        private List<DesignTableMgrForSync> _DesignTableMgr;

        private XmlElement _ResponseFunctionXmlElement;
        private PdmSessionInfo _PdmSessionInfo;
        private List<UserMessage> _UserMessages;
        private TempFileWriter _Log;

        public RefCadFileNodeForSync(PsnNodeForSync PsnNode, PdmNodeForSync CorrespondingPdmNode, XmlElement ResponseFunctionXmlElement, List<UserMessage> UserMessages, TempFileWriter Log, PdmSessionInfo PdmSessionInfoObj)
        {
            _PsnNode = PsnNode;
            _CorrespondingPdmNode = CorrespondingPdmNode;

            _ResponseFunctionXmlElement = ResponseFunctionXmlElement;
            _PdmSessionInfo = PdmSessionInfoObj;
            _UserMessages = UserMessages;
            _Log = Log;
        }

        #region Properties
        /// <summary>
        /// A null key is treated as an internal error and throws instead of being returned.
        /// </summary>
        public string PdmKey
        {
            get
            {
                string retVal = _CorrespondingPdmNode.PdmKey;
                if (retVal == null)
                {
                    throw new PwbInternalSrvExc("RefCadFileNodeForSync.PdmKey -> PdmKey == null !");
                }
                return retVal;
            }
        }

        public string PdmNodePartNumber
        { get { return _PsnNode.CadPartNumber; } }
        #endregion Properties

        /// <summary>
        /// Stores the caller's list reference and replaces any earlier list. Passing null brings
        /// back the default manager on the next render.
        /// </summary>
        public void AddDesignTableMgrs(List<DesignTableMgrForSync> ListOfDesignTableManagers) {
            _DesignTableMgr = ListOfDesignTableManagers;
        }

        public XmlElement GetResponseXmlElement()
        {
            XmlElement RefFileNodeXmlElement = _ResponseFunctionXmlElement.OwnerDocument.CreateElement(_PdmSessionInfo.GetRefFileNodeAttr());

            if (_PsnNode != null)
            {
                XmlElement PsnNodeXmlElement = _PsnNode.GetResponseXmlElement();
                RefFileNodeXmlElement.AppendChild(PsnNodeXmlElement);
            }

            // This overwrites XmlTag on the shared PDM node object, which any other user of that
            // object will also see.
            _CorrespondingPdmNode.XmlTag = "filePdmObj";
            // Passes an empty string and a fresh empty relation dictionary, so no relations are
            // supplied for this element.
            XmlElement FilePdmNodeXmlElement = _CorrespondingPdmNode.GetResponseXmlElement("", new Dictionary<string, PdmRelation>());
            RefFileNodeXmlElement.AppendChild(FilePdmNodeXmlElement);

            // The default manager is created once and cached, so later calls reuse the same
            // instance.
            if (_DesignTableMgr == null) {
                var designTableManagerForSyncList = new List<DesignTableMgrForSync>();
                // The fields are passed by ref, so the manager's constructor is able to reassign
                // them on this object.
                designTableManagerForSyncList.Add(new DesignTableMgrForSync(null, null, _PdmSessionInfo, ref _ResponseFunctionXmlElement, ref _UserMessages, ref _Log));
                _DesignTableMgr = designTableManagerForSyncList;
            }

            foreach (DesignTableMgrForSync DesignTableMgrObj in _DesignTableMgr) {
                // The tag is set on every manager, including ones supplied through
                // AddDesignTableMgrs.
                DesignTableMgrObj.XmlTag = "designTableMgrForSync";
                XmlElement DesignTableMgrXmlElement = DesignTableMgrObj.GetResponseXmlElement();
                RefFileNodeXmlElement.AppendChild(DesignTableMgrXmlElement);
            }
            return RefFileNodeXmlElement;
        }
    }
}
