/*
 * Picks a ResponseBuilder subclass for each PDM node and appends the elements it builds under a
 * given parent element. The factory keeps the current node, response options and detail flag in
 * fields. The Append methods set these fields and then reach AppendNodeElements, which stores the
 * node and runs the chosen builder. Values set by one call therefore remain for later calls on the
 * same factory.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbArasCommon;

namespace PdmActions
{
	// chooses the matching response builder for a PDM node and appends its output
	internal class XmlResponseFactory
	{
		private Innovator innovator;
		private PdmNodeBase pdmNode;
		private PdmSessionInfo sessionInfo;
		private IDictionary<string, string> responseOptions;
		private bool includeDetails;
		private TempFileWriter tempFileWriter;
		private XmlDocument document;

		// constructor
		public XmlResponseFactory(Innovator Inn, PdmSessionInfo SessionInfo, TempFileWriter Writer, XmlDocument XmlDoc) : this(Inn, SessionInfo, null, true, Writer, XmlDoc)
		{
		}

		// constructor
		public XmlResponseFactory(Innovator Inn, PdmSessionInfo SessionInfo, IDictionary<string, string> ResponseOptions, bool IncludeDetails, TempFileWriter Writer, XmlDocument XmlDoc)
		{
			innovator = Inn;
			sessionInfo = SessionInfo;
			responseOptions = ResponseOptions;
			includeDetails = IncludeDetails;
			tempFileWriter = Writer;
			document = XmlDoc;
		}

		private IList<XmlElement> BuildResponseElements(bool Detailed)
		{
			return this.GetAppropriateResponseBuilder(Detailed).Build();
		}

		private ResponseBuilder GetAppropriateResponseBuilder(bool Detailed)
		{
			ResponseBuilder builder = null;
			PdmRelation relationObj = pdmNode as PdmRelation;
			if (relationObj != null)
			{
				relationObj.DescribeDetailed(Detailed);
				tempFileWriter.WriteLine("XmlResponseFactory.GetAppropriateResponseBuilderObject -> relation class:'" + relationObj.GetClassName() + "' / '" + sessionInfo.IsUseSeparateRelationsForInstances(relationObj.GetClassName()).ToString() + "' / '" + relationObj.IsLockedByUser2().Count.ToString() + "' / '" + pdmNode.GetReadOnly().ToString() + "'", true);
				// A relation with instances goes to the individual-instance builder only when the
				// session uses separate relations for its class and the node is not read-only;
				// otherwise it goes to the multi-instance builder. A relation with no instances
				// gets the plain relation builder, and any non-relation node gets the object
				// builder.
				if (sessionInfo.IsUseSeparateRelationsForInstances(relationObj.GetClassName()) && relationObj.IsLockedByUser2().Count > 0 && !pdmNode.GetReadOnly())
				{
					builder = new IndividualInstanceRelationResponseBuilder(innovator, pdmNode, responseOptions, sessionInfo, includeDetails, document);
				}
				else if (relationObj.IsLockedByUser2().Count > 0)
				{
					builder = new InstanceRelationResponseBuilder(innovator, pdmNode, responseOptions, sessionInfo, includeDetails, document);
				}
				else
				{
					builder = new RelationResponseBuilder(innovator, pdmNode, responseOptions, sessionInfo, includeDetails, document);
				}
			}
			else
			{
				builder = new PdmObjectResponseBuilder(innovator, pdmNode, responseOptions, sessionInfo, includeDetails, document);
			}
			// Each builder receives the factory's writer, which the chosen builders use for
			// logging.
			builder.SetTempFileWriter(tempFileWriter);
			return builder;
		}

		public void AppendItems(IList<PdmObject2> PdmObjects, bool IncludeDetails, ref XmlElement ParentElem)
		{
			// This overload stores its flag in includeDetails for the builder's constructor; the
			// PdmNodeBase overload instead passes its flag to DescribeDetailed and leaves
			// includeDetails unchanged.
			includeDetails = IncludeDetails;
			foreach (PdmObject2 pdmObject in PdmObjects)
			{
				this.AppendItem(pdmObject, IncludeDetails, ref ParentElem);
			}
		}

		public void AppendItems(IList<PdmNodeBase> PdmNodes, bool Detailed, ref XmlElement ParentElem)
		{
			foreach (PdmNodeBase node in PdmNodes)
			{
				this.AppendNodeElements(node, Detailed, ref ParentElem);
			}
		}

		public void AppendItem(PdmObject2 PdmObject, bool IncludeDetails, ref XmlElement ParentElem)
		{
			includeDetails = IncludeDetails;
			this.AppendNode(PdmObject, ref ParentElem);
		}

		public void AppendNodeWithOptions(PdmNodeBase Node, IDictionary<string, string> ResponseOptions, ref XmlElement ParentElem)
		{
			responseOptions = ResponseOptions;
			this.AppendNode(Node, ref ParentElem);
		}

		public void AppendNode(PdmNodeBase Node, ref XmlElement ParentElem)
		{
			// Always requests the detailed relation description.
			this.AppendNodeElements(Node, true, ref ParentElem);
		}

		public void AppendNodeElements(PdmNodeBase Node, bool Detailed, ref XmlElement ParentElem)
		{
			pdmNode = Node;
			foreach (XmlElement element in this.BuildResponseElements(Detailed))
			{
				ParentElem.AppendChild(element);
			}
		}
	}
}
