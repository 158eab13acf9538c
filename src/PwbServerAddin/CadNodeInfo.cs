/*
 * Holds one CAD node's data, all given in one constructor call: a modified flag, part number, file
 * name, five string-to-string attribute maps and a list of BOM child maps. Each item is read back
 * through its own getter. The fields are readonly, but the maps and the list are stored by
 * reference. Changes the caller makes to them later therefore show through the getters.
 */
using System.Collections.Generic;


namespace PwbServerAddin
{
  public class CadNodeInfo
  {
    private readonly bool _IsModified;
    private readonly string _PartNumber;
    private readonly string _FileName;
    private readonly IDictionary<string, string> _CadStdAttrs;
    private readonly IDictionary<string, string> _CadUserDefAttrs;
    private readonly IDictionary<string, string> _SpecialCadProperties;
    private readonly IDictionary<string, string> _PartPdmNodeData;
    private readonly IDictionary<string, string> _CadPdmNodeData;
    /// <summary>
    /// Each entry is one child's attribute map, read by index from 0 to GetBomChildrenCount() - 1.
    /// </summary>
    private readonly List<IDictionary<string, string>> _BomChildren;

    //constructor
    public CadNodeInfo(bool IsModified, string PartNumber, string FileName, IDictionary<string, string> CadStdAttrs, IDictionary<string, string> UserDefCadAttrs,
                       IDictionary<string, string> SpecialCadProperties, IDictionary<string, string> PartPdmNodeData, IDictionary<string, string> CadPdmNodeData,
                       List<IDictionary<string, string>> BomChildren)
    {
      _IsModified = IsModified;
      _PartNumber = PartNumber;
      _FileName = FileName;
      _CadStdAttrs = CadStdAttrs;
      _CadUserDefAttrs = UserDefCadAttrs;
      _SpecialCadProperties = SpecialCadProperties;
      _PartPdmNodeData = PartPdmNodeData;
      _CadPdmNodeData = CadPdmNodeData;
      _BomChildren = BomChildren;
    }

    public bool GetIsModified()
    {
      return _IsModified;
    }

    public string GetPartNumber()
    {
      return _PartNumber;
    }

    public string GetFileName()
    {
      return _FileName;
    }

    public IDictionary<string, string> GetCadStdAttrs()
    {
      return _CadStdAttrs;
    }

    public IDictionary<string, string> GetCadUserDefAttrs()
    {
      return _CadUserDefAttrs;
    }

    public IDictionary<string, string> GetSpecialCadProperties()
    {
      return _SpecialCadProperties;
    }

    public IDictionary<string, string> GetPartPdmNodeData()
    {
      return _PartPdmNodeData;
    }

    public IDictionary<string, string> GetCadPdmNodeData()
    {
      return _CadPdmNodeData;
    }

    public int GetBomChildrenCount()
    {
      // A null BomChildren passed to the constructor makes this throw NullReferenceException.
      return _BomChildren.Count;
    }

    public IDictionary<string, string> GetBomChildData(int i)
    {
      // The List indexer throws ArgumentOutOfRangeException for i below 0 or at least Count, e.g.
      // i = 3 when there are three children.
      return _BomChildren[i];
    }

  }
}
