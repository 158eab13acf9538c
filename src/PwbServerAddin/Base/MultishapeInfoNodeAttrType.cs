/*
 * Attribute value kinds for info nodes: single string or string list.
 */
namespace PwbServerAddin.Base {
  enum MultishapeInfoNodeAttrType {
    PWB_INFONODE_ATTRTYPE_STRING = 0,
    PWB_INFONODE_ATTRTYPE_STRINGLIST = 1
  };
}
