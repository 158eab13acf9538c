using System;
using Aras.IOM;
using PwbServerAddin.Base;
using System.Xml;
using System.Collections.Generic;

using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// Deletes the newest File Object
	/// </summary>
	internal class DelNewestCadDocGeneration : PdmAction
	{
		public DelNewestCadDocGeneration( Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
			: base( InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{

		}

		/// <summary>
		/// Performs the delete of the newest item.
		/// </summary>
		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("DelNewestCadDocGeneration.PerformAction", true);
			// Each "o" node is purged on its own; a PwbException for one node becomes a user
			// message and the loop goes on with the next node.
			foreach( XmlNode xNode in _RequestFunctionElement.SelectNodes("o"))
			{
				string id = _XmlUtilObj.GetNodeValueByXPath(xNode, "a[@name=\"OBID\"]");
				_Log.WriteLine("DelNewestCadDocGeneration.PerformAction : OBID=[" + id + "]", true);

				string pdmClass = _XmlUtilObj.GetNodeValueByXPath(xNode, "a[@name=\"Class\"]");
				pdmClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
				_Log.WriteLine("DelNewestCadDocGeneration.PerformAction : PdmClass=[" + pdmClass + "]", true);

				try
				{
					Item fileObjItem;
					fileObjItem = _Innovator.getItemById(pdmClass, id);
					_ArasUtilObj.CheckItem(fileObjItem, "Object of type '" + pdmClass + "' does not exist.");

					PdmObject fileObjPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref fileObjItem, ref _Log);
					
					// Purge removes the newest generation; CheckItem turns an error result into an
					// exception caught below.
					Item ret = fileObjPdmObj.Purge();
					_ArasUtilObj.CheckItem(ret);

					// runtime customizations
					string retStr = fileObjPdmObj.CustomMethodInfo;
					if (!_ArasUtilObj.IsNullOrEmpty(retStr))
					{
						AddMessageToUser(retStr);
					}

					// messages collected in PdmObj object
					foreach( UserMessage userMessageLoopVar in fileObjPdmObj.UserMessages)
					{
						AddMessageToUser(userMessageLoopVar.Message, userMessageLoopVar.Type);
					}

					// for each deleted system object please also add the Id to the envelope
					List<string> DeletedObjIdList = fileObjPdmObj.ListOfChangedObjIds;
					// for each deleted relation please also add the Id to the envelope
					List<string> DeletedRelIdList = fileObjPdmObj.ListOfChangedRelIds;
					// the name list of deleted objects
					List<string> DeletedObjNameList = fileObjPdmObj.ListOfChangedObjNames;

					// for each deleted system object please also add the Id to the envelope
					foreach( string objDeletedId_loopVar in DeletedObjIdList)
					{
						AddCustomTagToResponseXml("objectToDelete", objDeletedId_loopVar);
					}

					// for each deleted relation please also add the Id to the envelope
					foreach( string relDeletedId_loopVar in DeletedRelIdList)
					{
						AddCustomTagToResponseXml("relationToDelete", relDeletedId_loopVar);
					}

					// information to client
					foreach( string objDeletedName_loopVar in DeletedObjNameList)
					{
						AddMessageToUser("Deleted PDM object " + objDeletedName_loopVar + ".");
					}

					// we return a simple text message meaning "deleted newest version of file"
					XmlElement retEl = _ResponseXmlDoc.CreateElement("return");
					_ResponseFunctionXmlElement.AppendChild(retEl);
					XmlText retTextNode = _ResponseXmlDoc.CreateTextNode("DELETED_NEWEST_VERSION_OF_FILE");
					retEl.AppendChild(retTextNode);
				}
				catch( PwbException pwbExceptionObj)
				{
					Item errItemObj = pwbExceptionObj.ErrorItem;
					if (errItemObj != null)
					{
						// The error item is preferred so the server's error details are reported;
						// otherwise only the exception message is sent.
						AddErrorMessageToUser( errItemObj);
					}
					else
					{
						AddMessageToUser( pwbExceptionObj.Message, MessageType.Error);
					}
				}
			}

			return _XmlResponseStringInfoObj;
		}
	}
}
