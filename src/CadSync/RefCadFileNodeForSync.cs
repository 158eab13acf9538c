/*
 * Builds the output XML element for one referenced CAD file during sync. The element has up to
 * three kinds of children: the PSN node's serialized data, the PDM node's XML and one element per
 * design-table manager. The constructor takes the PSN and PDM nodes, a prototype request element
 * whose owner document creates every new element, the session info that supplies the root element
 * name, and the shared message list and log writer. Call SetDesignTableMgrs before BuildXmlNode to
 * supply specific managers; otherwise BuildXmlNode installs a single default manager. PdmKey and
 * PdmKey2 expose the PDM object id and the PSN node's part number.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PdmActions;
using Mappings;

namespace CadSync
{
    internal class RefCadFileNodeForSync
    {
        #region Instance variables

        private PsnNodeForSync psnNode;               // the PsnNodeForSyncObj
        private PdmNodeForSync pdmNode;             // the PdmNodeForSyncObj
        private List<DesignTableMgrForSync> designTableMgrs;      // the DesignTableMgrForSyncObjs
        private XmlElement requestElement;            // a prototype element from the XML request node, used as a creation factory
        private PdmSessionInfo sessionInfo;  // the access methods and attr names
        private List<TypedMessage> messages;       // messages being collected for error messages
        private TempFileWriter logWriter;   // a log file writer

        #endregion

        #region .NET - constructors & destructors

        /// <summary>
        /// Stores the given references without copying them, so messages and the log writer are the
        /// caller's own instances and entries added later are visible to the caller.
        /// </summary>
        public RefCadFileNodeForSync(PsnNodeForSync structurePsnNodeForSyncObj, 
            PdmNodeForSync PDMObject, 
            XmlElement solidWorksToPwb_req, 
            List<TypedMessage> messages, 
            TempFileWriter pwbCmdTaskLogFileWriter,
            PdmSessionInfo solidWorksToPwb_access)
        {
            this.psnNode = structurePsnNodeForSyncObj;
            this.pdmNode = PDMObject;
            this.requestElement = solidWorksToPwb_req;
            this.sessionInfo = solidWorksToPwb_access;
            this.messages = messages;
            this.logWriter = pwbCmdTaskLogFileWriter;
        }

        #endregion


        /// <summary>
        /// Returns the PDM object id of the wrapped PDM node. A null id is treated as a build error
        /// and raises PwbResponseBuildException instead of being returned.
        /// </summary>
        public string PdmKey()
        {
            string pdmKey = this.pdmNode.PdmObjectId();
            if (pdmKey == null)
            {
                throw new PwbResponseBuildException("RefCadFileNodeForSync.PdmKey -> PdmKey == null !");
            }
            return pdmKey;
        }

        /// <summary>
        /// Returns the PSN node's part number, which PsnNodeForSync.RootElement reads from its
        /// cadPartNumber field.
        /// </summary>
        public string PdmKey2()
        {
            String Key = this.psnNode.RootElement();
            return Key;
        }

        /// <summary>
        /// Keeps the list by reference without copying it, so later changes the caller makes to it
        /// show up in BuildXmlNode.
        /// </summary>
        public void SetDesignTableMgrs(List<DesignTableMgrForSync> refCADFilesForSyncObjs)
        {
            this.designTableMgrs = refCADFilesForSyncObjs;
        }


        /// <summary>
        /// Builds the XML snippet that serializes all relevant data.
        /// </summary>
        /// <returns>a root element filled with element children</returns>
        public XmlElement BuildXmlNode()
        {
            // The root is created in the request's owner document so that every appended child
            // belongs to the same XmlDocument; appending a node from another document would throw.
            XmlElement outputXml = requestElement.OwnerDocument.CreateElement(sessionInfo.GetRefFileNodeAttr());
            XmlElement pwbArchiveXml;
            XmlElement psnNodeXml;

            // 1. MainNode:
            {
                // 1.1. Make model attributes/properties for output XML:
                if (psnNode != null)
                {
                    // Runs only when a PSN node is present, and its XML becomes the first child.
                    pwbArchiveXml = psnNode.BuildXmlNode();
                    outputXml.AppendChild(pwbArchiveXml);
                }


                // 1.2. Make Part attributes/
                //      properties for out XML:
                pdmNode.WriteLog("filePdmObj");
                // An empty string and a fresh empty relation dictionary are passed, so
                // CreatePdmXmlNode gets no relations from this object.
                psnNodeXml = pdmNode.CreatePdmXmlNode("", new Dictionary<string, PdmRelation>());
                outputXml.AppendChild(psnNodeXml);

                // When no list was set, a one-element list holding a manager built from null
                // arguments is stored in the field, so this call and every later call emit exactly
                // one design-table child. An empty list set through SetDesignTableMgrs yields no
                // design-table child at all.
                if (designTableMgrs == null)
                {
                    List<DesignTableMgrForSync> tmp = new List<DesignTableMgrForSync>();
                    // requestElement, messages and logWriter are passed by ref, so the manager can
                    // replace these fields of this object.
                    tmp.Add(new DesignTableMgrForSync(null, null, sessionInfo, ref requestElement, ref messages, ref logWriter));
                    designTableMgrs = tmp;
                }
                // Design-table children follow the PDM node's XML, in list order.
                foreach (DesignTableMgrForSync curRefCadFileForSyncObj in designTableMgrs)
                {
                    curRefCadFileForSyncObj.WriteLog("designTableMgrForSync");
                    psnNodeXml = curRefCadFileForSyncObj.GetContext();
                    outputXml.AppendChild(psnNodeXml);
                }
            }

            return outputXml;
        }
    }
}
