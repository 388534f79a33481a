using System.IO;
using System.Reflection;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using ClosedXML.Excel;
using GardeLia.ContractScan;
using GardeLia.Rendering;
using GardeLia.Statutory;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void Sample(string dir)
    {
        // The button this exists for. It must produce a WORKED book - in
        // particular a reversal, because the certificate's reversals frame
        // is the one a fresh user most easily misses - under its own name,
        // and somewhere they can find it afterwards.
        Console.WriteLine();
        Console.WriteLine("Sample books (A6.2):");
        string sampleDir = Path.Combine(dir, "sample");
        string sharjah = SampleBooks.Create(sampleDir);
        // The prefix test ignores case, so a path under the private folder with different casing
        // is still rejected.
        Check("the sample is created in a user-visible folder, not app-private storage (B8.1)",
            File.Exists(sharjah) && !sharjah.StartsWith(AppSettings.AppPrivateDirectory, StringComparison.OrdinalIgnoreCase),
            sharjah);
        int sharjahHeaders;
        using (var books = BooksFile.Open(sharjah, "sample"))
        {
            Entity entity = books.GetEntities().Single();
            // These counts are tied to the sample's contents: 2 properties, 3 leases and 3 PDCs.
            // Changing the sample means changing them here.
            Check("it opens and carries a worked set of books, not an empty file",
                books.GetJournalHeaders().Count >= 5 && books.GetProperties(entity.Id).Count == 2 && books.GetLeases(entity.Id).Count == 3
                && books.GetPdcs(entity.Id).Count == 3,
                $"{books.GetJournalHeaders().Count} journals");

            // Both a balanced trial balance and a zero balance-sheet net are required. Either
            // alone can hide a one-sided sample.
            Check("the sample's own books balance (a broken sample teaches the wrong thing)",
                Reports.TrialBalanceFor(books, entity.Id).Balances
                && Reports.StatementNet(Reports.BalanceSheet(books, entity.Id)).IsZero);
            Check("it has documents waiting in the review queue, so the D-14 flow is discoverable",
                new ReviewQueue(books).PendingCount() > 0);
            // The chamber's sample is handed out as an EXAMPLE, and an
            // example carries no form of owner's statement of any
            // jurisdiction - so its chrome can be published (8B.2).
            var offenders = new[] { "ذ.م.م", "ش.ذ.م.م", "ش.م.ح", "ش.م.ع", "FZ-LLC", "FZE", "FZ LLC" };
            string? found = offenders.FirstOrDefault(f =>
                entity.NameAr.Contains(f, StringComparison.Ordinal) || entity.NameEn.Contains(f, StringComparison.OrdinalIgnoreCase));
            Check("the demo entity names no jurisdiction, so the frames its chrome appears on can be published", found is null, found ?? "");
            // Appending a form to the real name proves the matcher fires when one is present.
            // Without this, a check that can never match would pass the one above vacuously.
            Check("control: the check is looking at the right field and can see a form when one is there",
                offenders.Any(f => (entity.NameAr + " ذ.م.م").Contains(f, StringComparison.Ordinal)));
            // "ONE-click feels life-changing" - and that only holds if the
            // record, once produced, SHOWS the product at its best rather
            // than an empty grid. A step and a rent-free period is what
            // makes the lease register look like something that knows a
            // straight line is wrong; on the first run he has no lease of
            // his own yet, so this is the only screen he gets.
            Check("the sample carries a lease with a rent-free period AND a step (store frame 1)",
                books.GetLeases(entity.Id).Any(l => l.Segments.Count >= 3
                    && l.Segments[0].MonthlyCashRent.IsZero
                    && l.Segments.Skip(1).Select(s => s.MonthlyCashRent).Distinct().Count() >= 2));
            // The reversals frame the product gate measures for: a record
            // with no reversal has nothing to display, and the sample that
            // can be handed out as an EXAMPLE has to show what the product
            // is of.
            PostedJournal? reversal = books.GetJournalHeaders()
                .Select(h => books.GetJournal(h.Id)).FirstOrDefault(j => j is not null && j!.IsReversal);
            // The pattern binds the original's id and requires that journal to exist and not
            // itself be a reversal. Equal debit and credit totals show the reversal mirrors it.
            Check("the sample carries a posted reversal LINKED to an original that is still there (store frame 2)",
                reversal?.ReversesJournalId is long original
                && books.GetJournal(original) is { IsReversal: false } o
                && o.Lines.Sum(l => l.Debit.Value) == reversal.Lines.Sum(l => l.Credit.Value), reversal?.DocNo ?? "no reversal");

            // The Leases screen: a register that renders and
            // shows charges. Built the way the shell builds it, because a
            // surface that throws while loading shows an EMPTY grid and
            // the worked lease this sample exists to demonstrate disappears.
            LeasesVm leases = SurfaceData.BuildLeases(books, entity.Id, null);
            Check("the Leases surface carries charge lines, not an empty grid (PRD 2.2)",
                leases.ChargeRows.Count == 3, $"{leases.ChargeRows.Count} charge row(s)");
            // "is" or "No" parses as (r.Defers is "Yes") or "No" only in C# pattern terms, so
            // Defers must be exactly one of the two strings.
            Check("and each shows its period, treatment and whether it defers, joined from its code",
                leases.ChargeRows.All(r => r.Period.Contains(" to ") && r.Treatment.Length > 0 && r.Defers is "Yes" or "No"));
            // 'joined from its code' is only a test if the codes DIFFER -
            // the SERVICE charge is out of scope and the assigned rent is not,
            // so both values of Defers must be present.
            Check("both branches are visible: something that defers and something out of scope",
                leases.ChargeRows.Any(r => r.Defers == "Yes") && leases.ChargeRows.Any(r => r.Treatment.Contains("Scope", StringComparison.OrdinalIgnoreCase)),
                string.Join("; ", leases.ChargeRows.Select(r => $"{r.Code}/{r.Treatment}/{r.Defers}")));

            // The Properties surface: the asset register
            // rides THIS page, under the schedule it reconciles to. Built
            // the way the shell builds it - a surface that throws while
            // loading shows an EMPTY grid and the register this sample
            // exists to demonstrate disappears.
            var policyDate = new DateOnly(2025, 6, 30);
            // "1230" is passed as the prepaid account the register ties to. A different code would
            // break the tie check.
            PropertiesVm properties = SurfaceData.BuildProperties(books, entity.Id, policyDate, "1230");
            Check("the Properties surface carries the asset register, not an empty grid (D-115)",
                properties.AssetRows.Count == 2, $"{properties.AssetRows.Count} asset row(s)");
            Check("both kinds draw, so the tangible and intangible branches are each exercised",
                properties.AssetRows.Any(r => r.Kind == "Tangible") && properties.AssetRows.Any(r => r.Kind == "Intangible"));
            AssetRowVm machine = properties.AssetRows.First(r => r.Id == "FA-0007");
            // Cost 96,000 at 800 a month: three months is 2,400, leaving 93,600. A count from the
            // exact day in April would give a different figure.
            Check("a mid-April asset shows THREE full months at 30 June (his 6.2 convention, on screen)",
                machine.Accumulated == "2,400.00" && machine.NetBookValue == "93,600.00", machine.Accumulated + " / " + machine.NetBookValue);
            AssetRowVm license = properties.AssetRows.First(r => r.Id == "IA-0002");
            // Two months at 1,000 a month on 24,000 gives 2,000 accumulated and 22,000 net.
            Check("the intangible amortises on the same convention: two months at 30 June",
                license.Accumulated == "2,000.00" && license.NetBookValue == "22,000.00", license.Accumulated + " / " + license.NetBookValue);
            Check("a life is named as a policy, never left looking like a missing value",
                properties.AssetRows.All(r => r.Life.Length > 0 && r.Method.Length > 0 && r.State.Length > 0));

            // The prepayment register: the
            // section that PROVES he releases the rent he paid up-front,
            // undone at the year-end. It lives on Properties beside the
            // asset register it sits next to on the worksheet, and the ONLY
            // screen that shows the two reconcile is this one - so the
            // sample has to carry a posted release (one is required
            // before a prepayment is stored) and this page has to be
            // built the way the shell builds it.
            Check("the prepayment register is on Properties beside the assets, not on Purchases (D-121)",
                properties.PrepaymentRows.Count == 1, $"{properties.PrepaymentRows.Count} prepayment row(s)");
            // 18,000 less 4,500 released leaves 13,500. The two figures must always sum to the
            // prepayment.
            Check("it shows released against unreleased: 4,500 of 18,000 released by 30 June",
                properties.PrepaymentRows[0].Released == "4,500.00" && properties.PrepaymentRows[0].Unreleased == "13,500.00",
                properties.PrepaymentRows[0].Released + " / " + properties.PrepaymentRows[0].Unreleased);
            Check("and the register TIES to prepaid expenses in the ledger, which is why the section exists",
                properties.PrepaymentTies, properties.PrepaymentTieText);
            // The control the criterion asks for: an UNPOSTED release shows
            // as a difference, NAMING it - it does not report a tie.
            PropertiesVm atQuarter = SurfaceData.BuildProperties(books, entity.Id, new DateOnly(2025, 9, 30), "1230");
            // At 30 September the register expects three more months of release than the ledger
            // holds. 18,000 over twelve months is 1,500 a month, so the named difference is 4,500.
            Check("control: at 30 September the unposted releases show as a difference, with the figure",
                !atQuarter.PrepaymentTies && atQuarter.PrepaymentTieText.Contains("4,500.00", StringComparison.Ordinal),
                atQuarter.PrepaymentTieText);

            // The collectability panel: the advances
            // register rides Sales beside the receivables it reconciles
            // with. 6A.2's whole point is that an advance is traceable to
            // the invoice it was applied to - so the sample has to carry an
            // APPLIED advance (an open one would make that statement vacuous)
            // and this page has to read the codes the chart really carries.
            SalesVm sales = MoneyPath.BuildSales(books, entity.Id, "1200", "2210", policyDate);
            Check("the Sales surface carries the advances register, not an empty grid (D-123)",
                sales.AdvanceRows.Count == 2, $"{sales.AdvanceRows.Count} advance row(s)");
            Check("both states draw: one advance applied, one still sitting on account",
                sales.AdvanceRows.Any(r => r.Unapplied == "0.00" && r.AppliedTo != "Not yet applied")
                && sales.AdvanceRows.Any(r => r.AppliedTo == "Not yet applied"),
                string.Join("; ", sales.AdvanceRows.Select(r => $"{r.Id}:{r.AppliedTo}/{r.Unapplied}")));
            Check("the applied advance NAMES its invoice on the row, which is what 6A.2 is about",
                sales.AdvanceRows.Any(r => r.AppliedTo == "INV-2025-0402"), string.Join("; ", sales.AdvanceRows.Select(r => r.AppliedTo)));
            Check("and the register ties to the advances account", sales.AdvanceTies, sales.AdvanceTieText);
            // ...and the receipt that was applied to reduces THAT invoice,
            // so the advance is not double-collected. The open item is read
            // the way the receivables sub-ledger reads it, which is what
            // makes "the advance reduces the invoice" the same sentence as
            // "the invoice's outstanding is what receive-on-account left it".
            OpenItem inv402 = Subledger.OpenItems(books, entity.Id, SubledgerKind.Receivable, "1200")
                .First(i => i.DocNo == "INV-2025-0402");
            // 77,700 less the 40,000 advance applied leaves 37,700. This is also the receivables
            // figure the Home check below expects.
            Check("...and INV-2025-0402 is settled by it: 77,700 less 40,000 leaves 37,700",
                inv402.Outstanding.ToMajor() == 37700m, inv402.Outstanding.ToString());

            // The report catalogue: the movement schedule is an
            // ENTRY in Reports' left list and prepayment is a SURFACE of it
            // beside its siblings.
            var reportNames = MoneyPath.BuildReports(uaeStatutory: true).Rows.Select(r => r.Name).ToList();
            Check("the Reports catalogue names W6's two reports (D-115 put the movement schedule here)",
                reportNames.Contains("Fixed asset movement schedule") && reportNames.Contains("Prepayment register"), string.Join("; ", reportNames));
            // ...and the Home chain too,
            // THROUGH the shell's own BuildHome over a book whose control
            // accounts do not sit at the constructor defaults - so "it never
            // asked the right account" is what this would now catch.
            HomeVm home = MoneyPath.BuildHome(books, entity.Id, policyDate, new[] { "1800", "2500" }, "1100", "1200", "2300", null, "2310");
            // The receivables here equal the INV-2025-0402 outstanding above. A second open
            // receivable in the sample would break one of the two checks.
            Check("the published home figures: cash 267,300, receivables 37,700, owners 63,500",
                home.CashText == "267,300.00" && home.ReceivablesText == "37,700.00" && home.DueToOwnersText == "63,500.00",
                $"{home.CashText} / {home.ReceivablesText} / {home.DueToOwnersText}");
            var resultToDate = Reports.StatementNet(Reports.ProfitAndLoss(books, entity.Id));
            Check("the demo book carries ONE pinned tile, and it is the P&L's own result",
                home.CustomTiles.Count == 1 && home.CustomTiles[0].Name == "Result to date"
                && home.CustomTiles[0].ValueText == MoneyRowVm.Money(new Fils(-resultToDate.Value)),
                home.CustomTiles.Count == 1 ? home.CustomTiles[0].ValueText : "no tile");
            Check("...and BILL-8841 is still an unpaid bill: the cost posted and the payable stands",
                Reports.TrialBalanceFor(books, entity.Id).Rows.Any(r => r.AccountCode == "5195" && !r.Net.IsZero));
        }

        // Post into the sample, ask for it AGAIN, and check nothing of the
        // first run survived: the button is the user's undo.
        using (var books = BooksFile.Open(sharjah, "sample"))
            new PostingEngine(books).Post(new JournalDraft("SCRIBBLE", new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 1), "manual", null, "User experimenting",
                new[] { new LineDraft("PCP", "1100", "PCP-01", new Fils(100), Fils.Zero, "x"), new LineDraft("PCP", "2500", "PCP-01", Fils.Zero, new Fils(100), "y") }));
        // The count has to be taken here, after the SCRIBBLE post and before Create runs again.
        // Read any earlier and the minus one below would not hold.
        using (var books = BooksFile.Open(sharjah, "sample")) sharjahHeaders = books.GetJournalHeaders().Count;
        // Recreating into the same folder must replace the file rather than add to it. That is the
        // "undo" the comparison below measures.
        SampleBooks.Create(sampleDir);
        using var fresh = BooksFile.Open(sharjah, "sample");
        // The headers were counted after the SCRIBBLE journal was posted, so a recreated sample
        // with nothing of the first run left has exactly one header fewer. A count equal to
        // sharjahHeaders would mean the user's journal survived.
        Check("asking for the sample again gives a CLEAN one, which is what \"nothing you do matters\" means",
            fresh.GetJournalHeaders().Count == sharjahHeaders - 1, $"{fresh.GetJournalHeaders().Count} vs {sharjahHeaders}");
    }

    /// <summary>
    /// Sums credits only, in major units, for one account. It is zero when the account has no line.
    /// </summary>
    private static decimal Cr(List<PostedLine> lines, string account) =>
        lines.Where(l => l.AccountCode == account).Sum(l => l.Credit.ToMajor());

    private static void BillsDeriveTheirVat(string dir)
    {
        // Five bills, five VAT canons: among them the split one
        // that does not land on the fils, a bill that carries NO rate at
        // all, and a reverse charge on each side of the payable.
        Console.WriteLine();
        Console.WriteLine("The five VAT treatments produce the five shapes C4 measures:");
        string bills = Path.Combine(dir, "bill-vat.books");
        // A new file per run, so the Box 13 total below sees only these bills.
        using var books = BooksFile.Create(bills, "gate-pass-phrase");
        books.AddEntity(new Entity("BV", "Treatment Co", "شركة", "AED", "100000000000003"));
        CoaTemplate.SeedInto(books, "BV");
        books.AddProperty(new Property("BV-P1", "BV", "Cedar Court", "Dubai", 'R'));

        long? recoverable = Bill(books, "BlueFix Maintenance LLC", "P-1001", "5195", "20000.00", PurchaseVatTreatment.Recoverable, "").Post(books);
        Check("[Recoverable] posts", recoverable.HasValue);
        // Each treatment's figures are checked only if the post returned an id. A failed post is
        // recorded once by the "posts" check.
        if (recoverable is long recoverableId)
        {
            var rec = Posted(books, recoverableId);
            // 20,000 at 5% is 1,000 of VAT, so the supplier is owed 21,000.
            Check("[Recoverable] the whole VAT reaches the input account", DebitOn(rec, "2310", null) == 1000.00m);
            Check("[Recoverable] and the supplier is owed net plus VAT", Cr(rec, "2100") == 21000.00m);
        }

        long? blocked = Bill(books, "HomeCare Contracting LLC", "P-1003", "5110", "10000.00", PurchaseVatTreatment.Blocked, "").Post(books);
        Check("[Blocked] posts", blocked.HasValue);
        if (blocked is long blockedId)
        {
            var blk = Posted(books, blockedId);
            // The same net and the same VAT booked into input would put that Box 13
            // figure on the same page as the Box 7 net above - which is exactly
            // what the blocked code changes about the return.
            Check("[Blocked] nothing reaches the input account, so nothing reaches Box 13", DebitOn(blk, "2310", null) == 0m);
            Check("[Blocked] the net carries SR-BLOCKED", DebitOn(blk, "5110", "SR-BLOCKED") == 10000.00m);
            // 10,000 at 5% is 500, expensed to 5110 under IRV rather than reaching 2310. The
            // payable stays at 10,500.
            Check("[Blocked] and the VAT is expensed under IRV, which the FAF reads back as invoice VAT", DebitOn(blk, "5110", "IRV") == 500.00m);
            Check("[Blocked] the supplier is still owed net plus VAT", Cr(blk, "2100") == 10500.00m);
        }

        long? apportioned = Bill(books, "SkyServe Facilities LLC", "P-1004", "5195", "12000.00", PurchaseVatTreatment.Apportioned, "60").Post(books);
        Check("[Apportioned] posts", apportioned.HasValue);
        if (apportioned is long apportionedId)
        {
            var apr = Posted(books, apportionedId);
            // 12,000 at 5% is 600 of VAT. 60% of that, 360, is recovered and 240 is expensed. The
            // payable carries the full 12,600.
            Check("[Apportioned] the recoverable share reaches the input account", DebitOn(apr, "2310", null) == 360.00m);
            Check("[Apportioned] and the rest is expensed under IRV", DebitOn(apr, "5195", "IRV") == 240.00m);
            Check("[Apportioned] the supplier is owed the WHOLE VAT either way", Cr(apr, "2100") == 12600.00m);
        }

        // A split that does not land on the fils: 333.30 at 50%. So the
        // split is DERIVED from the box he can work out: the invoice's VAT
        // is one amount and this is the part of it that is recoverable.
        PurchaseEntryVm probe = Bill(books, "Fils Trading LLC", "P-FILS", "5110", "333.30", PurchaseVatTreatment.Apportioned, "50");
        var onHalfAFil = probe.Post(books);
        Check("[Apportioned] a split that lands on half a fils still posts", onHalfAFil != null, probe.PostError ?? "");
        if (onHalfAFil != null)
        {
            var odd = Posted(books, onHalfAFil.Value);
            // 333.30 at 5% is 16.665, which rounds to 16.67 of invoice VAT. Half of that is 8.335,
            // so one share takes 8.34 and the other 8.33. The two shares must add back to 16.67,
            // not 16.68.
            Check("[Apportioned] ...the two shares add back to the whole VAT, to the fils",
                DebitOn(odd, "2310", null) + DebitOn(odd, "5110", "IRV") == 16.67m,
                $"{DebitOn(odd, "2310", null)} + {DebitOn(odd, "5110", "IRV")}");
            // The payable is the net plus the invoice VAT, 333.30 + 16.67 = 349.97. Two shares
            // rounded separately could drift by a fils from that.
            Check("[Apportioned] ...and the payable is the invoice, not the sum of two roundings", Cr(odd, "2100") == 349.97m, $"{Cr(odd, "2100")}");
        }

        long? reverse = Bill(books, "ListingHub Inc.", "P-1005", "5195", "9000.00", PurchaseVatTreatment.ReverseCharge, "").Post(books);
        Check("[Reverse charge] posts", reverse.HasValue);
        if (reverse is long reverseId)
        {
            var rch = Posted(books, reverseId);
            Check("[Reverse charge] the payable carries NO VAT, which is the whole mechanism", Cr(rch, "2100") == 9000.00m, $"{Cr(rch, "2100")}");
            // 9,000 at 5% is 450, booked both as output on 2300 and as input on 2310. The two
            // offset, so the payable stays at the net.
            Check("[Reverse charge] the VAT is declared as output", Cr(rch, "2300") == 450.00m);
            Check("[Reverse charge] and recovered as input in the same journal", DebitOn(rch, "2310", null) == 450.00m);
        }

        // No tax code on any line of this one: that is what keeps a
        // journal with no VAT in it off Box 13 even though the VAT accounts
        // are in the chart. A [Blocked] line carries SR-BLOCKED instead (a
        // supply Box 7 measures but no other box recovers), and an
        // [Apportioned] one carries IRV.
        long? none = Bill(books, "Vertex Elevator Services LLC", "BILL-8841", "5195", "8400.00", PurchaseVatTreatment.NoVat, "").Post(books);
        Check("[No VAT] posts", none.HasValue);
        if (none is long noneId)
        {
            var non = Posted(books, noneId);
            // Exactly two lines means the cost and the payable, with no VAT line at all.
            Check("[No VAT] two lines and no VAT anywhere", non.Count == 2 && DebitOn(non, "2310", null) == 0m);
            Check("[No VAT] and no tax code, so the FAF purchase listing does not claim it",
                non.All(l => l.TaxCode == null));
        }

        // No rate on the date - and the refusal names the tax point rather
        // than silently posting at the old 5%. A book with the control
        // accounts but no prior rate is the only way to reach this.
        using (var norate = BooksFile.Create(Path.Combine(dir, "no-rate.books"), "gate-pass-phrase"))
        {
            // This entity has a null registration number, and only the four accounts below are
            // added. No template is seeded, so no rate exists for the date.
            norate.AddEntity(new Entity("NR", "Rateless Co", "شركة", "AED", null));
            foreach ((string code, AccountType type) in new[] { ("2100", AccountType.Liability), ("2310", AccountType.Asset), ("2300", AccountType.Liability), ("5110", AccountType.Expense) })
                norate.AddAccount(new Account("NR", code, code, code, type, false, false));
            norate.AddProperty(new Property("NR-P1", "NR", "Cedar Court", "Dubai", 'R'));
            // The view model is built directly rather than through Bill so that Refresh can be
            // checked before any post.
            var vm = new PurchaseEntryVm("NR", norate.GetAccounts("NR"), new[] { "NR-P1" })
            {
                Supplier = "Anyone", InvoiceNo = "X-1", Description = "A bill",
                InvoiceDateText = "2025-02-08", PostOnText = "2025-02-08",
            };
            vm.Lines[0].AccountCode = "5110"; vm.Lines[0].PropertyId = "NR-P1"; vm.Lines[0].NetText = "100.00";
            vm.Refresh(norate);
            Check("no tax rate in force on the tax point REFUSES the bill rather than assuming 5%",
                !vm.CanPost && vm.PreviewProblem.Contains("tax rate", StringComparison.Ordinal), vm.PreviewProblem);
            Check("...and the refusal names the date it looked at", vm.PreviewProblem.Contains("2025", StringComparison.Ordinal), vm.PreviewProblem);
            // The refusal must leave the book empty, not write a partial journal.
            Check("...and nothing was written", norate.GetAllPostedLines().Count == 0);
            // The criterion's control, and the reason a control is mandatory:
            // the refusal above is caused by the DATE, so a bill that never
            // asks for a rate has to still go through on the SAME book -
            // otherwise the date could not be what was refusing it.
            vm.Lines[0].Treatment = PurchaseVatTreatment.NoVat;
            vm.Refresh(norate);
            Check("...while a No VAT line needs no rate and still posts", vm.CanPost, vm.PreviewProblem);
        }

        // ...and the return reads them: Box 13 carries the
        // recoverable input VAT of every bill above - 1000.00 + 360.00 +
        // 8.34 + 450.00 from the reverse charge = 1818.34.
        Vat201 vat = Vat201Builder.Build(books, "BV", new DateOnly(2025, 1, 1), new DateOnly(2025, 3, 31));
        // Box 13 here is 1000.00 + 360.00 + 8.34 + 450.00 = 1818.34. The blocked bill and the No
        // VAT bill add nothing. A change to any bill's net or percentage above moves this figure
        // too.
        Check("the VAT201 recovers exactly the input VAT these bills said was recoverable",
            vat.Box("13").Vat.ToMajor() == 1818.34m, $"{vat.Box("13").Vat.ToMajor()}");

        // One bill of one line on BV's property, dated inside the quarter the VAT201 above reads,
        // refreshed so it is ready to post.
        static PurchaseEntryVm Bill(BooksFile books, string supplier, string invoiceNo, string account, string net,
            PurchaseVatTreatment treatment, string recovery)
        {
            var vm = new PurchaseEntryVm("BV", books.GetAccounts("BV"), new[] { "BV-P1" })
            {
                Supplier = supplier, InvoiceNo = invoiceNo, Description = "Bill " + invoiceNo,
                InvoiceDateText = "2025-02-08", PostOnText = "2025-02-08",
            };
            vm.Lines[0].AccountCode = account; vm.Lines[0].PropertyId = "BV-P1"; vm.Lines[0].NetText = net;
            vm.Lines[0].Treatment = treatment; vm.Lines[0].RecoveryPercentText = recovery;
            vm.Refresh(books);
            return vm;
        }

        // The lines one journal posted.
        static List<PostedLine> Posted(BooksFile books, long journalId) =>
            books.GetAllPostedLines().Where(l => l.JournalId == journalId).ToList();
    }
}
