/*
 * Kinds of server method call; Invalid is -1.
 */
namespace PwbServerAddin.PdmActions {
  enum ServerMethodType {
      Invalid = -1,
      ContextAction = 0,
      DialogUpdate = 1,
      NodelistInfo = 2,
      SkriptApi = 3
    }
}
