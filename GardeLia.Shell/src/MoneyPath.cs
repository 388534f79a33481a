using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The screens a landlord keeps after the money is in: the home, the sales
/// history with its open items and advances, and the list of reports.
///
/// <para>
/// Every figure here is the arithmetic of the line's books.
/// </para>
/// </summary>
public static class MoneyPath
{
    /// <summary>The home screen: the balances, the custom tiles and the start checklist.</summary>
    public static HomeVm BuildHome(
        BooksFile books,
        string entityId,
        DateOnly asOf,
        IReadOnlyCollection<string> ownerAccounts,
        string  cashAccount,
        string  arAccount,
        string  vatAccount,
        DisplayFormat? format = null,
        string inputVatAccount = "2310")
    {
        // First throws when no entity has this id, so the caller must pass one these books hold.
        var ent = books.GetEntities().First(e => e.Id == entityId);
        var tb = Reports.TrialBalanceFor(books, entityId, asOf);

        // An account with no trial balance row reads as zero rather than failing. Cash or
        // receivables codes that have never been posted to therefore show 0.
        Fils Net(string code) =>
            tb.Rows.FirstOrDefault(r => r.AccountCode == code) is { } row
                ? row.Net
                : Fils.Zero;

        var dueToOwners = books.CreditNet(entityId, ownerAccounts, asOf);
        string DateText(DateOnly d) => format is null ? d.ToString("yyyy-MM-dd") : format.Date(d);
        // The VAT caption starts at the earliest posting, but never after the day asked. Books
        // with no postings, or whose first posting falls after asOf, give a caption that runs from
        // asOf to asOf.
        var firstDay = books.EarliestPostingDate(entityId) is DateOnly e and var _
                && e <= asOf ? e : asOf;
        // Both accounts are netted as credit less debit. Output VAT of 5,000 credited and input
        // VAT of 1,200 debited show as 3,800 payable, and a negative figure means more was
        // recovered than charged.
        var vatPayable = books.CreditNet(entityId, [vatAccount, inputVatAccount], asOf);

        var home = new HomeVm
        {
            EntityName    = ent.NameEn,
            // The Arabic name is shown only where it differs from the English one.
            EntityNameAr  = string.Equals(ent.NameAr.Trim(), ent.NameEn.Trim(), StringComparison.OrdinalIgnoreCase)
                                ? ""
                                : ent.NameAr,
            PeriodLabel = "as at " + (format is null ? asOf.ToString("yyyy-MM-dd") : format.Date(asOf)),
            Currency      = HeadingCurrency(ent.BaseCurrency, format),
            CashText      = MoneyRowVm.Money(Net(cashAccount)),
            ReceivablesText = MoneyRowVm.Money(Net(arAccount)),
            DueToOwnersText = MoneyRowVm.Money(dueToOwners),
            // Output VAT less input VAT, from the first posting to the day asked.
            VatPayableText  = MoneyRowVm.Money(vatPayable),
            VatPayableCaption = $"Charged less recovered, {DateText(firstDay)} to {DateText(asOf)}",
            BooksBalance  = tb.Balances,
        };

        // Card by card; a figure that cannot be read becomes a card in words.
        foreach (var tile in books.GetDashboardTiles(entityId))
        {
            // A null value means the tile's figure could not be worked out. The card then shows a
            // dash instead of leaving out the tile.
            Fils? value = DashboardTiles.Value(
                books, tile, [.. ownerAccounts]);
            var figure = DashboardTiles.Find(tile.Figure);
            var caption = figure is null
                ? $"{tile.Report} — unreadable figure"
                : $"{tile.Report} — {figure.Label}";
            // The date range is added to the caption only when both ends are set. A tile with a
            // single bound gets no range text.
            if (tile.From is { } from && tile.To is { } to)
                caption += $" — {from:yyyy-MM-dd} to {to:yyyy-MM-dd}";
            home.CustomTiles.Add(new HomeTileVm
            {
                Id = tile.Id, Name = tile.Name,
                ValueText = value is { } v ? MoneyRowVm.Money(v) : "—", CaptionText = caption,
            });
        }

        // The start checklist.
        foreach (var step in StartHere(books, entityId))
            home.StartSteps.Add(step);

        return home;
    }

