/*
 * Holds a relation group together with a part object; both are set by the constructor, and only
 * the part can be replaced later through SetCadPart.
 */
using Mappings;

namespace CadSync
{
  /// <summary>
  /// ChildCadInfo class
  /// </summary>
  internal class ChildCadInfo
  {
    private PdmActions.PdmRelationGroup structGroup;

    private PdmObject2 cadPart;

    public ChildCadInfo(PdmActions.PdmRelationGroup aBomStructRels, PdmObject2 aChildPdmPartObj)
    {
      structGroup = aBomStructRels;
      cadPart = aChildPdmPartObj;
    }

    public PdmActions.PdmRelationGroup StructGroup()
    {
      return structGroup;
    }

    public PdmObject2 CadPart()
    {
      return cadPart;
    }

    public void SetCadPart(PdmObject2 aChildPdmPartObj)
    {
      cadPart = aChildPdmPartObj;
    }
  }
}
