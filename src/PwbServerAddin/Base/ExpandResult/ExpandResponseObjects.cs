/*
 * Wrapper types that hold Aras items and relationships and expose their property elements as
 * name-value dictionaries. Obj keeps a copy of one item, rebuilt from its AML. Rel holds the left
 * item, the relationship item, the right item and an optional related CAD item, plus a dictionary
 * of instance relations assigned from outside. Both build their attribute dictionaries lazily from
 * the item node's child elements on first access, and both offer GetStringInfo for short log
 * strings.
 */
using System;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using Aras.IOM;
using CadSync;
using PwbServerAddin;
using PwbServerAddin.Base;
using PwbArasCommon;
using B = PwbServerAddin.Base.ExpandResult;


namespace PwbServerAddin.Base.ExpandResult
{
    // Holds ONE Aras.IOM.Item object
    public class Obj
    {
        private Aras.IOM.Item _Item;
        private Dictionary<string, string> _Attr;

        // Constructor
        public Obj(Item ItemObj)
        {
            // Builds a new item from the source node's OuterXml instead of keeping the source
            // reference.
            _Item = ItemObj.getInnovator().newItem();
            _Item.loadAML(ItemObj.node.OuterXml);

            if (_Item == null) { throw new PwbException("PwbServerAddin.Base.ExpandResult.Obj -> _Item == null !", ""); }
            if (_Item.node == null) { throw new PwbException("PwbServerAddin.Base.ExpandResult.Obj -> _Item.node == null !", ""); }

        }
//      End of Constructor


        // Attribute(s)
        public Dictionary<string, string> Attr
        {
            get
            {
                // Built once from the item node's child elements, mapping element name to inner
                // text, then cached; a repeated child name makes Dictionary.Add throw.
                if (_Attr == null)
                {
                    _Attr = new Dictionary<string, string>();

                    foreach (System.Object XmlNodeObj in _Item.node.ChildNodes)
                    {
                        XmlElement XmlNodeObjAsXmlElement = XmlNodeObj as XmlElement;
                        _Attr.Add(XmlNodeObjAsXmlElement.Name, XmlNodeObjAsXmlElement.InnerText);
                    }
                }

                return this._Attr;  
                
            }
            
        }
// Attribute(s)


// Method(s)
        public string GetStringInfo(string AttrName = "")
        {
            // With id X and AttrName state holding Released, the result is [X]/state:'Released';
            // an empty or unknown name gives just [X].
            string id = "-";
            if (_Item != null) { id = _Item.getID(); }

            StringBuilder sb = new StringBuilder("[" + id + "]");

            if (!string.IsNullOrEmpty(AttrName))
            {
                if (Attr.ContainsKey(AttrName))
                {
                    sb.Append("/" + AttrName + ":'" + Attr[AttrName] + "'");
                }
            }

            return sb.ToString();

        } // GetStringInfo()


        public Item GetItem()
        {
            return _Item;

        } // GetItem()
 

        public Dictionary<string, string> GetAttrs ( HashSet<string> AttrNames )
        {
            // Only requested names that exist are copied, so the result may have fewer entries
            // than AttrNames.
            Dictionary<string, string> _Dict = new Dictionary<string, string>();
            foreach (string an in AttrNames)
            {
                if (Attr.ContainsKey(an))
                {
                    _Dict.Add(an, Attr[an]);
                }
            }

            return _Dict;

        } // GetAttrs()
// Method(s)
    } // class Obj
//  End of [Aras.Item] object holder class



    // Holds Aras relationship objects
    public class Rel
    {
        private Item _LeftObjItem;
        private Item _RelItem;
        private Item _RightObjItem;
        private Item _RelevantObj;
        private Dictionary<string, string> _Attr;
        private Dictionary<string, Rel> _InstRelDict;

