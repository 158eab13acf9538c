using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
    /// <summary>
    /// An abstract base class used to handle node-specific Aras item
    ///   creation duties
    /// </summary>
    class PdmFileNode : CadSync.SyncNodeBase
    {
        /// <summary>
        /// Despite its name, this holds the part node passed to the first constructor and not the
        /// whole data set.
        /// </summary>
        protected XmlElement rootElement;
        protected PdmNodeBase itemWrapper;
        protected List<TypedMessage> messages;
        /// <summary>
        /// Constructor setting the class fields to the input parameters
        /// </summary>
        /// <param name="partNode">the node corresponding to the part</param>
        /// <param name="conn">the Aras Innovator information object</param>
        /// <param name="args">the general method information object</param>
        /// <param name="rootElement">the entire XML data set so far</param>
        /// <param name="stdPsnMess">error and information messages collected</param>
        public PdmFileNode(
            XmlElement partNode,
            Innovator conn,
            PdmSessionInfo args,
            ref XmlElement rootElement,
            ref List<TypedMessage> stdPsnMess,
            ref TempFileWriter tr) :
          base(conn, args, ref rootElement, ref tr)
        {
            // The part node is stored, not the rootElement argument; that argument only goes to
            // the base class.
            this.rootElement = partNode;
            messages = stdPsnMess;
        }
        /// <summary>
        /// Constructor setting the class fields to the input parameters
        /// </summary>
        /// <param name="gePsn">the general psn data under test</param>
        /// <param name="conn">the Aras Innovator information object</param>
        /// <param name="args">the general method information object</param>
        /// <param name="rootElement">the entire XML data set so far</param>
        /// <param name="stdPsnMess">error and information messages collected</param>
        public PdmFileNode(PdmNodeBase gePsn,
            Innovator conn,
            PdmSessionInfo args,
            ref XmlElement rootElement,
            ref List<TypedMessage> stdPsnMess,
            ref TempFileWriter tr) :
          base(conn, args, ref rootElement, ref tr)
        {
            // This overload stores no part node, so RootElement stays null for instances made
            // through it.
            messages = stdPsnMess;
        }
        /// <summary>
        /// Gets the node associated with the part number.
        /// </summary>
        public XmlElement RootElement
        {
            get
            {
                // Null when the instance was built with the PdmNodeBase constructor.
                return rootElement;
            }
        }
    }
}
