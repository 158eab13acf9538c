/*
 * SoapException carrying the user message, with the internal string as inner exception message.
 */
using System;
using System.Xml;
using System.Web.Services.Protocols;

namespace PwbServerAddin.Base.Exceptions {
  class PwbSoapException : SoapException {

    public PwbSoapException(string UserMessage, string InternalString)
      : base(UserMessage, new XmlQualifiedName("TheXmlQualifiedName"), "actorName", new Exception(InternalString)) {}

  }
}