    /// <summary>
    /// The currency as the display format writes it, or the ISO code where that
    /// form is written in a right-to-left script.
    /// </summary>
    internal static string HeadingCurrency(string iso, DisplayFormat? format)
    {
        if (format is null) return iso;
        var composed = format.Currency(iso);
        return composed.Any(IsRightToLeft) ? iso : composed;

        // Hebrew, Arabic, Syriac and Thaana fall in the first range, and the presentation forms in
        // the second. A heading that contains any of them would mix directions beside
        // left-to-right text, so the ISO code is used instead.
        static bool IsRightToLeft(char c) => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';
    }

    /// <summary>
    /// The start checklist, each step ticked once these books hold what it asks for.
    /// </summary>
    internal static IReadOnlyList<StartStep> StartHere(BooksFile books, string entityId)
    {
        // The source types are read once and shared by the journal steps below. A checklist step
        // is ticked whenever any posting of the named type exists, whatever its date or amount.
        var posted = books.JournalSourceTypes();
        return
        [
            new StartStep("Check your settings (optional)",
                "Date order, theme, and the folder your backups go to. Any time; it is not needed to start.",
                Section.Settings, "Open Settings"),

            new StartStep("Add your properties",
                "Every line in these books is posted to a property, so the buildings come first.",
                Section.MasterData, "Add properties",
                Done: books.GetProperties(entityId).Count > 0,
                Kind: MasterKind.Property),

            new StartStep("Add your bank accounts",
                "Each account your money moves through, so a statement can be reconciled against it.",
                Section.MasterData, "Add bank accounts",
                Done: books.GetBankAccounts(entityId).Count > 0,
                Kind: MasterKind.BankAccount),

            new StartStep("Enter your opening balances as one journal",
                "Every balance brought forward in a single entry dated the day before you start. Already ticked if you entered them when you set up these books.",
                Section.Journals, "Enter a journal",
                Done: posted.Contains("opening_balance") || posted.Contains("manual") || posted.Contains("spreadsheet_import")),

            new StartStep("Add your first lease",
                "The tenant and the payment schedule, so rent is invoiced and recognised for you.",
                Section.Leases, "Add a lease",
                Done: books.GetLeases(entityId).Count > 0),

            new StartStep("Enter your first supplier bill",
                "The net amount and how its VAT is treated; the VAT and the amount owed are worked out.",
                Section.Purchases, "Enter a bill",
                Done: posted.Contains("supplier_bill")),
        ];
    }