        // Constructor
        public Rel(Item LeftItemObj, Item RelItemObj)
        {
            this.LeftObjItem = LeftItemObj;
            this.RelItem = RelItemObj;
        }

        // Constructor
        public Rel(Item RelItemObj)
        {
            // With this constructor LeftObjItem stays null, and GetStringInfo prints it as an
            // empty id.
            this.RelItem = RelItemObj;
        }
        // Constructor




        // Method(s)

        public string GetLeftObjId()
        {
            // Ids come from the relationship item's source_id and related_id properties, not from
            // the held left and right items.
            return this.RelItem.getProperty("source_id");
        }

        public string GetRightObjId()
        {
            return this.RelItem.getProperty("related_id");
        }

        public string GetRightObjClassification()
        {
            
            // Returns null when no right item has been assigned.
            if (this.RightObjItem != null)
            { return this.RightObjItem.getProperty("classification"); }
            else
            { return null; }

        }

        public string GetRelType()
        {
            return this.RelItem.getType();
        }

        public string GetStringInfo(string AttrName = "", string RightObjAttrName = "")
        {

            string id = "-";
            if (_RightObjItem != null) { id = _RightObjItem.getID(); }

            // With left L, relation R and right X, the output is ['L' <-> 'R' <-> 'X']; a missing
            // left or relation item prints as empty quotes.
            StringBuilder sb = new StringBuilder("['" + this.LeftObjItem?.getID() + "' <-> '" + this.RelItem?.getID()+ "' <-> " );

            if (!string.IsNullOrEmpty(RightObjAttrName))
            {
                // With RightObjAttrName, the right item is wrapped in a new Obj, and its info such
                // as [X]/name:'n' follows in place of the quoted id.
                B.Obj aObj = new Obj(this._RightObjItem);
                sb.Append(aObj.GetStringInfo(RightObjAttrName));
            }
            else
            {
                sb.Append("'" + id + "']");
            }

            if (!string.IsNullOrEmpty(AttrName))
            {
                if ( Attr.ContainsKey(AttrName) )
                {
                    sb.Append(" / " + AttrName + ":'" + Attr[AttrName] + "'");
                }
            }

            return sb.ToString();

        } // GetStringInfo()
//  End of     Method(s)



        // Attribute(s)
        // LeftObjItem
        public Item LeftObjItem
        {
            get
            {
                return this._LeftObjItem;
            }

            set
            {
                this._LeftObjItem = value;
            }
        }

        // RelItem
        public Item RelItem
        {
            get
            {
                return this._RelItem;
            }

            set
            {
                this._RelItem = value;
            }
        }

        // RightObjItem
        public Item RightObjItem
        {
            get
            {
                return _RightObjItem;
            }
            set
            {
                _RightObjItem = value;
            }
        }

        /// <summary>
        /// Backed by _RelevantObj; returns null until set.
        /// </summary>
        public Item RelevantCadForPart
        {
            get
            {
                return _RelevantObj;
            }
            set
            {
                _RelevantObj = value;
            }
        }

        // Attr
        public Dictionary<string, string> Attr
        {
            get
            {
                // Read from the relationship item's child elements, built once and cached in the
                // same way as Obj.Attr.
                if (_Attr == null)
                {
                    _Attr = new Dictionary<string, string>();

                    foreach (System.Object XmlNodeObj in _RelItem.node.ChildNodes)
                    {
                        XmlElement XmlNodeObjAsXmlElement = XmlNodeObj as XmlElement;
                        _Attr.Add(XmlNodeObjAsXmlElement.Name, XmlNodeObjAsXmlElement.InnerText);
                    }
                }
                return _Attr;

            }
        }

        /// <summary>
        /// Null until assigned; this class never fills it itself.
        /// </summary>
        public Dictionary<string, Rel> InstanceRelDict
        {
            get
            {
                return _InstRelDict;
            }
            set
            {
                _InstRelDict = value;
            }
        }

        // Attribute(s)
    }
}
