/*
 * Reads one request element and builds the sync-node wrappers that a structure operation works on.
 * The constructor looks for seven child elements by fixed tag name and wraps each one it finds, so
 * any field whose element is absent stays null and derived code has to check it before use. Every
 * wrapper gets the same Innovator, session info, response element, user-message list and log,
 * passed by reference.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using System.Web;
using PwbServerAddin.Base;
using PwbArasCommon;


namespace PwbServerAddin.PdmActions
{
	internal class BaseStructurePsnNode : BaseSynchNode
	{
		/// <summary>
		/// Parent request element; each wrapper field below is built from one of its child
		/// elements, and it stays readable by subclasses after construction.
		/// </summary>
		protected XmlElement _RequestMainPsnNodeXmlElement;

		protected PsnNodeForSync _PsnNode;
		protected DrwNodeForSync _DrwNode;

		/// <summary>
		/// Built from the "infoPsnNode" child, with the same wrapper type as _PsnNode but from a
		/// separate element.
		/// </summary>
		protected PsnNodeForSync _InfoPsnNode;
		protected PdmNodeForSync _PartPdmNode;
		protected PdmNodeForSync _FilePdmNode;
		protected PdmNodeForSync _MainFilePdmNode;

		protected InstanceInfoNodeForSync _InstanceInfoNode;
		protected PdmNodeForSync _StructRelNode;

		/// <summary>
		/// Holds the caller's list, the same reference the wrappers receive, so messages added
		/// through any of them reach one shared list.
		/// </summary>
		protected List<UserMessage> _UserMessages;

		public BaseStructurePsnNode(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlElement RequestMainPsnNodeXmlElement, ref List<UserMessage> UserMessages, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log) : base(InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
		{
			XmlUtil xmlUtilObj = new XmlUtil();

			_UserMessages = UserMessages;

			_RequestMainPsnNodeXmlElement = RequestMainPsnNodeXmlElement;

			XmlElement psnNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "psnNode");
			if (psnNodeXmlElem != null)
			{
				_PsnNode = new PsnNodeForSync(psnNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}

			XmlElement drwNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "drwNode");
			if (drwNodeXmlElem != null)
			{
				_DrwNode = new DrwNodeForSync(drwNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}

			XmlElement infoPsnNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "infoPsnNode");
			if (infoPsnNodeXmlElem != null)
			{
				_InfoPsnNode = new PsnNodeForSync(infoPsnNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}

			// The part node is the only wrapper with an extra condition.
			XmlElement partPdmNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "partPdmNodeForSync");
			if (partPdmNodeXmlElem != null)
			{
				// XmlElement.GetAttribute returns an empty string for a missing attribute, so the
				// null test always passes; only an explicit "-" leaves _PartPdmNode null.
				string pdmClass = partPdmNodeXmlElem.GetAttribute("pdmClass");
				if (pdmClass != null && pdmClass.CompareTo("-") != 0)
				{
					_PartPdmNode = new PdmNodeForSync(partPdmNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
				}
			}

			XmlElement filePdmNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "filePdmNodeForSync");
			if (filePdmNodeXmlElem != null)
			{
				_FilePdmNode = new PdmNodeForSync(filePdmNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}

			XmlElement psnInstanceInformationXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "psnInstanceInformation");
			if (psnInstanceInformationXmlElem != null)
			{
				_InstanceInfoNode = new InstanceInfoNodeForSync(psnInstanceInformationXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}

			XmlElement structRelPdmNodeXmlElem = xmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "structRelPdmNodeForSync");
			if (structRelPdmNodeXmlElem != null)
			{
				_StructRelNode = new PdmNodeForSync(structRelPdmNodeXmlElem, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
			}
		}
	}
}
