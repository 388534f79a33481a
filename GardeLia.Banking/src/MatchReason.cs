/*
 * Enumerates match reasons, from exact-amount checks to bank-ledger matches, plus None.
 */
namespace GardeLia.Banking;

public enum MatchReason
{
    ExactAmountAndReference,
    ExactAmountAndCounterparty,
    ExactAmount,
    /// <summary>
    /// None has value 3, so default(MatchReason) is ExactAmountAndReference, not None.
    /// </summary>
    None,
    InBankLedgerByReference,
    InBankLedger
}