    /// <summary>
    /// The money the landlord is owed, who owes it, and the advances received on account.
    /// </summary>
    /// <param name="books">The substrate.</param>
    /// <param name="entityId">The owning entity.</param>
    /// <param name="arAccount">The receivables control.</param>
    /// <param name="advanceAccount">The advances control.</param>
    /// <param name="asOf">The day the open items and the advances are taken at.</param>
    public static SalesVm BuildSales(
        BooksFile books, string entityId, string arAccount, string advanceAccount, DateOnly asOf, HistoryFilterVm? history = null)
    {
        // The filter is held on the view model so the page can be read again with the same
        // settings.
        var vm = new SalesVm { History = history };

        // The receivables control's own history.
        var (hist, total) = HistoryRead.Page(history,
            c => { var t = books.QueryControlLines(entityId, arAccount, ControlSide.Debit, c, out var debits); return (t, debits); },
            () => books.LatestControlDate(entityId, arAccount, ControlSide.Debit));
        // The labels are read once here and reused for every history row, rather than queried line
        // by line.
        var docLabels = DerivedDocs.Labels(books, entityId);

        foreach (var r in hist.Rows)
        {
            // A line posted without a written counterparty is recovered through
            // its document rather than left blank.
            var who = r.Counterparty ?? "";
            // Only a missing or empty counterparty is filled in. A name that is only whitespace is
            // kept as it stands.
            if (who.Length == 0)
                if (ViaDocument(r.SourceType, r.Counterparty, r.Description) is { } person) who = person;
            vm.Rows.Add(new MoneyRowVm
            {
                Date = r.PostingDate.ToString("yyyy-MM-dd"),
                Doc = r.DocNo,
                DocLabel = DerivedDocs.LabelOf(r.DocNo, r.Description, docLabels),
                Description = r.Description,
                Counterparty = who,
                Property = r.PropertyId, Account = r.AccountCode,
                Debit = r.Debit, Credit = r.Credit,
            });
        }
        // Open items are taken over the receivables control as a whole and are not limited to
        // asOf. The date passed to this method applies only to the VAT and advances sections.
        var open = Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, arAccount);
        // The total comes from the history page read. It covers the debit lines of the control
        // within the history filter, not only the open items.
        vm.TotalInvoicedText = MoneyRowVm.Money(total);
        vm.TotalOutstandingText = MoneyRowVm.Money(
            new Fils(open.Where(o => o.IsOpen).Sum(o => o.Outstanding.Value)));
        // Open balances with no written counterparty take the tenant named by
        // the rent document they trace back to.
        var byInvoice = open.Where(o => o.IsOpen && (string.IsNullOrWhiteSpace(o.Counterparty)
                                                     || o.Counterparty.StartsWith('('))).Select(o => o.DocNo)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tenants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The journal headers are read only when at least one open balance lacks a usable name.
        // When several headers share a document number, the last one read decides the tenant.
        if (byInvoice.Count > 0)
            foreach (var (_, docNo, _, _, sourceType, counterparty, description, _) in books.GetJournalHeaders())
                if (byInvoice.Contains(docNo) && ViaDocument(sourceType, counterparty, description) is { } who)
                    tenants[docNo] = who;
        // A counterparty that is blank or starts with '(' counts as unnamed. Such an item takes
        // the tenant found through its document, and when no tenant is found the item passes
        // through unchanged.
        vm.OutstandingNote = Words.OutstandingNote(
            open.Select(o =>
                // A tenant already named keeps that name; a blank one takes it from
                // the document the balance traces back to.
                !string.IsNullOrWhiteSpace(o.Counterparty) && !o.Counterparty.StartsWith('(')
                || !tenants.TryGetValue(o.DocNo, out var who)
                    ? o
                    : o with { Counterparty = who }),
            "customers", "receipts and applied advances");
        // The per-rate summary only where the books carry a second VAT rate.
        vm.VatByRate = !GardeLia.RealEstate.VatRates.HasSecondRate(books, entityId)
            ? Array.Empty<VatRateTotal>()
            : VatTotals.ByRate(books, entityId,
                    books.GetAllPostedLines()
                        .Where(l => l.EntityId == entityId && l.AccountCode == "2300" && l.PostingDate <= asOf)
                        .Select(l => (l.TaxCode, l.Credit - l.Debit)),
                    asOf);

