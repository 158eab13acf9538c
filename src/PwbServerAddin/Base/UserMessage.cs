/*
 * Holds a message text and its MessageType as a mutable pair that the constructor fills and the
 * properties can replace.
 */
using System;

namespace PwbServerAddin.Base
{
    class UserMessage
    {
        MessageType _Type;
        /// <summary>
        /// The constructor overwrites this initializer, so a null argument leaves the text null.
        /// </summary>
        string _Message = string.Empty;

        public UserMessage(string Message, MessageType Type)
        {
            _Message = Message;
            _Type = Type;
        }

        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
            }
        }

        public MessageType Type
        {
            get
            {
                return _Type;
            }
            set
            {
                _Type = value;
            }
        }
    }
}
