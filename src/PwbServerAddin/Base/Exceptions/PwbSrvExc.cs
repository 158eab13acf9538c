using PwbArasCommon;
using System;


namespace PwbServerAddin.Base.Exceptions {
	/// <summary>
	/// Exceptions that are meant to shown on the UI.
	/// Exception message has to be "userfriendly" because this is the only information shown to the user
	/// </summary>
	class PwbSrvExc:PwbException {
		/// <summary>
		/// The second base argument is left empty; the message alone is what the user sees.
		/// </summary>
		public  PwbSrvExc(string Message): base (Message,""){}
    public PwbSrvExc(string Message, Exception InnerException) : base(Message, InnerException) { }
  }
}
