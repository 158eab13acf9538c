/*
 * Targets for output: log, user message kinds, XML, attributes, items.
 */
namespace PwbServerAddin.PdmActions {
  enum OutputInfoTarget {
      Log = 0,
      UserMessage = 1,
      UserInfo = 2,
      UserWarning = 3,
      UserError = 4,
      Xml = 5,
      Attrs = 6,
      ItemsToReturn = 7
    }
}
