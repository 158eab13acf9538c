/*
 * Base sync node that holds either the request XML element or an existing PDM node, plus the
 * shared user message list. Each constructor sets only one of the two, so the other stays null.
 * Both constructors pass the Innovator, the session info, the response element and the log to
 * BaseSynchNode.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;

namespace PwbServerAddin.PdmActions
{
    class NodeForSync : BaseSynchNode
    {
        protected XmlElement _RequestNodeXmlElement;
        protected PdmNode _PdmNode;
        /// <summary>
        /// Same list object the caller passed, so messages added here reach the caller.
        /// </summary>
        protected List<UserMessage> _UserMessages;

        /// <summary>
        /// Public constructor
        /// </summary>
        public NodeForSync(XmlElement RequestNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
            ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
             : base (InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
            this._RequestNodeXmlElement = RequestNodeXmlElement;
            this._UserMessages = UserMessages;
        }

        /// <summary>
        /// Public constructor
        /// </summary>
        public NodeForSync(PdmNode PdmNodeObj, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
            ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
             : base (InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
            this._PdmNode = PdmNodeObj;
            this._UserMessages = UserMessages;
        }

        /// <summary>
        /// Returns the request element; it is null for nodes built from a PdmNode.
        /// </summary>
        public XmlElement NodeXmlElement
        {
            get
            {
                return _RequestNodeXmlElement;
            }
        }
    }
}
