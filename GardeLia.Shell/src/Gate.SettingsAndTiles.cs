using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;
using Microsoft.Data.Sqlite;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // Every one of the five editable groups has to say so and SAY WHAT IT CHANGES,
    // and a group that is blocked on something has to say so too - a disabled control that
    // gives no reason is exactly the state this is there to end.
    private static void SettingsCanBeEdited(string dir)
    {
        string path = Path.Combine(dir, "editable.json");
        var settings = new SettingsVm();
        settings.Load(path);
        var groups = settings.Groups();

        Check("the five editable groups say so, and nothing else claims to be",
            groups.Count(g => g.IsEditable) == 5
            && groups.Where(g => g.IsEditable).Select(g => g.Kind).OrderBy(k => k)
                .SequenceEqual(new[] { SettingsGroupKind.DisplayFormats, SettingsGroupKind.Appearance,
                                       SettingsGroupKind.Backups, SettingsGroupKind.Security,
                                       SettingsGroupKind.StartUp }),
            string.Join(", ", groups.Where(g => g.IsEditable).Select(g => g.Name)));
        Check("a group blocked on C8 is never editable, whatever its kind",
            groups.Where(g => !g.IsActionable).All(g => !g.IsEditable), "");

        // The SURFACE renders the controls, not just the view model.
        // `Diagnostics.Controls` is 4 present against 4 claimed on BOTH the working and the
        // will-not-open builds, which proved nothing about what picks up a variant; so this
        // builds the SURFACE itself and counts real input controls in its visual tree.
        var home = new HomeVm { EntityName = "Gate Holdings LLC", PeriodLabel = "as at 2025-06-30" };
        var rendered = AppSurfaces.Settings(settings, home, null, null, null);
        int comboBoxes = Descendants<ComboBox>(rendered).Count();
        int toggles = Descendants<CheckBox>(rendered).Count();
        int fields = Descendants<TextBox>(rendered).Count();
        Check("the Settings SURFACE renders real input controls, not just labels and values",
            comboBoxes > 0 && toggles > 0 && fields > 0, $"{comboBoxes} pickers, {toggles} toggles, {fields} fields");
        Check("...one picker per display-format enum, the theme picker, and the three toggles and two fields the rest need",
            comboBoxes == 4 && toggles == 3 && fields == 2, $"{comboBoxes} pickers, {toggles} toggles, {fields} fields");

        // The backup folder field sits under its label. Arrange is all the geometry needs.
        rendered.Measure(new Size(1280, 800));
        // Measure and Arrange must both run at a real size before TransformToAncestor, or every
        // element sits at the origin and the alignment check passes on nothing.
        rendered.Arrange(new Rect(0, 0, 1280, 800));
        rendered.UpdateLayout();
        // The widest TextBox is taken as the backup folder field, which assumes it is wider than
        // the other field on the surface.
        var backupBox = Descendants<TextBox>(rendered).OrderByDescending(b => b.Width).FirstOrDefault();
        TextBlock? header = Descendants<TextBlock>(rendered).FirstOrDefault(t => t.Text == "Backups");
        // The real defect: `SetColumn(TextBox, 1)` without `SetRow` AND without
        // `RowDefinitions` collapsed the box to a 0-px row, so the field was clipped (text
        // invisible) AND passed through clicks - and the Saved marker simply stopped
        // appearing, which a missed on-screen check read as the write never having
        // happened. "The strip is as tall as the box" did not catch it: a 0-height strip
        // is as tall as a 0-height box. What the user sees is a field floating in the
        // middle of the window over a label, so THAT is what is asserted now.
        if (backupBox is null || header is null)
        {
            Check("the backup folder field and its group heading are both on the surface", false, "");
        }
        else
        {
            // Position in WINDOW coordinates, because the field's own Width is fixed at 300
            // and two elements at the same X pass for left-aligned when one of them has no
            // height at all.
            double boxX = backupBox.TransformToAncestor(rendered).Transform(new Point(0, 0)).X;
            // A 4-pixel tolerance allows for margins. A field centred in a 1280-wide window would
            // be hundreds of pixels off.
            double labelX = header.TransformToAncestor(rendered).Transform(new Point(0, 0)).X;
            Check("the backup folder field is left-aligned under its label, not floating mid-screen",
                Math.Abs(boxX - labelX) < 4, $"field at x={boxX:F0}, group label at x={labelX:F0}");
        }

        // A BLOCKED group has NO editor for that setting at all - not a disabled one. This
        // is the control: it is what makes the positive counts above mean something.
        var blocked = new BlockedSettingsVm();
        // Counted on a separate blocked view model, so zero pickers here shows the counts above
        // come from editable groups.
        int noEditors = Descendants<ComboBox>(AppSurfaces.Settings(blocked, home, null, null, null)).Count();
        Check("control: a group that is blocked renders NO editor for it", noEditors == 0, $"{noEditors}");
        Check("Settings says that changes save as you make them", HasText(rendered, "saved as you make it"), "");

        // ...and that the screen SAYS it is done, by name, per group. Before this,
        // an edit of SettingsVm.Settings persisted the default straight away, with nothing
        // on screen to show it had happened.
        var measured = Measured(AppSurfaces.Settings(settings, home, null, null, null));
        // Uses a fresh surface rather than the one measured earlier, so no Saved marker from
        // earlier edits can be visible at the start.
        bool savedVisibleAtStart = Descendants<TextBlock>(measured)
            .Any(t => t.Text == "Saved" && t.Visibility == Visibility.Visible);
        Check("control: nothing is marked Saved before anything has been edited", !savedVisibleAtStart, "");
        ComboBox? pickerUnderTest = Descendants<ComboBox>(measured).FirstOrDefault();
        Check("a display-format picker was found to drive", pickerUnderTest is not null, "");
        if (pickerUnderTest is not null)
        {
            // Flips between index 0 and 1, so the selection always changes and a change event is
            // guaranteed to fire.
            pickerUnderTest.SelectedIndex = pickerUnderTest.SelectedIndex == 0 ? 1 : 0;
            bool savedAfter = Descendants<TextBlock>(measured)
                .Any(t => t.Text == "Saved" && t.Visibility == Visibility.Visible);
            Check("...and changing it marks that group Saved on screen", savedAfter,
                "the setting persisted silently, which is the state Mira met");
        }

        // ...and it reaches the FILE, and holds after a reload, which is the only
        // place a toggle can be seen to survive is reading the file back.
        settings.SetDateOrder(DateOrder.DayMonthYear);
        settings.SetGroupDigits(false);
        settings.SetBackupRetention(3);
        settings.SetBackupOnClose(false);
        // Reads the file back through AppSettings rather than the view model, so only what reached
        // disk counts. Item1 is the settings half of the returned pair.
        var reloaded = AppSettings.Load(path).Item1;
        Check("an edit is written to disk immediately, with no apply button to forget",
            reloaded.DateOrder == DateOrder.DayMonthYear && !reloaded.GroupDigits
            && reloaded.BackupRetention == 3 && !reloaded.BackupOnClose,
            $"{reloaded.DateOrder}, group={reloaded.GroupDigits}, keep={reloaded.BackupRetention}");

        // "Set retention to 3 (or off)" on the drill's uninstall checklist
        // (docs/UNINSTALL-WITH-DATA.md) was not USABLE before this - nothing in the shell
        // could write a retention of 3 to the settings file the drill reads.
        Check("the uninstall drill's 'set backup retention to 3' is now a thing a user can do",
            reloaded.BackupRetention == 3, $"{reloaded.BackupRetention}");

        // The picker only OFFERS 1, 3, 7 or 30 - but a value could still arrive from the
        // file by hand, so the view model is held to the same rule as AppSettings.
        settings.SetBackupRetention(0);
        // Zero is expected to be raised to 1, the smallest retention the picker offers.
        Check("a retention of zero is refused on the way IN, not silently corrected on next load",
            settings.Settings.BackupRetention == 1, $"{settings.Settings.BackupRetention}");
        settings.SetBackupFolder("   ");
        // Whitespace-only input must become null, meaning "beside the books file", never an empty
        // or blank path.
        Check("a blank backup folder stores as 'beside the books file', not as an empty string",
            settings.Settings.BackupFolder is null, "");
        settings.SetBackupFolder("  D:\\Books\\backups  ");
        Check("...and a typed folder is trimmed rather than stored with the user's stray spaces",
            settings.Settings.BackupFolder == "D:\\Books\\backups", settings.Settings.BackupFolder ?? "null");
        // Only the path passed to Load is checked, so a write to some other default location would
        // not satisfy this.
        Check("an edit writes back to the file the VM loaded from, not to the default location",
            File.Exists(path), "");
    }

    // Every logical descendant of a type, depth-first. LogicalTreeHelper, not
    // VisualTreeHelper: the surface content was never added to a live tree.
    internal static List<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Preorder, depth-first. The logical tree also holds plain strings and other
        // non-DependencyObject content, which are skipped rather than walked.
        var found = new List<T>();
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject node) continue;
            if (node is T match) found.Add(match);
            found.AddRange(Descendants<T>(node));
        }
        return found;
    }

    // Every visual descendant of a type, depth-first: the parts a control's template builds,
    // which the logical tree does not hold. Also read as an extension.
    internal static List<T> VisualAll<T>(this DependencyObject root) where T : DependencyObject
    {
        var found = new List<T>();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) found.Add(match);
            found.AddRange(VisualAll<T>(child));
        }
        return found;
    }

    // A renderable-looking currency string is not a promise that the APP draws it.
    // THIS build's own fonts are asked, codepoint by codepoint, so a font being available
    // to the host is not what this counts.
    private static void GlyphFallback()
    {
        Console.WriteLine("        glyph probe against the app's own embedded fonts (O8 evidence):");
        foreach (string iso in new[] { "AED", "SAR", "USD", "EUR", "GBP", "KWD", "OMR" })
        {
            // A null symbol is reported as "no symbol defined" rather than treated as drawable.
            string? symbol = DisplayFormat.SymbolFor(iso);
            bool drawn = symbol is not null && Surfaces.GlyphAvailable(symbol);
            Console.WriteLine($"          {iso}: {(symbol is null ? "no symbol defined" : drawn ? symbol + " available" : symbol + " NOT drawable, shows " + iso)}");
        }
        Check("O8: the GCC currency marks are drawable by the app's own fonts, not the host's",
            new[] { "AED", "SAR", "KWD", "OMR" }.All(iso =>
            {
                string? symbol = DisplayFormat.SymbolFor(iso);
                return symbol is not null && Surfaces.GlyphAvailable(symbol);
            }), "");

        Check("control: a codepoint no shipped font carries is still reported undrawable",
            !Surfaces.GlyphAvailable("\uE000"), "private-use area");
        Check("Arabic text is routed to the Arabic font and Latin text is not",
            Surfaces.FontFor("د.إ") == Surfaces.Arabic && Surfaces.FontFor("AED") == Surfaces.Body, "");
    }

    // The fail-safe: attention TINTS THE ROW, because a cell can be exported and a
    // row cannot. The PDC register is the one place in Books that can say "needs
    // attention", so it is the surface where losing state shows a receivable the firm no
    // longer expects. Measured off the RENDERED surface, because a row whose Background
    // bound correctly would pass a Data() check even if the style trigger still lost to the
    // alternating-row one (which is how this tint first failed to reach the screen).
    private static void AttentionTint(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The attention tint reaches the screen (pixels, not properties):");
        var flagged = new PdcRegisterVm();
        // Only the second row is flagged, and it sits on the alternating stripe, where the stripe
        // style competes with the tint.
        flagged.Rows.Add(Pdc("CHQ-1", "On hand", false));
        flagged.Rows.Add(Pdc("CHQ-2", "Bounced", true));
        var clean = new PdcRegisterVm();
        clean.Rows.Add(Pdc("CHQ-1", "On hand", false));
        clean.Rows.Add(Pdc("CHQ-2", "On hand", false));
        var wideHome = new HomeVm { EntityName = "Gate Holdings LLC", PeriodLabel = "as at 2025-06-30" };
        // Each surface is rendered to its own PNG in dir, so a failing run leaves the image behind
        // to look at.
        int flaggedRed = TintPixels(AppSurfaces.PdcRegister(flagged, wideHome, null, null, null, "yyyy-MM-dd"),
            Path.Combine(dir, "tint-flagged.png"));
        int cleanRed = TintPixels(AppSurfaces.PdcRegister(clean, wideHome, null, null, null, "yyyy-MM-dd"),
            Path.Combine(dir, "tint-clean.png"));
        // The threshold of 500 tinted pixels is well above anti-aliasing noise, yet small enough
        // for one row. The clean surface must have exactly 0.
        Check("a row needing attention is tinted even on an alternating (striped) row", flaggedRed > 500, $"{flaggedRed} tinted pixels");
        Check("control: with nothing needing attention the same surface has no tint at all", cleanRed == 0, $"{cleanRed} tinted pixels");
    }

    // The whole point: the destination is the USER's choice. A path handed over by
    // the caller has to win over everything the gate can compute about where the books
    // belong. The chooser is asked WHERE THE BOOKS WILL LIVE, because
    // putting the books in a folder the shell names, with no way for anyone to object,
    // is the exact defect.
    static FirstRunVm Answered() => new() { Step = WizardStep.Security,
        EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC",
        Password = "goodpass1", PasswordConfirm = "goodpass1" };

    private static void WhereBooksLive(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Where the books are saved, and what the product promises about that folder:");

        string chosen = Path.Combine(dir, "chosen", "Pearl Crescent.books");
        // The chooser returns a path inside this folder, so the folder must exist before Create
        // tries to write there.
        Directory.CreateDirectory(Path.GetDirectoryName(chosen)!);
        var window = new MainWindow
        {
            DestinationChooser = _ => chosen,
        };
        var vm = Answered();
        window.StartWizardWith(vm);
        Check("the wizard's last step offers the Create button", ClickByText(window, "Create my books"), "");
        Check("the books are written WHERE THE USER SAID, not into a fixed folder",
            File.Exists(chosen), chosen);
        // Books written to both places would still pass the check above, so the default folder is
        // checked for absence too.
        Check("...and not into the app's own default folder as well",
            !File.Exists(Path.Combine(SampleBooks.DefaultFolder, "Pearl Crescent Properties LLC.books")), "");
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolderOption.DoNotVerify);
        // The Length guard matters: an empty Documents path would make every folder pass as "under
        // Documents" through StartsWith.
        Check("D-301: during the gate the app's default books folder is the gate's own, not under Documents",
            documents.Length > 0
            && !Path.GetFullPath(SampleBooks.DefaultFolder).StartsWith(Path.GetFullPath(documents), StringComparison.OrdinalIgnoreCase),
            SampleBooks.DefaultFolder);

        // Cancelling the choice makes NO file, and does not throw the user off the wizard.
        string cancelDir = Path.Combine(dir, "cancelled");
        Directory.CreateDirectory(cancelDir);
        var cancelWindow = new MainWindow { DestinationChooser = _ => null };
        var cancelVm = Answered();
        cancelWindow.StartWizardWith(cancelVm);
        ClickByText(cancelWindow, "Create my books");
        // The chooser returns null, so nothing should be written anywhere. An empty cancelDir is
        // one observable sign of that.
        Check("cancelling the folder choice writes nothing", Directory.GetFiles(cancelDir).Length == 0, "");
        // The Security step and the typed name must both survive cancelling, so pressing Create
        // again needs no re-entry.
        Check("...and leaves the wizard where the Create button still is, with the answers in it",
            cancelVm.NameEn == "Pearl Crescent Properties LLC" && cancelVm.Step == WizardStep.Security,
            $"step {cancelVm.Step}");
        // Pressing it again is the recovery, and works - this is the trap Codex found
        // (the wizard had already navigated away before the chooser could be cancelled).
        Check("...so the button is still there to press rather than the user being stranded on a finished wizard",
            ClickByText(cancelWindow, "Create my books"), "");

        // SYNCED FOLDER. Choosing a sync folder is offered, not
        // blocked - but it is NOT trusted on the first press: a synced books file two
        // machines both wrote before it arrived says "conflicted copy" afterwards. The
        // refusal names the client and says why, the wizard stays where the user is, and
        // ONLY the specific folder pressed again is created in. Every answer is fake: the
        // client's folder is an environment variable pointed at a synthetic path;
        // no cloud and no install.
        string fakeOneDrive = Path.Combine(dir, "OneDrive");
        string inSync = Path.Combine(fakeOneDrive, "Accounts", "Pearl Crescent.books");
        Directory.CreateDirectory(Path.GetDirectoryName(inSync)!);
        string? previousOneDrive = Environment.GetEnvironmentVariable("OneDrive");
        try
        {
            // The synced-folder test is driven only by this process-wide variable pointing at a
            // folder under the gate's own directory, so no real sync client is involved.
            Environment.SetEnvironmentVariable("OneDrive", fakeOneDrive);
            var syncedWindow = new MainWindow { DestinationChooser = _ => inSync };
            var syncedVm = Answered();
            syncedWindow.StartWizardWith(syncedVm);
            ClickByText(syncedWindow, "Create my books");
            // The first press into a synced folder only warns, so the file must not exist yet.
            Check("a synced folder does not create the books on the first press", !File.Exists(inSync), "");
            Check("...it says which client syncs it",
                syncedVm.DestinationAdvice is not null && syncedVm.DestinationAdvice.Contains("OneDrive", StringComparison.Ordinal),
                syncedVm.DestinationAdvice ?? "no advice");
            // ...and it says so ON THE SCREEN, not merely in the view model: a check that
            // read the property alone was green on a build whose rendered text never
            // changed.
            var visible = syncedWindow.RoutedContent is { } sText
                ? Descendants<TextBlock>(Measured(sText)).Select(t => t.Text).ToList()
                : new List<string>();
            // The warning is checked in the rendered text blocks, not in DestinationAdvice,
            // because a screen that never re-rendered would still have passed on the property
            // alone.
            Check("...and the warning is ON THE SCREEN, not merely in the view model",
                visible.Any(t => t.Contains("conflicted copy", StringComparison.Ordinal)),
                $"{visible.Count} text blocks, none naming it");
            // Compared case-insensitively, because Windows paths may be shown with different
            // casing.
            Check("...naming the destination too, so the user can see what they are agreeing to",
                visible.Any(t => t.Contains(inSync, StringComparison.OrdinalIgnoreCase)), "");
            // A second press on the same folder is the consent, and only then is the file created.
            Check("pressing Create again, having read it, makes the books",
                ClickByText(syncedWindow, "Create my books") && File.Exists(inSync), "");
        }
        finally
        {
            // Restores the variable even when a check throws. If it was unset beforehand,
            // previousOneDrive is null and setting null removes the variable again.
            Environment.SetEnvironmentVariable("OneDrive", previousOneDrive);
        }
    }

    // PINNING a figure to Home. The whole point of Books being a
    // reporting front end is that it does not total anything itself: a tile is the
    // reporting layer's own figure, and a wrong rule would show an identical wrong number
    // in two places instead of one. So the pinned VALUE is taken from the report's own
    // field reduced within its own period (DashboardTiles, which the Kernel unit suite
    // asserts once more). Driven through the rendered surface, as every other action here
    // is: no click is synthesised.
    private static void TilesCanBePinnedByClicking(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A figure can be PINNED to Home, and it is the report's own figure (D-158(e) item 3, D-169, D-170):");
        string path = Path.Combine(dir, "tiles.books");
        string? tileId = null;
        // The books file, the window and the postings live inside this block so the handle is
        // closed before the reopen below.
        using (var books = BooksFile.Create(path, "gate-pass-phrase"))
        {
            books.AddEntity(new Entity("TL", "Tiled Holdings LLC", "شركة", "AED", "100000000000004"));
            CoaTemplate.SeedInto(books, "TL");
            books.AddProperty(new Property("TL-P1", "TL", "Tile Court", "Dubai", 'R'));
            var engine = new PostingEngine(books);
            engine.Post(new JournalDraft("RENT-1", new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 1),
                "manual", null, "Rent collected", new[] {
                    new LineDraft("TL", "1100", "TL-P1", new Fils(5_000_000), Fils.Zero, "bank"),
                    new LineDraft("TL", "4100", "TL-P1", Fils.Zero, new Fils(5_000_000), "rent"),
                }));
            engine.Post(new JournalDraft("COST-1", new DateOnly(2025, 6, 2), new DateOnly(2025, 6, 2),
                "manual", null, "Lift maintenance", new[] {
                    new LineDraft("TL", "5195", "TL-P1", new Fils(1_200_000), Fils.Zero, "cost"),
                    new LineDraft("TL", "2100", "TL-P1", Fils.Zero, new Fils(1_200_000), "payable"),
                }));

            var window = new MainWindow(books, "TL", "gate-pass-phrase");
            window.RouteToTab(Section.Reports, "Pin a figure to Home");
            Check("Reports carries the pin panel", window.RoutedContent is { } p1 && HasText(Measured(p1), "Pin a figure to Home"), "");

            // The report list is the whole point being reviewable: a tile ships ONLY for the
            // four position reports, because their figures do not depend on a period choice.
            // Checked off the rendered combo box, not off a dictionary.
            ComboBox? reportSelector = window.RoutedContent is { } p
                ? Descendants<ComboBox>(Measured(p))
                    .FirstOrDefault(c => AutomationProperties.GetName(c) == "Report the tile comes from")
                : null;
            // A missing selector yields an empty list, so the count check fails instead of
            // throwing.
            List<string> reports = reportSelector is null
                ? new()
                : reportSelector.Items.Cast<object>().Select(o => o?.ToString() ?? "").ToList();
            Check("...and it offers the four position reports and no others",
                reports.Count == 4
                && reports.Contains("Trial balance") && reports.Contains("Profit and loss")
                && reports.Contains("Balance sheet") && reports.Contains("Owner statement"),
                string.Join(" | ", reports));
            Check("...so a dated report is NOT offered as a tile source",
                !reports.Contains("Rent roll") && !reports.Contains("VAT 201 workings") && !reports.Contains("AR aging"),
                string.Join(" | ", reports));

            // The figure list follows the REPORT, so no figure can be pinned to a report that
            // does not own it (refused below, directly).
            Check("...and the picker lists a figure for the report chosen",
                window.RoutedContent is { } p2 && Descendants<ComboBox>(Measured(p2))
                    .Any(c => AutomationProperties.GetName(c) == "Figure the report is reduced to"), "");

            // No name is typed yet, so Pin must be refused and the file must still hold zero
            // tiles.
            Check("pressing Pin with no name is REFUSED, and the reason is on the screen",
                ClickByText(window, "Pin to Home")
                && window.RoutedContent is { } p3 && HasText(Measured(p3), "Give the tile a name first")
                && books.GetDashboardTiles("TL").Count == 0, "");
            Check("the name box is on the form", TypeInto(window, "Name on Home", "Assets held"), "");
            Check("...and a figure can be chosen by name", Pick(window, "Figure the report is reduced to", "Total assets"), "");
            Check("...and Pin to Home pins it", ClickByText(window, "Pin to Home"), "");

            var tiles = books.GetDashboardTiles("TL");
            Check("...so the books file now holds one tile, named as typed",
                tiles.Count == 1 && tiles[0].Name == "Assets held" && tiles[0].Report == "Trial balance",
                $"{tiles.Count} tile(s)");
            // Stops here when nothing was pinned, so the tiles[0] reads below never index an empty
            // list.
            if (tiles.Count == 0) return;
            tileId = tiles[0].Id;

            // The VALUE is the report's own total, through the same reduction Home uses.
            IReadOnlyList<string> cashCodes = new[] { "1800", "2500" };
            var home = MoneyPath.BuildHome(books, "TL", new(2025, 6, 30), cashCodes,
                "1100", "1200", "2300", null, "2310");
            // The 5,000,000 debit to 1100 is the only asset movement here. The cost side credits
            // 2100, so the asset total stays 5,000,000 fils rather than 3,800,000.
            Check("...and Home draws it, showing the trial balance's own asset total",
                home.CustomTiles.Count == 1
                && home.CustomTiles[0].ValueText == new Fils(5_000_000).ToMajor().ToString("#,##0.00"),
                home.CustomTiles.Count == 1 ? home.CustomTiles[0].ValueText : "no tile");
            Check("...captioned with the report and the figure it came from, not just the user's name",
                home.CustomTiles[0].CaptionText == "Trial balance — Total assets", home.CustomTiles[0].CaptionText);

            // THE PARALLEL CHECK. A tile is extra cards; the four standard figures must be
            // exactly what they were.
            Check("...and the four standard figures are untouched by pinning a fifth",
                home.CashText == new Fils(5_000_000).ToMajor().ToString("#,##0.00")
                && home.ReceivablesText == "" && home.DueToOwnersText == "" && home.VatPayableText == "",
                $"{home.CashText} / {home.ReceivablesText} / {home.DueToOwnersText} / {home.VatPayableText}");

            window.RouteTo(Section.Home);
            Check("...and the tile is really ON the Home surface, name and figure both",
                window.RoutedContent is { } p4 && HasText(Measured(p4), "Assets held")
                && HasText(Measured(p4), new Fils(5_000_000).ToMajor().ToString("#,##0.00")), "");

            // Balance sheet equity and the profit-and-loss result are two reports' views of
            // the same figure in these books, so the two tiles must agree.
            var equity = DashboardTiles.Value(books, new DashboardTile("x", "TL", "eq",
                "Balance sheet", "bs.equity", null, null, 0), Array.Empty<string>());
            var result = DashboardTiles.Value(books, new DashboardTile("y", "TL", "res",
                "Profit and loss", "pl.result", null, null, 0), Array.Empty<string>());
            // The rent credit of 5,000,000 less the maintenance cost of 1,200,000 is 3,800,000
            // fils. The balance sheet's equity figure must come out the same.
            Check("a result tile and an equity tile agree, and both are rent less cost",
                result == new Fils(3_800_000) && equity == result, $"{result} vs {equity}");

            // ONLY TRUE NUMBERS EARN A TILE: a figure a report does not own is refused
            // on the way IN, with no report open, because the board is what a CFO reads cold -
            // a dashboard number that disagrees with its report loses the firm.
            Check("a figure belonging to another report is refused", Refuses(() =>
                books.AddDashboardTile(new DashboardTile(Guid.NewGuid().ToString("N"), "TL", "wrong",
                    "Trial balance", "os.closing", null, null, 9))), "");
            // ...and a period that map does not have, which would take the per-report default
            // and CAPTION THE TILE WITH A RANGE THAT IS NOT WHAT IT SHOWS.
            Check("...a period on a report that takes none is refused, because the tile would caption a lie", Refuses(() =>
                books.AddDashboardTile(new DashboardTile(Guid.NewGuid().ToString("N"), "TL", "dated",
                    "Trial balance", "tb.asset", new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31), 9))), "");
            Check("...and the owner statement without one is refused, because it cannot be computed", Refuses(() =>
                books.AddDashboardTile(new DashboardTile(Guid.NewGuid().ToString("N"), "TL", "undated",
                    "Owner statement", "os.closing", null, null, 9))), "");

            // WITH a period, the owner statement pins, and the period is now a user choice -
            // "Pinned on X" was misleading when X was unreadable or never entered.
            window.RouteTo(Section.Reports);
            Check("choosing the owner statement puts period boxes on the form",
                Pick(window, "Report the tile comes from", "Owner statement")
                && TypeInto(window, "Period start, yyyy-mm-dd", "2025-06-01")
                && TypeInto(window, "Period end, yyyy-mm-dd", "2025-06-30"), "");
            // The unreadable period end must leave the tile count at 1, the one tile pinned
            // earlier.
            Check("...and it will not pin without them being readable dates",
                TypeInto(window, "Name on Home", "Owed to owners")
                && TypeInto(window, "Period end, yyyy-mm-dd", "the end of June")
                && ClickByText(window, "Pin to Home") && books.GetDashboardTiles("TL").Count == 1, "");
            // Both dates are retyped because the previous step left an unreadable end date in the
            // box. A successful pin brings the count to 2.
            Check("...and with a real period it pins, and the tile SHOWS that period",
                TypeInto(window, "Name on Home", "Owed to owners")
                && TypeInto(window, "Period start, yyyy-mm-dd", "2025-06-01")
                && TypeInto(window, "Period end, yyyy-mm-dd", "2025-06-30")
                && ClickByText(window, "Pin to Home") && books.GetDashboardTiles("TL").Count == 2, "");
            var datedHome = MoneyPath.BuildHome(books, "TL", new(2025, 6, 30), cashCodes,
                "1100", "1200", "2300", null, "2310");
            Check("...so the dated tile names its period where a reader can see it",
                datedHome.CustomTiles.Count == 2
                && datedHome.CustomTiles[1].CaptionText.EndsWith("2025-06-01 to 2025-06-30", StringComparison.Ordinal),
                datedHome.CustomTiles.Count == 2 ? datedHome.CustomTiles[1].CaptionText : "missing");

            // Unpinned by name, because two pinned figures can share a report.
            window.RouteToTab(Section.Reports, "Pinned to Home");
            // Removing "Owed to owners" takes the count back to 1, leaving only "Assets held" for
            // the reopen check below.
            Check("a tile is unpinned by a button that names the tile",
                ClickByText(window, "Unpin Owed to owners") && books.GetDashboardTiles("TL").Count == 1, "");
        }

        // ...and it survives the file being closed and reopened: a tile is row data, and
        // v13 -> v14 ADDED this table.
        using var reopened = BooksFile.Open(path, "gate-pass-phrase");
        var afterReopen = reopened.GetDashboardTiles("TL");
        // tileId stays null if no tile was pinned, so this check fails on the Id comparison
        // instead of passing on a stale value.
        Check("the tile is STILL THERE after the file is closed and reopened",
            afterReopen.Count == 1 && afterReopen[0].Id == tileId && afterReopen[0].Name == "Assets held",
            $"{afterReopen.Count} tile(s)");
        Check("...and the file it was written into is at schema v14 or later (the tile table's version)",
            reopened.ReadSchemaVersion() >= 14,
            $"v{reopened.ReadSchemaVersion()}");
    }
}
