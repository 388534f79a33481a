using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The cheque/PDC lifecycle. Every legal transition builds its journal through <see cref="PostingRules"/>.
/// Illegal transitions throw.
/// </summary>
public static class PdcStateMachine
{
    /// <summary>
    /// Each (state, event) pair maps to exactly one next state; a pair not listed here is illegal
    /// and makes Fire throw. Cleared, Replaced and Returned have no outgoing events, so they are
    /// terminal.
    /// </summary>
    static readonly Dictionary<(PdcState, PdcEvent), PdcState> Transitions = new()
    {
        [(PdcState.OnHand, PdcEvent.Deposit)] = PdcState.Deposited,
        [(PdcState.OnHand, PdcEvent.DirectClear)] = PdcState.Cleared,
        [(PdcState.Deposited, PdcEvent.Clear)] = PdcState.Cleared,
        [(PdcState.Deposited, PdcEvent.Bounce)] = PdcState.Bounced,
        [(PdcState.Bounced, PdcEvent.Replace)] = PdcState.Replaced,
        [(PdcState.Bounced, PdcEvent.Return)] = PdcState.Returned,
        [(PdcState.OnHand, PdcEvent.Present)] = PdcState.Cleared,  // issued cheque GL clear
        [(PdcState.OnHand, PdcEvent.Stop)] = PdcState.Returned,
    };

    /// <summary>
    /// Lets a caller test a transition before firing it; it builds no drafts and never throws.
    /// </summary>
    public static bool IsLegal(PdcState from, PdcEvent ev) => Transitions.ContainsKey((from, ev));

    /// <summary>Fire an event: returns the cheque in its next state and the drafts that must post with it.</summary>
    /// <param name="bounceCharge">When <paramref name="ev"/> is <see cref="PdcEvent.Bounce"/> and this is
    /// non-zero: an out-of-scope bounce charge, raised on its own income account and its own receivable.
    /// Left null or zero, a bounce raises no charge and no charge draft.</param>
    public static (Pdc Pdc, IReadOnlyList<JournalDraft> Drafts) Fire(
        Lease lease, Pdc pdc, PdcEvent ev, DateOnly date, Fils? bounceCharge = null,
        string? replacementChequeNo = null)
    {
        // Runs before the transition lookup, so a cheque attached to the wrong lease is rejected
        // even when the event would be legal.
        if (pdc.LeaseId != lease.Id) throw new PostingException("PDC/lease mismatch");
        if (!Transitions.TryGetValue((pdc.State, ev), out var next))
            throw new PostingException($"illegal PDC transition: {pdc.State} --{ev}--> ? (cheque {pdc.ChequeNo})");

        // Replace and Stop leave this list empty, so callers must accept a transition that posts
        // nothing.
        var drafts = new List<JournalDraft>();
        switch (ev)
        {
            case PdcEvent.Deposit: drafts.Add(PostingRules.PdcDeposit(lease, pdc, date)); break;
            case PdcEvent.Clear: drafts.Add(PostingRules.PdcClear(lease, pdc, date)); break;
            case PdcEvent.DirectClear: drafts.Add(PostingRules.PdcDirectClear(lease, pdc, date)); break;
            case PdcEvent.Bounce:
                drafts.Add(PostingRules.PdcBounceReinstate(lease, pdc, date));
                // The reinstatement always posts on a bounce; the charge draft is added only for a
                // non-null, non-zero amount, so a bounce yields one or two drafts.
                if (bounceCharge is { } bc && !bc.IsZero)
                    drafts.Add(PostingRules.BounceCharge(lease, pdc, date, bc));
                break;
            case PdcEvent.Present: drafts.Add(PostingRules.IssuedChequePresented(lease, pdc, date)); break;
            case PdcEvent.Replace:
            case PdcEvent.Stop:
                break;   // no GL of their own
        }
        // Only Replace writes ReplacesChequeNo, and it writes the supplied replacement number, or the
        // cheque's own number when none is given; every other
        // event carries the existing value forward unchanged.
        return (pdc with
        {
            State = next,
            ReplacesChequeNo = ev == PdcEvent.Replace ? replacementChequeNo ?? pdc.ChequeNo : pdc.ReplacesChequeNo,
        }, drafts);
    }
}
