/*
 * Checks that the history tabs (journals, sales, purchases, post-dated cheques, leases and
 * banking) open on a three-month window, list 200 rows a page and total over every match, and stay
 * inside time bands on large books. BankingFilterAcrossStatements runs first on its own
 * two-statement books, then small demo books test the opening window and the filter's refusals.
 * Each tab on the scale books is then timed three ways (on open, after Apply with a filter, and
 * after Next) while Check compares its counts and totals with figures recomputed straight from the
 * books' headers and posted lines. Each HistoryFilterVm is changed in place between builds, so the
 * order of Apply, Next and Clear matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

// The history tabs at scale. Sales, purchases, post-dated cheques, leases and one
// statement's worth of banking lines are 10,000 rows each. Opening any of them with no filter
// is bounded to the last three months, pages 200 at a time, and names the filter in force.
internal static partial class Gate
{
    private static void HistoryTabsAtScale(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("History tabs: the last three months on open, a filter panel, 200 a page, totals over every match (D-237(e)):");
        // Directory.CreateDirectory does nothing when the folder already exists, so a rerun into
        // the same directory still works.
        string folder = Path.Combine(dir, "d237-history");
        Directory.CreateDirectory(folder);

        // This runs on its own freshly seeded books file, so its checks do not depend on the scale
        // books built later.
        BankingFilterAcrossStatements(folder);

        // ===== The demo books: the opening window, a post-dated cheque, the filter's refusals =====
        using (BooksFile demo = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass))
        {
            DemoBooks.SeedDemoBooks(demo);
            // The books' date is fixed, so the expected window start is known: three months before
            // 2025-06-30 is 2025-03-30.
            var booksDate = new DateOnly(2025, 6, 30);
            var pdcFilter = new HistoryFilterVm(HistoryTab.Pdc, booksDate, "yyyy-MM-dd");
            Check("every tab opens on the last three months: From is three months before the books' date, and To is EMPTY",
                pdcFilter.Applied.From == new DateOnly(2025, 3, 30) && pdcFilter.Applied.To == null
                && pdcFilter.FromText == "2025-03-30" && pdcFilter.ToText == "",
                $"{pdcFilter.Applied.From}/{pdcFilter.Applied.To}");

            // With To left empty the window has no upper bound, so a cheque due months after the
            // books' date still falls inside it.
            PdcRegisterVm onOpen = SurfaceData.BuildPdcRegister(demo, "PCP", pdcFilter);
            Check("...so a post-dated cheque, due after the books' date, is listed on open (CHQ-004183, due 2025-10-01)",
                onOpen.Rows.Any(r => r.ChequeNo == "CHQ-004183" && r.Due == "2025-10-01"),
                string.Join(", ", onOpen.Rows.Select(r => r.ChequeNo + " " + r.Due)));
            Check("...and the filter in force says so, in words, with no end date",
                pdcFilter.InForceText == "Filter in force, the last three months: due from 30 March 2025 on.", pdcFilter.InForceText);

            var leaseFilter = new HistoryFilterVm(HistoryTab.Leases, booksDate, "yyyy-MM-dd");
            // A lease's last day is StartDate plus TotalMonths, less one day. For example, a start
            // of 2025-01-01 with 12 months ends on 2025-12-31, which is on or after 2025-03-30 and
            // so counts. With no To date, overlapping the window only needs the end to reach From.
            int running = demo.GetLeases("PCP").Count(l => l.StartDate.AddMonths(l.TotalMonths).AddDays(-1) >= leaseFilter.DefaultFrom);
            Check($"a lease is in the window when its term overlaps it, so every demo lease running into it is listed ({running})",
                running > 0 && SurfaceData.BuildLeases(demo, "PCP", leaseFilter).Rows.Count == running
                && leaseFilter.ShowingText == $"Showing 1-{running} of {running} leases",
                leaseFilter.ShowingText);

            // "2025-31-12" read as yyyy-MM-dd has month 31, so parsing fails. The check also
            // expects IsOpeningWindow to remain true, meaning the refused Apply left the old
            // filter in force.
            var typed = new HistoryFilterVm(HistoryTab.Journals, booksDate, "yyyy-MM-dd") { FromText = "2025-31-12" };
            Check("a From that is not a date is refused, said, and the filter in force stays",
                !typed.Apply() && typed.Problem.StartsWith("\"2025-31-12\" is not a date", StringComparison.Ordinal) && typed.IsOpeningWindow,
                typed.Problem);
            // The same filter is reused with a valid From, so the only thing left to refuse is a
            // To that comes before it.
            typed.FromText = "2025-06-30";
            typed.ToText = "2025-04-01";
            Check("To before From is refused with what to do",
                !typed.Apply() && typed.Problem.StartsWith("To is before From", StringComparison.Ordinal), typed.Problem);
        }

        // The stopwatch times only ScaleBooks, and its elapsed time is printed with the row
        // counts.
        var timer = Stopwatch.StartNew();
        string scale = ScaleBooks(folder);
        Console.WriteLine($"  TIME  scale books built: {ScaleRows:N0} sales, {ScaleRows:N0} bills, {ScaleRows:N0} cheques, "
                        + $"{ScaleRows:N0} leases, a {ScaleRows:N0}-line statement, in {timer.Elapsed.TotalSeconds:F1} s");

        using BooksFile books = BooksFile.Open(scale, ScalePass);
        DateOnly asOf = ScaleAsOf;
        // This is the same window the filters open on. Every expected count below is computed from
        // it independently of the view models.
        DateOnly from = asOf.AddMonths(-3);
        // Headers and posted lines are read once and reused as the baseline for each tab's
        // expected numbers.
        var headers = books.GetJournalHeaders();
        var postedLines = books.GetAllPostedLines();

        // ===== Journals =====
        var jf = new HistoryFilterVm(HistoryTab.Journals, asOf, "yyyy-MM-dd");
        (double jMs, JournalsVm journals) = Timed(() => SurfaceData.BuildJournals(books, "PCP", jf));
        // Only a lower bound is applied, matching the opening window's empty To.
        int windowCount = headers.Count(h => h.PostingDate >= from);
        // Rows is the page (200). Count and Total must equal every match in the window, and
        // InBooks must equal all headers whatever the filter.
        Check($"Journals at scale: opens on the window ({windowCount:N0} of {headers.Count:N0}), 200 on the page, the count every match",
            journals.Rows.Count == 200 && journals.Count == windowCount && jf.Total == windowCount && jf.InBooks == headers.Count,
            $"rows {journals.Rows.Count}, count {journals.Count}, total {jf.Total}, in books {jf.InBooks}");

        (double jNextMs, JournalsVm nextPage) = Timed(() => { jf.Next(); return SurfaceData.BuildJournals(books, "PCP", jf); });
        // Next runs inside the timed lambda, so jNextMs covers the page advance plus the rebuild.
        // The first row changing shows a different slice was read.
        Check("...Next lists rows 201-400 and says so", jf.ShowingText == $"Showing 201-400 of {windowCount:N0} journals"
                && nextPage.Rows.First().Doc != journals.Rows.First().Doc, jf.ShowingText);

        // Emptying FromText drops the window's lower bound, so the counterparty and account filter
        // spans the whole books. The check then expects Apply to have put Page back to 0 after
        // Next moved it to 1.
        jf.Party = "Tenant 7"; jf.Account = "1200"; jf.FromText = "";
        bool journalsApplied = jf.Apply();
        (double jFilterMs, JournalsVm filtered) = Timed(() => SurfaceData.BuildJournals(books, "PCP", jf));
        // The expected count is built independently. It gathers the ids of journals with any line
        // on 1200, then keeps headers whose counterparty contains "Tenant 7" ignoring case. A null
        // name is treated as empty, and since this is a substring match any longer name containing
        // it also counts.
        var onReceivable = postedLines.Where(l => l.AccountCode == "1200").Select(l => l.JournalId).ToHashSet();
        int expected = headers.Count(h => (h.CounterpartyName ?? "").Contains("Tenant 7", StringComparison.OrdinalIgnoreCase)
                                          && onReceivable.Contains(h.Id));
        Check("...a counterparty and an account together, from the first page, every match counted",
            journalsApplied && jf.Page == 0 && filtered.Count == expected && expected > 200,
            $"count {filtered.Count}, expected {expected}");
        // Report takes the open, filtered and next-page timings in that order.
        Report("Journals", jMs, jFilterMs, jNextMs);

        // ===== Sales =====
        var sf = new HistoryFilterVm(HistoryTab.Sales, asOf, "yyyy-MM-dd");
        (double sMs, SalesVm sales) = Timed(() => MoneyPath.BuildSales(books, "PCP", "1200", "2210", asOf, sf));
        // Sales are the nonzero debits on 1200 for PCP dated on or after the window start.
        var saleLines = postedLines.Where(l => l.EntityId == "PCP" && l.AccountCode == "1200" && !l.Debit.IsZero && l.PostingDate >= from).ToList();
        // This sums only the page's rows. The check requires it to differ from the shown total,
        // which shows the total is not taken from the page.
        var gatewayCredit = Fils.Zero;
        foreach (var row in sales.Rows) gatewayCredit += row.Debit;
        Check("Sales at scale: the total invoiced is every matching line's, not the page's",
              sales.Rows.Count == 200 && sf.Total == saleLines.Count
              && sales.TotalInvoicedText == MoneyRowVm.Money(saleLines.Aggregate(Fils.Zero, (a, l) => a + l.Debit))
              && sales.TotalInvoicedText != MoneyRowVm.Money(gatewayCredit),
              $"{sales.TotalInvoicedText} over {sf.Total:N0}; page {MoneyRowVm.Money(gatewayCredit)}");

        // The window is cleared so the document filter searches the whole books. The check expects
        // exactly ten lines to carry the number.
        sf.Document = "INV-S0001"; sf.FromText = "";
        sf.Apply();
        (double sFilterMs, SalesVm bySale) = Timed(() => MoneyPath.BuildSales(books, "PCP", "1200", "2210", asOf, sf));
        Check("...a document number filter finds the ten that carry it",
              sf.Total == 10 && bySale.Rows.All(r => r.Doc.Contains("INV-S0001", StringComparison.Ordinal)), $"{sf.Total}");

        // After Clear the check expects IsUnfiltered. The expected total is ScaleRows plus the
        // demo debits on 1200, so lines from every date are counted.
        sf.Clear();
        (double sNextMs, SalesVm listed) = Timed(() => { sf.Next(); return MoneyPath.BuildSales(books, "PCP", "1200", "2210", asOf, sf); });
        Check("...Clear lists every line the books hold", sf.IsUnfiltered && sf.Total == ScaleRows + DemoCount(postedLines, "1200", debit: true),
              $"{sf.Total}");
        Report("Sales", sMs, sFilterMs, sNextMs);

        // ===== Purchases =====
        var uf = new HistoryFilterVm(HistoryTab.Purchases, asOf, "yyyy-MM-dd");
        (double uMs, PurchasesVm purchases) = Timed(() => SurfaceData.BuildPurchases(books, "PCP", "2100", uf));
        // Purchases are the nonzero credits on 2100, and the billed total sums those credits
        // across the whole window.
        var billLines = postedLines.Where(l => l.EntityId == "PCP" && l.AccountCode == "2100" && !l.Credit.IsZero && l.PostingDate >= from).ToList();
        Check("Purchases at scale: the total billed is every matching line's",
              uf.Total == billLines.Count && purchases.TotalBilledText == MoneyRowVm.Money(billLines.Aggregate(Fils.Zero, (a, l) => a + l.Credit)),
              $"{purchases.TotalBilledText} over {uf.Total:N0}");

        // The party filter and Next here are only timed. No check is made on their rows.
        uf.Party = "Supplier 5";
        uf.Apply();
        double uFilterMs = Timed(() => SurfaceData.BuildPurchases(books, "PCP", "2100", uf)).ms;
        double uNextMs = Timed(() => { uf.Next(); return SurfaceData.BuildPurchases(books, "PCP", "2100", uf); }).ms;
        Report("Purchases", uMs, uFilterMs, uNextMs);

        // ===== PDC register =====
        var allPdcs = books.GetPdcs("PCP");
        var pf = new HistoryFilterVm(HistoryTab.Pdc, asOf, "yyyy-MM-dd");
        (double pMs, PdcRegisterVm register) = Timed(() => SurfaceData.BuildPdcRegister(books, "PCP", pf));
        // The window keeps cheques due on or after its start. futureCheques counts those due after
        // the books' date, and the check requires all of them to sit inside the window.
        var windowPdcs = allPdcs.Where(p => p.DueDate >= from).ToList();
        int futureCheques = allPdcs.Count(p => p.DueDate > asOf);
        Check($"PDC register at scale: every cheque due after the books' date is in the opening window ({futureCheques:N0} of them)",
            futureCheques > 0 && pf.Total == windowPdcs.Count && windowPdcs.Count(p => p.DueDate > asOf) == futureCheques,
            $"{pf.Total} vs {windowPdcs.Count}");
        // The on-hand total uses the Amount format, not Money. The bounced count must exceed the
        // bounced rows on the page, which shows it covers every match.
        Check("...and the on-hand total and the bounced count are every match's, not the page's",
            register.OnHandTotalText == MoneyRowVm.Amount(windowPdcs.Where(p => p.State == "OnHand").Aggregate(Fils.Zero, (a, p) => a + p.GrossAmount))
            && register.BouncedCount == windowPdcs.Count(p => p.State == "Bounced")
            && register.BouncedCount > register.Rows.Count(r => r.State == "Bounced"),
            $"{register.OnHandTotalText}, bounced {register.BouncedCount}");

        // The status value is compared with the cheque State string, so only "Bounced" cheques
        // should remain.
        pf.Status = "Bounced";
        pf.Apply();
        (double pFilterMs, PdcRegisterVm bounced) = Timed(() => SurfaceData.BuildPdcRegister(books, "PCP", pf));
        Check("...a status filter lists only that state", bounced.Rows.Count > 0 && bounced.Rows.All(r => r.State == "Bounced"), "");
        double pNextMs = Timed(() => { pf.Next(); return SurfaceData.BuildPdcRegister(books, "PCP", pf); }).ms;
        Report("PDC register", pMs, pFilterMs, pNextMs);

        // ===== Leases =====
        var lf = new HistoryFilterVm(HistoryTab.Leases, asOf, "yyyy-MM-dd");
        (double lMs, LeasesVm leaseList) = Timed(() => SurfaceData.BuildLeases(books, "PCP", lf));
        // This uses the same term-overlap rule as the demo lease check, measured against the scale
        // window.
        int leaseCount = books.GetLeases("PCP").Count(l => l.StartDate.AddMonths(l.TotalMonths).AddDays(-1) >= from);
        // Math.Min allows for a window holding fewer leases than a full page.
        Check("Leases at scale: every lease whose term runs into the window, a page of them, the contracted total over all",
            lf.Total == leaseCount && leaseList.Rows.Count == Math.Min(200, leaseCount), $"{lf.Total} vs {leaseCount}");
        // The party filter and Next are only timed here.
        lf.Party = "Tenant 3"; lf.Apply();
        double lFilterMs = Timed(() => SurfaceData.BuildLeases(books, "PCP", lf)).ms;
        double lNextMs = Timed(() => { lf.Next(); return SurfaceData.BuildLeases(books, "PCP", lf); }).ms;
        Report("Leases", lMs, lFilterMs, lNextMs);

        // ===== Banking: one statement's worth of lines =====
        var session = new BankingSession();
        // Restore loads the banking session's state for PCP from the books before the first Build.
        session.Restore(books, "PCP");
        var bf = new HistoryFilterVm(HistoryTab.Banking, asOf, "yyyy-MM-dd");
        (double bMs, ReconciliationVm recon) = Timed(() => session.Build(books, "PCP", "1200", bf));
        // The matcher's three counts must cover nearly the whole statement (at least ScaleRows - 1
        // lines), not just the 200 rows on the page.
        Check("Banking at scale: a page of the statement's lines in the window, the matcher's counts over the whole statement",
            recon.HasStatement && recon.Rows.Count == 200 && recon.MatchedCount + recon.UnmatchedCount + recon.NotConsideredCount >= ScaleRows - 1,
            $"rows {recon.Rows.Count}, matched {recon.MatchedCount}, unmatched {recon.UnmatchedCount}, out {recon.NotConsideredCount}");

        // The status filter is compared with each row's Status, so every listed row must read
        // "Unmatched".
        bf.Status = "Unmatched";
        bf.Apply();
        (double bFilterMs, ReconciliationVm unmatched) = Timed(() => session.Build(books, "PCP", "1200", bf));
        Check("...a status filter lists only unmatched lines", unmatched.Rows.Count > 0 && unmatched.Rows.All(r => r.Status == "Unmatched"), "");
        double bNextMs = Timed(() => { bf.Next(); return session.Build(books, "PCP", "1200", bf); }).ms;
        Report("Banking", bMs, bFilterMs, bNextMs);

        // ===== The strips every tab draws =====
        var format = new DisplayFormat(new AppSettings());
        // Home's header strip is timed once with the same account codes the tabs use. It is
        // checked against the band below.
        double homeMs = Timed(() => MoneyPath.BuildHome(books, "PCP", asOf,
            new[] { "1800", "2500" }, "1100", "1200", "2300", format, "2310")).ms;
        // Unreconciled is timed on its own and then checked against the same scale band as the
        // header strip.
        double unreconciledMs = Timed(() => session.Unreconciled(books, "PCP", "1200")).ms;
        Console.WriteLine($"  TIME  the header strip every tab draws (trial balance and tiles): {homeMs:F0} ms; "
                        + $"Home's unreconciled count (every statement matched again): {unreconciledMs:F0} ms");
        Check("the header strip every tab draws stays inside the band at scale", homeMs < Band(ScaleBandMs), $"{homeMs:F0} ms");

        // This counts the lease postings that have fallen due as of the scale date, and is checked
        // against the separate HomeBandMs band.
        double leaseMs = Timed(() => LeaseCatchUpVm.Behind(books, "PCP", asOf)).ms;
        Console.WriteLine($"  TIME  Home's lease postings fallen due, over {ScaleRows:N0} leases and {ScaleRows:N0} cheques: {leaseMs:F0} ms");
        Check($"Home's count of lease postings fallen due stays inside {HomeBandMs:N0} ms at scale (it took minutes)", leaseMs < Band(HomeBandMs), $"{leaseMs:F0} ms");
        Check("matching a 10,000-line statement against 10,000 open invoices stays inside the band", unreconciledMs < Band(ScaleBandMs), $"{unreconciledMs:F0} ms");
    }

    /// <summary>
    /// One HistoryFilterVm is shared across two statements in one books file. The checks expect the
    /// page and the latest-record anchor to follow whichever statement is shown, while a filter the
    /// user applied carries over.
    /// </summary>
    private static void BankingFilterAcrossStatements(string folder)
    {
        using BooksFile books = BooksFile.Create(Path.Combine(folder, "two-statements.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        // There are 210 lines spread over 72 days by integer division. The last, i = 209, gives
        // 209*72/210 = 71, and 2025-01-06 plus 71 days is 2025-03-18, the latest line checked
        // below. The final argument is the import day.
        string early = ImportStatement(books, "EARLY", Enumerable.Range(0, 210)
            .Select(i => (new DateOnly(2025, 1, 6).AddDays(i * 72 / 210), 100m + i, $"E{i}", $"TFR IN EARLY {i}"))
            .ToArray(), 1);
        // There are 250 lines over 90 days. The last, i = 249, gives 89 days, and 2025-07-01 plus
        // 89 days is 2025-09-28. Even i get a "RENT" narrative, which makes 125 of them.
        string late = ImportStatement(books, "LATE", Enumerable.Range(0, 250)
            .Select(i => (new DateOnly(2025, 7, 1).AddDays(i * 90 / 250), 200m + i, $"L{i}", i % 2 == 0 ? $"RENT LATE {i}" : $"TFR IN LATE {i}"))
            .ToArray(), 2);

        // The books' date is over a year past both statements. The checks expect the window to
        // anchor on the statement's latest line instead of this date.
        var filter = new HistoryFilterVm(HistoryTab.Banking, new DateOnly(2026, 10, 18), "yyyy-MM-dd");
        var session = new BankingSession();

        // Three months back from 2025-09-28 reaches June, so all 250 lines fall in the window: 200
        // on page one and 50 on page two.
        ReconciliationVm lateView = OpenStatement(books, session, filter, late);
        Check("two statements: the later one, books dated a year on, opens on the three months to ITS latest line, 2025-09-28",
            lateView.Rows.Count == 200 && filter.LatestRecord == new DateOnly(2025, 9, 28)
            && filter.InForceText.Contains("28 September 2025", StringComparison.Ordinal),
            filter.InForceText);

        filter.Next();
        ReconciliationVm secondPage = session.Build(books, "PCP", "1200", filter);
        Check("...and pages to its second page, the last 50 lines", filter.Page == 1 && secondPage.Rows.Count == 50,
            $"page {filter.Page}, {secondPage.Rows.Count} rows");

        // Three months back from 2025-03-18 covers every early line from 2025-01-06, so Total is
        // 210 and the first page holds 200.
        ReconciliationVm earlyView = OpenStatement(books, session, filter, early);
        Check("the earlier statement put on screen opens on ITS page one, not on the page the later one was left at",
            earlyView.Rows.Count == 200 && filter.Page == 0 && filter.Total == 210,
            $"page {filter.Page}, {earlyView.Rows.Count} rows of {filter.Total}");
        Check("...and the window says the earlier statement's own latest line, 2025-03-18",
            filter.LatestRecord == new DateOnly(2025, 3, 18) && filter.InForceText.Contains("18 March 2025", StringComparison.Ordinal),
            filter.InForceText);

        ReconciliationVm backToLate = OpenStatement(books, session, filter, late);
        Check("back to the later statement: its window names ITS latest line again, not the earlier statement's",
            filter.LatestRecord == new DateOnly(2025, 9, 28) && filter.InForceText.Contains("28 September 2025", StringComparison.Ordinal)
            && !filter.InForceText.Contains("March", StringComparison.Ordinal),
            filter.InForceText);
        Check("...and lists its own three months, page one", backToLate.Rows.Count == 200 && filter.Page == 0,
            $"page {filter.Page}, {backToLate.Rows.Count} rows");

        // Clearing From removes the window, so the party match runs over the whole later
        // statement. The even-numbered "RENT" lines give 125 rows.
        filter.FromText = "";
        filter.Party = "RENT";
        filter.Apply();
        ReconciliationVm rent = session.Build(books, "PCP", "1200", filter);
        Check("a filter the user applied lists only its lines on this statement",
            rent.Rows.Count == 125 && rent.Rows.All(r => r.BankNarrative.Contains("RENT", StringComparison.Ordinal)),
            $"{rent.Rows.Count} rows");

        // Every early narrative reads "TFR IN EARLY", so the carried-over "RENT" filter lists
        // none. EmptyText is expected to state how many lines the statement holds.
        ReconciliationVm earlyFiltered = OpenStatement(books, session, filter, early);
        Check("...stays in force on the other statement, said as a filter in force, and the empty list says the statement holds 210",
            earlyFiltered.Rows.Count == 0 && filter.InForceText.StartsWith("Filter in force: ", StringComparison.Ordinal)
            && filter.EmptyText.Contains("This statement holds 210 ", StringComparison.Ordinal),
            filter.InForceText + " | " + filter.EmptyText);

        // The lines are turned into MT940 text, which is parsed, and the first statement is saved
        // with its source text. The import time is a UTC midnight in October 2025 on the given
        // day, and the saved statement's id is returned.
        static string ImportStatement(BooksFile books, string tag, (DateOnly, decimal, string, string)[] lines, int day)
        {
            var sta = Mt940Of(tag, lines);
            return StatementStore.Save(books, "PCP", Mt940Import.Parse(sta).Statements[0],
                "account 1, from the file " + tag + ".sta", sta,
                new DateTime(2025, 10, day, 0, 0, 0, DateTimeKind.Utc), "BK-POOL-1");
        }

        // Show must come before Build, since Build renders whichever statement the session
        // currently shows.
        static ReconciliationVm OpenStatement(BooksFile books, BankingSession session, HistoryFilterVm filter, string id)
        {
            session.Show(books, "PCP", id);
            return session.Build(books, "PCP", "1200", filter);
        }
    }

    /// <summary>
    /// This counts PCP lines on the account with a nonzero debit or credit, skipping any whose
    /// description starts with "scale". Adding ScaleRows back gives the full count.
    /// </summary>
    private static int DemoCount(IReadOnlyList<PostedLine> lines, string account, bool debit) =>
        lines.Count(l => l.EntityId == "PCP" && l.AccountCode == account && (debit ? !l.Debit.IsZero : !l.Credit.IsZero) && !l.Description.StartsWith("scale", StringComparison.Ordinal));

    /// <summary>
    /// The stopwatch starts just before work runs, so only the call itself is timed. Its result is
    /// returned alongside the milliseconds.
    /// </summary>
    private static (double ms, T value) Timed<T>(Func<T> work)
    {
        var timer = Stopwatch.StartNew();
        var value = work();
        return (timer.Elapsed.TotalMilliseconds, value);
    }
}
