/*
 * Builds the read-only review of one lease from the books. Build finds the lease master by entity
 * and id, converts it with ReMasters.ToLease, and fills headline texts. It then adds rent step
 * rows from StepRows and one schedule row per month from StraightLineEngine.Generate. It also sets
 * a totals row, notes on recognition, straight-lining and the tie to contracted consideration, a
 * cash received line, and the charge rows. The row classes hold only preformatted strings and
 * flags that are set once when each row is created.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>One rent step as the owner reads it.</summary>
public sealed class RentStepRowVm : ObservableObject
{
    /// <summary>
    /// Each value is text already formatted by StepRows; the row does no arithmetic of its own.
    /// </summary>
    public required string Step { get; init; }
    public required string Months { get; init; }
    public required string MonthlyRent { get; init; }
    public required string StepTotal { get; init; }

    /// <summary>A step at the zero rent of a rent-free grant, which reads more plainly.</summary>
    public bool IsRentFree { get; init; }
}

/// <summary>One calendar month of the straight-line schedule.</summary>
public sealed class ScheduleRowVm : ObservableObject
{
    public required string Month { get; init; }
    public required string Period { get; init; }
    public required string Days { get; init; }
    public required string CashRent { get; init; }
    public required string Recognised { get; init; }
    public required string Adjustment { get; init; }
    /// <summary>
    /// IsPartPeriod copies the engine's flag for that month. IsTotal is set only on the
    /// ScheduleTotal row built in Build.
    /// </summary>
    public bool IsPartPeriod { get; init; }
    public bool IsTotal { get; init; }
}

/// <summary>
/// The lease back to the owner: the rent steps as entered, and the straight line the engine
/// derived, month by month. This is the part an accountant checks before booking the schedule.
/// </summary>
public sealed partial class LeaseReviewVm : ObservableObject
{
    [ObservableProperty] private string _leaseId = "";
    [ObservableProperty] private string _property = "";
    [ObservableProperty] private string _tenant = "";
    [ObservableProperty] private string _type = "";
    [ObservableProperty] private string _term = "";
    [ObservableProperty] private string _contractedText = "";
    [ObservableProperty] private string _recognitionNote = "";
    [ObservableProperty] private string _straightLineNote = "";
    [ObservableProperty] private string _renewalNote = "";
    [ObservableProperty] private string _tieNote = "";

    /// <summary>What the bank did with the contract's advance money, from the postings themselves.</summary>
    [ObservableProperty] private string _cashReceivedNote = "";

    public ObservableCollection<RentStepRowVm> Steps { get; } = new();

    public ObservableCollection<ScheduleRowVm> Schedule { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<LeaseChargeRowVm> Charges { get; } = new();

    /// <summary>
    /// Stays null until Build assigns it, so a view model made any other way has no totals row.
    /// </summary>
    public ScheduleRowVm ScheduleTotal { get; private set; } = null!;

    /// <summary>
    /// Returns one merged line when LeaseEntryVm.IsRoundedFlat holds, otherwise one line per
    /// segment numbered from 1. In both cases a trailing part-month line is added when the lease
    /// has a stub.
    /// </summary>
    public static IReadOnlyList<RentStepRowVm> StepRows(Lease lease)
    {
        List<RentStepRowVm> rows = new List<RentStepRowVm>();
        if (LeaseEntryVm.IsRoundedFlat(lease))
        {
            // One line, but its total is the rent actually over the term.
            Fils total = lease.Segments.Aggregate(Fils.Zero, (Fils a, RentSegment s) =>
                a + new Fils(s.MonthlyCashRent.Value * s.Months));
            rows.Add(new RentStepRowVm
            {
                Step = "1",
                Months = lease.TotalMonths.ToString(CultureInfo.InvariantCulture),
                MonthlyRent = MoneyRowVm.Money(lease.Segments[0].MonthlyCashRent),
                StepTotal = MoneyRowVm.Money(total),
            });
        }
        else
        {
            // A zero-rent segment shows "rent free" and sets IsRentFree. Its step total is still
            // computed, and 0 times any months gives 0.
            rows.AddRange(lease.Segments.Select((RentSegment s, int i) => new RentStepRowVm
            {
                Step = (i + 1).ToString(CultureInfo.InvariantCulture),
                Months = s.Months.ToString(CultureInfo.InvariantCulture),
                MonthlyRent = s.MonthlyCashRent.IsZero ? "rent free" : MoneyRowVm.Money(s.MonthlyCashRent),
                StepTotal = MoneyRowVm.Money(new Fils(s.MonthlyCashRent.Value * s.Months)),
                IsRentFree = s.MonthlyCashRent.IsZero,
            }));
        }

        // The stub line is appended after whichever branch ran. Its Months column holds a day
        // count from Words.Count, not months.
        LeaseStub? stub = lease.Stub;
        if (stub is not null)
        {
            // A part step's rent is a share of the month in days, not a month's rent.
            rows.Add(new RentStepRowVm
            {
                Step = "part month",
                Months = Words.Count(stub.Days, "day"),
                MonthlyRent = stub.CashRent.IsZero ? "rent free" : "by days",
                StepTotal = MoneyRowVm.Money(stub.CashRent),
                IsRentFree = stub.CashRent.IsZero,
            });
        }
        return rows;
    }

    /// <summary>
    /// The review for one lease: its steps as entered, its term, and the straight-line
    /// schedule the engine produces from them.
    /// </summary>
    public static LeaseReviewVm? Build(BooksFile books, string entityId, string leaseId)
    {
        // Only leases of the given entity are searched; if ids repeat, the first match is used.
        LeaseMaster? master = books.GetLeases(entityId).FirstOrDefault(l => l.Id == leaseId);
        if (master is null)
        {
            // When no lease matches, the caller receives null instead of an empty review.
            return null;
        }
        Lease lease = ReMasters.ToLease(master);

        LeaseReviewVm vm = new()
        {
            LeaseId = lease.Id,
            Property = lease.PropertyId,
            Tenant = lease.TenantName,
            Type = lease.Type.DisplayName(),
            Term = $"{lease.StartDate:yyyy-MM-dd} to {lease.EndDate:yyyy-MM-dd} ({lease.TermWords})"
                   + (lease.Amendments is { Count: > 0 } a
                       ? $", amended from {lease.StartMonth.AddMonths(a[a.Count - 1].FromIndex):yyyy-MM}"
                       : "") +
                   (lease.TerminatedOn is { } t ? $", ended early on {t:yyyy-MM-dd}" : ""),
            ContractedText = MoneyRowVm.Money(lease.TotalNetConsideration),
            RenewalNote = lease.PredecessorLeaseId is null
                ? ""
                : $"Renewal of {lease.PredecessorLeaseId}. A renewal is a new lease, not a modification of the old one.",
        };

        foreach (RentStepRowVm s in StepRows(lease))
        {
            vm.Steps.Add(s);
        }

        IReadOnlyList<ScheduleMonth> months = StraightLineEngine.Generate(lease);
        foreach (ScheduleMonth m in months)
        {
            vm.Schedule.Add(new ScheduleRowVm
            {
                Month = m.Month.ToString("yyyy-MM"),
                Period = m.From == default ? "" : $"{m.From:yyyy-MM-dd} to {m.To:yyyy-MM-dd}",
                Days = m.Days == 0 ? "" : m.Days.ToString(CultureInfo.InvariantCulture),
                CashRent = MoneyRowVm.Money(m.CashRent),
                Recognised = MoneyRowVm.Money(m.StraightLine),
                Adjustment = MoneyRowVm.Money(m.StraightLineAdjustment),
                IsPartPeriod = m.IsPartPeriod,
            });
        }
        // Chooses among three texts. Starting on the first with no stub gives whole months. No
        // stub without a first-of-month start makes the first and last months part periods. With a
        // stub, only the last month is partial when the lease starts on the first, otherwise the
        // first and last are.
        vm.RecognitionNote = lease.StartsOnTheFirst && lease.Stub is null
            ? $"{months.Count} whole calendar months."
            : lease.Stub is null
                ? $"{months.Count} calendar months for a {lease.TotalMonths}-month term; the first and last are "
                  + "part periods, prorated by day."
                : $"{months.Count} calendar months for a term of {lease.TermWords}; "
                  + $"{(lease.StartsOnTheFirst ? "the last is a part period" : "the first and last are part periods")}, prorated by day.";

        // The type is checked before IsFlat, so a short-stay lease gets the short-stay text even
        // when its rent is flat.
        vm.StraightLineNote = !lease.Type.IsStraightLined()
            ? "Short-stay income is recognised per stay, so this lease is not straight-lined."
            : lease.IsFlat
                ? "The rent never changes, so recognition equals the rent and no straight-line adjustment arises."
                : "The rent steps, so recognition is levelled and the adjustment column carries the difference.";

        // This recognised sum feeds both the totals row and the tie check below.
        Fils recognised = months.Aggregate(Fils.Zero, (Fils a, ScheduleMonth r) => a + r.StraightLine);
        vm.ScheduleTotal = new ScheduleRowVm
        {
            Month = "Total",
            Period = "",
            Days = months.Sum(r => r.Days).ToString(CultureInfo.InvariantCulture),
            CashRent = MoneyRowVm.Money(months.Aggregate(Fils.Zero, (Fils a, ScheduleMonth r) => a + r.CashRent)),
            Recognised = MoneyRowVm.Money(recognised),
            Adjustment = months.Aggregate(Fils.Zero, (Fils a, ScheduleMonth r) => a + r.StraightLineAdjustment).IsZero
                ? "0.00"
                : MoneyRowVm.Money(months.Aggregate(Fils.Zero, (Fils a, ScheduleMonth r) => a + r.StraightLineAdjustment)),
            IsTotal = true,
        };
        // Exact Fils equality is required; a difference of a single unit shows the upper-case
        // warning with both amounts.
        vm.TieNote = recognised == lease.TotalNetConsideration
            ? $"Recognition ties to contracted consideration exactly ({MoneyRowVm.Money(recognised)})."
            : $"RECOGNITION DOES NOT TIE: {MoneyRowVm.Money(recognised)} against {MoneyRowVm.Money(lease.TotalNetConsideration)} contracted.";

        // The cash line comes from a ChequeClearanceVm built for this same entity and lease.
        vm.CashReceivedNote = ChequeClearanceVm.Build(books, entityId, lease.Id).CashReceivedLine();

        // Adds one row per charge line view. The treatment's enum name is split with SplitCamel,
        // and the defer flag reads Yes or No.
        foreach (GardeLia.RealEstate.LeaseCharges.ChargeLineView ch in GardeLia.RealEstate.LeaseCharges.ViewFor(books, entityId, lease.Id))
        {
            vm.Charges.Add(new LeaseChargeRowVm
            {
                Lease = lease.Id,
                Code = ch.Line.ChargeCode,
                Label = ch.LabelEn,
                Amount = MoneyRowVm.Money(ch.Line.Amount),
                Period = $"{ch.Line.FromDate:yyyy-MM-dd} to {ch.Line.ToDate:yyyy-MM-dd}",
                Treatment = SurfaceData.SplitCamel(ch.Treatment.ToString()),
                Defers = ch.Defers ? "Yes" : "No",
            });
        }

        return vm;
    }
}
