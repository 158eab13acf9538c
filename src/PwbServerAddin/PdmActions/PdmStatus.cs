/*
 * States of an item relative to the PDM and transaction.
 */
namespace PwbServerAddin.PdmActions {
  enum PdmStatus {
      NOT_IN_PDM = 0,
      NEW_IN_TRANSACTION = 1,
      EXISTING = 2,
      TO_BE_DELETED = 3,
      TO_BE_MOVED = 4
    }
}
