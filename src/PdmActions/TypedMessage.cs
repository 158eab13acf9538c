using PwbServerAddin.Base;

namespace PdmActions
{
    // class TypedMessage
    // 
    // holds a text together with its message type
    internal class TypedMessage
    {

        /// <summary>
        /// Starts empty so GetText never returns null unless a null value is passed in.
        /// </summary>
        private string _Value = string.Empty;
        private MessageType _Type;


        // constructor
          public TypedMessage(string value, MessageType t)
        {
            this._Value = value;
            this._Type = t;
        }
//  End of  constructor

    
        // Text
        public string GetText()
        {
            return this._Value;
        }

        public void SetText(string value)
        {
            this._Value = value;
        }
//  End of  Text



        // Message type
        public MessageType GetMessageType()
        {
            return this._Type;
        }

        public void SetMessageType(MessageType value)
        {
            this._Type = value;
        }
//  End of  Message type

    }
//  End of  class TypedMessage
}
