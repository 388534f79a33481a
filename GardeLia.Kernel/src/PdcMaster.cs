namespace GardeLia.Kernel;

/// <summary>An open cheque a landlord holds against a tenant — a refundable deposit Lease/Deposit recorded at signature, or a rent cheque rolled out of a Billing/Rolling procedure before it clears.</summary>
/// <remarks>
/// The decisive record for cheques is the tenant's own PDC register; this is that register's open rows. May flip <c>received → under_collection</c> on the taken-to-bank event, but <b>never to <c>presented</c></b> without the cheque being physically under the landlord's control. A held cheque is not an asset until the bank presents it and collects.
/// <para>A Buy-Side PDC — one the landlord <i>issued</i> to a supplier or contractor as payment — is <b>not</b> this kind of cheque and is opened by Buy-Side (the PDC is a ledger marker, not a GL account), not by Lease. <c>Direction</c> names which side: Lease writes <c>inbound</c> rows only.</para>
/// <para><b>Cheque amounts are not a regenerable projection of a term.</b> Variable-rate rent (turnover, CAM reconciliation, adjustment) lands as change orders against this table, so a cheque already here changes by a named procedure rather than by the projection being regenerated. The covered period (<c>CoveredFrom</c>/<c>CoveredTo</c>) still lives wholly inside one property-revenue accrual event (the boundary invariant), exactly as a clean cheque's does.</para>
/// <para>An amount corrected <b>without</b> changing payee, period, or medium is an <c>amount_correction</c> (<c>void_reissue</c>) change order: the single open cheque is voided and a replacement issued, with <c>ReplacesChequeNo</c> naming the original. A replacement that alters any of payee/period/medium is a <c>deferral_substitution</c> change order instead, which is a different action, not this operator. Residual-balance amendments (the reschedule kind) and schedule-downstream cheques are out of scope.</para>
/// <para><b>Books masters, not DuckLake.</b> This is a working register: a row flips to a held/expired state and may change in place under a change order, which is not DuckLake's append-only time-travel discipline. A confirmed-cleared cheque has been reclassified to a property-revenue GL account and lives in that ledger, not here.</para>
/// </remarks>
/// <param name="ChequeNo">Primary key. The cheque number as printed; unique register-wide.</param>
/// <param name="LeaseId">The lease under which this cheque is held. Required (FK, no default).</param>
/// <param name="EntityId">The landlord party the cheque is held <i>for</i> (its Payee). It lands in the <c>party</c> dimension on the cheque reclassification, exactly like Billing's rent charge.</param>
/// <param name="PropertyId">The property this cheque is held against — named explicitly rather than implied by the lease.</param>
/// <param name="Direction"><c>inbound</c> or <c>outbound</c>.</param>
/// <param name="GrossAmount">The cheque face value, including consolidated VAT.</param>
/// <param name="NetAmount">Rent net of VAT.</param>
/// <param name="DueDate">When the cheque is due to the bank.</param>
/// <param name="CoveredFrom">Inclusive start of the revenue period this cheque ultimately pays. Lies wholly inside one accrual event's <i>(CoveredFrom, CoveredTo]</i> — the boundary invariant.</param>
/// <param name="CoveredTo">Inclusive end.</param>
/// <param name="State"><c>received</c> | <c>under_collection</c> | <c>cleared</c> | <c>bounced</c> | <c>expired</c> | <c>spent</c> | <c>void</c> — CHECK-constrained in SQL.</param>
/// <param name="ReplacesChequeNo">When this cheque is the one a change order issued to correct <c>ReplacesChequeNo</c> — the replacement. Nothing points back at the original; it is voided in place and left standing.</param>
public sealed record PdcMaster(
    string ChequeNo,
    string LeaseId,
    string EntityId,
    string PropertyId,
    string Direction,
    Fils GrossAmount,
    Fils NetAmount,
    DateOnly DueDate,
    DateOnly CoveredFrom,
    DateOnly CoveredTo,
    string State,
    string? ReplacesChequeNo = null);
