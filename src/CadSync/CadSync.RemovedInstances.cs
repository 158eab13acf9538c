/*
 * Collects the instance names to remove from one BOM relation. The relation is fixed at
 * construction, names are appended in call order, and InstanceNames hands out the names as an
 * array.
 */
using System.Collections.Generic;
using System.Text;

namespace CadSync
{
  /// Class for instances to delete.
  internal class RemovedInstances
  {
    private Mappings.PdmRelation bomRelation;

    private List<string> instanceNames;

    public RemovedInstances(Mappings.PdmRelation aPdmStructRel)
    {
      bomRelation = aPdmStructRel;
      instanceNames = new System.Collections.Generic.List<string>();
    }

    public void AddInstanceName(string pdmInstanceName)
    {
      instanceNames.Add(pdmInstanceName);
    }

    public Mappings.PdmRelation BomRelation()
    {
      return bomRelation;
    }

    public string[] InstanceNames()
    {
      // ToArray returns a new array, so callers cannot alter the stored list through it.
      return instanceNames.ToArray();
    }

    /// <summary>
    /// used for debug output
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder("'");
      // The debug text reads 'A'<-'class'->'B': followed by the names, each with a leading quote,
      // and one closing quote; for names x and y the tail is 'x'y'.
      sb.Append(((PdmActions.PdmNodeBase)bomRelation.ClearAttributes()).DescribeDetailed(true));
      sb.Append("'<-'" + bomRelation.GetPdmClass() +"'->'");
      sb.Append(((PdmActions.PdmNodeBase)bomRelation.Lock()).DescribeDetailed(true) + "': ");

      foreach (string bomInstanceName in instanceNames)
      {
        sb.Append("'" + bomInstanceName);
      }

      sb.Append("'");

      return sb.ToString();
    }
  }
}
