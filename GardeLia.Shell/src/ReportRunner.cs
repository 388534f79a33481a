using System.IO;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.RealEstate;
using GardeLia.Statutory;

namespace GardeLia.Shell;

/// <summary>One report's name, the inputs it asks for, and the prompt shown for them.
/// <see cref="OneFile"/> is set when a report writes a single csv (the FTA audit file) rather than the
/// named paged files the other reports produce.</summary>
public sealed record ReportSpec(string Name, ReportInputs Inputs, string Asks, bool OneFile = false);

/// <summary>
/// Maps report names to their exporters and reports which files a run produced in the output
/// folder.
/// </summary>
public static class ReportRunner
{
    /// <summary>One entity's cash-flow statement, classified for its books.</summary>
    public static CashFlow CashFlowOf(BooksFile books, string entityId, DateOnly from, DateOnly to)
        => Reports.CashFlowFor(books, entityId, from, to, CashFlowClassification.For(books, entityId));

    /// <summary>
    /// These names must match the case labels in Run exactly. Find ignores case but the switch does
    /// not, so a name that differs only in case finds a spec yet has no runner.
    /// </summary>
    public static IReadOnlyList<ReportSpec> All { get; } = new[]
    {
        new ReportSpec("Trial balance", ReportInputs.AsOf, "Trial balance as at"),
        new ReportSpec("Profit and loss", ReportInputs.Period, "Period covered by the statement"),
        new ReportSpec("Balance sheet", ReportInputs.AsOf, "Balance sheet as at"),
        new ReportSpec("Cash flow", ReportInputs.Period, "Period covered by the statement"),
        new ReportSpec("Owner statement", ReportInputs.Period, "Period covered by the statement"),
        new ReportSpec("Rent roll", ReportInputs.AsOf, "Rent roll as at"),
        new ReportSpec("PDC register", ReportInputs.None, ""),
        new ReportSpec("AR aging", ReportInputs.AsOf, "Aged as at"),
        new ReportSpec("AP aging", ReportInputs.AsOf, "Aged as at"),
        new ReportSpec("Fixed asset movement schedule", ReportInputs.Period, "Movement through"),
        new ReportSpec("Prepayment register", ReportInputs.AsOf, "Released up to and including the month of"),
        new ReportSpec("VAT summary", ReportInputs.Period, "Tax period"),
        new ReportSpec("VAT 201 workings", ReportInputs.Period, "Tax period"),
        new ReportSpec("FTA audit file", ReportInputs.Period, "Tax period", OneFile: true),
    };

