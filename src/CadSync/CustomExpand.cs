/*
 * Links each requested object to its newest CAD relationship. For every "o" child of the request,
 * it reads the object's key and class attributes, maps the class to its main class and loads the
 * item, which must exist. GetConfiguredPartCad then finds the item's Part CAD relationship whose
 * CAD has the highest generation. The item, that relationship and the object returned by the
 * relationship's Lock() are appended to the response element in that order. CustomExpandAction2
 * gives its request, response element, pending messages and log writer to a CustomExpander, runs
 * the expansion, and then processes pending messages before returning the response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;
using Mappings;
using PdmActions;

namespace CadSync
{
    internal class CustomExpander
    {
        /// <summary>
        /// Request element; each direct "o" child names one object to expand through its key and
        /// class attributes.
        /// </summary>
        private readonly XmlElement m_oIn;
        private readonly Innovator m_ArasConnection;
        private readonly PdmSessionInfo m_ConfigUtil;
        /// <summary>
        /// Response element that all nodes are appended to; it is passed by ref to every AppendNode
        /// call.
        /// </summary>
        private XmlElement m_oOut;
        /// <summary>
        /// Owner document of the response element, taken once in the constructor and given to each
        /// XmlResponseFactory.
        /// </summary>
        private readonly XmlDocument m_DocOut;
        private readonly List<TypedMessage> m_Params;
        private TempFileWriter m_writer;
        private readonly HashSet<PdmObject2> m_References;
        private readonly HashSet<PdmRelation> m_Relations;

        public CustomExpander(XmlElement oIn, Innovator ArasConnection, PdmSessionInfo ConfigUtil, ref XmlElement oOut, ref List<TypedMessage> Params, ref TempFileWriter writer)
        {
            this.m_oIn = oIn;
            this.m_ArasConnection = ArasConnection;
            this.m_ConfigUtil = ConfigUtil;
            this.m_oOut = oOut;
            this.m_DocOut = this.m_oOut.OwnerDocument;
            this.m_Params = Params;
            this.m_writer = writer;
            this.m_References = new HashSet<PdmObject2>();
            this.m_Relations = new HashSet<PdmRelation>();
        }

        /// <summary>
        /// Finds the Part CAD row whose source is the given id, using direct SQL. It sorts the rows
        /// by the related CAD's GENERATION in descending order and keeps the first row, so the
        /// newest generation wins. That row is then reloaded as a Part CAD item.
        /// </summary>
        public Item GetConfiguredPartCad(Innovator ArasConnection, string id)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine(" SELECT TOP 1 pcad.ID FROM [PART_CAD] pcad");
            sqlBuilder.AppendLine(" INNER JOIN [CAD] cad ON cad.ID = pcad.RELATED_ID");
            // Single quotes in the id are doubled so it stays one SQL string literal: a'b becomes
            // 'a''b'. A null id gives the empty literal ''.
            sqlBuilder.AppendLine(" WHERE pcad.SOURCE_ID = '" + id?.Replace("'", "''") + "'");
            sqlBuilder.AppendLine(" ORDER BY cad.GENERATION DESC");
            this.m_writer.WriteLine("CustomExpand.GetConfiguredPartCadRelation => SQL: " + sqlBuilder?.ToString(), true);
            Item cadRelation = ArasConnection.applySQL(sqlBuilder.ToString());
            ArasUtil config = new ArasUtil(m_ConfigUtil);
            // Only the ID is taken from the SQL result. The relationship is reloaded as a Part CAD
            // item by that ID, and RequireItem checks it with the given message.
            cadRelation = this.m_ArasConnection.getItemById("Part CAD", cadRelation.getID());
            config.RequireItem(cadRelation, "Object of type 'Part CAD' does not exist.", null);
            return cadRelation;
        }

        public void PerformExpansion()
        {
            PdmNodeUtil nameMapping = new PdmNodeUtil();
            XmlUtils utils = new XmlUtils();
            foreach (XmlElement objectElem in utils.FindChildElements(this.m_oIn, "o"))
            {
                // Key and class come from the object's "a" children, matched on their name
                // attribute against the session's configured key and class attribute names.
                string objId = utils.GetElementValue(objectElem, new List<string>{"a"}, "name", this.m_ConfigUtil.GetKeyAttribute());
                string objClass = utils.GetElementValue(objectElem, new List<string>{"a"}, "name", this.m_ConfigUtil.GetClassAttribute());
                m_writer.WriteLine("CustomExpand.PerformExpansion -> SourceObjectId:'" + objId + "', SourceObjectType:'" + objClass + "'", true);
                // The client's class name is mapped to its main class before the item lookup. The
                // same objId is then used to find the Part CAD relationship.
                string refType = nameMapping.GetMainClass(objClass);
                ArasUtil config = new ArasUtil(this.m_ConfigUtil);
                Item reference = this.m_ArasConnection.getItemById(refType, objId);
                config.RequireItem(reference, "Object of type '" + refType + "' does not exist.", null);
                PdmObject2 item = new PdmObject2(this.m_ArasConnection, this.m_ConfigUtil, ref reference, ref m_writer);
                Item cadRelation = GetConfiguredPartCad(this.m_ArasConnection, objId);
                PdmRelation relation = new PdmRelation(this.m_ArasConnection, this.m_ConfigUtil, cadRelation, true, ref m_writer, "*", "*");
                
                // A factory is built for each object against the shared response document. Nodes
                // go out in the order item, relationship, related object.
                XmlResponseFactory amlHandler = new XmlResponseFactory(this.m_ArasConnection, this.m_ConfigUtil, this.m_writer, this.m_DocOut);
                amlHandler.AppendNode(item, ref this.m_oOut);
                amlHandler.AppendNode(relation, ref this.m_oOut);
                
                // Lock() on the relationship returns the PdmObject2 that is appended last, after
                // the relationship itself.
                PdmObject2 related = relation.Lock();
                amlHandler.AppendNode(related, ref this.m_oOut);
            }
        }
    }
}

namespace PdmActions
{
    using CadSync;

    internal class CustomExpandAction2 : PdmAction
    {
        public CustomExpandAction2(Innovator innovator, XmlElement request, PdmSessionInfo sessionInfo, ref TempFileWriter writer)
            : base(innovator, request, sessionInfo, ref writer)
        {
        }

        /// <summary>
        /// Runs the expansion over the shared request and response element. It then lets the base
        /// class process the messages gathered in PendingMessages before returning the response.
        /// </summary>
        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("CustomExpand.PerformAction", true);
            CustomExpander customExpand = new CustomExpander(this.RequestElement, this.Innovator, this.GetSessionInfo2(), ref this.ResponseElement, ref this.PendingMessages, ref this.LogWriter);
            customExpand.PerformExpansion();
            base.ProcessPendingMessages();
            return this.ResponseFunction;
        }
    }
}
