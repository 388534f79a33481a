namespace GardeLia.Shell;

using System.Globalization;
using GardeLia.Banking;
using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Pin one report's figure to the Home dashboard.
///
/// A report run through a period keeps the period on the tile, so it has to
/// be given one. FromText and ToText are the draft boxes, read in
/// <see cref="DateFormat"/>; Pin is refused while either is blank or unreadable.
/// </summary>
public sealed partial class TilePinVm : ObservableObject
{
    /// <summary>The date format the period boxes are read in.</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd";

    [ObservableProperty] string _report = "Trial balance";
    [ObservableProperty] string _figure = "tb.asset";

    /// <summary>What the tile is called on Home.</summary>
    [ObservableProperty] string _name = "";

    [ObservableProperty] string _fromText = "";
    [ObservableProperty] string _toText = "";
    [ObservableProperty] string _problem = "";

    /// <summary>Whether this report is run for a period rather than at a date.</summary>
    public bool NeedsPeriod => DashboardTiles.NeedsPeriod(Report);

    /// <summary>Carries the figure across when it is also a figure of the
    /// newly chosen report, otherwise it falls back to that report's first.</summary>
    public void ReportChanged(string report)
    {
        Report = report;
        var figures = DashboardTiles.FiguresFor(report);
        // Assumes every report has at least one figure; an empty list would throw here.
        if (!figures.Any(f => f.Figure == Figure)) Figure = figures[0].Figure;
        // Period text is cleared when leaving a period report, so a stale period cannot carry into
        // a later one.
        if (!NeedsPeriod) { FromText = ""; ToText = ""; }
    }

    public DateOnly? From => Parse(FromText);
    public DateOnly? To => Parse(ToText);
    DateOnly? Parse(string s) => DateInput.ParseDate(s, DateFormat);

    /// <summary>Why Pin would be refused, named for the one field that is wrong.</summary>
    public string? Refusal
    {
        get
        {
            // Checks run in this order, so only the first wrong field is named, and a name of
            // spaces counts as blank.
            if (string.IsNullOrWhiteSpace(Name)) return "Give the tile a name first.";
            if (DashboardTiles.Find(Figure) is null) return "Choose a figure.";
            // Reports not run for a period never look at the date boxes.
            if (!NeedsPeriod) return null;
            if (From is null) return "Type the period start as yyyy-mm-dd.";
            if (To is null) return "Type the period end as yyyy-mm-dd.";
            // A period starting and ending on the same day is accepted.
            if (From > To) return "The period ends before it starts.";
            return null;
        }
    }

    public bool CanPin => Refusal is null;
}

/// <summary>
/// One line of the money workspaces. DocLabel is the document's kind as plain
/// words, shown beside the document number when there is one.
/// </summary>
public sealed class MoneyRowVm : ObservableObject
{
    /// <summary>
    /// Negative amounts are shown in brackets with no minus sign, for example -1234.5 shows as
    /// (1,234.50).
    /// </summary>
    internal const string ScreenFormat = "#,##0.00;(#,##0.00)";

    public required string Date { get; init; }
    public required string Doc { get; init; }
    /// <summary>
    /// When DocLabel is empty the number is shown alone, without the separator.
    /// </summary>
    public string DocShown => DocLabel.Length != 0 ? Doc + " · " + DocLabel : Doc;
    public required string Description { get; init; }
    public required string Counterparty { get; init; }
    public required string Property { get; init; }
    public required string Account { get; init; }
    public Fils Debit { get; init; }
    public Fils Credit { get; init; }
    public bool NeedsReview { get; init; }
    public string? ReviewReason { get; init; }

    public string DebitText => Money(Debit);
    public string CreditText => Money(Credit);

    /// <summary>The amount for a cell; zero shows as blank.</summary>
    internal static string Money(Fils f) =>
        f.IsZero ? "" : f.ToMajor().ToString(ScreenFormat, CultureInfo.InvariantCulture);

    /// <summary>The amount, zero included.</summary>
    internal static string Amount(Fils f) =>
        f.ToMajor().ToString(ScreenFormat, CultureInfo.InvariantCulture);

    public string DocLabel { get; init; } = "";
}

internal static class Words
{
    internal const int OutstandingNamed = 12;

    /// <summary>
    /// The plural adds an s unless a form is given, for example Count(3, "bill") gives "3 bills"
    /// and Count(1, "bill") gives "1 bill".
    /// </summary>
    internal static string Count(int n, string one, string? many = null) =>
        $"{n} {(n == 1 ? one : many ?? one + "s")}";

    internal static string OutstandingNote(IEnumerable<OpenItem> items, string who, string settledBy)
    {
        var open = items.Where(o => o.IsOpen).ToList();
        if (open.Count == 0)
            return "Nothing is outstanding: " + settledBy + " settle every document listed.";

        // Only the first twelve open items are named in the order given; the note says oldest
        // first, so the caller must pass them in that order.
        var named = string.Join("; ", open.Take(OutstandingNamed)
            .Select(o => $"{o.DocNo} {MoneyRowVm.Money(o.Outstanding)} ({CounterpartyName(o.Counterparty)})"));
        // With fifteen open items the note names twelve and ends "; and 3 more".
        var more = open.Count > OutstandingNamed ? $"; and {open.Count - OutstandingNamed:N0} more" : "";
        return $"Outstanding is what {who} still owe after {settledBy}, oldest document first: {named}{more}.";
    }

    internal static string CounterpartyName(string cp) =>
        !string.IsNullOrWhiteSpace(cp) && !cp.StartsWith('(') ? cp : "no name recorded";
}

public sealed class HomeTileVm
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ValueText { get; init; }
    public required string CaptionText { get; init; }
}
