// Stand-in for the outside LeaseRail contract-reading engine, which no registry serves. It carries only
// the members GardeLia calls, and it reads one plain layout from a PDF's text layer (see the README):
// labelled lines "Label: value" and a payment schedule of rows separated by '|'. What it cannot read it
// leaves out and names in a red flag; nothing is guessed. Scanned pages (no text layer) are not read.
using System.Globalization;
using LeaseRail.Ocr;
using UglyToad.PdfPig;

namespace LeaseRail.Core;

public enum ExtractionTier { TemplateText, TemplateOcr, Generic, Unknown, Validated }

public enum ExtractionRoute { Text, Ocr, Unknown, CommercialLease }

public enum Confidence { Low, Medium, High }

public enum PaymentOrigin { Extracted, Derived, Manual, Unknown }

public sealed record ExtractedField(string Name, string? Value, string? RawText, Confidence Confidence);

public sealed record RedFlag(string Code, string Message, string? FieldName);

public sealed record ExtractedPayment(int Sequence, string DueDate, string Amount, string Currency, string? ChequeNumber,
    string? BankName, Confidence Confidence, string ChargeType, string? ChargeLabel, string? PeriodLabel,
    string? CoveredFrom, string? CoveredTo, string? VatAmount, string? TotalAmount, PaymentOrigin Origin);

public sealed record DocumentResult(string SourceFile, string FormFamily, ExtractionTier Tier, ExtractionRoute Route,
    IReadOnlyList<ExtractedField> Fields, IReadOnlyList<RedFlag> RedFlags, IReadOnlyList<ExtractedPayment> Payments);

public sealed class LeaseRailEngine
{
    private enum Kind { Text, Date, Amount, Count }

    // The printed label of each field the layout carries, the field it fills and how its value is read, in
    // the order the fields are handed back (GardeLia's ContractFields.All, the property line after the building).
    private static readonly (string Label, string Field, Kind Kind)[] Labels =
    [
        ("Registration number", "registration_number", Kind.Text),
        ("Tenant", "tenant_name_en", Kind.Text),
        ("Landlord", "landlord_name_en", Kind.Text),
        ("Building", "building_name", Kind.Text),
        ("Property", "property_location", Kind.Text),
        ("Unit", "unit_number", Kind.Text),
        ("Property type", "property_type", Kind.Text),
        ("Property usage", "property_usage", Kind.Text),
        ("Start date", "start_date", Kind.Date),
        ("End date", "end_date", Kind.Date),
        ("Term in months", "contract_period_months", Kind.Count),
        ("Annual rent", "annual_rent", Kind.Amount),
        ("Currency", "currency", Kind.Text),
        ("Security deposit", "security_deposit", Kind.Amount),
        ("Number of cheques", "cheque_count", Kind.Count),
    ];

