/*
 * Outcomes and progress states of a transaction, including timeout and cancel.
 */
namespace PwbServerAddin.PdmActions {
  enum TransactionStatus {
      SUCCEEDED = 0,
      FAILED = 1,
      FAILED_SESSIONTIMEOUT = 2,
      WORKING = 3,
      CANCELLED_BY_USER = 4,
      CHECK_FAILED = 5
    }
}
