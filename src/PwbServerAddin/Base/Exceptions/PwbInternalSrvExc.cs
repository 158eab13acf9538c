using PwbArasCommon;
using System;
using System.Xml.Serialization;
using System.Web.Services.Protocols;

namespace PwbServerAddin.Base.Exceptions {
	/// <summary>
	/// Exceptions that are not meant to the shown to the user
	///   Exception message can contain debug parametes and details that should only be shown as well in the log-file
	/// </summary>
	class PwbInternalSrvExc:PwbSrvExc {

		/// <summary>
		/// Both constructors pass through unchanged; only the type marks the message as internal.
		/// </summary>
		public  PwbInternalSrvExc(string Message):base(Message) {}
    public PwbInternalSrvExc(string Message, Exception InnerException) : base(Message, InnerException) { }
  }
}
