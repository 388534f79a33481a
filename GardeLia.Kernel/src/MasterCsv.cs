using System.Globalization;
using System.Text;

namespace GardeLia.Kernel;

/// <summary>What the outcome of reading a CSV was, and what could not be read.</summary>
/// <remarks>
/// This is deliberately not a <see cref="Result{TValue}"/>: a spreadsheet almost always has some
/// mistakes in it, so the useful answer is "here are the rows that are right, and here is what is
/// wrong with the nine that are not", not "nothing" just because one cell has a word in it.
/// </remarks>
public sealed record MasterImport(MasterKind Kind, IReadOnlyList<object> Records, IReadOnlyList<string> Refusals)
{
    /// <summary>True when every row the file held was accepted.</summary>
    public bool Accepted => Refusals.Count == 0 && Records.Count > 0;
}

/// <summary>
/// Writes the CSV templates and turns a filled one into records the register already accepts.
///
/// A CSV is a way to read an entry, never a second register: whatever comes out of <see cref="Parse"/>
/// goes through the same add function the screen uses, so a file that imports is one that could be
/// typed by hand, and a file that does not import says exactly which cell and why.
/// </summary>
public static class MasterCsv
{
    /// <summary>The columns for a kind, in the order the template shows them.</summary>
    public static IReadOnlyList<MasterColumn> Columns(MasterKind kind) => kind switch
    {
        MasterKind.Account =>
        [
            new("Account code", "Your own code. Unique within the company.", true, "1100", MasterFieldRule.Key),
            new("Name", "What this account is called on reports.", true, "Bank - current account", MasterFieldRule.Free),
            new("Name (Arabic)", "Optional. Left empty if you do not report in Arabic.", false, "الحساب الجاري", MasterFieldRule.Free),
            new("Type", "One of: Asset, Liability, Equity, Income, Expense.", true, "Asset", MasterFieldRule.Settled),
            new("Clearing account", "Yes for due-to / due-from accounts used to move money between properties or companies. No otherwise.", false, "No", MasterFieldRule.Settled),
            new("Bank account", "Yes for the account that money in a bank account is recorded in, which a bank account record posts to. No otherwise.", false, "Yes", MasterFieldRule.Free),
        ],

        MasterKind.Property =>
        [
            new("Property code", "Your own code. Unique within the company, and it labels every posting.", true, "TOWER-01", MasterFieldRule.Key),
            new("Name", "The building or unit as you refer to it.", true, "Marina Vista Tower", MasterFieldRule.Free),
            new("Jurisdiction", "Where it sits. Used by the regional statutory reports only.", false, "Dubai", MasterFieldRule.Settled),
            new("Use", "Commercial or Residential. It decides which rent charge code applies.", true, "Commercial", MasterFieldRule.Settled),
        ],

        MasterKind.BankAccount =>
        [
            new("Bank account code", "Your own code for this account.", true, "BANK-AED-01", MasterFieldRule.Key),
            new("Posts to account", "The code of the chart-of-accounts account this bank account posts to.", true, "1100", MasterFieldRule.Settled),
            new("Kind", "Dedicated if it belongs to one property, Pooled if it holds several.", true, "Pooled", MasterFieldRule.Settled),
            new("Property", "Only for a Dedicated account: the property code it belongs to.", false, "", MasterFieldRule.Settled),
            new("Bank name", "Optional. The bank that holds this account.", false, "Example Bank", MasterFieldRule.Free),
            new("IBAN", "Optional. As printed on the statement; spaces are fine. Checked by its check digits.", false, "GB82 WEST 1234 5698 7654 32", MasterFieldRule.Free),
        ],

        MasterKind.ChargeCode =>
        [
            new("Charge code", "Your own code for a thing you bill a tenant.", true, "SVC", MasterFieldRule.Key),
            new("Label", "What appears on the invoice.", true, "Service charge", MasterFieldRule.Free),
            new("Label (Arabic)", "Optional.", false, "رسوم الخدمة", MasterFieldRule.Free),
            new("VAT treatment", "One of: Standard, ZeroRated, Exempt, OutOfScope.", true, "Standard", MasterFieldRule.Settled),
            new("Posts to account", "The account this charge posts to: an income account for rent and fees, a liability account for a deposit.", true, "4100", MasterFieldRule.Settled),
            new("Is rent", "Yes only for rent. Rent feeds the lease schedule; nothing else does.", false, "No", MasterFieldRule.Settled),
            new("Spread over the period", "Yes if it is billed for a period and earned across it, like rent or service charge.", false, "Yes", MasterFieldRule.Settled),
        ],

        MasterKind.TaxRate =>
        [
            new("Tax code", "The code this rate belongs to.", true, "SR", MasterFieldRule.Key),
            new("Effective from", "yyyy-MM-dd. A rate change is a new row, never an edit.", true, "2018-01-01", MasterFieldRule.Key),
            new("Rate %", "The percentage, as a number. 5 means five per cent.", true, "5", MasterFieldRule.Settled),
        ],

        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The CSV a new entity is handed: headings, one worked example, and notes.
    ///
    /// The notes are CSV comments, so Excel shows them as text and this file still round-trips
    /// through <see cref="Parse"/> untouched.
    /// </summary>
    public static string Template(MasterKind kind)
    {
        var columns = Columns(kind);
        var sb = new StringBuilder();
        // The headings here must match Columns exactly, because Parse compares row 1 against them.
        sb.AppendLine(string.Join(",", columns.Select(c => Escape(c.Header))));
        sb.AppendLine(string.Join(",", columns.Select(c => Escape(c.Example))));
        // The blank line and the # lines are skipped by Parse, so an untouched template imports as
        // just the example row.
        sb.AppendLine();
        sb.AppendLine($"# {MasterRegister.Label(kind)} — what GardeLia reads from this file.");
        sb.AppendLine("# Row 1 is the headings and must stay exactly as it is. Row 2 is an example: replace it.");
        sb.AppendLine("# Lines starting with # are ignored, so you can leave these in place.");
        foreach (var c in columns)
        {
            sb.AppendLine($"# {c.Header}{(c.Required ? " (required)" : " (optional)")}: {c.Note}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// One register row as the cells a file would hold, in the order <see cref="Columns"/> lists them.
    ///
    /// Exporting is only the reverse of <see cref="Parse"/> when this and the reader agree on what a
    /// cell means, so they sit together.
    /// </summary>
    public static IReadOnlyList<string> Cells(MasterKind kind, object record) => record switch
    {
        Account a => [a.Code, a.NameEn, a.NameAr, a.Type.ToString(), YesNo(a.IsClearing), YesNo(a.IsBank)],
        Property p => [p.Id, p.Name, p.Emirate ?? "", p.UseClass == 'C' ? "Commercial" : "Residential"],
        BankAccount b => [b.Id, b.GlAccountCode, b.Archetype.ToString(), b.LockedPropertyId ?? "", b.BankName ?? "", b.Iban is null ? "" : Iban.Printed(b.Iban)],
        ChargeCode c => [c.Code, c.LabelEn, c.LabelAr, c.Treatment.ToString(), c.AccountCode, YesNo(c.IsRent), YesNo(c.Defers)],
        TaxRate t => [t.TaxCode, t.EffectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (t.RateBasisPoints / 100m).ToString("0.##", CultureInfo.InvariantCulture)],
        _ => throw new ArgumentOutOfRangeException(nameof(record), $"no cells for {record.GetType().Name} ({kind})"),
    };

    private static string YesNo(bool v) => v ? "Yes" : "No";

    /// <summary>The template for one row, with the register's own row filled in.</summary>
    public static string OneRow(MasterKind kind, IReadOnlyList<string> cells)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", Columns(kind).Select(c => Escape(c.Header))));
        sb.AppendLine(string.Join(",", cells.Select(Escape)));
        return sb.ToString();
    }

    /// <summary>Reads a filled template.</summary>
    public static MasterImport Parse(MasterKind kind, string entityId, string csv)
    {
        var columns = Columns(kind);
        var refusals = new List<string>();
        var records = new List<object>();

        // Line numbers are taken before comments and blank lines are filtered out, so a refusal
        // names the row as it appears in the file, not its position among data rows.
        var lines = csv.Replace("\r\n", "\n").Split('\n')
            .Select((text, i) => (text, number: i + 1))
            .Where(l => !l.text.TrimStart().StartsWith('#') && l.text.Trim().Length > 0)
            .ToList();

        if (lines.Count == 0)
        {
            // A file with only comments or blank lines counts as empty, and Accepted is false
            // because no records were read.
            return new MasterImport(kind, [], ["The file has no rows in it."]);
        }

        var header = Split(lines[0].text);
        // Account and bank account gained optional columns, so a file exported before then is
        // narrower and is still valid: read it against what it actually holds.
        var narrowerBy = kind switch
        {
            MasterKind.Account => 1,
            MasterKind.BankAccount => 2,
            _ => 0,
        };
        // Only an exact match on the older, narrower width counts: Account one column short (5 of
        // 6), BankAccount two short (4 of 6). Any other width keeps the full list and fails the
        // heading check below.
        var missing = narrowerBy > 0 && header.Count == columns.Count - narrowerBy ? narrowerBy : 0;
        if (missing > 0)
        {
            // Trimming the expected columns lets the heading comparison and the per-row width
            // check both run against the narrower file; the lost trailing columns are added back
            // per row.
            columns = columns.Take(header.Count).ToList();
        }
        // Headings are compared after trimming and without regard to case, but the count must
        // match exactly, so an extra or missing column refuses the whole file before any row is
        // read.
        if (header.Count != columns.Count || !header.Select(h => h.Trim()).SequenceEqual(
            columns.Select(c => c.Header), StringComparer.OrdinalIgnoreCase))
        {
            refusals.Add(
                $"Row 1 does not match the template. GardeLia expects exactly: {string.Join(", ", columns.Select(c => c.Header))}. " +
                $"This file has: {(header.Count == 0 ? "nothing" : string.Join(", ", header))}.");
            return new MasterImport(kind, [], refusals);
        }

        foreach (var (text, number) in lines.Skip(1))
        {
            var cells = Split(text);
            if (cells.Count != columns.Count)
            {
                refusals.Add($"Row {number}: {cells.Count} value(s) where the template has {columns.Count}.");
                continue;
            }

            // A file written before a column existed still imports: the cells it lacks are empty.
            if (missing > 0)
            {
                // Padding only after the width check means a row from a narrower file must match
                // the narrower header, then gains empty trailing cells so Build can index every
                // column of the full layout.
                cells = [.. cells, .. Enumerable.Repeat("", missing)];
            }

            for (var i = 0; i < columns.Count; i++)
            {
                if (columns[i].Required && string.IsNullOrWhiteSpace(cells[i]))
                {
                    refusals.Add($"Row {number}: \"{columns[i].Header}\" is required and is empty.");
                }
            }

            // Build still runs after a required-cell refusal, so a row can collect several
            // messages, and a row whose only fault is an empty required cell is still returned as
            // a record.
            var record = Build(kind, entityId, cells, number, refusals);
            if (record is not null)
            {
                records.Add(record);
            }
        }

        return new MasterImport(kind, records, refusals);
    }

    private static object? Build(MasterKind kind, string entityId, IReadOnlyList<string> c, int row, List<string> refusals)
    {
        // Every cell is trimmed before use, so surrounding spaces never reach a stored code, name
        // or flag.
        string T(int i) => c[i].Trim();

        switch (kind)
        {
            case MasterKind.Account:
                // Enum.TryParse also accepts numeric text, so a digit in the Type cell can parse
                // as an account type.
                if (!Enum.TryParse<AccountType>(T(3), ignoreCase: true, out var type))
                {
                    refusals.Add($"Row {row}: \"{T(3)}\" is not an account type. Use Asset, Liability, Equity, Income or Expense.");
                    return null;
                }
                return new Account(entityId, T(0), T(1), T(2), type, IsClearing: IsYes(T(4)), IsBank: IsYes(T(5)));

            case MasterKind.Property:
                // Only the first letter is read, so "C", "commercial" or "Condo" all become 'C';
                // an empty cell maps to '\0', which then fails the C-or-R check.
                var use = T(3).Length == 0 ? '\0' : char.ToUpperInvariant(T(3)[0]);
                if (use is not ('C' or 'R'))
                {
                    refusals.Add($"Row {row}: \"{T(3)}\" is not a use. Write Commercial or Residential.");
                    return null;
                }
                return new Property(T(0), entityId, T(1), T(2).Length == 0 ? null : T(2), use);

            case MasterKind.BankAccount:
                if (!Enum.TryParse<BankArchetype>(T(2), ignoreCase: true, out var archetype))
                {
                    refusals.Add($"Row {row}: \"{T(2)}\" is not a kind. Write Dedicated or Pooled.");
                    return null;
                }
                // Dedicated and Pooled are checked both ways: the first must name a property and
                // the second must leave it empty.
                if (archetype == BankArchetype.Dedicated && T(3).Length == 0)
                {
                    refusals.Add($"Row {row}: a Dedicated bank account needs the property it belongs to.");
                    return null;
                }
                if (archetype == BankArchetype.Pooled && T(3).Length > 0)
                {
                    refusals.Add($"Row {row}: a Pooled bank account holds several properties, so leave \"Property\" empty.");
                    return null;
                }
                if (T(5).Length > 0)
                {
                    // A filled IBAN cell must pass the check before the row is kept; an empty one
                    // is allowed and is stored as null.
                    var ibanProblem = Iban.Problem(T(5));
                    if (ibanProblem is not null)
                    {
                        refusals.Add($"Row {row}: {ibanProblem}");
                        return null;
                    }
                }
                return new BankAccount(
                    T(0), entityId, T(1), archetype,
                    T(3).Length == 0 ? null : T(3),
                    T(4).Length == 0 ? null : T(4),
                    T(5).Length == 0 ? null : Iban.Compact(T(5)));

            case MasterKind.ChargeCode:
                if (!Enum.TryParse<VatTreatment>(T(3), ignoreCase: true, out var treatment))
                {
                    refusals.Add($"Row {row}: \"{T(3)}\" is not a VAT treatment. Use Standard, ZeroRated, Exempt or OutOfScope.");
                    return null;
                }
                return new ChargeCode(entityId, T(0), T(1), T(2), treatment, T(4), IsRent: IsYes(T(5)), Defers: IsYes(T(6)));

            case MasterKind.TaxRate:
                if (!DateOnly.TryParseExact(T(1), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
                {
                    refusals.Add($"Row {row}: \"{T(1)}\" is not a date. Write it as yyyy-MM-dd, for example 2018-01-01.");
                    return null;
                }
                if (!decimal.TryParse(T(2), NumberStyles.Number, CultureInfo.InvariantCulture, out var pct))
                {
                    refusals.Add($"Row {row}: \"{T(2)}\" is not a rate. Write the percentage as a number, for example 5.");
                    return null;
                }
                // The percentage is held as basis points: 5 becomes 500, 5.125 becomes 513 after
                // rounding, which is why Cells divides by 100 and prints at most two decimals.
                return new TaxRate(entityId, T(0), from, (int)Math.Round(pct * 100m));

            default:
                return null;
        }
    }

    private static bool IsYes(string v)
    {
        var s = v.Trim().ToLowerInvariant();
        // Anything other than these four spellings, including an empty cell, reads as No.
        return s is "yes" or "y" or "true" or "1";
    }

    /// <summary>
    /// Quoting follows the usual CSV rule: a value holding a comma, quote or newline is wrapped in
    /// quotes and its own quotes are doubled, which Split undoes.
    /// </summary>
    private static string Escape(string v) =>
        (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;

    // Minimal CSV split that understands quoted cells, so "Arabic, quoted" stays one cell.
    private static List<string> Split(string line)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is one literal quote; a single quote ends the
                // quoted part, and any text after it joins the same cell.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    quoted = false;
                }
                else
                {
                    cur.Append(ch);
                }
            }
            else if (ch == '"')
            {
                quoted = true;
            }
            else if (ch == ',')
            {
                cells.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }
        // The last cell is added after the loop, so a trailing comma yields one extra empty cell
        // and an empty line yields one empty cell.
        cells.Add(cur.ToString());
        return cells;
    }
}