    // The printed charge of a schedule row and the charge type it is; any other printed charge is "other".
    private static readonly Dictionary<string, string> Charges = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Rent"] = "base_rent",
        ["Security deposit"] = "security_deposit",
        ["Registration fee"] = "registration_fee",
        ["Registration admin fee"] = "registration_admin",
        ["Admin fee"] = "admin_fee",
        ["Service charge"] = "service_charge",
        ["Commission"] = "commission",
    };

    private readonly Func<string, IReadOnlyList<string>>? _injectedSource;

    /// <param name="injectedSource">Gives a file's text lines instead of reading them from its PDF.</param>
    /// <param name="extraTemplates">Further layouts; the stand-in reads only its own, so these are not used.</param>
    /// <param name="ocr">Text recognition for scanned pages; the stand-in's cannot recognise text, so it is not used.</param>
    public LeaseRailEngine(Func<string, IReadOnlyList<string>>? injectedSource, IEnumerable<string>? extraTemplates,
        PaddleOcrEngine? ocr)
        => _injectedSource = injectedSource;

    public DocumentResult Process(string path)
    {
        var lines = _injectedSource?.Invoke(path) ?? ReadLines(path);
        var flags = new List<RedFlag>();
        if (lines.Count == 0)
        {
            flags.Add(new RedFlag("RF01", "the PDF has no text layer, so it is a scanned page, and text recognition "
                + "is not available here: nothing was read from it", null));
            return new DocumentResult(path, "generic", ExtractionTier.Unknown, ExtractionRoute.Unknown, [], flags, []);
        }

        string? form = null;
        var fields = new List<ExtractedField>();
        var payments = new List<ExtractedPayment>();
        var inSchedule = false;
        foreach (var line in lines)
        {
            if (inSchedule && line.Contains('|'))
            {
                var cells = line.Split('|').Select(c => c.Trim()).ToArray();
                if (int.TryParse(cells[0], NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
                    ReadRow(seq, cells, line, fields, payments, flags);
                continue;
            }
            inSchedule = line.Equals("Payment schedule", StringComparison.OrdinalIgnoreCase);
            var colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            var label = line[..colon].Trim();
            var raw = line[(colon + 1)..].Trim();
            if (label.Equals("Form", StringComparison.OrdinalIgnoreCase))
                form ??= raw;
            else if (Array.FindIndex(Labels, l => l.Label.Equals(label, StringComparison.OrdinalIgnoreCase)) is var at and >= 0
                && fields.All(f => f.Name != Labels[at].Field))
            {
                var known = Labels[at];
                var value = raw.Length == 0 ? "" : Read(raw, known.Kind);
                if (value is null)
                    flags.Add(new RedFlag("RF02", $"'{raw}' is printed as the {label.ToLowerInvariant()} and could not be read as "
                        + (known.Kind == Kind.Date ? "a date (yyyy-MM-dd)" : known.Kind == Kind.Count ? "a whole number" : "an amount"), known.Field));
                fields.Add(new ExtractedField(known.Field, value, line, value is null ? Confidence.Low : Confidence.High));
            }
        }

        var tier = form is null ? ExtractionTier.Generic
            : flags.Count == 0 ? ExtractionTier.Validated : ExtractionTier.TemplateText;
        return new DocumentResult(path, form ?? "generic", tier, ExtractionRoute.Text,
            [.. fields.OrderBy(f => Array.FindIndex(Labels, l => l.Field == f.Name))], flags, payments);
    }

    /// <summary>One schedule row: No | Due date | Charge | Cheque no. | Bank | Covers | Amount | VAT | Total.</summary>
    private static void ReadRow(int seq, string[] cells, string line, List<ExtractedField> fields,
        List<ExtractedPayment> payments, List<RedFlag> flags)
    {
        string? Cell(int i) => cells.Length > i && cells[i].Length > 0 ? cells[i] : null;

        var due = Cell(1) is { } d ? Read(d, Kind.Date) : null;
        var amount = Cell(6) is { } a ? Read(a, Kind.Amount) : null;
        var vat = Cell(7) is { } v ? Read(v, Kind.Amount) : null;
        var total = Cell(8) is { } t ? Read(t, Kind.Amount) : null;
        var covers = Cell(5)?.Split(" to ", StringSplitOptions.TrimEntries);
        var from = covers?.Length == 2 ? Read(covers[0], Kind.Date) : null;
        var to = covers?.Length == 2 ? Read(covers[1], Kind.Date) : null;
        if (cells.Length != 9 || due is null || amount is null || (Cell(7) is not null && vat is null)
            || (Cell(8) is not null && total is null) || (covers is not null && (from is null || to is null)))
        {
            flags.Add(new RedFlag("RF03", $"payment schedule row {seq} could not be read, so it is left out: '{line}'", null));
            return;
        }
        var charge = Cell(2);
        var type = charge is null ? "unknown" : Charges.GetValueOrDefault(charge, "other");
        payments.Add(new ExtractedPayment(seq, due, amount,
            fields.FirstOrDefault(f => f.Name == "currency")?.Value ?? "", Cell(3), Cell(4), Confidence.High,
            type, type == "other" ? charge : null, Cell(5), from, to, vat, total, PaymentOrigin.Extracted));
    }

    /// <summary>A printed value in the form the results carry it, or null when it cannot be read as one.</summary>
    private static string? Read(string raw, Kind kind) => kind switch
    {
        Kind.Date => DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? raw : null,
        Kind.Amount => decimal.TryParse(raw.Replace(",", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var m)
            ? m.ToString(CultureInfo.InvariantCulture) : null,
        Kind.Count => int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n.ToString(CultureInfo.InvariantCulture) : null,
        _ => raw,
    };

    /// <summary>The text layer's lines, page by page from the top, each line's letters in reading order.</summary>
    private static List<string> ReadLines(string path)
    {
        var lines = new List<string>();
        using var pdf = PdfDocument.Open(path);
        foreach (var page in pdf.GetPages())
        {
            foreach (var row in page.Letters.GroupBy(l => Math.Round(l.StartBaseLine.Y)).OrderByDescending(g => g.Key))
            {
                var text = new System.Text.StringBuilder();
                double? end = null;
                foreach (var letter in row.OrderBy(l => l.StartBaseLine.X))
                {
                    // A gap wider than a third of the type size is a space the text layer did not write out.
                    if (end is { } e && letter.StartBaseLine.X - e > letter.PointSize / 3)
                        text.Append(' ');
                    text.Append(letter.Value);
                    end = letter.EndBaseLine.X;
                }
                var line = string.Join(' ', text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (line.Length > 0)
                    lines.Add(line);
            }
        }
        return lines;
    }
}
