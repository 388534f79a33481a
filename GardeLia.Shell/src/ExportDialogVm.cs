using System.IO;
using System.Globalization;
using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// What the export dialog says and what Export produces, with no window under it.
/// </summary>
public sealed partial class ExportDialogVm : ObservableObject
{
    [ObservableProperty] private string? _problem;
    [ObservableProperty] private string _asOfText = "";
    [ObservableProperty] private string _fromText = "";
    [ObservableProperty] private string _toText = "";
    [ObservableProperty] private string _folder = "";

    /// <summary>The files the last Export wrote, base names only.</summary>
    public List<string> Written { get; } = new();
    /// <summary>Which of them wrote over an older file.</summary>
    public List<string> Replaced { get; } = new();

    /// <summary>Names the date boxes' Tag, so the page finds its example text.</summary>
    public const string DateExampleTag = "export-date-example";

    public ExportDialogVm(string reportName, DateOnly today,
        string? dateFormat = null, int yearEndMonth = FinancialYear.DefaultEndMonth, string? folder = null)
    {
        ReportName = reportName;
        Spec = ReportRunner.Find(reportName);
        DateFormat = string.IsNullOrWhiteSpace(dateFormat) ? "yyyy-MM-dd" : dateFormat;

        // Seeded whatever Inputs the report takes, so a report that needs one box still finds the
        // others filled with a sensible default.
        AsOfText = Show(today);
        (DateOnly from, DateOnly to) = reportName == "VAT summary"
            ? LastWholeQuarter(today)
            : (FinancialYear.YearContaining(today, yearEndMonth).Item1, today);
        FromText = Show(from);
        ToText = Show(to);

        // A blank or all-space folder falls back to DefaultFolder.
        Folder = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder;
    }

    /// <summary>Where a new entity's export lands.</summary>
    public static string DefaultFolder =>
        Path.Combine(SampleBooks.DefaultFolder, "Exports");

    /// <summary>macOS reveals a file in the Finder; everywhere else it opens the folder.</summary>
    public static string OpenFolderLabel =>
        OperatingSystem.IsMacOS() ? "Show in Finder" : "Open folder";

    /// <summary>The three months before this one, the shape Make Tax Digital wants.</summary>
    /// <remarks>
    /// While the quarter is still running the last whole one ends on the day
    /// before it began; on the quarter's last day it is the quarter itself.
    /// </remarks>
    public static (DateOnly From, DateOnly To) LastWholeQuarter(DateOnly today)
    {
        // Month 1 to 3 maps to 1, 4 to 6 to 4 and so on; 14 May gives a quarter of 1 April to 30
        // June, so the last whole one is 1 January to 31 March.
        DateOnly thisStart = new(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        DateOnly thisEnd = thisStart.AddMonths(3).AddDays(-1);
        return thisEnd == today
            ? (thisStart, thisEnd)
            : (thisStart.AddMonths(-3), thisStart.AddDays(-1));
    }

    /// <summary>What the report covers, or null where the books alone cover it.</summary>
    public string? Covers => ReportName switch
    {
        "Trial balance" => "Covers every entry dated on or before this date. At a year end that has been closed it shows the figures before the close, the ones accounts are drawn from, and its heading says so.",
        "Balance sheet" => "Covers every entry dated on or before this date, a year-end close included.",
        "Profit and loss" => "Covers the entries dated in the period. A year-end close is not counted, so a closed year still shows its result.",
        _ when Inputs == ReportInputs.None => "Covers everything in these books, whatever its date. This report does not take a date or a period.",
        _ => null,
    };

    /// <summary>The example the date field shows beside its value.</summary>
    /// <remarks>
    /// One definition for both boxes, so the two cannot drift apart when the
    /// format changes.
    /// </remarks>
    public static string DateExample(string format) =>
        $"For example {new DateOnly(2025, 6, 30).ToString(format, CultureInfo.InvariantCulture)}, or pick from the calendar.";

    /// <summary>The report to run.</summary>
    public string ReportName { get; }
    /// <summary>The format dates are shown and read in.</summary>
    public string DateFormat { get; }
    string Show(DateOnly d) =>
        d.ToString(DateFormat, CultureInfo.InvariantCulture);

    public ReportSpec? Spec { get; }
    /// <summary>Where the last export was written, and so what to open.</summary>
    public string? WrittenFolder { get; private set; }
    /// <summary>
    /// Null until a run has written at least one file; the three wordings tell none replaced, all
    /// replaced and some replaced apart.
    /// </summary>
    public string? DoneText =>
        Written.Count == 0 || WrittenFolder is null ? null
        : Replaced.Count == 0
            ? "Written into " + WrittenFolder
            : Replaced.Count == Written.Count
                ? "Written into " + WrittenFolder + ", replacing the earlier files of the same name"
                : $"Written into {WrittenFolder}; {Replaced.Count} of them replaced earlier files of the same name";

    public ReportInputs Inputs => Spec?.Inputs ?? ReportInputs.None;

    DateOnly? Parse(string s) => DateInput.ParseDate(s, DateFormat);

    /// <summary>Why this cannot run, or null when it can.</summary>
    public string? Validate()
    {
        if (Spec is null) return "There is no runner for \"" + ReportName + "\".";
        // A folder of only spaces counts as not chosen.
        if (Folder.Trim().Length == 0) return "Choose a folder to write the files into.";
        if (Inputs == ReportInputs.AsOf && Parse(AsOfText) is null)
            return $"\"{AsOfText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.";
        if (Inputs == ReportInputs.Period)
        {
            if (Parse(FromText) is not { } from) return $"\"{FromText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.";
            if (Parse(ToText) is not { } to) return $"\"{ToText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.";
            // The error shows both dates as yyyy-MM-dd rather than DateFormat, so the order is
            // plain whatever format the user reads dates in.
            if (from > to) return $"The period ends ({to:yyyy-MM-dd}) before it starts ({from:yyyy-MM-dd}).";
        }
        return null;
    }

    /// <summary>
    /// These fall back to today only when the text does not parse; Run calls Validate first, so the
    /// fallback is never used for an input the report takes.
    /// </summary>
    public DateOnly AsOf => Parse(AsOfText) ?? DateOnly.FromDateTime(DateTime.Today);
    public DateOnly From => Parse(FromText) ?? DateOnly.FromDateTime(DateTime.Today);
    public DateOnly To => Parse(ToText) ?? DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Run the export. Returns false, with Problem set, when it could not.</summary>
    public bool Run(BooksFile? books, string entityId)
    {
        Written.Clear();
        Replaced.Clear();
        WrittenFolder = null;

        // The lists and WrittenFolder are cleared before validation, so a failed run never leaves
        // the previous run's DoneText showing.
        if ((Problem = Validate()) is not null) return false;
        try
        {
            // ReportRunner fills Replaced as it writes, which is why both lists are cleared
            // together above.
            Written.AddRange(ReportRunner.Run(
                ReportName, books, entityId, AsOf, From, To, Folder, Replaced));
            // A run that writes nothing counts as a failure, and WrittenFolder stays null so there
            // is nothing to open.
            if (Written.Count == 0)
            {
                Problem = "The report ran and wrote nothing. Nothing was changed on disk.";
                return false;
            }
            WrittenFolder = Folder;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            Problem = ex.Message;
            return false;
        }
    }
}