        // Advances received on account and the invoices they are applied to.
        var applications = books.GetAdvanceApplications(entityId)
            .Where(a => a.AppliedOn <= asOf).ToList();
        // The register and the advances ledger are compared at asOf. The rows below come from the
        // register positions, and the agreement flag comes from the same tie-out.
        var tie = AdvanceRegister.TieOut(books, entityId, advanceAccount, asOf);
        foreach (var p in tie.Positions)
        {
            // A single invoice can receive several applications from the same advance, and it is
            // listed once. Document numbers are compared without regard to case, so "inv-7" and
            // "INV-7" count as one entry.
            var invoices = applications.Where(a => a.AdvanceId == p.Advance.Id)
                                       .Select(a => a.InvoiceDocNo)
                                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            vm.AdvanceRows.Add(new AdvanceRowVm
            {
                Id = p.Advance.Id,
                Customer = p.Advance.Counterparty,
                Received = p.Advance.ReceivedOn.ToString("yyyy-MM-dd"),
                Amount = MoneyRowVm.Amount(p.Advance.Amount),
                Applied = MoneyRowVm.Amount(p.Applied),
                Unapplied = MoneyRowVm.Amount(p.Unapplied),
                AppliedTo = invoices.Count == 0 ? "Not yet applied" : string.Join(", ", invoices),
            });
        }
        vm.AdvanceTies = tie.Ties;
        vm.AdvanceNote = tie.Positions.Count == 0
            ? "No advances on account. This register lists money received before its invoice and the invoice it is applied to; Record an advance, below, records one."
            : $"{Words.Count(tie.Positions.Count, "advance")} on account, each applied to the invoice you choose.";
        // With no advances the tie line is left empty, so no agreement message appears over an
        // empty register.
        vm.AdvanceTieText = tie.Positions.Count == 0 ? ""
            : !tie.Ties
                ? $"Unapplied {MoneyRowVm.Amount(tie.RegisterUnapplied)} as at {SurfaceData.AsAtWords(tie.AsOf)}, but the "
                  + $"advances account carries {MoneyRowVm.Amount(tie.LedgerBalance)}, a difference of {MoneyRowVm.Amount(tie.Difference)}. "
                  + "A receipt or an application may not have been posted."
                : $"Unapplied {MoneyRowVm.Amount(tie.RegisterUnapplied)} as at {SurfaceData.AsAtWords(tie.AsOf)}, and the advances account agrees.";

        return vm;
    }

    /// <summary>Who an imported rent document names, or <c>null</c> when the line is not one that names a person.</summary>
    internal static string? ViaDocument(string sourceType, string? counterparty, string? description)
        => sourceType == "rent_invoice" && string.IsNullOrWhiteSpace(counterparty)
            ? ReviewQueueVm.TenantOf(description)
            : null;

    /// <summary>Every report the book runs, one row each, not only the statements.</summary>
    /// <param name="uaeStatutory">
    /// <c>true</c> (the default) keeps the two UAE-statutory reports -- the FTA audit
    /// file and the VAT 201 workings. Pass <c>false</c> to remove both rows from the
    /// returned <see cref="ReportsVm"/>. The filter keys on
    /// <see cref="ReportRunner.IsUaeStatutory"/> (the report's own name, never a row position).
    /// </param>
    public static ReportsVm BuildReports(bool uaeStatutory = true)
    {
        // A fresh list is built on every call, so removing rows from it never changes the list
        // another caller holds.
        var full = BuildAllReports();
        // The default returns the full list exactly as built.
        if (uaeStatutory)
            return full;

        // Materialised first, so the collection is never mutated while it is being enumerated.
        foreach (var row in full.Rows.Where(r => ReportRunner.IsUaeStatutory(r.Name)).ToList())
            full.Rows.Remove(row);
        return full;
    }

    /// <summary>Every report the book carries, the two UAE-statutory ones included.</summary>
    private static ReportsVm BuildAllReports()
    {
        // The order of these rows is the order the reports are shown in. The statutory filter
        // matches rows by name, so renaming either statutory report changes what the filter
        // removes.
        return new ReportsVm
        {
            Rows =
            {
                new ReportRowVm { Name = "Trial balance",           Scope = "Entity",               Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Profit and loss",         Scope = "Entity",               Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Balance sheet",           Scope = "Entity",               Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Cash flow",               Scope = "Period",               Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Owner statement",         Scope = "Entity or one property", Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Rent roll",               Scope = "As at a date",         Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "PDC register",            Scope = "Entity",               Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "AR aging",                Scope = "As at a date",         Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "AP aging",                Scope = "As at a date",         Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Fixed asset movement schedule", Scope = "Period",          Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "Prepayment register",     Scope = "As at a month",        Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "VAT summary",             Scope = "Tax period",           Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV" },
                new ReportRowVm { Name = "VAT 201 workings",        Scope = "Tax period",           Tiers = "Plain xlsx · Formatted xlsx · PDF · CSV", Protected = true },
                new ReportRowVm { Name = "FTA audit file",          Scope = "Tax period",           Tiers = "CSV in the FTA's layout" },
            },
        };
    }

}
