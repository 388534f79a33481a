using System.Globalization;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.Statutory;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ContractScan = GardeLia.ContractScan;
using RealEstate = GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>A balanced test journal: the throwaway account debited and 4100 credited by the same
    /// amount, both on the overhead property.</summary>
    internal static JournalDraft GateEntry(string docNo, DateOnly on) => new(
        docNo, on, on, "manual", docNo, "Gate entry",
        [
            new LineDraft(EntityId: "QLL", AccountCode: ThrowawayDebit, PropertyId: "__OVERHEAD__",
                Debit: new Fils(10_000), Credit: Fils.Zero, Description: "Gate entry"),
            new LineDraft(EntityId: "QLL", AccountCode: "4100", PropertyId: "__OVERHEAD__",
                Debit: Fils.Zero, Credit: new Fils(10_000), Description: "Gate entry"),
        ],
        null);

    /// <summary>Pump the dispatcher at idle priority so a just-mutated window's render is current for the
    /// next read.</summary>
    internal static void Settle()
    {
        var gate = Dispatcher.CurrentDispatcher;
        // The empty delegate queued at ApplicationIdle only runs after every higher-priority item
        // already queued, including layout, render and binding updates, so the blocking Invoke
        // returns once those are done. It must run on the UI thread that owns the window.
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>The first element of the type whose automation name matches.</summary>
    internal static T? FindNamed<T>(FrameworkElement root, string name) where T : FrameworkElement
    {
        // Returns null when no element matches; when several share the name, the first one
        // VisualAll yields wins.
        return VisualAll<T>(root).FirstOrDefault(t => AutomationProperties.GetName(t) == name);
    }

    /// <summary>The first button whose label matches.</summary>
    internal static Button? FindButton(FrameworkElement root, string label) =>
        VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    /// <summary>Drain the dispatcher at idle priority.</summary>
    internal static void Sync()
    {
        // Same idle-priority drain as Settle; it blocks until the queued layout and render work
        // has run.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Whether both brushes are solid brushes of the same colour.</summary>
    internal static bool SameColor(Brush a, Brush b) => a is SolidColorBrush sa && b is SolidColorBrush sb && sa.Color == sb.Color;

    /// <summary>The card's first text block, or null when the card's child is not a panel.</summary>
    internal static TextBlock? CardDate(Border card)
    {
        // Only a Panel as the direct child is searched; any other child, or none, gives null.
        if (card.Child is not Panel panel) return null;
        return VisualAll<TextBlock>(panel).FirstOrDefault();
    }

    /// <summary>Drain the dispatcher so a just-invoked button's re-render is current for the read that
    /// follows it.</summary>
    internal static void SettleAfterPress()
    {
        // Same idle-priority drain; it must come after the press so the handler's re-render has
        // been queued.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>The card's first text block, or null when the card's child is not a panel.</summary>
    internal static TextBlock? CardValue(Border card)
    {
        // Same lookup as CardDate: the first text block under a direct Panel child, or null.
        if (card.Child is not Panel panel) return null;
        return VisualAll<TextBlock>(panel).FirstOrDefault();
    }

    /// <summary>The card's "Browse…" button.</summary>
    internal static ButtonBase? BrowseButton(Border card)
    {
        // A null card gives null rather than throwing.
        if (card == null) return null;
        var found = new List<ButtonBase>();
        CollectButtons(card, found);
        // The label must match exactly, ellipsis character included; three dots will not match.
        return found.FirstOrDefault(b => LabelOf(b) == "Browse…");
    }

    /// <summary>The card's text box with the pinned 520 width.</summary>
    internal static TextBox? BrowseInput(Border card)
    {
        // Exact double comparison; a box left at Auto width has Width NaN and never matches.
        if (card != null)
            return VisualAll<TextBox>(card).FirstOrDefault(t => t.Width == 520);
        return null;
    }

    /// <summary>The card's text block tagged as the backup folder refusal.</summary>
    internal static TextBlock? RefusalLabel(Border card)
    {
        if (card != null)
            return VisualAll<TextBlock>(card).FirstOrDefault(t => t.Tag as string == "backup-folder-refusal");
        return null;
    }

    /// <summary>Whether the card shows a visible "Saved" text block.</summary>
    internal static bool SavedShown(Border card)
    {
        // Hidden and Collapsed both count as not shown; only Visible passes.
        if (card != null)
            return VisualAll<TextBlock>(card).Any(t => t.Text == "Saved" && t.Visibility == Visibility.Visible);
        return false;
    }

    /// <summary>A grid's materialised row for a given record, or null.</summary>
    internal static DataGridRow? RowFor(DataGrid g, object item) =>
        g.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;

    /// <summary>Whether the brush is a solid brush in the accent colour.</summary>
    internal static bool IsAccent(Brush b) =>
        b is SolidColorBrush a && Surfaces.AccentBrush is SolidColorBrush x && a.Color == x.Color;

    /// <summary>The brush's colour as a string, to show which shade a wrong match matched.</summary>
    internal static string ColorName(Brush b) => b is SolidColorBrush a ? a.Color.ToString() : b?.ToString() ?? "null";

    /// <summary>Open the workbook, apply the edit to one sheet, and save it.</summary>
    internal static void EditSheet(string path, string sheet, Action<IXLWorksheet> edit)
    {
        using var document = new XLWorkbook(path);
        // Worksheet throws when no sheet has that name, and Save writes back to the same path.
        edit(document.Worksheet(sheet));
        document.Save();
    }

    /// <summary>The first used row whose first cell carries the code. Rows are found by this cell's own
    /// value rather than by their position.</summary>
    internal static IXLRow RowOf(IXLWorksheet ws, string code) =>
        ws.RowsUsed().First(r => r.Cell(1).GetString() == code);

    /// <summary>The nonzero accounts, for a relation that does not hold, so the failure names what the book
    /// actually has instead of just "False".</summary>
    internal static string NonzeroAccounts(TrialBalance t) => string.Join("; ", t.Rows.Where(r => !r.Debit.IsZero || !r.Credit.IsZero)
        .OrderBy(r => r.AccountCode, StringComparer.Ordinal).Select(r => $"{r.AccountCode} {r.Debit}/{r.Credit}"));

    /// <summary>Drain the dispatcher so a just-mutated panel's render is current for the next read.</summary>
    internal static void DrainPanel()
    {
        // Same idle-priority drain as Settle.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Press a button by raising its Click event.</summary>
    internal static void Press(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>Drain the dispatcher at idle priority.</summary>
    internal static void DrainFrame()
    {
        // Same idle-priority drain as Settle.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>An MT940 statement with one incoming transfer tagged with the tag, in the given
    /// currency.</summary>
    internal static string TransferStatement(string currency, string tag) => Mt940Of(tag,
    [
        (new DateOnly(2025, 7, 1), 50_045.67m, "TFR-" + tag, "TFR IN " + tag)]).Replace("AED", currency);

    /// <summary>A month typed into a report's period field.</summary>
    internal static DateOnly? ParseMonth(string s) => DateInput.ParseMonthEnd(s) is { } end ? new DateOnly(end.Year, end.Month, 1) : null;

    /// <summary>Whether any path in the combo is visible.</summary>
    internal static bool ChevronShown(ComboBox c) => VisualAll<System.Windows.Shapes.Path>(c).Any(p => p.Visibility == Visibility.Visible);

    /// <summary>One account's debit on a journal's lines, general or carrying the named tax code. Summed
    /// rather than taken first.</summary>
    internal static decimal DebitOn(List<PostedLine> ls, string account, string? code = null) =>
        ls.Where(l => l.AccountCode == account && (code == null || l.TaxCode == code)).Sum(l => l.Debit.ToMajor());

    /// <summary>
    /// A null element gives an empty list instead of throwing.
    /// </summary>
    internal static List<string> TextsIn(FrameworkElement? el) =>
        el is null ? [] : Descendants<TextBlock>(Measured(el)).Select(t => t.Text).ToList();

    /// <summary>The grid with a "Debit" column in the window's routed content, or null.</summary>
    internal static DataGrid? RegisterGrid(MainWindow mw)
    {
        FrameworkElement? content = mw.RoutedContent;
        // No routed content means no grid, so null.
        if (content == null) return null;
        return Descendants<DataGrid>(Measured(content)).FirstOrDefault(g => g.Columns.Any(c => c.Header as string == "Debit"));
    }

    /// <summary>
    /// Commas are dropped as thousands separators, then the value is scaled to hundredths.
    /// "1,234.56" gives 123456. Math.Round rounds halves to even, so "0.005" gives 0 and "0.015"
    /// gives 2.
    /// </summary>
    internal static long ToFils(string s) => (long)Math.Round(
        decimal.Parse(s.Replace(",", ""), CultureInfo.InvariantCulture) * 100m);

    /// <summary>Press a button by raising its Click event.</summary>
    internal static void ClickButton(Button b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Empty string when the child is not a StackPanel or holds no direct text block.
    /// </summary>
    internal static string CardTitle(Border b) => b.Child is StackPanel sp
        ? sp.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "" : "";

    /// <summary>
    /// A solid brush with zero alpha is transparent and does not count as a fill.
    /// </summary>
    internal static bool HasFill(Border b) => b.Background is SolidColorBrush br && br.Color.A > 0;

    internal static FrameworkElement LaidOutWizard(FirstRunVm vm, double w = 1264, double h = 761)
    {
        // Measure, Arrange and UpdateLayout run in that order so ActualWidth, ActualHeight and
        // positions are set without showing a window. The defaults give a 1264 by 761 surface.
        var root = AppSurfaces.Wizard(vm, null, null, null, null, null, null);
        root.Measure(new Size(w, h));
        root.Arrange(new Rect(0, 0, w, h));
        root.UpdateLayout();
        return root;
    }

    /// <summary>A text box in the page by its automation name.</summary>
    internal static TextBox? NamedTextBox(DependencyObject root, string name) =>
        Descendants<TextBox>(root).FirstOrDefault(b => AutomationProperties.GetName(b) == name);

    /// <summary>A combo box in the page by its automation name.</summary>
    internal static ComboBox? NamedComboBox(DependencyObject root, string name) =>
        Descendants<ComboBox>(root).FirstOrDefault(c => AutomationProperties.GetName(c) == name);

    /// <summary>Whether the control's border brush is the endpaper brush and its top border is two units
    /// thick.</summary>
    internal static bool HasEndpaperBorder(Control c) =>
        ReferenceEquals(c.BorderBrush, Surfaces.EndpaperBrush) && c.BorderThickness.Top == 2;

    /// <summary>Whether the element's right edge stays inside every ancestor up to the root, and inside
    /// the scroll viewer's viewport when one is given.</summary>
    internal static bool StaysInside(FrameworkElement e, FrameworkElement root, ScrollViewer? sv)
    {
        // The walk stops at the root or at the first parent that is not a FrameworkElement.
        for (var p = VisualTreeHelper.GetParent(e) as FrameworkElement; p is not null && p != root;
            p = VisualTreeHelper.GetParent(p) as FrameworkElement)
        {
            // The 0.5 tolerance absorbs sub-pixel rounding, so an edge that only touches the
            // boundary still passes.
            if (e.TranslatePoint(new Point(e.ActualWidth, 0), p).X > p.ActualWidth + 0.5)
                return false;
        }
        // With no scroll viewer, only the ancestor checks apply.
        return sv is null || e.TranslatePoint(new Point(e.ActualWidth, 0), sv).X <= sv.ViewportWidth + 0.5;
    }

    /// <summary>Whether the text holds no whole word "fil" or "fils"; the match is case-sensitive.</summary>
    internal static bool HasNoFilsWord(string s) => !Regex.IsMatch(s, @"\bfils?\b");

    /// <summary>The line's last two comma-separated cells, read as numbers.</summary>
    internal static decimal[] LastTwoNumbers(string line)
    {
        // A line with fewer than two cells throws. For example, "a,1.50,-2" gives 1.50 and -2.
        var cells = line.Split(',');
        return [decimal.Parse(cells[^2], CultureInfo.InvariantCulture),
                decimal.Parse(cells[^1], CultureInfo.InvariantCulture)];
    }

    /// <summary>Drain the dispatcher so a just-invoked panel's render is current for the next read.</summary>
    internal static void Pump()
    {
        // Same idle-priority drain as Settle.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Raise the button's Click event, then pump the dispatcher.</summary>
    internal static void PressAndPump(ButtonBase b)
    {
        // Raising ClickEvent directly runs only the Click handlers. It does not execute the
        // button's Command or check IsEnabled.
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The drain comes after the press so the handler's queued work is done before the caller
        // reads.
        Pump();
    }

    /// <summary>An element's origin in its ancestor's coordinate space.</summary>
    internal static Point OriginIn(Visual el, Visual root) => el.TransformToAncestor(root).Transform(new Point(0, 0));

    /// <summary>Whether the button's automation item status is "Selected".</summary>
    internal static bool IsSelected(Button b) => AutomationProperties.GetItemStatus(b) == "Selected";

    /// <summary>Whether the text block is laid out and shorter than twice its font size, so it did not
    /// wrap.</summary>
    internal static bool FitsOneLine(TextBlock t) => t.ActualHeight > 0 && t.ActualHeight < t.FontSize * 2;

    /// <summary>Whether the text block's ink is the endpaper colour.</summary>
    internal static bool IsEndpaperInk(TextBlock t) => t.Foreground is SolidColorBrush b
        && b.Color == Surfaces.Endpaper;

    /// <summary>The panel's border tagged "pinned-tabs".</summary>
    internal static Border PinnedTabs(Panel root) =>
        root.Children.OfType<Border>().FirstOrDefault(b => Equals(b.Tag, "pinned-tabs"))!;

    /// <summary>Non-overlapping occurrences of a part in a text, compared ordinally.</summary>
    internal static int CountOf(string text, string part)
    {
        var k = 0;
        // The next search starts after the whole match, so matches never overlap: "aaaa" holds
        // "aa" twice, not three times.
        for (var i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal))
            k++;
        return k;
    }

    /// <summary>Drain the dispatcher at idle priority.</summary>
    internal static void PumpFrame()
    {
        // Same idle-priority drain as Settle.
        var gate = Dispatcher.CurrentDispatcher;
        gate.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Click a tab and let its screen be built.</summary>
    internal static void PressAndBuild(ButtonBase b)
    {
        // As in PressAndPump, only Click handlers run; the Command is not executed.
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        PumpFrame();
    }
}
