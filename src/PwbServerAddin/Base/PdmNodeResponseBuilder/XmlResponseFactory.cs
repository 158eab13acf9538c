/*
 * Turns PDM nodes into XML elements for a response: each call stores the node, chooses a response
 * builder by the node's kind and instance data, and appends the builder's elements to the caller's
 * element. The current node, the additional info attributes and the latest-generation flag live in
 * fields that some GetXmlElement overloads overwrite, and a value set by one call stays in force
 * for the next call on the same instance.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base.Exceptions;
using System.Collections.Generic;
using System.Xml;


namespace PwbServerAddin.Base.PdmNodeResponseBuilder {
  class XmlResponseFactory {

    private Innovator _InnovatorObj;
    private PdmNode _PdmNodeObj;
    private PdmSessionInfo _PdmSessionInfoObj;
    private IDictionary<string, string> _AdditionalPwbInfoAttrs;
    private bool _GetLatestItemGeneration;
    private TempFileWriter _Log;
    private XmlDocument _XmlDoc;


    /// <summary>
    /// Defaults to no additional info attributes and to fetching the latest item generation.
    /// </summary>
    public XmlResponseFactory(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log, XmlDocument XmlDoc)
      : this(InnovatorObj, PdmSessionInfoObj, null, true, Log, XmlDoc) { }

    public XmlResponseFactory(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, IDictionary<string, string> AdditionalPwbInfoAttrs,
                                            bool GetLatestItemGeneration, TempFileWriter Log, XmlDocument XmlDoc) {
      _InnovatorObj = InnovatorObj;
      _PdmSessionInfoObj = PdmSessionInfoObj;
      _AdditionalPwbInfoAttrs = AdditionalPwbInfoAttrs;
      _GetLatestItemGeneration = GetLatestItemGeneration;
      _Log = Log;
      _XmlDoc = XmlDoc;

    }

    private IList<XmlElement> BuildXmlResponse (bool IgnoreInstanceReload) {

      AbstractResponseBuilder ResponseBuilderObj = GetAppropriateResponseBuilderObject(IgnoreInstanceReload);

      return ResponseBuilderObj.GetResponse();;
    }

    /// <summary>
    /// Relations are reloaded first, then the choice is: separate per-instance relations enabled
    /// for the main class, at least one instance relation and IgnoreMultipleInstances false give
    /// IndividualInstRelationResponseBuilder; other relations with instances give
    /// InstanceRelationResponseBuilder; relations without instances give RelationResponseBuilder;
    /// anything that is not a PdmRelation gives ObjectReponseBuilder.
    /// </summary>
    private AbstractResponseBuilder GetAppropriateResponseBuilderObject(bool IgnoreInstanceReload ) {
      AbstractResponseBuilder ResponseObj = null;

      PdmRelation RelationObj = _PdmNodeObj as PdmRelation;
      if (RelationObj != null) {

        // Reloading before the counts are read means the choice below sees the refreshed
        // InstanceRelationDict.
        RelationObj.ReloadInstanceList(IgnoreInstanceReload);

        _Log.WriteLine("XmlResponseFactory.GetAppropriateResponseBuilderObject -> relation class:'" + RelationObj.GetPdmMainClass() 
          + "' / '" + _PdmSessionInfoObj.UseSeparateRelationsForInstances(RelationObj.GetPdmMainClass()).ToString()
          + "' / '" + RelationObj.InstanceRelationDict.Count.ToString() + "' / '"
          + _PdmNodeObj.IgnoreMultipleInstances.ToString() + "'", true);
        if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(RelationObj.GetPdmMainClass())
            && RelationObj.InstanceRelationDict.Count > 0 && !_PdmNodeObj.IgnoreMultipleInstances) {
          ResponseObj = new IndividualInstRelationResponseBuilder(_InnovatorObj, _PdmNodeObj, _AdditionalPwbInfoAttrs,
                                            _PdmSessionInfoObj, _GetLatestItemGeneration, _XmlDoc);
        }
        else if (RelationObj.InstanceRelationDict.Count > 0) {
          ResponseObj = new InstanceRelationResponseBuilder(_InnovatorObj, _PdmNodeObj, _AdditionalPwbInfoAttrs,
                                            _PdmSessionInfoObj, _GetLatestItemGeneration, _XmlDoc);
        }
        else {
          ResponseObj = new RelationResponseBuilder(_InnovatorObj, _PdmNodeObj, _AdditionalPwbInfoAttrs,
                                            _PdmSessionInfoObj, _GetLatestItemGeneration, _XmlDoc);
        }
      }
      else {
        ResponseObj = new ObjectReponseBuilder(_InnovatorObj, _PdmNodeObj, _AdditionalPwbInfoAttrs,
                                            _PdmSessionInfoObj, _GetLatestItemGeneration, _XmlDoc);
      }

      // Every builder gets the factory's log before GetResponse is called.
      ResponseObj.SetLog(_Log);
      
      return ResponseObj;
    }



    /// <summary>
    /// The bool here is the latest-generation flag, while in the PdmNode list overload the same
    /// position means IgnoreInstanceReload; it is stored before the loop and stays set for later
    /// calls.
    /// </summary>
    public void GetXmlElement (IList<PdmObject> PdmObjList, bool GetLatestItemGeneration, ref XmlElement ResponseXmlElement) {
      _GetLatestItemGeneration = GetLatestItemGeneration;

      foreach (PdmObject ItemObj in PdmObjList) {
        GetXmlElement(ItemObj, GetLatestItemGeneration, ref ResponseXmlElement);
      }
    }
    public void GetXmlElement (IList<PdmNode> PdmNodeList, bool IgnoreInstanceReload, ref XmlElement ResponseXmlElement) {

      foreach (PdmNode NodeObj in PdmNodeList) {
        GetXmlElement(NodeObj, IgnoreInstanceReload, ref ResponseXmlElement);
      }
    }

    public void GetXmlElement (PdmObject PdmObjNodeObj, bool GetLatestItemGeneration, ref XmlElement ResponseXmlElement) {
      _GetLatestItemGeneration = GetLatestItemGeneration;
      // The cast routes to the two-argument PdmNode overload, which builds with
      // IgnoreInstanceReload true.
      GetXmlElement((PdmNode)PdmObjNodeObj, ref  ResponseXmlElement);
    }

    public void GetXmlElement(PdmNode PdmNodeObj, IDictionary<string, string> AdditionalPwbInfoAttrs, ref XmlElement ResponseXmlElement) {
      // Stores the additional attributes for this and all later calls on this instance.
      _AdditionalPwbInfoAttrs = AdditionalPwbInfoAttrs;
      GetXmlElement(PdmNodeObj, ref ResponseXmlElement);
    }

    public void GetXmlElement (PdmNode PdmNodeObj,  ref XmlElement ResponseXmlElement) {
      GetXmlElement(PdmNodeObj, true, ref ResponseXmlElement);
    }
    public void GetXmlElement(PdmNode PdmNodeObj, bool IgnoreInstanceReload, ref XmlElement ResponseXmlElement) {

      _PdmNodeObj = PdmNodeObj;

      IList<XmlElement> PdmNodeXmlElementList = BuildXmlResponse(IgnoreInstanceReload);
      // Elements are appended in the order the builder returned them, after any children
      // ResponseXmlElement already has.
      foreach (XmlElement XmlElem in PdmNodeXmlElementList) {
        ResponseXmlElement.AppendChild(XmlElem);
      }

    }


  }
}
