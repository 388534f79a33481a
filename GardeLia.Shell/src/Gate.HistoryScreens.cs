using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace GardeLia.Shell;

static partial class Gate
{
    static void Report(string tab, double open, double filter, double page)
    {
        Console.WriteLine($"  TIME  {tab} at {ScaleRows:N0} rows: open {open:F0} ms, filter {filter:F0} ms, page {page:F0} ms");
        Check($"{tab} opens, filters and pages inside {ScaleBandMs:N0} ms at {ScaleRows:N0} rows",
            open < Band(ScaleBandMs) && filter < Band(ScaleBandMs) && page < Band(ScaleBandMs),
            $"{open:F0}/{filter:F0}/{page:F0} ms");
    }

    // A book of ten thousand rows in each tab the screen pages: journals of two lines each,
    // cheques, leases and a statement. Persisted in the folder given, so a second call opens
    // the same book: it seeds once and then only ever opens.
    static string ScaleBooks(string folder)
    {
        var path = Path.Combine(folder, "scale.books");
        // An existing file is returned without reseeding, so the seed below runs once per folder
        // and later runs only pay for opening.
        if (File.Exists(path))
            return path;
        using var b = BooksFile.Create(path, ScalePass);
        DemoBooks.SeedDemoBooks(b);
        var engine = new PostingEngine(b, clock: null, user: () => ScalePass);
        var start = new DateOnly(2024, 7, 1);
        // Spreads the rows evenly over 913 days from 1 July 2024: row 0 falls on the start, and
        // with 10,000 rows row 5,000 lands 456 days in. Several rows share a day, and the integer
        // division keeps every date inside the span.
        DateOnly Day(int i) => start.AddDays(i * 913 / ScaleRows);
        for (var i = 0; i < ScaleRows; i++) // two journals of two lines each
        {
            var d = Day(i);
            // Amounts are whole units times 100, so row 0 posts 1,000.00 and row 9,999 posts
            // 10,999.00. Each sale journal balances because the same value is debited and
            // credited.
            var v = new Fils((1000L + i) * 100);
            engine.Post(new JournalDraft($"INV-S{i:D5}", d, d, "manual", null, $"scale sale {i}",
                new[] { new LineDraft("PCP", "1200", "PCP-01", v, Fils.Zero, "scale"),
                        new LineDraft("PCP", "4100", "PCP-01", Fils.Zero, v, "scale") }, $"Tenant {i % 97}"));
            engine.Post(new JournalDraft($"BILL-S{i:D5}", d, d, "manual", null, $"scale bill {i}",
                new[] { new LineDraft("PCP", "5100", "PCP-02", new Fils((300L + i % 500) * 100), Fils.Zero, "scale"),
                        new LineDraft("PCP", "2100", "PCP-02", Fils.Zero, new Fils((300L + i % 500) * 100), "scale") }, $"Supplier {i % 53}"));
        }
        var stat = new[] { "OnHand", "Deposited", "Cleared", "Bounced", "Replaced", "Returned" };
        for (var i = 0; i < ScaleRows; i++) // one cheque and one lease each: cheque statuses mixed, all inside PCP-01; leases half in each of PCP-01 and PCP-02
        {
            var d = Day(i);
            b.AddPdc(new PdcMaster($"CHQ-S{i:D6}", "L-MARINA-07", "PCP", "PCP-01", "Received", new Fils((5000L + i) * 100), new Fils((5000L + i) * 100),
                d, d, d.AddMonths(1).AddDays(-1), stat[i % stat.Length]));
            // Leases alternate between PCP-01 (even i) and PCP-02 (odd i), so each fund-centre
            // holds half of them.
            b.AddLease(new LeaseMaster($"L-S{i:D5}", "PCP", i % 2 == 0 ? "PCP-01" : "PCP-02", $"Tenant {i % 97}",
                "CommercialStandard", Day(i).AddMonths(-6), new[] { new LeaseSegment(12, new Fils((2000L + i % 300) * 100)) }));
        }
        // one statement of ten thousand transactions for PCP: rent receipts, transfers in that
        // match nothing, and card payments
        var feed = Enumerable.Range(0, ScaleRows).Select(i =>
        {
            // Statement dates spread over 180 days from 1 January 2026, well after the seeded
            // journals end.
            var d = new DateOnly(2026, 1, 1).AddDays(i * 180 / ScaleRows);
            // Even rows are rent receipts whose reference equals the sale journal number INV-S of
            // the same index, so they can be matched to a posted invoice. Of the odd rows, i%4==1
            // gives large transfers in with references no journal carries, and the rest give
            // negative card payments.
            return i % 2 == 0 ? (d, (decimal)(1000 + i), $"INV-S{i:D5}", $"RENT INV-S{i:D5}")
                : (i % 4 == 1 ? (d, 777000m + i, $"UNK{i}", $"TFR IN {i}") : (d, -(50m + (i % 400)), $"PAY{i}", $"CARD PAYMENT {i}"));
        }).ToArray();
        // The feed goes through MT940 text and back through the parser, so the stored statement is
        // the one the import path produces, and the raw text is saved beside it.
        var text = Mt940Of("SCALE", feed);
        StatementStore.Save(b, "PCP", Mt940Import.Parse(text).Statements[0], "account 1, from the file scale.sta",
            text, new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc), "BK-POOL-1");
        return path;
    }

    // The window's six history tabs share one shape, so the same checks run for each
    // of them, against a real window over ten thousand rows: the filter panel with its
    // opening window, an apply that says what is in force, Next 200, Clear filter, and the
    // Last three months button putting the opening window back. A filter that matches
    // nothing says so on screen and draws no empty grid; a From that is not a date is
    // refused there, with the old filter still in force.
    static void HistoryTabsAtScaleScreens(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("History tabs on the Windows screen, at 10,000 rows a tab (D-237(e)):");
        var historyFolder = Path.Combine(dir, "d237-history");
        Directory.CreateDirectory(historyFolder);
        using var windowBooks = BooksFile.Open(ScaleBooks(historyFolder), ScalePass);

        // The stopwatch covers construction and Settled(), so layout and the first data load on
        // Home are counted in the open time.
        var sw0 = Stopwatch.StartNew();
        // The settings path points to a file the run never creates, so the window starts from its
        // defaults rather than any saved layout.
        var window = new MainWindow(windowBooks, "PCP", ScalePass, ScaleAsOf, Path.Combine(historyFolder, "settings-never-written.json"));
        Settled();
        var homeOpenMs = sw0.Elapsed.TotalMilliseconds;
        Console.WriteLine($"  TIME  Windows window opened on Home over these books: {homeOpenMs:F0} ms");
        Check($"the window opens on Home inside {HomeBandMs:N0} ms over books of {ScaleRows:N0} rows a tab (it took minutes)",
            homeOpenMs < Band(HomeBandMs), $"{homeOpenMs:F0} ms");

        var cases = new[]
        {
            (Section.Journals, HistoryTab.Journals, "journals", "Counterparty filter", "Tenant 7"),
            (Section.Sales, HistoryTab.Sales, "invoice lines", "Customer filter", "Tenant 7"),
            (Section.Purchases, HistoryTab.Purchases, "bill lines", "Supplier filter", "Supplier 5"),
            (Section.PdcRegister, HistoryTab.Pdc, "cheques", "Tenant filter", "Tenant 7"),
            (Section.Leases, HistoryTab.Leases, "leases", "Tenant filter", "Tenant 7"),
            (Section.Banking, HistoryTab.Banking, "statement lines", "Narrative or party filter", "RENT")
        };
        foreach (var (section, tab, unit, field, arg) in cases)
        {
            var openMs = TimeMs(() => window.RouteTo(section));
            var vm = window.HistoryOf(tab);
            Check($"{section}: opens on the last three months, the filter panel above the list saying so, the pager under it",
                vm is { IsOpeningWindow: true } && PanelOf("history-filter") is { } filterPanel && HasText(filterPanel, "Filter in force, the last three months:")
                    && PanelOf("history-pager") is { } pager && HasText(pager, $"Showing 1-200 of {vm.Total:N0} {unit}") && vm.Total > 200,
                vm is null ? "no filter" : vm.InForceText + " | " + vm.ShowingText);
            var box = FieldOf(field);
            // If the field or the Apply button is missing, the tab cannot be driven any further,
            // so the failure is recorded and the loop moves to the next tab.
            if (box is null || ButtonOf("history-filter", "Apply filter") is not { } apply)
            {
                Check($"{section}: the panel carries {field} and Apply filter", false, ""); continue;
            }
            box.Text = arg;
            var filterMs = TimeMs(() => Click(apply));
            // The view model is fetched again after Apply, because the filter and pager checks
            // must read its state after the click.
            vm = window.HistoryOf(tab);
            Check($"{section}: typing \"{arg}\" and pressing Apply filter lists only what matches, and the panel says what is in force",
                vm.Applied.Party == arg && HasText(PanelOf("history-filter")!, "contains \"" + arg + "\"") && HasText(PanelOf("history-pager")!, $"of {vm.Total:N0}"), vm.InForceText);
            double pageMs = 0;
            // A narrow filter may fit on one page. In that case the filter is cleared so Next 200
            // can be timed over the full list, and pageMs stays 0 when even that gives no Next.
            if (vm.HasNext && ButtonOf("history-pager", "Next 200") is { } next)
            {
                pageMs = TimeMs(() => Click(next));
                Check($"{section}: Next 200 shows rows 201 to 400 and says so", HasText(PanelOf("history-pager")!, "Showing 201-"), window.HistoryOf(tab).ShowingText);
            }
            else
            {
                if (ButtonOf("history-filter", "Clear filter") is { } clear0)
                    Click(clear0);
                var nextAll = ButtonOf("history-pager", "Next 200");
                if (nextAll is not null) pageMs = TimeMs(() => Click(nextAll));
            }
            if (ButtonOf("history-filter", "Clear filter") is { } clear)
                Click(clear);
            Check($"{section}: Clear filter lists every record and says there is no filter",
                window.HistoryOf(tab).IsUnfiltered && HasText(PanelOf("history-filter")!, "No filter: every"), "");
            if (ButtonOf("history-filter", "Last three months") is { } window3)
                Click(window3);
            Check($"{section}: Last three months puts the opening window back",
                window.HistoryOf(tab).IsOpeningWindow, "");
            Console.WriteLine($"  TIME  Windows {section} at {ScaleRows:N0} rows, in the window: open {openMs:F0} ms, filter {filterMs:F0} ms, page {pageMs:F0} ms");
            Check($"{section} in the Windows window opens, filters and pages inside {ScaleBandMs:N0} ms",
                openMs < Band(ScaleBandMs) && filterMs < Band(ScaleBandMs) && pageMs < Band(ScaleBandMs), $"{openMs:F0}/{filterMs:F0}/{pageMs:F0} ms");
        }

        // a filter that matches nothing says so, and no empty grid is drawn under it
        window.RouteTo(Section.Journals);
        if (FieldOf("Document number filter") is { } dBox && ButtonOf("history-filter", "Apply filter") is { } dApply)
        {
            dBox.Text = "NO-SUCH-DOCUMENT";
            Click(dApply);
            Check("a filter that matches nothing says so, with how many the books hold, and the grid is not drawn over nothing",
                HasText(PanelOf("history-pager")!, "No journals match this filter. These books hold")
                && !VisualAll<DataGrid>(Settled()).Any(g => g.Visibility == Visibility.Visible
                    && g.ItemsSource is System.Collections.ObjectModel.ObservableCollection<JournalRowVm> r && r.Count == 0), "");
            if (ButtonOf("history-filter", "Last three months") is { } back0) { Click(back0); }
        }
        else Check("the Journals panel carries a document number field", false, "");

        // a From that is not a date is refused on screen, saying how to write it, and the
        // filter that was in force stays: the bad box changes nothing until it can be used
        window.RouteTo(Section.PdcRegister);
        if (FieldOf("Due from filter") is { } pBox && ButtonOf("history-filter", "Apply filter") is { } pApply)
        {
            // Month 31 makes this unparseable under any day/month order, so the refusal cannot
            // depend on the culture's date format.
            pBox.Text = "31/31/2026";
            Click(pApply);
            Check("a From that is not a date is refused on screen, saying how to write it; the filter in force stays",
                window.HistoryOf(HistoryTab.Pdc) is { Problem.Length: > 0 } && window.HistoryOf(HistoryTab.Pdc).IsOpeningWindow
                    && HasText(PanelOf("history-filter")!, "\"31/31/2026\" is not a date"), window.HistoryOf(HistoryTab.Pdc).Problem);
        }
        else Check("the PDC register panel carries a Due from field", false, "");

        // The screen as it stands once the dispatcher has drained, measured.
        FrameworkElement Settled() { Settle(); return Measured(window.RoutedContent); }
        // The time an action takes, up to the screen it leaves having settled.
        double TimeMs(Action act) { var sw = Stopwatch.StartNew(); act(); Settled(); return sw.Elapsed.TotalMilliseconds; }
        // The history filter panel or the pager, by its tag.
        StackPanel? PanelOf(string tag) => VisualAll<StackPanel>(Settled()).FirstOrDefault(p => p.Tag as string == tag);
        TextBox? FieldOf(string name) => PanelOf("history-filter") is { } panel ? Field(panel, name) : null;
        Button? ButtonOf(string tag, string label) => PanelOf(tag) is { } panel ? FindButton(panel, label) : null;
    }
}
