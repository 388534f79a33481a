/*
 * A helper nested in Gate that holds a posting engine and two bank accounts. Post sends two-line
 * receipts through the engine, and the remaining members are predicates that pick out ledger
 * entries, reconciliation rows and statements belonging to pool or dep.
 */
using System.Windows.Controls;
using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private sealed class BankScope
    {
        /// <summary>
        /// The class never assigns these public fields. Post reads only eng and the predicates read
        /// only pool or dep, so each one must be set before any member that uses it is called.
        /// </summary>
        public PostingEngine eng;
        public BankAccount pool;
        public BankAccount dep;

        /// <summary>Posts a receipt into the bank, balanced against the throwaway debit.</summary>
        internal long Post(string doc, DateOnly on, string gl, decimal amount) =>
            eng.Post(new JournalDraft(doc, on, on, "manual", doc, "Received into the bank", new[]
            {
                new LineDraft("PCP", gl, "PCP-01",
                    Fils.FromMajor(amount), Fils.Zero, "Received"),
                new LineDraft("PCP", ThrowawayDebit, "PCP-01",
                    Fils.Zero, Fils.FromMajor(amount), "Received"),
            }));

        internal bool IsPoolLedger(BankLedgerEntry l) => l.AccountCode == pool.GlAccountCode;

        /// <summary>
        /// Matching is by suffix of the display text. A row counts only when MatchedTo ends with
        /// "ledger " followed by the pool's GL code, compared ordinally, so case and spacing must
        /// agree exactly.
        /// </summary>
        internal bool IsMatchedToPool(ReconRowVm r) =>
            r.MatchedTo.EndsWith("ledger " + pool.GlAccountCode, StringComparison.Ordinal);

        /// <summary>
        /// All three conditions must hold. Period and line count are compared as text, so "4"
        /// matches while " 4" or "04" would not.
        /// </summary>
        internal bool IsPoolStatement(StatementRowVm s) =>
            s.BankAccount == pool.Id && s.Period == "2025-07-01 to 2025-07-05" && s.Lines == "4";

        /// <summary>
        /// Unlike the pool check, this one tests no period, only the account id and a line count of
        /// "2".
        /// </summary>
        internal bool IsDepositStatement(StatementRowVm s) =>
            s.BankAccount == dep.Id && s.Lines == "2";
    }
}
