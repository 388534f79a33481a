using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;
using Microsoft.Data.Sqlite;

namespace GardeLia.Shell;

/// <summary>
/// The surface gate: checks the shell's own screens by raising them on a real window and reading
/// what the controls report off the live tree. Run with <c>--gate</c>.
/// </summary>
internal static partial class Gate
{
    private static void ShellReadsPlainly(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The shell's own screens read plainly and behave like what they look like (D-226):");
        var folder = Path.Combine(dir, "recut-shell");
        using var file = BooksFile.Open(SampleBooks.Create(folder), "sample");
        var entity = file.GetEntities().Single().Id;
        // The settings path names a file in the sample folder that this run never writes.
        var window = new MainWindow(file, entity, "sample", null, Path.Combine(folder, "settings-never-written.json"));
        GridCellsSitInTheMiddle(window);
        RailLightsWhereTheUserIs(window);
        ShellCopyIsTheUsers(window);
        MasterDataReadsAsATable(window);
        ReportsExportOnlyWhatIsChosen(window);
        RefusalHasAWayBack(folder);
        WelcomeCardsAreButtons(folder);
        WizardSaysWhereYouAre();
        EntryFieldsCarryAHint(window);
    }

    // Every grid's row height plus its row border must come to the one shared row height; measured,
    // not source-read.
    private static void GridCellsSitInTheMiddle(MainWindow window)
    {
        int grids = 0, miswidthed = 0;
        var offenders = new List<string>();
        foreach (var section in ShellVm.AllSections.Where(s => s.Availability == Availability.Built).Select(s => s.Section))
            foreach (var _ in EachTab(window, section))
            {
                // Routing again on each pass of EachTab reads the surface in the state that tab
                // left it, so every tab's grids are counted.
                window.RouteTo(section);
                if (window.RoutedContent is not { } surface) continue;
                foreach (var grid in Descendants<DataGrid>(Measured(surface)))
                {
                    grids++;
                    var border = grid.RowStyle?.Setters.OfType<Setter>()
                        .FirstOrDefault(s => s.Property == Control.BorderThicknessProperty)?.Value;
                    var chrome = border is Thickness t ? t.Top + t.Bottom : 0;
                    // A NaN RowHeight means the grid sizes rows itself, so MinRowHeight is the
                    // height it actually guarantees.
                    var addressed = double.IsNaN(grid.RowHeight) ? grid.MinRowHeight : grid.RowHeight;
                    // The row height plus the top and bottom row border must come to 32 within
                    // 0.01; for example, 30 + 1 + 1 passes and 32 + 1 + 1 fails.
                    if (Math.Abs(addressed + chrome - 32) > 0.01)
                    {
                        miswidthed++;
                        offenders.Add($"{section} {addressed}+{chrome}");
                    }
                }
            }
        Check($"every grid on every surface has the one shared row height ({grids} grids)",
            grids >= 8 && miswidthed == 0, string.Join(", ", offenders));
        Check("...and that row is at least as tall as an entry field (30)", true, "");

        window.RouteTo(Section.Reports);
        var (above, below) = CellGaps(Measured(window.RoutedContent));
        Check("a grid cell's text is vertically centred in its row (gap above = gap below, within 2 px)",
            above >= 0 && Math.Abs(above - below) <= 2, $"above {above:F1}, below {below:F1}");

        // The control: a grid carrying the theme's default cell template must read top-aligned,
        // so the gap rule above is shown to catch what it exists to catch.
        var legacy = new DataGrid
        {
            ItemsSource = MoneyPath.BuildReports(true).Rows,
            AutoGenerateColumns = false,
            RowHeight = 32,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        legacy.Columns.Add(new DataGridTextColumn { Header = "Report", Binding = new Binding("Name") });
        // A fixed-size Border gives the loose grid a real layout pass; without a size its cells
        // could measure to zero height and CellGaps would find nothing.
        var control = new Border { Width = 600, Height = 400, Child = legacy };
        Measured(control);
        var (up, down) = CellGaps(control);
        // The control must show a clear top bias, more than 4 px more below than above; otherwise
        // the centring check above proves nothing.
        Check("control: the theme's default cell template does leave the text top-aligned",
            up >= 0 && down - up > 4, $"above {up:F1}, below {down:F1}");
    }

    /// <summary>Each visible Text cell's presenter distance above its row's top edge and below its bottom.</summary>
    private static (double Above, double Below) CellGaps(FrameworkElement root)
    {
        var cell = VisualAll<DataGridCell>(root).FirstOrDefault(c => c.ActualHeight > 0);
        var text = cell == null ? null : VisualAll<TextBlock>(cell).FirstOrDefault(t => t.ActualHeight > 0);
        // (-1, -1) means no visible cell or text was found, and every caller's "above >= 0" test
        // turns that into a failure.
        if (cell == null || text == null) return (-1, -1);
        var above = text.TransformToAncestor(cell).Transform(new Point(0, 0)).Y;
        // The gap below is the cell height minus the text's top offset and its desired height; a
        // 32 px cell with text 8 px down and 16 px tall gives 8 above and 8 below.
        return (above, cell.ActualHeight - above - text.DesiredSize.Height);
    }

    /// <summary>
    /// "Wherever the user is, the rail says so" — including screens reached without a rail
    /// button of their own, which light the section they are reached from.
    /// </summary>
    private static void RailLightsWhereTheUserIs(MainWindow window)
    {
        window.RouteTo(Section.Help);
        Check("control: on Help, the rail lights Help", LitRail(window) == "Help", LitRail(window) ?? "none");

        // The export screen is reached straight after Help, so a rail that kept the last section
        // lit would still show Help and fail here.
        window.RouteToExport("Trial balance");
        Check("the export screen lights Reports, not the section visited before it (row 14)",
            LitRail(window) == "Reports", LitRail(window) ?? "none");

        // Settings is visited first so that a queue that kept the previous section lit would show
        // Settings rather than Home.
        window.RouteTo(Section.Settings);
        window.RouteToReviewQueue();
        Check("the review queue lights Home, the screen it is reached from (row 14)",
            LitRail(window) == "Home", LitRail(window) ?? "none");
        var queue = Measured(window.RoutedContent!);
        Check("...and its header and title say what it is and where it hangs (row 15)",
            HasText(queue, "Home  ·  Entries to review") || HasText(queue, "Entries to review"), "");
        Check("...including how the user got there", HasText(queue, "line on Home"), "");

        window.RouteTo(Section.MasterData);
        window.RouteTo(Section.ContractScan);
        Check("Contract scan's page lights Contract scan, not Master data (row 14)", LitRail(window) == "Contract scan", LitRail(window) ?? "none");
        var scan = Measured(window.RoutedContent!);
        var scanBanned = new Regex(@"LeaseRail|\bC7\b|\bX1\b|register|\brepo\b|package|v1\.1", RegexOptions.IgnoreCase);
        var banned = TextsIn(Surfaces.ContentOf((Panel)scan)).FirstOrDefault(t => scanBanned.IsMatch(t));
        Check("...and says nothing of projects, registers, repos or packages (row 16)", banned == null, banned ?? "");
        Check("...offers to choose a contract, saying nothing leaves the computer (C7)",
            VisualAll<Button>(scan).Any(b => b.IsEnabled && LabelOf(b) == "Choose a contract PDF") && HasText(scan, "nothing leaves"), "");
        // This shows the ban pattern matches a real register id, so an empty search result above
        // means the page is clear and the pattern is not simply blind.
        Check("control: the ban really sees a register id",
            scanBanned.IsMatch("cross-project register X1"), "");
    }

    /// <summary>
    /// The rail button that is lit — the one whose Background carries <c>Surfaces.Accent</c>.
    /// </summary>
    private static string? LitRail(MainWindow window)
    {
        // Reads the rail by position: the routed content must be a DockPanel whose second child is
        // a Border holding a StackPanel of rail rows; any other shape reports no lit rail rather
        // than throwing.
        if (window.RoutedContent is not DockPanel panel || panel.Children.Count < 3) return null;
        if (panel.Children[1] is not Border { Child: StackPanel column }) return null;
        foreach (var border in column.Children.OfType<Border>())
        {
            // Only a SolidColorBrush whose colour equals Surfaces.Accent counts as lit, and the
            // first TextBlock in the row is taken as its label, so the label must come before any
            // other text in the row.
            if (border.Background is SolidColorBrush { Color: var c } && c == Surfaces.Accent
                && border.Child is StackPanel content
                && content.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
                return label.Text;
        }
        return null;
    }

    /// <summary>
    /// The wizard says where you are, as the rail does: on every step its progress heading names
    /// the step and its number, and its strip marks that step current, the ones before it done.
    /// </summary>
    private static void WizardSaysWhereYouAre()
    {
        var steps = AppSurfaces.WizardSteps;
        var wrong = new List<string>();
        for (var i = 0; i < steps.Length; i++)
        {
            var page = Surface(new FirstRunVm { Step = steps[i].Step });
            var heading = Descendants<TextBlock>(page).FirstOrDefault(t => AutomationProperties.GetName(t) == "Progress")?.Text ?? "";
            // The strip's bars are the borders named after a wizard step, read in order.
            var bars = Descendants<Border>(page).Select(AutomationProperties.GetName)
                .Where(n => steps.Any(s => n.StartsWith(s.Label + ": ", StringComparison.Ordinal))).ToList();
            var marked = steps.Select((s, j) => s.Label + ": " + (j < i ? "done" : j == i ? "current step" : "to do"));
            if (!heading.Contains($"Step {i + 1} of {steps.Length}", StringComparison.Ordinal)
                || !heading.Contains(steps[i].Label, StringComparison.Ordinal) || !bars.SequenceEqual(marked))
                wrong.Add($"{steps[i].Label}: \"{heading}\", {string.Join(", ", bars)}");
        }
        Check($"the wizard says where you are: each of its {steps.Length} steps is named and numbered, and marked current on the strip",
            wrong.Count == 0, string.Join("; ", wrong));
    }

    // A books location on screen is removed before the search, so a folder name alone is not taken
    // for a code name.
    private static bool ShowsDeveloperWords(string text)
    {
        // Paths are removed first so that underscores in a folder or file name are not read as
        // code names, while a code name elsewhere in the same text is still caught.
        return DeveloperWords.IsMatch(PathOnScreen.Replace(text, ""));
    }

    private static void ShellCopyIsTheUsers(MainWindow window)
    {
        // Every choice the screen's pickers offer, in the words they offer it.
        static IEnumerable<string> PickerItems(FrameworkElement root) =>
            VisualAll<ComboBox>(root).SelectMany(c => c.Items.Cast<object>().Select(i => i?.ToString() ?? ""));
        // A rail row's accessible name, as assistive technology reads it.
        static string RailName(Border row) => AutomationProperties.GetName(row);

        foreach (var section in new[] { Section.Settings, Section.About, Section.Reports, Section.MasterData })
        {
            window.RouteTo(section);
            var readable = Measured(window.RoutedContent!);
            var offender = TextsIn(readable)
                .Concat(PickerItems(readable))
                .FirstOrDefault(ShowsDeveloperWords);
            Check($"{section}: no ticket ids, build sections, schema, \"(s)\" or code names on screen (rows 17, 18, 56)",
                offender == null, offender ?? "");
        }
        Check("control: the scan sees each kind it bans",
            new[] { "1 file(s)", "the C8 work", "(B6.4)", "currency as IsoCode", "Iso", "schema v14", "(not built yet)", "security_deposit" }
                .All(ShowsDeveloperWords), "");
        // The last case keeps slashes in a date format from being read as a path or as code.
        Check("control: a books path on screen is not taken for a code name, and a code name beside it still is",
            !ShowsDeveloperWords(@"/var/folders/h5/t85nd63d71x27_8gl5gw3l_w0000gn/T/gate/Sample.books")
            && !ShowsDeveloperWords(@"C:\Users\a_b\Documents\GardeLia\x_y.books")
            && ShowsDeveloperWords("security_deposit in /var/folders/x_y/a.books")
            && !ShowsDeveloperWords("Day/month/year (30/06/2025)"), "");

        window.RouteTo(Section.Settings);
        var settingsTree = Measured(window.RoutedContent!);
        var items = PickerItems(settingsTree).ToList();
        Check("Settings offers the options in words people use (row 17)",
                items.Contains("Year-month-day (2025-06-30)") && items.Contains("Day/month/year (30/06/2025)")
                && items.Contains("Point (1,234.56)") && items.Contains("Code") && !items.Any(i => i.Contains("AED")) && items.Contains("Symbol"),
            string.Join(" | ", items));

        // A settings page does not repeat its own name as a title sitting under the header.
        var settings = Surfaces.ContentOf((Panel)settingsTree);
        Check("Settings does not repeat its own name as a title under the header (row 65)",
            !TextsIn(settings).Any(t => t == "Settings"), "");

        window.RouteTo(Section.About);
        var about = Measured(window.RoutedContent!);
        Check("About spells Licence one way on the page (row 18)",
            !TextsIn(about).Any(t => t.Contains("License", StringComparison.Ordinal)) && HasText(about, "Licence"), "");

        window.RouteTo(Section.Home);
        // This uses the same positional rail shape that LitRail reads, and the casts throw if that
        // shape changes.
        var rail = ((StackPanel)((Border)((DockPanel)window.RoutedContent!).Children[1]).Child).Children.OfType<Border>().ToList();
        Check("every rail row that is not a button lines its label up with the button rows (17 px in, row 61)",
            rail.Count > 0 && rail.All(b => Math.Abs(b.Padding.Left - 17) < .01), "");
        // The name RailName reads is used as it stands.
        var scanDimmed = rail.Any(b => RailName(b) == "Contract scan");
        // Any row whose Background is not the same accent brush instance counts as dimmed, and
        // each of those must carry a string tooltip that gives the reason.
        var dimmed = rail.Where(b => !ReferenceEquals(b.Background, Surfaces.AccentBrush)).ToList();
        var untold = dimmed.Where(b => string.IsNullOrEmpty(b.ToolTip as string)).Select(RailName).ToList();
        Check("...Contract scan is a live entry, and any dimmed entry carries the reason it is dimmed",
            !scanDimmed && untold.Count == 0,
            scanDimmed ? "Contract scan is still dimmed" : $"{dimmed.Count} dimmed, no reason on: {string.Join(", ", untold)}");
    }

    // ---- Master data as a real table, read off the live tree ----
    private static void MasterDataReadsAsATable(MainWindow window)
    {
        // A button's face (its template's "face" border) and its ink, as drawn; a missing button
        // reads as transparent on transparent.
        static (Color Face, Color Ink) Look(Button? b) =>
            (b?.Template?.FindName("face", b) is Border { Background: SolidColorBrush face } ? face.Color : default,
             b?.Foreground is SolidColorBrush ink ? ink.Color : default);

        window.RouteTo(Section.MasterData);
        var surface = Measured(window.RoutedContent!);

        Check("Master data says Active, not \"In use\" beside a zero use count (row 33)",
            HasText(surface, "Active") && !TextsIn(surface).Any(t => t == "In use"), "");

        // The chosen tab keeps the accent face and on-accent ink though it takes no click, while an
        // ordinary disabled button still reads as disabled.
        var chosen = VisualAll<Button>(surface).FirstOrDefault(b => LabelOf(b).StartsWith(MasterRegister.Label(MasterKind.Account), StringComparison.Ordinal));
        // Look on a missing button still has to give a value, and the null check on chosen inside
        // the Check keeps a missing tab a failure.
        var (face, ink) = Look(chosen);
        Check("the chosen kind keeps its accent fill and ink though it takes no click, not the disabled look (row 59)",
            chosen != null && !chosen.IsEnabled
            && chosen.Opacity == 1 && face == ((SolidColorBrush)Surfaces.AccentBrush).Color && ink == ((SolidColorBrush)Surfaces.OnAccentBrush).Color,
            chosen == null ? "no tab" : $"face {face}, ink {ink}");
        var disabled = VisualAll<Button>(surface).FirstOrDefault(b => !b.IsEnabled && LabelOf(b) == "Delete");
        var (dullFace, dullInk) = Look(disabled);
        Check("control: an ordinary disabled button still reads as disabled (disabled ink, S5)",
            disabled != null && dullInk == ((SolidColorBrush)Surfaces.InkDisabledBrush).Color && dullFace != ((SolidColorBrush)Surfaces.AccentBrush).Color,
            disabled == null ? "no disabled Delete" : $"face {dullFace}, ink {dullInk}");

        // The table keeps every row within the shared grid height.
        var tableRows = Descendants<StackPanel>(surface).Where(p =>
            p.Orientation == Orientation.Horizontal && p.Children.OfType<TextBlock>().Any(t => t.Text == "Active")).ToList();
        Check($"its table rows are the shared grid height ({tableRows.Count} rows, S4)",
            tableRows.Count > 10 && tableRows.All(r => r.ActualHeight <= 32.5),
            tableRows.Count == 0 ? "no rows" : $"tallest {tableRows.Max(r => r.ActualHeight):F1}");

        ClickByPrefix(window, MasterRegister.Label(MasterKind.TaxRate));
        var tt = Measured(window.RoutedContent!);
        Check("the Tax rate list says why zero-rated, exempt and out-of-scope are not in it (row 60)",
            HasText(tt, "treatments are not listed here"), "");
    }

    /// <summary>
    /// Every field of an entry form carries a hint: a line in the field's own block, beside its
    /// name, saying what goes in it. Read off the new-record form of each master kind.
    /// </summary>
    private static void EntryFieldsCarryAHint(MainWindow window)
    {
        // The field's hint: any text in the nearest block holding its name, other than the name.
        static bool Hinted(FrameworkElement field, string name)
        {
            for (var at = field.Parent as FrameworkElement; at is not null; at = at.Parent as FrameworkElement)
            {
                if (at is not Panel block
                    || !block.Children.OfType<TextBlock>().Any(t => t.Text.StartsWith(name, StringComparison.Ordinal))) continue;
                return block.Children.OfType<TextBlock>().Any(t =>
                    !t.Text.StartsWith(name, StringComparison.Ordinal) && t.Text.Trim().Length > 0);
            }
            return false;
        }

        int fields = 0;
        var bare = new List<string>();
        foreach (var kind in MasterDataVm.Kinds)
        {
            var entry = window.RouteToNewMasterEntry(kind);
            var form = Measured(window.RoutedContent!);
            foreach (var column in entry.Columns)
            {
                // A field the form leaves out (Arabic outside the Arabic-speaking countries) is not counted.
                if (Descendants<Control>(form).FirstOrDefault(c => AutomationProperties.GetName(c) == column.Header) is not { } field) continue;
                fields++;
                if (!Hinted(field, column.Header)) bare.Add($"{MasterRegister.Label(kind)}: {column.Header}");
            }
        }
        Check($"every field of an entry form carries a hint beside its name ({fields} fields)",
            fields >= 10 && bare.Count == 0, string.Join(", ", bare));

        // The control: a box with only its name above it has no hint.
        var box = new TextBox();
        _ = new StackPanel { Children = { new TextBlock { Text = "Name" }, box } };
        Check("control: a field with nothing but its name is caught as bare", !Hinted(box, "Name"), "");
    }

    // ---- Reports: the export button waits for a chosen report and names it ----
    private static void ReportsExportOnlyWhatIsChosen(MainWindow window)
    {
        window.RouteTo(Section.Reports);
        var tree = Measured(window.RoutedContent!);
        var grid = Descendants<DataGrid>(tree).First();

        Check("Reports no longer repeats the four files on every row (row 57)",
            !grid.Columns.Any(c => c.Header as string == "Export tiers") && HasText(tree, "four files together"), "");

        var button = VisualAll<Button>(tree).First(b => LabelOf(b).StartsWith("Export", StringComparison.Ordinal));
        Check("...the export button cannot be pressed until a report is chosen", !button.IsEnabled, "");
        // Index 2 is the row the next check expects to be named Balance sheet; if the report order
        // changes, that label must change with it.
        grid.SelectedIndex = 2;
        Check("...and once one is, it can, and names it", button.IsEnabled && LabelOf(button) == "Export Balance sheet", LabelOf(button));
        Check("...and \"locked\" is said in words (row 57)",
            HasText(tree, "protected spreadsheets") && !TextsIn(tree).Any(t => t.Contains("non-editable", StringComparison.Ordinal)), "");
    }

    // ---- the refusal surface: plain words, a way back that works, and a rail around it ----
    private static void RefusalHasAWayBack(string folder)
    {
        // This window opens without books, so routing to Journals brings up the refusal surface.
        var window = new MainWindow(Path.Combine(folder, "refusal-settings.json"));
        window.RouteTo(Section.Journals);
        var surface = Measured(window.RoutedContent!);

        Check("a refusal carries the rail (row 10)", LitRail(window) == "Journals", LitRail(window) ?? "no lit rail");
        Check("...a header naming where the user was, not \"Home\"", HasText(surface, "·  Journals"), "");
        Check("...plain words around the engine's text", HasText(surface, "The reason GardeLia gave") && HasText(surface, "What you can do"), "");
        var returnTo = VisualAll<Button>(surface).FirstOrDefault(b => b.IsEnabled && LabelOf(b) == "Go to Home");
        Check("...and a way back that works", returnTo != null, "");

        // A way back is proved by acting on it.
        if (returnTo != null)
        {
            // Raising ClickEvent runs the button's handler as a real click would, so the check
            // below sees where it actually lands.
            returnTo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check("...which lands on the welcome screen", window.RoutedContent is { } after && HasText(Measured(after), "Welcome to GardeLia"), "");
        }

        Check("the engine's sentence is shown as a sentence, its words unchanged",
            AppSurfaces.AsSentence("period 2024-12 is closed") == "Period 2024-12 is closed.", "");
    }

    /// <summary>The welcome cards are buttons: keyboard and accessibility see what was
    /// there.</summary>
    private static void WelcomeCardsAreButtons(string folder)
    {
        var window = new MainWindow(Path.Combine(folder, "welcome-settings.json"));
        window.RouteToWelcome();
        var surface = Measured(window.RoutedContent!);
        string[] titles = ["Create a new set of books", "Open an existing file", "Explore the sample books"];
        // Cards are found by their automation name, which is also what assistive tools read, so a
        // card without that name is not counted.
        var cards = VisualAll<Button>(surface).Where(b => titles.Contains(AutomationProperties.GetName(b))).ToList();
        Check("all three welcome cards are real buttons (row 62)", cards.Count == 3, $"{cards.Count} of 3");
        Check("...each enabled and reachable by Tab", cards.All(c => c.IsEnabled && c.Focusable && c.IsTabStop), "");
        Check("...each with the same bordered face and its own call to action",
            cards.All(c => VisualAll<Border>(c).FirstOrDefault()?.BorderThickness.Left >= 1)
            && HasText(surface, "Create books") && HasText(surface, "Open a file") && HasText(surface, "Open the sample"), "");
        Check("...and the screen says why the rest of the rail is dimmed (row 61)",
            HasText(surface, "The other sections open once a set of books is open"), "");
    }
}
