/*
 * Two holders collect, for one BOM relation, the instances a synchronization step wants removed or
 * updated. The first keeps a list of instance names. The second keeps three parallel lists of
 * name, trafo matrix and description, which are always appended together. Callers add entries
 * first, then read them back through InstanceNamesToRemove or GetInstancesToUpdate. Both holders
 * render the relation as source, class and target, followed by their entries, in ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;

using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    internal class BomInstancesToRemove
    {
        private PdmRelation _PdmRelObj; // aras Structure BOM
        /// <summary>
        /// Names are kept in the order they were added, and duplicates are kept as well.
        /// </summary>
        private List<String> _InstanceNamesToRemove;
        public BomInstancesToRemove(PdmRelation PdmRelObj)
        {
            _PdmRelObj = PdmRelObj;
            _InstanceNamesToRemove = new List<string>();
        }
        public void AddInstanceNameToRemove(String InstanceName)
        {
            _InstanceNamesToRemove.Add(InstanceName);
        }
        public PdmRelation PdmRelObj { get { return _PdmRelObj; } }
        /// <summary>
        /// Each call returns a new array from List.ToArray, so changing that array does not change
        /// the held list.
        /// </summary>
        public String[] InstanceNamesToRemove { get { return _InstanceNamesToRemove.ToArray(); } }
        public override string ToString()
        {
            // With source S, class C, target T and names A and B, the result is 'S'<-'C'->'T':
            // 'A'B'. Each name is prefixed with a single quote, and one closing quote ends the
            // string.
            StringBuilder sb = new StringBuilder("'");
            sb.Append(_PdmRelObj.GetSourcePdmObject().GetIdentifyingName(true));
            sb.Append("'<-'" + _PdmRelObj.GetPdmClass() + "'->'");
            sb.Append(_PdmRelObj.GetTargetPdmObject().GetIdentifyingName(true) + "': ");
            foreach (String instance in _InstanceNamesToRemove)
            {
                sb.Append("'" + instance);
            }
            sb.Append("'");
            return sb.ToString();
        } // ToString
    } // class BomInstancesToRemove

    internal class BomInstancesToUpdate
    {
        private PdmRelation _PdmRelObj; // aras Structure BOM
        /// <summary>
        /// The three lists are parallel: index i in each belongs to the same instance.
        /// AddInstanceToUpdate keeps them aligned by appending to all three in one call.
        /// </summary>
        private List<String> _InstanceNames;
        private List<String> _TrafoMatrices;
        private List<String> _InstanceDescriptions;
        public BomInstancesToUpdate(PdmRelation PdmRelObj)
        {
            _PdmRelObj = PdmRelObj;
            _InstanceNames = new List<string>();
            _TrafoMatrices = new List<string>();
            _InstanceDescriptions = new List<string>();

        }
        public void AddInstanceToUpdate(String InstanceName, String TrafoMatrix, String InstanceDescription)
        {
            _InstanceNames.Add(InstanceName);
            _TrafoMatrices.Add(TrafoMatrix);
            _InstanceDescriptions.Add(InstanceDescription);
        }
        public PdmRelation PdmRelObj { get { return _PdmRelObj; } }
        /// <summary>
        /// The counts are compared pairwise, and a PwbException naming both sizes is thrown on a
        /// mismatch. The out lists are the held lists themselves, not copies, so a caller's changes
        /// to them show up in this object.
        /// </summary>
        public void GetInstancesToUpdate(out List<String> InstanceNames
            , out List<String> TrafoMatrices
            , out List<String> InstanceDescriptions)
        {
            if (_InstanceNames.Count != _TrafoMatrices.Count)
            {
                throw new PwbArasCommon.PwbException("BomInstancesToUpdate.GetInstancesToUpdate -> sizes of instance names and trafo matrices don't fit:"
                        + _InstanceNames.Count.ToString() + " != " + _TrafoMatrices.Count.ToString() + "!");
            }
            if (_TrafoMatrices.Count != _InstanceDescriptions.Count)
            {
                throw new PwbArasCommon.PwbException("BomInstancesToUpdate.GetInstancesToUpdate -> sizes of trafo matrices and instance descriptions don't fit:"
                        + _TrafoMatrices.Count.ToString() + " != " + _InstanceDescriptions.Count.ToString() + "!");
            }
            InstanceNames = _InstanceNames;
            TrafoMatrices = _TrafoMatrices;
            InstanceDescriptions = _InstanceDescriptions;
        }
        public override string ToString()
        {
            String str = "'";
            str += _PdmRelObj.GetSourcePdmObject().GetIdentifyingName(true);
            str += "'<-'" + _PdmRelObj.GetPdmClass() + "'->'";
            str += _PdmRelObj.GetTargetPdmObject().GetIdentifyingName(true) + "': ";
            // Each instance is rendered as 'name/trafo/description' followed by a space, e.g.
            // 'I1/M1/D1' .
            for (int i = 0; i < _InstanceNames.Count; i++)
            {
                str += "'" + _InstanceNames[i] + "/" + _TrafoMatrices[i] + "/" + _InstanceDescriptions[i] + "' ";
            }
            return str;
        } // ToString
    }
}
