/*
 * Collects the instances to update on one BOM relation as three parallel lists: instance name,
 * trafo matrix and description. AddInstance keeps the lists aligned by appending to all three at
 * once. GetInstances checks that the three lengths still match and then hands out the stored lists
 * themselves, not copies, so a caller's changes reach this object.
 */
using System;
using System.Collections.Generic;

namespace CadSync
{
  /// Class for instances to update.
  internal class UpdatedInstances
  {
    private Mappings.PdmRelation bomRelation;

    private List<string> instanceNames;

    private List<string> trafoMatrices;

    private List<string> instanceDescriptions;

    public UpdatedInstances(Mappings.PdmRelation aPdmStructRel)
    {
      bomRelation = aPdmStructRel;
      instanceNames = new System.Collections.Generic.List<string>();
      trafoMatrices = new System.Collections.Generic.List<string>();
      instanceDescriptions = new System.Collections.Generic.List<string>();
    }

    public void AddInstance(string instanceName, string trafoMatrix, string instanceDescription)
    {
      instanceNames.Add(instanceName);
      trafoMatrices.Add(trafoMatrix);
      instanceDescriptions.Add(instanceDescription);
    }

    public Mappings.PdmRelation BomRelation()
    {
      return bomRelation;
    }

    public void GetInstances(out List<string> aInstanceNames, out List<string> aTrafoMatrices, out List<string> aInstanceDescriptions)
    {
      // A mismatch cannot come from AddInstance alone; the check throws PwbException before any
      // out parameter is assigned.
      if (instanceNames.Count != trafoMatrices.Count)
      {
        throw new PwbArasCommon.PwbException("BomInstancesToUpdate.GetInstancesToUpdate -> sizes of instance names and trafo matrices don't fit:" + instanceNames.Count + " != " + trafoMatrices.Count + "!", "");
      }

      if (trafoMatrices.Count != instanceDescriptions.Count)
      {
        throw new PwbArasCommon.PwbException("BomInstancesToUpdate.GetInstancesToUpdate -> sizes of trafo matrices and instance descriptions don't fit:" + trafoMatrices.Count + " != " + instanceDescriptions.Count + "!", "");
      }

      aInstanceNames = instanceNames;
      aTrafoMatrices = trafoMatrices;
      aInstanceDescriptions = instanceDescriptions;
    }

    /// <summary>
    /// used for debug output
    /// </summary>
    public override string ToString()
    {
      string ret = "'";
      ret += ((PdmActions.PdmNodeBase)bomRelation.ClearAttributes()).DescribeDetailed(true);
      ret += "'<-'" + bomRelation.GetPdmClass() + "'->'";

      ret += ((PdmActions.PdmNodeBase)bomRelation.Lock()).DescribeDetailed(true) + "': ";

      for (int i = 0; i < instanceNames.Count; i++)
      {
        // Each instance prints as 'name/trafo/description' plus a space, e.g. 'i1/M/d' for one
        // instance with those three values.
        ret += "'" + instanceNames[i] + "/" + trafoMatrices[i] + "/" + instanceDescriptions[i] + "' ";
      }
      return ret;
    }
  }
}
