/*
 * Communication fault exception whose detail text becomes the inner exception's message.
 */
using System;
using System.ServiceModel;

namespace PdmActions
{
	internal class ServiceFaultException : CommunicationObjectFaultedException
	{
		public ServiceFaultException(string Message, string Detail) : base(Message, new Exception(Detail))
		{
		}
	}
}