    /// <summary>The spec a name was offered under, when there was one.</summary>
    public static ReportSpec? Find(string name) => All.FirstOrDefault(r =>
        string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The two reports that belong to the UAE's VAT return and are refused for books kept
    /// elsewhere.</summary>
    public static bool IsUaeStatutory(string name) =>
        string.Equals(name, "VAT 201 workings", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "FTA audit file", StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes one report into <paramref name="dir"/>. It returns the names of the files this run
    /// created or rewrote there, ordered by name. <paramref name="replaced"/>, when given, also collects
    /// the names of files that were already in the folder and have been rewritten.</summary>
    public static IReadOnlyList<string> Run(string reportName, BooksFile books, string entityId,
        DateOnly asOf, DateOnly from, DateOnly to, string dir, ICollection<string>? replaced = null)
    {
        // The jurisdiction check runs before any folder is created or file written, so a refused
        // report leaves the folder untouched.
        if (IsUaeStatutory(reportName) && !EntityJurisdiction.IsUae(books, entityId))
            throw new InvalidOperationException(reportName + " is the UAE's VAT return, and these books are for " + Countries.NameOf(EntityJurisdiction.CountryOf(books, entityId)) + ".");

        Directory.CreateDirectory(dir);
        // Snapshots every file's last-write time before the export, so the run can tell new and
        // rewritten files from ones it left alone.
        var before = Directory.GetFiles(dir).ToDictionary(f => f, f => File.GetLastWriteTimeUtc(f), StringComparer.OrdinalIgnoreCase);
        // A file counts as produced when it is new, its stamp changed, or its stamp is at or after
        // this start. The last test catches a rewrite whose stamp equals the snapshot taken in the
        // same second.
        var started = DateTime.UtcNow; // a file rewritten earlier in this same second has the same stamp

        // Null when the entity id is unknown. The exporters that take the name receive null then.
        var entity = books.GetEntities().FirstOrDefault(e => e.Id == entityId)?.NameEn;
        switch (reportName)
        {
            case "Trial balance":
                Exports.TrialBalance(books, entityId, asOf, dir);
                break;
            case "Profit and loss":
                Exports.ProfitAndLoss(books, entityId, from, to, dir);
                break;
            case "Balance sheet":
                Exports.BalanceSheet(books, entityId, asOf, dir);
                break;
            case "Cash flow":
                Exports.CashFlowStatement(CashFlowOf(books, entityId, from, to), dir, entity);
                break;
            case "Owner statement":
                // The owner statement is built over accounts 1800 and 2500.
                Exports.OwnerStatement(Reports.OwnerStatementFor(books, entityId, ["1800", "2500"], from, to), dir, entity);
                break;
            case "Rent roll":
                Exports.RentRoll(ReportData.RentRollRows(books.GetLeases(entityId), asOf), asOf, dir, entity);
                break;
            case "PDC register":
                Exports.PdcRegister(ReportData.PdcRegisterRows(books.GetPdcs(entityId)), dir, entity);
                break;
            case "AR aging":
                Exports.Aging(books, entityId, asOf, dir);
                break;
            case "AP aging":
                Exports.ApAging(books, entityId, asOf, dir);
                break;
            case "Fixed asset movement schedule":
                Exports.AssetMovementSchedule(books, entityId, from, to, dir);
                break;
            case "Prepayment register":
                Exports.PrepaymentRegisterReport(books, entityId, "1230", asOf, dir);
                break;
            case "VAT summary":
                Exports.VatSummary(books, entityId, from, to, dir);
                break;
            case "VAT 201 workings":
                Exports.Vat201(books, entityId, from, to, dir);
                break;
            case "FTA audit file":
                // Unlike the lookup above, First throws when the entity id is missing from the
                // books.
                var (csv, _) = FafBuilder.Build(books, books.GetEntities().First(e => e.Id == entityId), from, to,
                    "2300", "2310");
                var path = Path.Combine(dir, $"fta-audit-file-{entityId}-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}.csv");
                // UTF-8 with no byte-order mark, so the csv starts with its first field rather
                // than a BOM.
                File.WriteAllText(path, csv, new System.Text.UTF8Encoding(false));
                break;
            default:
                throw new InvalidOperationException($"There is no runner for \"{reportName}\".");
        }

        // The second comparison only uses before[f] once ContainsKey has shown the key exists, so
        // it cannot throw.
        var after = Directory.GetFiles(dir).Where(f => !before.ContainsKey(f) || File.GetLastWriteTimeUtc(f) != before[f] || File.GetLastWriteTimeUtc(f) >= started).ToList();
        // A file already in the folder that this click rewrote is replaced, not merely added — the
        // pages of a paginated report re-render under the same names when the rows they hold change.
        if (replaced is not null)
            foreach (var name in after.Where(before.ContainsKey).Select(Path.GetFileName)
                .Order(StringComparer.OrdinalIgnoreCase)!)
                replaced.Add(name!);
        // Names are sorted case-insensitively, the same order as the replaced list.
        var produced = new List<string>();
        produced.AddRange(after.Select(Path.GetFileName).Where(f => f != null).Select(f => f!)
            .Order(StringComparer.OrdinalIgnoreCase));
        return produced;
    }
}
