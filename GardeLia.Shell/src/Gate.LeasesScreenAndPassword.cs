/*
 * Drives real main windows off screen against books files made in a scratch folder, pressing
 * buttons by raising click events and then reading the resulting visual tree for exact wording,
 * tags, margins and selection state. The first routine works through the Leases screen in order.
 * It checks the empty list, then a refused save and a good save on the same form, then a
 * part-month term, and ends with surface helpers and demo-book grids. The second routine changes a
 * books file's password through the Settings card and checks the refusals. After the window closes
 * it checks the file itself by reopening it with each password. Both routines close every window
 * in a finally block so a failed check never leaves one open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Smoke only, on the Leases screen: the empty state's wording, the new-lease flow's save banner and the schedule's part-month line and table, the tabs' spelling, and the gap a banner or a tinted line opens above what comes after it.
    /// </summary>
    private static void LeasesScreenWordsAndBanners(string dir)
    {
        // A blank line then a heading on the console separates this block's results from whatever
        // was printed before.
        Console.WriteLine();
        Console.WriteLine("UAT 697 sheet 5 on the Leases screen: the empty state, the save banner, the tab names (D-316):");
        // Each routine works in its own subfolder of the given directory, so its books, settings
        // and backups do not collide with another routine's files.
        string folder = Path.Combine(dir, "uat697-lease-screen");
        Directory.CreateDirectory(folder);
        using BooksFile books = LeaseBooks(folder, "lease.books");

        // Built over freshly made lease books for entity E1 with a fixed as-of date, so the
        // wording checked below does not depend on the day the run happens.
        MainWindow window = new(books, entityId: "E1", passphrase: "gate-pass-phrase",
            asOf: new DateOnly(2026, 4, 30),
            settingsPath: Path.Combine(folder, "settings-never-written.json"));
        try
        {
            // The window is laid out off screen, so its content can be measured and searched
            // without showing anything.
            OffScreen(window);

            // An empty Leases list is told where to go, by tab name.
            window.RouteToSection(Section.Leases);
            // Runs on an empty list. The wording must name the tab, and the older "below" wording
            // must be absent from every text block of the screen.
            Check("D-316(a) an empty Leases list names the New lease tab, not \"below\"",
                FullText("No leases yet. Enter the first one on the New lease tab; it opens here once saved.")
                 && !FullText("New lease below"), "");
            // The routed tab list is read straight from the window. The detail string lists the
            // tabs actually present, so a failure shows what was there instead.
            Check("D-316(f) the tabs read Lease charges, never Charges on these leases",
                window.RoutedTabs.Contains("Lease charges") && !window.RoutedTabs.Contains("Charges on these leases"),
                string.Join(", ", window.RoutedTabs));
            // The second half of this condition reads the text after routing to the charges tab,
            // so FullText here searches that tab's content.
            Check("D-316(a) ...and the charges note on it names the New lease tab",
                HasHelpText("Lease charges") && FullText("on the New lease tab when you enter a lease") && !FullText("enter a lease below"), "");

            // A refused save: the banner leads the Leases screen, on the New lease tab.
            window.RouteToTab(Section.Leases, "New lease");
            // The live form must exist once the New lease tab is routed to; the null-forgiving
            // operator turns a missing form into an exception, not a silent pass.
            LeaseEntryVm form = window.LiveLeaseEntry!;
            // Only the header is filled, with no payments, so the save that follows is expected to
            // be refused.
            Header(form, "L-BANNER", "2026-01-01", "2026-12-31");
            ButtonBase? saveButton = SaveButton();
            // A missing save button is not pressed. In that case the banner checks below fail
            // rather than throwing.
            if (saveButton is not null) { Press(saveButton); }
            const string refusedBanner = "D-316(c) a refused save: a refusal banner at the top, on the New lease tab, the form kept as typed";
            // A refusal counts only when all of these hold: the banner starts and names the tab;
            // the New lease tab is still chosen; the typed id and tenant survive; and the banner
            // is the first child of its panel, so it leads the screen.
            bool bannered = Refusal() is not null
                && RefusalText().StartsWith("The lease was not saved.", StringComparison.Ordinal)
                && RefusalText().Contains("kept on the New lease tab", StringComparison.Ordinal)
                && window.ChosenTab(Section.Leases) == "New lease"
                && window.LiveLeaseEntry is { LeaseId: "L-BANNER", TenantName: "Tenant L-BANNER" }
                && Refusal()?.Parent is Panel bannerHost && bannerHost.Children.IndexOf(Refusal()) == 0;
            Check(refusedBanner, bannered, RefusalText());

            // A clean save takes, and is told once what was saved.
            form = window.LiveLeaseEntry!;
            // Four cheques three months apart, at offsets 0, 3, 6 and 9 months, cover the
            // twelve-month term; the banner below must therefore count 1 rent step and 4 cheques.
            for (int i = 0; i < 4; i++)
            {
                Pay(form, i, "Commercial rent", new DateOnly(2026, 1, 1).AddMonths(3 * i).ToString("yyyy-MM-dd"), $"BN{i + 1}", "31500");
            }
            saveButton = SaveButton();
            if (saveButton is not null) { Press(saveButton); }
            // After a good save the chosen tab may be unset or the Leases tab; either counts as
            // having left New lease.
            bool saved = RefusalText().StartsWith("Lease L-BANNER saved: 1 rent step over 12 months, 4 cheques in the register.", StringComparison.Ordinal)
                && RefusalText().Contains("waiting in the review queue", StringComparison.Ordinal)
                && window.ChosenTab(Section.Leases) is null or "Leases";
            Check("D-316(c) a save that takes opens the saved lease on the Leases tab, under a banner naming what was saved and queued",
                saved && FullText("Lease L-BANNER"), RefusalText());
            // BackToLeases always returns true, so this check turns only on the banner being gone
            // after routing away and back.
            Check("D-316(c) ...shown once: the next visit to Leases has no banner", BackToLeases() && Refusal() is null, "");
            Check("D-316(f) with a lease, the run's tab reads Run lease accounting",
                window.RoutedTabs.Contains("Run lease accounting"), string.Join(", ", window.RoutedTabs));

            // A term of 13 months and 11 days: the part month row and the words about it, on the New lease tab.
            window.RouteToTab(Section.Leases, "New lease");
            form = window.LiveLeaseEntry!;
            // The payment is entered before the header here, the reverse of the first form, and
            // carries one cheque for the whole term.
            Pay(form, 0, "Commercial rent", "2026-11-10", "PM1", "100000");
            Header(form, "L-PART", "2026-11-10", "2027-12-20");
            // The spread button is found by its label and pressed only if present. Pressing it
            // builds the rent step rows the grid check reads.
            ButtonBase? spreadButton = VisualAll<Button>(Content()).FirstOrDefault(b => LabelOf(b) == "Spread the term evenly");
            if (spreadButton is not null) { Press(spreadButton); }
            // A term from the tenth of one month to the twentieth thirteen months later is 13
            // whole months. The rest, counted with the end day included, is 11 days, and the term
            // touches 14 calendar months. The condition looks for a grid row typed as a rent step
            // with exactly those texts and that total. On failure the detail lists the form's
            // problems.
            Check("D-320 a term of 13 months and 11 days on the New lease tab: a part month row, the line that explains it, and 13 and 11 days",
                VisualAll<DataGrid>(Content()).Any(g => g.Items.OfType<RentStepRowVm>().Any(s => s is not null && s.Step == "part month" && s.Months == "11 days" && s.StepTotal == "2,580.34"))
                    && FullText("The part month is the 11 days after the last whole month") && FullText("13 and 11 days")
                    && FullText("its 13 months and 11 days touch 14 calendar months") && !FullText("is not a whole number of months"),
                string.Join(" | ", form.Problems().Select(p => p.Message)));
            saveButton = SaveButton();
            if (saveButton is not null) { Press(saveButton); }
            // The second half checks the opened lease's wording: its term as dates with months and
            // days, and the calendar-month count.
            Check("D-320 ...it saves, the banner saying its months and days, and opens with its term to the contract's end date",
                RefusalText().StartsWith("Lease L-PART saved: 1 rent step over 13 months and 11 days, 1 cheque in the register.", StringComparison.Ordinal)
                    && FullText("2026-11-10 to 2027-12-20 (13 months and 11 days)")
                    && FullText("14 calendar months for a term of 13 months and 11 days"),
                RefusalText());
        }
        finally { window.Close(); }

        // This check reads margins straight from Surfaces factories, with no window: a tinted line
        // and a refusal get a top gap of 8, and a transparent line gets none.
        const string lineGap = "D-316(k) a tinted result line and a refusal both stand a gap below what they answer";
        Check(lineGap, Surfaces.Line("x", Surfaces.FlagTint).Margin.Top == 8 && Surfaces.Refusal("x").Margin.Top == 8
            && Surfaces.Line("x", Colors.Transparent).Margin.Top == 0, "");
        // A second books file is seeded with demo data under ScalePass and opened as entity PCP,
        // so the read-only grids below have rows to click.
        using (BooksFile demo = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass))
        {
            DemoBooks.SeedDemoBooks(demo);
            MainWindow shown = new(demo, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(folder, "settings-demo.json"));
            try
            {
                OffScreen(shown);
                // Each call routes the window to a section and keeps only its read-only grids, so
                // these four lists come from four separate screens.
                List<DataGrid> sales = Grids(Section.Sales);
                List<DataGrid> bank = Grids(Section.Banking);
                List<DataGrid> journals = Grids(Section.Journals);
                List<DataGrid> pdcRegister = Grids(Section.PdcRegister);

                // The sales list must be non-empty, or the condition would pass vacuously; the
                // banking list may be empty.
                Check("D-316(l) Sales' and Banking's read-only lists are inert: a click neither selects nor lights a row",
                    sales.Count > 0 && sales.All(Surfaces.Inerted) && bank.All(Surfaces.Inerted),
                    $"{sales.Count} sales, {bank.Count} banking");
                // Here at least one read-only grid in Journals and in the PDC register must not be
                // inert, since a row there is chosen before acting on it.
                Check("D-316(l) ...and the lists a choice acts on keep their selection: Journals (Reverse), the PDC register (Record as paid)",
                    journals.Any(g => !Surfaces.Inerted(g)) && pdcRegister.Any(g => !Surfaces.Inerted(g)), "");

                // Takes the first row's first cell of the first sales grid. If the row has no
                // generated container the cell stays null and the check below fails.
                DataGridRow? row = sales[0].ItemContainerGenerator.ContainerFromIndex(0) as DataGridRow;
                DataGridCell? cell = row is null ? null : VisualAll<DataGridCell>(row).FirstOrDefault();
                if (cell is not null)
                {
                    // A left-press preview event raised on the cell stands in for a real click. An
                    // inert grid must take it, so the row is not selected.
                    cell.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent, Source = cell,
                    });
                }

                // The dispatcher is pumped so the press has been handled before the selection is
                // read.
                Pump();
                Check("D-316(l) ...a press on an inert row is taken: nothing is selected", cell is not null && sales[0].SelectedItems.Count == 0, "");

                // A local function that captures the demo window; it is called only within this
                // block, while that window is open.
                System.Collections.Generic.List<System.Windows.Controls.DataGrid> Grids(Section s)
                {
                    shown.RouteToSection(s);
                    // Settling before measuring lets the routed content build its grids before the
                    // tree is searched.
                    Settle();
                    return System.Linq.Enumerable.Where(VisualAll<System.Windows.Controls.DataGrid>(Measured(shown.RoutedContent)), g => g.IsReadOnly).ToList();
                }
            }
            finally { shown.Close(); }
        }

        // A long text column wraps inside its cap and its row grows; a figure column never wraps.
        DataGrid heights = Surfaces.Grid([new { Reason = new string('w', 300), Amount = "1.00" }], [("Reason", "Text", false, false, false), ("Amount", "Amount", true, false, true)]);
        // A 300-character reason in a text column must wrap and let the row grow: auto row height
        // reads as NaN, with a floor of 32. The amount column must stay on one line.
        Check("D-316(o) a long text column wraps inside its cap and its row grows; a figure column does not wrap",
            WrapOf(heights.Columns[0]) == TextWrapping.Wrap && WrapOf(heights.Columns[1]) == TextWrapping.NoWrap
                && double.IsNaN(heights.RowHeight) && heights.MinRowHeight == 32, "");

        // Clicks by raising ButtonBase.ClickEvent directly, then pumps so the handler's effect is
        // visible to the next search.
        void Press(ButtonBase button)
        {
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Pump();
        }

        // The wrapping a text column's element style sets; a column that sets none does not wrap.
        TextWrapping WrapOf(DataGridColumn column)
        {
            // Only a text column's element style is read, through its first TextWrapping setter;
            // any other column kind, or a style without that setter, yields null.
            object? wrap = column is DataGridTextColumn text
                ? text.ElementStyle?.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == TextBlock.TextWrappingProperty)?.Value
                : null;
            return wrap is TextWrapping wrapping ? wrapping : TextWrapping.NoWrap;
        }

        // The Leases screen as shown, measured so its tree can be searched.
        FrameworkElement Content() => Measured(window.RoutedContent);

        // The words stand in one text block of the screen.
        bool FullText(string text) => HasText(Content(), text);

        // Routes to the named tab and reports only whether that tab became the chosen one, so the
        // callers combine it with FullText for the wording.
        bool HasHelpText(string title)
        {
            window.RouteToTab(Section.Leases, title);
            return window.ChosenTab(Section.Leases) == title;
        }

        // Searched afresh on each call, because the form is rebuilt between saves and an earlier
        // button reference may no longer be in the tree.
        System.Windows.Controls.Primitives.ButtonBase? SaveButton()
            => System.Linq.Enumerable.FirstOrDefault(VisualAll<System.Windows.Controls.Button>(Content()), b => LabelOf(b) == "Save this lease");

        // The save banner the window puts first on the Leases screen, found by its tag; null when none is shown.
        Border? Refusal() => VisualAll<Border>(Content()).FirstOrDefault(b => Equals(b.Tag, LeaseEntryVm.SaveBannerTag));

        /// <summary>The text of the block the shown border holds, or empty when it holds none.</summary>
        string RefusalText() =>
            ((Decorator?)Refusal())?.Child is TextBlock b ? b.Text : "";

        // Routing to Home and back makes a fresh visit to Leases. The constant true lets this sit
        // inside an && chain.
        bool BackToLeases()
        {
            window.RouteToSection(Section.Home);
            window.RouteToSection(Section.Leases);
            return true;
        }
    }

    // The books line and Change password, at the word level.
    private static void ChangePasswordAndBooksLine(string dir)
    {
        // The second routine also prints a heading line before its checks.
        Console.WriteLine();
        Console.WriteLine("UAT 697: Change password and the frozen books line on Settings (D-315):");
        string folder = Path.Combine(dir, "uat697");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "demo.books");
        // Created and seeded here rather than in a using statement, because the window keeps it
        // open until the finally block disposes it.
        BooksFile books = BooksFile.Create(path, ScalePass);
        DemoBooks.SeedDemoBooks(books);
        // The books line check compares against this entity's English name, read back from the
        // seeded file.
        string bookName = books.GetEntities().First(e => e.Id == "PCP").NameEn;

        // A cold open of one file, committing nothing.
        bool Opens(string file, string password)
        {
            // Opens the file and reads its schema version, then disposes it on leaving.
            try
            {
                using BooksFile probe = BooksFile.Open(file, password);
                // Reading the schema version forces the password to be used, so a wrong one throws
                // here.
                probe.ReadSchemaVersion();
                return true;
            }
            catch (BooksInUseException) { throw; }
            catch { return false; }
        }

        MainWindow window = new(books, "PCP", ScalePass,
            asOf: new DateOnly(2025, 6, 30), settingsPath: Path.Combine(folder, "settings-never-written.json"));
        string? backupPath = null;
        // Tracks whether the vault still holds an entry for this file, so the finally block
        // forgets it only when the Forget button has not already done so.
        bool rememberedFile = false; // forgotten again when the checks are done
        try
        {
            OffScreen(window);
            window.RouteToSection(Section.Settings);

            // One books line, the name and path.
            TextBlock? bookLine = VisualAll<TextBlock>(Content()).FirstOrDefault(t => Equals(t.Tag, "settings-books-line"));
            // The line must be exactly the name, a middle dot, then the full path, and only one
            // block may carry the tag.
            Check("(b) Settings opens with one books line: the books' name, then the file's full path",
                bookLine is not null && bookLine.Text == $"{bookName} · {Path.GetFullPath(path)}"
                    && VisualAll<TextBlock>(Content()).Count(t => Equals(t.Tag, "settings-books-line")) == 1,
                bookLine?.Text ?? "none");

            // That line stands outside the scroller, docked above it, so the cards and their demos scroll under it.
            Panel layout = (Panel)window.RoutedContent;
            // Walks up the parents from the books line to the layout and sets onScreen when any
            // ancestor is a ScrollViewer. The check needs it false, meaning the line is outside
            // the scroller.
            bool onScreen = false;
            for (DependencyObject? node = bookLine; node is not null && node != layout; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ScrollViewer) { onScreen = true; }
            }

            FrameworkElement? frozen = layout.Children.OfType<FrameworkElement>().FirstOrDefault(f => Equals(f.Tag, "settings-frozen-band"));
            // In the layout panel the frozen band must be docked to the top and be the
            // second-to-last child, with a ScrollViewer as the last child filling the rest.
            Check("(b) ...frozen: docked above the scroller, outside it, so the cards scroll under it",
                bookLine is not null && !onScreen && frozen is not null && DockPanel.GetDock(frozen) == Dock.Top
                    && layout.Children.IndexOf(frozen) == layout.Children.Count - 2 && layout.Children[layout.Children.Count - 1] is ScrollViewer, "");

            // Change password, three masked boxes, and the finished button patterns already on the card.
            ButtonBase? changeButton = VisualAll<Button>(Content()).FirstOrDefault(b => LabelOf(b) == "Change password");
            // The help text and the tooltip must both carry the same full sentence, so the button
            // explains itself before it is pressed.
            bool cardReady = FirstPassword("Current password") is not null && FirstPassword("New password") is not null && FirstPassword("Confirm new password") is not null
                && changeButton is not null
                && AutomationProperties.GetHelpText(changeButton) == "Takes a backup of these books first and checks it opens with the current password, then changes the password these books open with. The backup keeps the current password."
                && Equals(((FrameworkElement)changeButton).ToolTip, "Takes a backup of these books first and checks it opens with the current password, then changes the password these books open with. The backup keeps the current password.");
            Check("(a) Settings > Security offers Change password with books open: three masked boxes and the button, saying what it does before the click",
                cardReady, "");

            // Without the button or the first box the rest cannot run. Returning here still runs
            // the finally block, which closes the window and disposes the books.
            if (changeButton is null || FirstPassword("Current password") is null) { return; }

            // The file's current password is put in the vault before any change, so the success
            // message and the later Recall can show it moved.
            PasswordVault.Remember(path, ScalePass);
            rememberedFile = true;
            // The hash and backup count taken here are the baseline that each refusal below must
            // leave untouched.
            string oldHash = HashOf(path);
            int backupsBefore = SafetyBackupsHere().Length;

            // Each refusal case changes exactly one thing from a valid change: a wrong current
            // password, a mismatched confirmation, an empty new password, or a new password equal
            // to the current one.
            string refused = RunChange("not-the-password", "Nw-pass-7Q", "Nw-pass-7Q");
            Check("(a) a wrong current password is refused, saying so and how to fix it, with no backup taken and the file's bytes unchanged",
                refused.StartsWith("Not changed: Current password is not the password these books open with.", StringComparison.Ordinal)
                    && refused.EndsWith("then press Change password again.", StringComparison.Ordinal)
                    && HashOf(path) == oldHash && SafetyBackupsHere().Length == backupsBefore, refused);

            refused = RunChange(ScalePass, "Nw-pass-7Q", "Nw-pass-7Qx");
            Check("(a) a new password its confirmation does not match is refused, the file unchanged",
                refused.StartsWith("Not changed: New password and Confirm new password are not the same.", StringComparison.Ordinal)
                    && HashOf(path) == oldHash && SafetyBackupsHere().Length == backupsBefore, refused);

            refused = RunChange(ScalePass, "", "");
            Check("(a) an empty new password is refused: books always have a password",
                refused.StartsWith("Not changed: New password is empty.", StringComparison.Ordinal) && HashOf(path) == oldHash, refused);

            refused = RunChange(ScalePass, ScalePass, ScalePass);
            Check("(a) a new password the same as the current one is refused",
                refused.StartsWith("Not changed: the new password is the same as the current one.", StringComparison.Ordinal) && HashOf(path) == oldHash, refused);

            // The refusals are flagged and name no password.
            TextBlock? notice = VisualAll<TextBlock>(Content()).FirstOrDefault(t => Equals(t.Tag, "change-password-notice"));
            // The background must be a solid brush with non-zero alpha to count as flagged. The
            // password test reads the last refusal's text.
            Check("(a) control: the refusals are flagged, and no refusal names a password",
                notice?.Background is SolidColorBrush flag && flag.Color.A > 0 && !refused.Contains("Nw-pass-7Q", StringComparison.Ordinal), "");

            // The same three inputs, now all valid, so this press must take.
            refused = RunChange(ScalePass, "Nw-pass-7Q", "Nw-pass-7Q");
            // The backup is accepted only if exactly one new backup file appeared. Among the
            // matching files the ordinally last name is taken; otherwise backupPath stays null and
            // every backup check fails.
            backupPath = SafetyBackupsHere().Length == backupsBefore + 1 ? SafetyBackupsHere().OrderBy(b => b, StringComparer.Ordinal).Last() : null;
            Check("(a) the change takes: says the books now open with the new password, names the safety backup, and says the remembered password moved",
                backupPath is not null && refused.StartsWith("Password changed: these books now open with the new password", StringComparison.Ordinal)
                    && refused.Contains($"as {Path.GetFileName(backupPath)}, in {Path.GetDirectoryName(backupPath)}", StringComparison.Ordinal)
                    && refused.EndsWith("and now remembers the new one instead.", StringComparison.Ordinal)
                    && !refused.Contains("Nw-pass-7Q", StringComparison.Ordinal), refused);
            Check("(a) ...the remembered password for this file is now the new one", PasswordVault.Recall(path) == "Nw-pass-7Q", "");
            // The null-forgiving operators rest on the early return above, which guarantees at
            // least the current-password box exists.
            Check("(a) ...and the three boxes are emptied", FirstPassword("Current password")!.Password == "" && FirstPassword("New password")!.Password == "" && FirstPassword("Confirm new password")!.Password == "", "");

            ButtonBase? backupButton = VisualAll<Button>(Content()).FirstOrDefault(b => LabelOf(b) == "Back up now");
            if (backupButton is not null) { Press(backupButton); }
            string notBacked = ((TextBlock?)VisualAll<TextBlock>(Content()).FirstOrDefault(t => Equals(t.Tag, "backup-now-notice")))?.Text ?? "";
            // A backup made after the change must still be proved. It can succeed only if the
            // window now opens files with the new password.
            Check("(a) ...and the window now holds the new password: Back up now proves its backup with it",
                notBacked.StartsWith("Backed up as ", StringComparison.Ordinal), notBacked);

            ButtonBase? forgetButton = VisualAll<Button>(Content()).FirstOrDefault(b => LabelOf(b).StartsWith("Forget ", StringComparison.Ordinal));
            int rememberedCount = PasswordVault.RememberedFiles().Count;
            // The expected label follows the vault's own count: one file reads "the remembered
            // password", and any other count is spelled out as a number.
            Check("D-316(g) Forget names the remembered passwords as the vault holds them, after Change password moved this file's",
                forgetButton is not null && rememberedCount >= 1 && LabelOf(forgetButton) == (rememberedCount == 1 ? "Forget the remembered password" : $"Forget {rememberedCount} remembered passwords"),
                forgetButton is null ? "no Forget button" : LabelOf(forgetButton));
            if (forgetButton is not null)
            {
                // Pressing Forget empties the vault. The same button object must then relabel
                // itself and switch off, and the card's count line must read zero.
                Press(forgetButton);
                Check("D-316(g) ...and pressing it redraws the same button at once: No remembered passwords, switched off, the card's line with it",
                    PasswordVault.RememberedFiles().Count == 0 && LabelOf(forgetButton) == "No remembered passwords" && !forgetButton.IsEnabled
                        && VisualAll<TextBlock>(Content()).Any(t => t.Text.Contains("0 files with a remembered password", StringComparison.Ordinal)),
                    LabelOf(forgetButton));
                // The vault entry is already gone, so the finally block must not forget it again.
                rememberedFile = false;
            }

            // Boxes are told apart by their automation name, not their position, and searched
            // afresh on each call.
            PasswordBox? FirstPassword(string label) => VisualAll<PasswordBox>(Content()).FirstOrDefault(p => AutomationProperties.GetName(p) == label);

            // Type the three boxes, press Change password. Says the change's words, in OfflinePasswordChange's voice.
            string RunChange(string current, string newPassword, string confirmation)
            {
                // Each box is set directly before the press, so every case starts from exactly
                // these three values.
                FirstPassword("Current password")!.Password = current;
                FirstPassword("New password")!.Password = newPassword;
                FirstPassword("Confirm new password")!.Password = confirmation;
                // changeButton is known non-null here because of the early return above.
                Press(changeButton!);
                // The notice is found by its tag after the press. It returns empty when the tag is
                // absent, which fails every StartsWith check.
                return ((TextBlock?)VisualAll<TextBlock>(Content()).FirstOrDefault(t => Equals(t.Tag, "change-password-notice")))?.Text ?? "";
            }
        }
        finally
        {
            // The window closes before the books are disposed, and both happen before the file is
            // reopened by the checks after this block.
            window.Close();
            books.Dispose();
            // The vault entry is removed only if Forget was not pressed, so this file's password
            // does not outlive the run.
            if (rememberedFile) { PasswordVault.Forget(path); }
        }

        // The file's bytes tell the truth, not the window: the old password opens nothing, the new one does, and the safety
        // backup was taken under the old one.
        Check("(a) closed and reopened: the old password no longer opens the books, the new one does",
            !Opens(path, ScalePass) && Opens(path, "Nw-pass-7Q"), "");
        // Runs after the window and books are closed, so Opens does a cold open of the file. The
        // backup was taken before the change, so only the old password may open it.
        Check("(a) ...and the safety backup opens with the OLD password, not the new",
            backupPath is not null && Opens(backupPath, ScalePass) && !Opens(backupPath, "Nw-pass-7Q"), backupPath ?? "no backup");

        // The same two cards with no books open, neither repeated and neither left behind frozen.
        MainWindow blank = new();
        // A window made with no books covers the opposite case: Settings must show neither the
        // books line nor Change password.
        try
        {
            OffScreen(blank);
            blank.RouteToSection(Section.Settings);
            // Pumped before measuring so the Settings content has been built before it is
            // searched.
            Pump();
            FrameworkElement blankContent = Measured(blank.RoutedContent);
            Check("(a)(b) control: with no books open Settings has neither the books line nor Change password",
                !VisualAll<TextBlock>(blankContent).Any(t => Equals(t.Tag, "settings-books-line"))
                    && !VisualAll<Button>(blankContent).Any(b => LabelOf(b) == "Change password"), "");
        }
        finally { blank.Close(); }

        // Unlike the Leases routine's Content, this one settles the window first, so text changed
        // by a press is in place before the tree is measured and searched.
        System.Windows.FrameworkElement Content()
        {
            Settle();
            return Measured(window.RoutedContent);
        }

        // Matches backups named after the demo file in the same folder; the change's safety backup
        // is counted by comparing lengths before and after.
        string[] SafetyBackupsHere() =>
            System.IO.Directory.GetFiles(folder, "demo.backup-*.books");

        string HashOf(string path)
        {
            // Opened with ReadWrite and Delete sharing so the file can be hashed while the
            // window's books still hold it open.
            using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            // The SHA-256 of the whole file as hex: equal hashes before and after a refusal show
            // not one byte changed.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
    }
}
