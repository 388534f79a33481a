/*
 * Exports an entity's posted ledger lines for an inclusive date range as CSV text with four marked
 * sections: company info, purchase rows, supplier rows and general ledger rows. Build filters
 * journal headers by their own posting date and lines by entity and line date. Local predicates,
 * built from account types and the two VAT account codes, decide which lines feed the purchase and
 * supplier sections. Each data section ends with a trailer row of its sums and row count, and the
 * same sums are returned in a FafTotals value.
 */
namespace GardeLia.Statutory;

using GardeLia.Kernel;

/// <summary>Builds the tax audit file (FAF) as CSV text.</summary>
public static class FafBuilder
{
    /// <summary>
    /// Keeps free text from splitting a field or a record: "Rent, May\r\n" becomes "Rent; May ".
    /// </summary>
    private static String CsvSafe(String s) => s.Replace(',', ';').Replace("\r", "").Replace("\n", " ");
    private static String Dmy(DateOnly d) => $"{d:dd-MM-yyyy}";
    private static String Money(Fils f) => f.ToMajor().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Recognized output tax codes.</summary>
    internal static Boolean IsOutputCode(String? c) => c == "SR" || c == "SR-RES" || c == "ZR" || c == "EX" || c == "OS";

    public static (String Csv, FafTotals Totals) Build(BooksFile books, Entity entity,
        DateOnly from, DateOnly to,
        String outputVatAccount = "2300", String inputVatAccount = "2310")
    {
        var headers = books.GetJournalHeaders()
            .Where(h => h.PostingDate >= from && h.PostingDate <= to)
            .ToDictionary(h => h.Id);
        var lines = books.GetAllPostedLines()
            .Where(l => l.EntityId == entity.Id && l.PostingDate >= from && l.PostingDate <= to)
            .ToList();
        // Account type is fetched per call by entity and code, so the predicates below repeat the
        // lookup for every line they test.
        AccountType TypeOf(String code) => books.GetAccount(entity.Id, code).Type;
        Boolean IsLiabilityOrIncome(String code)
        {
            var t = TypeOf(code);
            return t == AccountType.Liability || t == AccountType.Income;
        }
        Boolean IsReportable(PostedLine l) => TypeOf(l.AccountCode) == AccountType.Expense && l.TaxCode != null;
        Boolean IsClean(PostedLine l) => l.AccountCode != outputVatAccount && l.AccountCode != inputVatAccount;
        // Clean reportable lines are liability or income lines that are not on either VAT account.
        // Output tax lines also carry a recognized output code, and party lines carry no tax code.
        Boolean IsCleanReportable(PostedLine l) => IsClean(l) && IsLiabilityOrIncome(l.AccountCode);
        Boolean HasOutputTaxLine(PostedLine l) => IsOutputCode(l.TaxCode) && IsCleanReportable(l);
        Boolean IsOutputVatLine(PostedLine l) => l.AccountCode == outputVatAccount && IsOutputCode(l.TaxCode);
        Boolean IsOutputRelevant(PostedLine l) => HasOutputTaxLine(l) || IsOutputVatLine(l);
        Boolean IsPartyLine(PostedLine l) => l.TaxCode == null && IsCleanReportable(l);

        var fil = new System.Text.StringBuilder();
        fil.AppendLine("CompInfoStart");
        fil.AppendLine(String.Join(",", new[]
        {
            CsvSafe(entity.NameEn), CsvSafe(entity.NameAr), entity.Trn ?? "", "", "", "", "",
            Dmy(from), Dmy(to), Dmy(DateOnly.FromDateTime(DateTime.UtcNow)), "GardeLia 1.0", "FAFv1.0.0",
        }));
        fil.AppendLine("CompInfoEnd");

        fil.AppendLine("PurcDataStart");
        var outNet = Fils.Zero; var inNet = Fils.Zero; Int32 outCount = 0;
        // One purchase row per journal that has at least one expense line with a tax code.
        foreach (var g in lines.Where(IsReportable).GroupBy(l => l.JournalId))
        {
            // Header filtering uses the journal's PostingDate while lines filter on their own; a grouped journal
            // whose header falls outside the range has no entry here and the lookup throws.
            var h = headers[g.Key];
            var linesInGroup = g.ToList();
            // IRV lines are moved to the input side: expense lines SR debit 100.00 and IRV debit
            // 5.00, plus an input VAT account debit of 3.00, give outVat 100.00 and inVat 8.00.
            var outVat = linesInGroup.Where(l => l.TaxCode != "IRV")
                .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit);
            var irvVat = linesInGroup.Where(l => l.TaxCode == "IRV")
                .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit);
            // Scans all lines in range rather than the group, because input VAT account lines are
            // not expense lines and so never enter the group.
            var inVat = lines.Where(l => l.JournalId == g.Key && l.AccountCode == inputVatAccount)
                .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit) + irvVat;
            var repLine = g.FirstOrDefault(l => l.TaxCode != "IRV") ?? g.First();
            // The null-forgiving operator holds because IsReportable only admits lines with a tax
            // code.
            var taxCode = repLine.TaxCode == "SR-BLOCKED" ? "SR" : repLine.TaxCode!;

            fil.AppendLine(String.Join(",", new[]
            {
                CsvSafe(h.DocNo ?? ""), "", Dmy(h.DocDate), CsvSafe(h.Description), "", "1",
                CsvSafe(repLine.Description),
                Money(outVat), Money(inVat), taxCode, "XXX", "0.00", "0.00",
            }));
            outNet += outVat; inNet += inVat; outCount++;
        }
        fil.AppendLine($"PurcDataEnd,{Money(outNet)},{Money(inNet)},{outCount}");

        // The lookup holds every line of a journal, so the supplier rows can use lines that
        // IsOutputRelevant did not select.
        var partyLines = lines.ToLookup(l => l.JournalId);
        fil.AppendLine("SuppDataStart");
        var supDebit = Fils.Zero; var supCredit = Fils.Zero; Int32 supCount = 0;
        foreach (var g in lines.Where(IsOutputRelevant)
                               .GroupBy(l => l.JournalId))
        {
            var h = headers[g.Key];
            var group = partyLines[g.Key].ToList();
            var outputInGroup = group.Where(HasOutputTaxLine).ToList();
            // Output-coded legs take precedence, and untaxed liability or income legs are used
            // only when the journal has none.
            var partyLegsInGroup = outputInGroup.Count > 0
                ? outputInGroup
                : group.Where(IsPartyLine).ToList();
            // Credit minus debit, so a credited income leg of 200.00 reports as 200.00.
            var debit = partyLegsInGroup.Aggregate(Fils.Zero, (a, l) => a + l.Credit - l.Debit);
            var credit = group.Where(IsOutputVatLine)
                .Aggregate(Fils.Zero, (a, l) => a + l.Credit - l.Debit);
            var rep = partyLegsInGroup.FirstOrDefault() ?? g.First();
            var reportableTax = outputInGroup.FirstOrDefault()?.TaxCode
                ?? group.First(IsOutputVatLine).TaxCode;
            fil.AppendLine(String.Join(",", new[]
            {
                CsvSafe(h.DocNo ?? ""), "", Dmy(h.DocDate), CsvSafe(h.Description), "1",
                CsvSafe(rep.Description), Money(debit), Money(credit), reportableTax,
                "", "XXX", "0.00", "0.00",
            }));
            supDebit += debit; supCredit += credit; supCount++;
        }
        fil.AppendLine($"SuppDataEnd,{Money(supDebit)},{Money(supCredit)},{supCount}");

        fil.AppendLine("GLDataStart");
        var glDebit = Fils.Zero; var glCredit = Fils.Zero; Int32 glCount = 0;
        // One row per selected line, in the order GetAllPostedLines returns them, with no tax
        // filtering.
        foreach (var l in lines)
        {
            var h = headers[l.JournalId];
            fil.AppendLine(String.Join(",", new[]
            {
                Dmy(l.PostingDate), l.AccountCode, CsvSafe(books.GetAccount(entity.Id, l.AccountCode).NameEn),
                CsvSafe(l.Description), CsvSafe(h.DocNo ?? ""), h.SourceType, CsvSafe(h.Description),
                Money(l.Debit), Money(l.Credit),
            }));
            glDebit += l.Debit; glCredit += l.Credit; glCount++;
        }
        fil.AppendLine($"GLDataEnd,{Money(glDebit)},{Money(glCredit)},{glCount},AED");

        // Holds the same values written in the three section trailers.
        var totals = new FafTotals(outNet, inNet, outCount, supDebit, supCredit, supCount, glDebit, glCredit, glCount);
        return (fil.ToString(), totals);
    }
}
