/*
 * Base class for actions that turn request elements into part IDs and expand those parts into CAD
 * documents. Subclasses supply both abstract steps. The constructor takes the session
 * configuration from the ArasUtil and builds its own lookup and translator helpers, which the
 * protected readers use.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;
using PdmActions;
using Mappings;

namespace CadSync
{
    internal abstract class CadPartsActionBase
    {
        protected XmlUtils Lookup;
        protected PdmSessionInfo Config;
        protected PdmNodeUtil Translator;
        protected Innovator Innovator;
        protected TempFileWriter LogWriter;
        protected readonly ArasUtil Utility;

        public abstract List<string> GetFilteredModels(IList<XmlElement> elements, ref IDictionary<string, string> additionalInfo);

        public abstract IDictionary<string, PdmObject2> GetFilteredCadDocsForParts(List<string> partIds, bool expandOption, HashSet<string> filterIds, PartItemHandler handler, IDictionary<string, string> partInfoDict, out IDictionary<string, string> resultInfoDict, out int itemCount);

        public CadPartsActionBase(Innovator innovator, ArasUtil arasUtil, TempFileWriter logWriter)
        {
            this.Config = arasUtil.SessionInfo;
            this.Innovator = innovator;
            this.Utility = arasUtil;
            this.LogWriter = logWriter;
            this.Lookup = new XmlUtils();
            this.Translator = new PdmNodeUtil();
        }

        /// <summary>
        /// Both values come from child "a" elements matched on their name attribute, using the key
        /// and class attribute names from the session configuration. The class is then passed
        /// through GetMainClass, so itemType holds the main class rather than the raw value.
        /// </summary>
        protected void ReadIdentity(XmlElement elem, ref string id, ref string itemType)
        {
            id = this.Lookup.GetElementValue(elem, new List<string>() { "a" }, "name", this.Config.GetKeyAttribute());
            itemType = this.Lookup.GetElementValue(elem, new List<string>() { "a" }, "name", this.Config.GetClassAttribute());
            itemType = this.Translator.GetMainClass(itemType);
        }

        protected string ReadBomChildren(XmlElement elem)
        {
            return this.Lookup.GetElementValue(elem, new List<string>() { "a" }, "name", "bomChildren");
        }

        /// <summary>
        /// Every parameter is passed by ref, so a handler can replace any of the three items and
        /// add entries to the shared result dictionary.
        /// </summary>
        public delegate void PartItemHandler(ref Item part, ref Item cad, ref Item partCad, ref IDictionary<string, PdmObject2> itemResults);
    }
}
