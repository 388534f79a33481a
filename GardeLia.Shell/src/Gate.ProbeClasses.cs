/*
 * Small probe classes nested in Gate hold the state of one check in public fields and expose
 * predicates and actions that the checks call directly or pass to LINQ. The state can be a window,
 * a books file, a worksheet, dates or expected values. The caller assigns the fields first,
 * because no method checks them for null. The UI probes find controls on the current routed page
 * by automation name or button label, then fill text boxes, click buttons or read grids. The book
 * probes compare posted lines, open items, tax rates and cheques with fixed expected values.
 */
namespace GardeLia.Shell;

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;

internal static partial class Gate
{
    private sealed partial class SectionTabsCheck
        {
        public List<FrameworkElement> tabs;
        public Section section;
        /// <summary>
        /// True when no element in tabs carries text t according to HasText, so an empty tabs list
        /// reports every text as missing.
        /// </summary>
        internal bool Misses(string t) { return !tabs.Any(r => HasText(r, t)); }
        internal string Complaint(string t) { return $"{this.section} shows no {t}."; }
        }

        private sealed class RegisterIntroCheck
        {
            public BooksFile books;
            public DateOnly today;
            public ReviewQueue queue;
            /// <summary>
            /// Builds a fresh register entry view model for entity "E1" with a yyyy-MM-dd date
            /// pattern, then does a case-sensitive search of its Intro.
            /// </summary>
            internal bool MentionsReviewQueue(RegisterForm f) { return new RegisterEntryVm(f, books, "E1", today, "yyyy-MM-dd").Intro.Contains("review queue", StringComparison.Ordinal); }
            /// <summary>
            /// Single throws unless exactly one pending item in E1 has this document number, so a
            /// duplicate or absent draft fails loudly.
            /// </summary>
            internal long PendingId(string docNo) { return queue.Pending("E1").Single(i => i.Draft.DocNo == docNo).Id; }
        }
        private sealed class LeaseListProbe
        {
            public MainWindow window;
            public string first;
            /// <summary>
            /// Measures the routed content as it stands, without calling Settle first as the other
            /// probes do.
            /// </summary>
            internal FrameworkElement Page() { return Measured(window.RoutedContent); }
            /// <summary>
            /// Writes to the first TextBox whose automation name equals label and does nothing when
            /// none matches.
            /// </summary>
            internal void Fill(string label, string text) { TextBox? b = VisualAll<TextBox>(this.Page()).FirstOrDefault(t => AutomationProperties.GetName(t) == label); if (b is not null) b.Text = text; }
            internal bool IsFirst(LeaseMaster l) { return l.Id == this.first; }
            internal bool IsFirstAgain(LeaseMaster l) { return l.Id == this.first; }
        }
        private sealed class StandardRateCheck
        {
            public DateOnly from;
            /// <summary>
            /// All three must hold, and 500 basis points is 5%, so an SR rate at 5% from any other
            /// date fails.
            /// </summary>
            internal bool IsFivePercentFrom(TaxRate r) { return r.TaxCode == "SR" && r.EffectiveFrom == from && r.RateBasisPoints == 500; }
        }
        private sealed class MarchRateCheck
        {
            public DateOnly march;
            internal bool StartsInMarch(TaxRate r) { return r.EffectiveFrom == march; }
        }
        private sealed class ReportCardsProbe
        {
        /// <summary>
        /// True when any card Border is a visual ancestor of t.
        /// </summary>
        internal bool IsInCard(TextBlock t)
        {
            return this.cards.Any(c => c.IsAncestorOf(t));
        }
            public MainWindow window;
            public string[] panels;
            public List<Border> all;
            public FrameworkElement root;
            public List<Border> cards;
            internal FrameworkElement Page() { Gate.Settle(); return Gate.Measured(this.window.RoutedContent); }
            /// <summary>
            /// Only a string Tag counts: either the generic "section-card" tag or one of the named
            /// panels.
            /// </summary>
            internal bool IsPanel(Border b) { string? a = b.Tag as string; return a is not null && (a == "section-card" || this.panels.Contains(a)); }
            /// <summary>
            /// Counts borders in all whose Tag equals t and requires exactly one, so both a missing
            /// panel and a duplicated panel fail.
            /// </summary>
            internal bool IsUnique(string t) { return this.all.Count(b => (string?)b.Tag == t) == 1; }
            /// <summary>
            /// Maps the border's top-left corner into root's coordinates, which needs root to be a
            /// visual ancestor of b.
            /// </summary>
            internal (Border b, Point at) Place(Border b) { return (b, b.TransformToAncestor(this.root).Transform(new Point(0, 0))); }
            /// <summary>
            /// Checks every TextBlock with text n at font size 13, and returns true when there are
            /// none.
            /// </summary>
            internal bool HeadingsInCards(string n) { return Gate.VisualAll<TextBlock>(this.root).Where(t => t.Text == n && t.FontSize == 13).All(this.IsInCard); }
        }
        private sealed class ImportSheetTamper
        {
            /// <summary>
            /// Edits rows located by code through RowOf: -100 into column 3 of 1100, 10.125 into
            /// column 3 of 1200, 5 into both columns 3 and 4 of 2400, and the text "lots" into
            /// column 4 of 2100. It then appends two rows after the last used one. With row 20
            /// last, row 21 gets code 9999 with 1 in column 3, row 22 gets code 3900 with 1 in
            /// column 4, and equityRow becomes 22.
            /// </summary>
            internal void BreakSheet(IXLWorksheet ws) { IXLRow bank = Gate.RowOf(ws, "1100"); this.bankRow = bank.RowNumber(); bank.Cell(3).Value = -100; Gate.RowOf(ws, "1200").Cell(3).Value = 10.125; IXLRow party = Gate.RowOf(ws, "2400"); party.Cell(3).Value = 5; party.Cell(4).Value = 5; Gate.RowOf(ws, "2100").Cell(4).Value = "lots"; int last = ws.LastRowUsed().RowNumber(); ws.Cell(last + 1, 1).Value = "9999"; ws.Cell(last + 1, 3).Value = 1; ws.Cell(last + 2, 1).Value = "3900"; ws.Cell(last + 2, 4).Value = 1; this.equityRow = last + 2; }
            /// <summary>
            /// Appends only the 3900 row, recording it at last used row plus one.
            /// </summary>
            internal void AddEquityRow(IXLWorksheet ws) { int last = ws.LastRowUsed().RowNumber(); ws.Cell(last + 1, 1).Value = "3900"; ws.Cell(last + 1, 4).Value = 1; this.equityRow = last + 1; }
            /// <summary>
            /// Posting date is written in invariant culture as 2025-06-30, so parsing does not
            /// depend on the machine's locale.
            /// </summary>
            internal JournalEntryVm NewJournal() { return new("PCP", this.books.GetAccounts("PCP"), this.books.GetProperties("PCP").Select(p => p.Id).ToList()) { PostingDateText = new DateOnly(2025, 6, 30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) }; }
            /// <summary>
            /// Needs both the spreadsheet_import kind and the document number stored in
            /// firstNumber.
            /// </summary>
            internal bool IsFirstImport((string DocNo, DateOnly On, string Kind, string DocType) j) { return j.Kind == "spreadsheet_import" && j.DocNo == this.firstNumber; }
            public BooksFile books;
            public int bankRow;
            public int equityRow;
            public string? firstNumber;
        }
        private sealed class SheetHeaderReader
        {
            public IXLWorksheet ws;
            /// <summary>
            /// Reads row 1 of column c; ClosedXML numbers cells from 1.
            /// </summary>
            internal string Header(int c) { return this.ws.Cell(1, c).GetString(); }
        }
        private sealed class OpeningCodeCheck
        {
            public string code;
            internal bool MapsToCode(string o) { return FirstRunVm.OpeningAccountCode(o) == this.code; }
        }
        private sealed class SheetAccountCheck
        {
            public IXLWorksheet ws;
            public HashSet<string> codes;
            internal string Header(int c) { return this.ws.Cell(1, c).GetString(); }
            internal bool IsListed(Account a) { return codes.Contains(a.Code); }
        }
        private sealed class MasterDataProbe
        {
            public MainWindow window;
            public Account account;
            internal FrameworkElement Page() { Gate.Settle(); return Gate.Measured(this.window.RoutedContent); }
            /// <summary>
            /// Gathers every ButtonBase on the settled page and maps each to its label, in
            /// CollectButtons order.
            /// </summary>
            internal List<string> Labels() { List<ButtonBase> all = new(); Gate.CollectButtons(this.Page(), all); return all.Select(Gate.LabelOf).ToList(); }
            internal Button? ButtonLabelled(string label) { return Gate.VisualAll<Button>(this.Page()).FirstOrDefault(b => Gate.LabelOf(b) == label); }
            internal Button? ButtonNamed(string name) { return Gate.VisualAll<Button>(this.Page()).FirstOrDefault(b => AutomationProperties.GetName(b) == name); }
            internal TextBox? Box(string label) { return Gate.VisualAll<TextBox>(this.Page()).FirstOrDefault(t => AutomationProperties.GetName(t) == label); }
            /// <summary>
            /// Returns false without clicking when no button has this label, and settles after a
            /// click so the next lookup sees the updated page.
            /// </summary>
            internal bool Click(string label) { Button? b = this.ButtonLabelled(label); if (b is null) return false; Gate.ClickButton(b); Gate.Settle(); return true; }
            /// <summary>
            /// Settles even when no box matched.
            /// </summary>
            internal void Fill(string label, string text) { TextBox? b = this.Box(label); if (b is not null) b.Text = text; Gate.Settle(); }
            internal string LabelList() { return string.Join(", ", this.Labels()); }
            /// <summary>
            /// Clicks another kind before the target one, so the target click always changes the
            /// selection even if that kind was already shown. First throws when Kinds holds no
            /// other kind.
            /// </summary>
            internal void OpenKind(MasterKind kind) { this.window.RouteTo(Section.MasterData); Gate.ClickByPrefix(this.window, GardeLia.Kernel.MasterRegister.Label(MasterDataVm.Kinds.First(k => k != kind))); Gate.ClickByPrefix(this.window, GardeLia.Kernel.MasterRegister.Label(kind)); }
            internal bool IsAccount(Account a) { return a.Code == this.account.Code; }
        }
        private sealed class JournalPostingProbe
        {
            public MainWindow window;
            public string number;
            public string midNo;
            public string backNo;
            internal FrameworkElement Page() { Gate.Settle(); return Gate.Measured(this.window.RoutedContent); }
            /// <summary>
            /// Picks the first button labelled exactly "Post", or null.
            /// </summary>
            internal ButtonBase? PostButton() { List<ButtonBase> all = new(); Gate.CollectButtons(this.Page(), all); return all.FirstOrDefault(b => Gate.LabelOf(b) == "Post"); }
            /// <summary>
            /// Searches with Descendants rather than VisualAll, matching on automation name.
            /// </summary>
            internal TextBox? Box(string name) { return Gate.Descendants<TextBox>(this.Page()).FirstOrDefault(b => AutomationProperties.GetName(b) == name); }
            internal bool IsNumber((long Id, string DocNo, DateOnly On, DateOnly Processed, string DocType, string? Party, string Summary, string? Detail) j) { return j.DocNo == this.number; }
            /// <summary>
            /// Switches to the Journals tab by its caption and reads the Document column of the
            /// first DataGrid. It returns an empty list when no grid is present.
            /// </summary>
            internal List<string> Documents() { this.window.RouteToTab(Section.Journals, "Posted journals, most recent first"); DataGrid? grid = Gate.Descendants<DataGrid>(this.Page()).FirstOrDefault(); if (grid is null) return new(); return Gate.ColumnValues(grid, "Document").ToList(); }
            internal ButtonBase? ClearFilterButton() { List<ButtonBase> all = new(); Gate.CollectButtons(this.Page(), all); return all.FirstOrDefault(b => Gate.LabelOf(b) == "Clear filter"); }
            /// <summary>
            /// The three prefix checks are ordinal, so a document number that extends midNo or
            /// backNo also matches.
            /// </summary>
            internal bool IsMid(string d) { return d.StartsWith(this.midNo, StringComparison.Ordinal); }
            internal bool IsBack(string d) { return d.StartsWith(this.backNo, StringComparison.Ordinal); }
            internal bool IsBackAgain(string d) { return d.StartsWith(this.backNo, StringComparison.Ordinal); }
        }
        private sealed class DateEntryCheck
        {
            public DateOnly today;
            /// <summary>
            /// today is handed to DateInput.ParseDate as its reference date.
            /// </summary>
            internal DateOnly? Parse(string s, string p) { return DateInput.ParseDate(s, p, this.today); }
            /// <summary>
            /// True only when s parses under dd/MM/yyyy to 1 January 2026; a null parse result
            /// compares unequal.
            /// </summary>
            internal bool IsNewYear(string s) { return this.Parse(s, "dd/MM/yyyy") == new DateOnly(2026, 1, 1); }
            internal bool IsNewYearAgain(string s) { return this.Parse(s, "dd/MM/yyyy") == new DateOnly(2026, 1, 1); }
            public DateOnly jan26;
            /// <summary>
            /// Compares the month parsed by ParseMonth with the stored jan26 date.
            /// </summary>
            internal bool IsJan26(string s) { return Gate.ParseMonth(s) == this.jan26; }
        }
        private sealed class LeaseReviewProbe
        {
        internal bool MatchesCoveredRent(PdcMaster p)
        {
            // The cheque's net amount must equal CashOver for the marina lease across the cheque's
            // own covered range.
            return p.NetAmount == Gate.CashOver(this.marina, p.CoveredFrom, p.CoveredTo);
        }
            public MainWindow window;
            public global::System.Text.RegularExpressions.Regex money;
            public Lease marina;
            public LeaseReviewVm pane;
            public FrameworkElement opened;
            public global::System.Text.RegularExpressions.Regex snake;
            public string daily;
            public FrameworkElement queue;
            internal FrameworkElement Page() { return Gate.Measured(this.window.RoutedContent); }
            internal bool RentLooksLikeMoney(LeaseRowVm r) { return this.money.IsMatch(r.MonthlyRent); }
            internal string Mismatch(PdcMaster p) { return $"{p.ChequeNo} {p.NetAmount} vs {Gate.CashOver(this.marina, p.CoveredFrom, p.CoveredTo)}"; }
            /// <summary>
            /// The grid must list one more row than the pane's schedule, with the extra row last
            /// and marked as total. A 4-row schedule therefore needs 5 grid rows.
            /// </summary>
            internal bool HasScheduleWithTotal(DataGrid g) { return g.ItemsSource is IEnumerable<ScheduleRowVm> rows && rows.Count() == this.pane.Schedule.Count + 1 && rows.Last().IsTotal; }
            /// <summary>
            /// Looks for a two-child StackPanel whose first child is an 11-point TextBlock reading
            /// label. It returns the second child when that is a TextBlock.
            /// </summary>
            internal TextBlock? ValueUnder(string label) { return Gate.VisualAll<StackPanel>(this.opened).Where(sp => sp.Children.Count == 2 && sp.Children[0] is TextBlock { FontSize: 11 } t && t.Text == label).Select(sp => sp.Children[1]).OfType<TextBlock>().FirstOrDefault(); }
            internal bool IsSnakeCode(ChargeCode c) { return this.snake.IsMatch(c.Code); }
            internal bool IsSnake(string s) { return this.snake.IsMatch(s); }
            /// <summary>
            /// b must appear in the daily text and as a queue button labelled b or starting with b
            /// followed by " (", as in "b (2)".
            /// </summary>
            internal bool OfferedDaily(string b) { return this.daily.Contains(b, StringComparison.Ordinal) && Gate.VisualAll<Button>(this.queue).Any(x => Gate.LabelOf(x) == b || Gate.LabelOf(x).StartsWith(b + " (", StringComparison.Ordinal)); }
            internal bool NotDaily(string b) { return !this.daily.Contains(b, StringComparison.Ordinal); }
        }
        private sealed class GridRowTypeCheck
        {
            public Type rowType;
            public string label;
            /// <summary>
            /// Reads the first generic argument of the ItemsSource runtime type, so a
            /// List&lt;ScheduleRowVm&gt; yields ScheduleRowVm. A null or non-generic source yields
            /// null and does not match.
            /// </summary>
            internal bool ShowsRowType(DataGrid g) { return g.ItemsSource?.GetType().GetGenericArguments().FirstOrDefault() == this.rowType; }
            internal bool IsLabelled(Button b) { return Gate.LabelOf(b) == this.label; }
        }
        private sealed class QuarterlyInvoiceCheck
        {
            public BooksFile books;
            public DateOnly asOf;
            public Lease lease;
            public string invoiceDoc;
            public string legacyDoc;
            /// <summary>
            /// Sums debit minus credit of posted PCP lines on account 1200 dated on or before asOf,
            /// inclusive.
            /// </summary>
            internal Fils ReceivableBalance() { return new(this.books.GetAllPostedLines().Where(l => l.EntityId == "PCP" && l.AccountCode == "1200" && l.PostingDate <= this.asOf).Sum(l => l.Debit.Value - l.Credit.Value)); }
            internal IReadOnlyList<OpenItem> OpenReceivables() { return Subledger.OpenItems(this.books, "PCP", SubledgerKind.Receivable, "1200"); }
            /// <summary>
            /// Builds a received, on-hand cheque for entity PCP and PCP-01, dated and covering from
            /// due to the day before three months later. For example, due 2026-01-01 covers through
            /// 2026-03-31. The two amounts differ by 235,000, which is 5% of 4,700,000.
            /// </summary>
            internal Pdc Cheque(string no, DateOnly due) { return new(no, this.lease.Id, "PCP", "PCP-01", PdcDirection.Received, new Fils(4_935_000), new Fils(4_700_000), due, due, due.AddMonths(3).AddDays(-1), PdcState.OnHand, null); }
            internal bool IsInvoiceForTenant((long Id, string DocNo, DateOnly On, DateOnly Processed, string DocType, string? Party, string Summary, string? Detail) h) { return h.DocNo == this.invoiceDoc && h.Party == "Gate Quarterly Tenant LLC"; }
            internal bool IsInvoice(OpenItem o) { return o.DocNo == this.invoiceDoc; }
            internal bool IsInvoiceAgain(OpenItem o) { return o.DocNo == this.invoiceDoc; }
            internal bool IsLegacy(OpenItem o) { return o.DocNo == this.legacyDoc; }
            /// <summary>
            /// Matches the legacy document only when its history row has no party.
            /// </summary>
            internal bool IsUnnamedLegacy((long Id, string DocNo, DateOnly On, DateOnly Processed, string DocType, string? Party, string Summary, string? Detail) h) { return h.DocNo == this.legacyDoc && h.Party is null; }
            /// <summary>
            /// Plain substring match on the row text, requiring the invoice number and the adjacent
            /// values 47000.00 and 2350.00; the second is 5% of the first.
            /// </summary>
            internal bool IsInvoiceRow(string r) { return r.Contains(this.invoiceDoc, StringComparison.Ordinal) && r.Contains(",47000.00,2350.00,", StringComparison.Ordinal); }
        }
        private sealed class HeadingCoverage
        {
        internal bool Mentions(string label)
        {
            // Flattens the label before the ordinal substring search, so the headings must already
            // be in that flattened form.
            return this.headings.Any(h => h.Contains(Flatten(label), StringComparison.Ordinal));
        }
            public List<string> headings;
            internal bool NavMissing(NavItem s) { return !this.Mentions(s.Label); }
            internal bool ReportMissing(ReportSpec r) { return !this.Mentions(r.Name); }
            internal bool GroupMissing(SettingsGroup g) { return !this.Mentions(g.Name); }
        }
        private sealed class RouteSmoke
        {
            public MainWindow window;
            /// <summary>
            /// Returns null when routing and measuring succeed; a null page is routed but not
            /// measured. Any exception becomes "section: type: message", so one failing section
            /// does not stop the caller from trying the rest.
            /// </summary>
            internal string? Failure(Section section)
        {
            try
            {
                this.window.RouteTo(section);
                FrameworkElement? page = this.window.RoutedContent;
                if (page is not null)
                {
                    _ = Measured(page);
                }
                return null;
            }
            catch (Exception x)
            {
                return $"{section}: {x.GetType().Name}: {x.Message}";
            }
        }
            internal string? FailureOf(NavItem s) { return this.Failure(s.Section); }
        }
        private sealed class ChargeLineSetter
        {
            public BooksFile books;
            /// <summary>
            /// Replaces all charge lines of lease L-CTL in E1 with one rent_commercial line of 5000
            /// in major units covering 2026.
            /// </summary>
            internal void SetRent() { this.books.SetLeaseChargeLines("E1", "L-CTL", new[] { new LeaseChargeLineMaster("L-CTL", 0, "rent_commercial", Fils.FromMajor(5000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)) }); }
            /// <summary>
            /// Identical to SetRent apart from the service_charge code, so the two calls swap the
            /// same lease between charge types.
            /// </summary>
            internal void SetServiceCharge() { this.books.SetLeaseChargeLines("E1", "L-CTL", new[] { new LeaseChargeLineMaster("L-CTL", 0, "service_charge", Fils.FromMajor(5000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)) }); }
        }
}
