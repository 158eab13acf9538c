/*
 * Holds one attribute value as a string, with optional type, id and checksum strings and a list of
 * attached Aras Items. The one-argument constructor sets the three extra strings to empty. Both
 * constructors start with an empty list, but the public setter can replace it, even with null.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;


namespace PwbServerAddin.Base
{
    class PdmAttrValue
    {
        private List<Item> _EmbeddedObjs;
        public List<Item> EmbeddedObjs {
            get { return _EmbeddedObjs; }
            set { _EmbeddedObjs = value; }
        }

        private string _Value;
        private string _Type;
        private string _Id;
        private string _Checksum;

        public PdmAttrValue(string Value)
        {
            _Value = Value;
            _Type = "";
            _Id = "";
            _Checksum = "";
            _EmbeddedObjs = new List<Item>();
        }

        public PdmAttrValue(string Value, string Type, string Id, string Checksum)
        {
            _Value = Value;
            _Type = Type;
            _Id = Id;
            _Checksum = Checksum;
            _EmbeddedObjs = new List<Item>();
        }

        public string GetValue()
        {
            return _Value;
        }

        public string GetChecksum()
        {
            return _Checksum;
        }

        /// <summary>
        /// Returns value, type and id through out parameters; the checksum comes only from
        /// GetChecksum.
        /// </summary>
        public void GetValues(out string Value, out string Type, out string Id)
        {
            Value = _Value;
            Type = _Type;
            Id = _Id;
        }

        /// <summary>
        /// With Value "A", Type "T", Id "" and two items this gives &lt;'A' / 'T' / '', size:2&gt;;
        /// a null list prints size:null.
        /// </summary>
        public override string ToString()
        {
            string obj = "null";
            if (_EmbeddedObjs != null) obj = _EmbeddedObjs.Count.ToString();

            return "<'" + _Value + "' / '" + _Type + "' / '" + _Id + "', size:" + obj +  ">";
        }
    }
}
