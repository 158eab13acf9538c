/*
 * Builds, from one XML element, the set of mapping objects that describe a node to be
 * synchronised. The constructor looks for optional child elements by fixed names and wraps each
 * one it finds in the matching Mappings type. Every wrapper gets the same session, input element,
 * message list and log writer. Children that are absent leave their field null.
 */
#region

using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

#endregion

namespace PdmActions;

internal class PdmNodeSet : CadSync.SyncNodeBase
{
    protected XmlElement NodeElement;
    protected Mappings.PsnNodeForSync PsnNode;
    protected Mappings.DrawingNode DrwNode;
    protected Mappings.PsnNodeForSync InfoPsnNode;
    protected Mappings.PdmNodeForSync PartPdmNodeForSync;
    protected Mappings.PdmNodeForSync FilePdmNodeForSync;
    protected Mappings.PdmNodeForSync ExtraPdmNode;

    protected Mappings.PsnInstanceInfo PsnInstanceInformation;

    protected Mappings.PdmNodeForSync StructRelPdmNodeForSync;
    /// <summary>
    /// Assigned from preActionItems before any wrapper is built, so it holds the list the caller
    /// passed in.
    /// </summary>
    protected List<TypedMessage> Entries;


    public PdmNodeSet(Innovator innovator, CadSync.PdmSessionInfo requestObj, XmlElement callingMethodElem,
        ref List<TypedMessage> preActionItems, ref XmlElement inputElem,
        ref PwbArasCommon.TempFileWriter logFile)
        : base(innovator, requestObj, ref inputElem, ref logFile)
    {
        XmlUtils handler = new XmlUtils();
        Entries = preActionItems;
        NodeElement = callingMethodElem;

        // Each lookup returns null when the named child is missing; apart from the pdmClass test
        // below, that is the only condition that skips a wrapper.
        var partPdmNode = handler.FindFirstChild(NodeElement, "psnNode");
        if (partPdmNode != null)
        {
            PsnNode = new Mappings.PsnNodeForSync(partPdmNode, innovator, requestObj,
                ref inputElem,
                ref preActionItems, ref logFile);
        }

        var docNode = handler.FindFirstChild(NodeElement, "drwNode");
        if (docNode != null)
        {
            DrwNode = new Mappings.DrawingNode(docNode, innovator, requestObj,
                ref inputElem,
                ref preActionItems, ref logFile);
        }

        // psnNode and infoPsnNode both produce PsnNodeForSync objects and differ only in which
        // child element they read.
        var partNode = handler.FindFirstChild(NodeElement, "infoPsnNode");
        if (partNode != null)
        {
            InfoPsnNode = new Mappings.PsnNodeForSync(partNode, innovator, requestObj,
                ref inputElem,
                ref preActionItems, ref logFile);
        }

        var partPdmNodeForSync = handler.FindFirstChild(NodeElement, "partPdmNodeForSync");
        if (partPdmNodeForSync != null)
        {
            // XmlElement.GetAttribute returns an empty string for a missing attribute, so only a
            // pdmClass of exactly "-" leaves PartPdmNodeForSync null; a missing pdmClass still
            // builds it.
            var pdmClass = partPdmNodeForSync.GetAttribute("pdmClass");
            if (pdmClass != null)
            {
                if (pdmClass.CompareTo("-") != 0)
                {
                    PartPdmNodeForSync = new Mappings.PdmNodeForSync(partPdmNodeForSync, innovator,
                        requestObj, ref inputElem,
                        ref preActionItems,
                        ref logFile);
                }
            }
        }

        // The file, instance-information and structure-relation wrappers are built without any
        // such check whenever their element is present.
        var filePdmNodeForSync = handler.FindFirstChild(NodeElement, "filePdmNodeForSync");
        if (filePdmNodeForSync != null)
        {
            FilePdmNodeForSync = new Mappings.PdmNodeForSync(filePdmNodeForSync, innovator, requestObj,
                ref inputElem, ref preActionItems,
                ref logFile);
        }

        var bomRelPdmNodeForSync = handler.FindFirstChild(NodeElement, "psnInstanceInformation");
        if (bomRelPdmNodeForSync != null)
        {
            PsnInstanceInformation = new Mappings.PsnInstanceInfo(bomRelPdmNodeForSync, innovator, requestObj,
                ref inputElem,
                ref preActionItems,
                ref logFile);
        }

        var structRelPdmNodeForSync = handler.FindFirstChild(NodeElement, "structRelPdmNodeForSync");
        if (structRelPdmNodeForSync != null)
        {
            StructRelPdmNodeForSync = new Mappings.PdmNodeForSync(structRelPdmNodeForSync, innovator,
                requestObj, ref inputElem,
                ref preActionItems,
                ref logFile);
        }
    }
}
