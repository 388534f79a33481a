/*
 * Release-gate checks that run the shell's real WPF windows and helpers against sample books and
 * report each result through Check. Vault works on the remembered-password store and its JSON file
 * on disk. The other checks build a MainWindow over a freshly created sample book, route it
 * through each section's tabs, pass the routed content through Measured, and inspect the buttons,
 * input controls, grids and pickers found under it. Theme checks switch Surfaces between the Light
 * and Dark palettes and restore the prior theme in a finally block, so later checks start in the
 * theme they expect. Legibility is judged by ContrastRatio reaching 4.5:1, the WCAG AA level for
 * normal text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.Rendering;
using static GardeLia.Rendering.Brand;

namespace GardeLia.Shell;

/// <summary>
/// The release gate. Each check runs against a sample set of books and reports
/// its result through <c>Check</c>.
/// </summary>
internal static partial class Gate
{
    /// <summary>
    /// The password vault: remembering is the user's choice, a remembered password
    /// is not stored in readable form, and a vault that fails to read is treated
    /// the same as an empty one.
    /// </summary>
    static void Vault(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Remembered passwords (DPAPI, current Windows user only):");

        // Only the path is used, as the key the vault is asked about; no file is created there.
        // Forget runs first so an entry left by an earlier run cannot make the default-off check
        // fail.
        var f = Path.Combine(dir, "vault-demo.books");
        PasswordVault.Forget(f);
        Check("a file nobody asked to remember is not remembered (the default is OFF)",
              PasswordVault.IsRemembered(f) is false && PasswordVault.Recall(f) is null, "");

        PasswordVault.Remember(f, "a-real-passphrase");
        Check("a remembered password comes back", PasswordVault.Recall(f) == "a-real-passphrase", "");
        // The listed names are matched case-insensitively against the upper-case name, so the
        // check passes whatever casing RememberedFiles returns.
        Check("...and the file shows as remembered so it can be revoked",
              PasswordVault.IsRemembered(f) && PasswordVault.RememberedFiles().Any(
                  x => x.Contains("VAULT-DEMO", StringComparison.OrdinalIgnoreCase)), "");

        // The store file is read directly to see what is really on disk. If it is absent, onDisk
        // stays empty and the next check fails with "no store written" rather than passing because
        // the passphrase is not found.
        var onDisk = File.Exists(Path.Combine(AppSettings.AppPrivateDirectory, "remembered.json"))
            ? File.ReadAllText(Path.Combine(AppSettings.AppPrivateDirectory, "remembered.json"))
            : "";
        Check("the password is NOT stored in readable form",
              onDisk.Length > 0 && !onDisk.Contains("a-real-passphrase", StringComparison.Ordinal),
              onDisk.Length == 0 ? "no store written" : "the passphrase appears verbatim");

        // Puts extra characters at the front of the stored Protected value, so the entry no longer
        // holds what Remember wrote, and Recall must then return null instead of throwing. The
        // Replace only takes effect when the file spells the key exactly as "Protected": " with
        // one space after the colon.
        File.WriteAllText(Path.Combine(AppSettings.AppPrivateDirectory, "remembered.json"),
                          onDisk.Replace("\"Protected\": \"", "\"Protected\": \"AAAA"));
        Check("a tampered or foreign vault entry recalls nothing instead of failing loudly",
              PasswordVault.Recall(f) is null, "");

        // The whole store is replaced by text that is not JSON. Recall must still return null and
        // RememberedFiles must be empty, so a damaged store behaves like an empty one.
        File.WriteAllText(Path.Combine(AppSettings.AppPrivateDirectory, "remembered.json"), "{ not json");
        Check("an unreadable vault costs a re-typed password, never a failure to start",
              PasswordVault.Recall(f) is null && PasswordVault.RememberedFiles().Count == 0, "");

        // Remember runs again after the corruption so Forget has a real entry to remove, and the
        // check proves removal rather than absence.
        PasswordVault.Remember(f, "a-real-passphrase");
        PasswordVault.Forget(f);
        Check("forgetting really forgets",
              !PasswordVault.IsRemembered(f) && PasswordVault.Recall(f) is null, "");
        // Clears every entry so later runs start with an empty vault; no check reads the result.
        PasswordVault.ForgetAll();
    }

    /// <summary>
    /// Every button on every tab's surface is present, reachable by Tab, named, and
    /// drawn by a template that reacts to hover, press and keyboard focus; the
    /// navigation rail is activated, since its Click is its only job.
    /// </summary>
    static void ControlsRespond(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The controls are real controls:");
        var path = SampleBooks.Create(Path.Combine(dir, "controls"));
        using var books = BooksFile.Open(path, "sample");
        var em = books.GetEntities().Single();
        // The window is never shown. RouteTo swaps RoutedContent, which is the tree each walk
        // reads.
        var window = new MainWindow(books, em.Id, "sample");
        var seen = new List<ButtonBase>();
        var markStops = new Dictionary<ButtonBase, bool>();
        // The body runs once for each value EachTab yields for the section. Each pass routes again
        // and reads RoutedContent afresh, and seen keeps growing across all sections and tabs.
        foreach (var nav in ShellVm.AllSections)
            foreach (var tab in EachTab(window, nav.Section))
            {
                window.RouteTo(nav.Section);
                if (window.RoutedContent is { } surface) CollectButtons(Measured(surface), seen);
                // Each mark's tab-stop verdict is taken while the current tab's content is routed.
                // TryAdd keeps the first verdict for a mark met again, so the later check does not
                // depend on where the window ends up.
                foreach (var mark in seen.Where(Pickers.IsMark)) markStops.TryAdd(mark, HasItsStop(mark));
            }

        Check($"the surfaces carry real buttons at all ({seen.Count} found)", seen.Count > 0, $"{seen.Count}");
        // A picker's mark takes its tab stop from the box beside it.
        var marks = seen.Where(Pickers.IsMark).ToList();
        // Every button that is not a picker's mark must be a tab stop itself.
        var standalone = seen.Except(marks).ToList();
        Check("every one of them is reachable by Tab",
              standalone.All(b => b.Focusable && b.IsTabStop),
              string.Join(", ", standalone.Where(b => !b.Focusable || !b.IsTabStop).Select(NameOf).Take(3)));
        Check($"...except a picker's mark ({marks.Count}), whose box is the tab stop that opens it from the keyboard",
              marks.Count > 0 && marks.All(m => markStops[m]),
              string.Join(", ", marks.Where(m => !markStops[m]).Select(NameOf).Take(3)));
        Check("every one of them has a name anything reading the UI can hear",
              seen.All(b => !string.IsNullOrWhiteSpace(NameOf(b))),
              $"{seen.Count(b => string.IsNullOrWhiteSpace(NameOf(b)))} unnamed");

        foreach (var (prop, name) in new (DependencyProperty, string)[]
                 {
                     (UIElement.IsMouseOverProperty, "hover"),
                     (ButtonBase.IsPressedProperty, "pressed"),
                     (UIElement.IsKeyboardFocusedProperty, "keyboard focus")
                 })
        {
            // The keyboard-focus trigger is required only of standalone buttons, since a mark is
            // not a tab stop and gets no focus from Tab. Hover and press triggers are required of
            // every button, marks included.
            var unwired = (prop == UIElement.IsKeyboardFocusedProperty ? standalone : seen)
                .Where(b => !HasTrigger(b, prop)).Select(NameOf).ToList();
            Check($"every button changes on {name}", unwired.Count == 0, string.Join(", ", unwired.Take(3)));
        }

        // Routing Home puts the navigation rail on screen. Its buttons are collected fresh, and
        // the Journals one is found by the name NameOf reports.
        window.RouteTo(Section.Home);
        var rail = new List<ButtonBase>();
        if (window.RoutedContent is { } home) CollectButtons(Measured(home), rail);
        var journals = rail.FirstOrDefault(b => NameOf(b) == "Journals");
        Check("the navigation rail is a set of buttons, so it can be driven from the keyboard",
              journals is not null, string.Join(", ", rail.Take(5).Select(NameOf)));
        if (journals is not null)
        {
            // Click is raised as a routed event, with no mouse simulated, because Click is what
            // navigates. Success is judged by "Journals" text appearing in the newly routed
            // content.
            journals.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check("...and activating one navigates",
                  window.RoutedContent is { } h && HasText(Measured(h), "Journals"), "");
        }
    }

    /// <summary>Whether a picker's mark takes its tab stop from its own box.</summary>
    static bool HasItsStop(ButtonBase mark) =>
        mark.Parent is Grid g && g.Children.Count >= 1 && g.Children[0] is TextBox t
                              && t.IsTabStop && t.Focusable
            || mark.TemplatedParent is DataGridCell c && c.Focusable;

    /// <summary>
    /// No input control is half-themed: every input control in every view sets
    /// both its background and its foreground, with a contrast an eye can read.
    /// </summary>
    static void InputsAreFullyThemed(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("No input control is half-themed (the invisible font):");
        var path = SampleBooks.Create(Path.Combine(dir, "themed"));
        using var books = BooksFile.Open(path, "sample");
        var em = books.GetEntities().Single();
        // Records the theme in force so the finally block can restore it whether the checks pass
        // or throw.
        bool wasDark = Surfaces.IsDark;
        try
        {
            foreach (var theme in (Palette[])[Light, Dark])
            {
                Surfaces.UseTheme(theme);
                // A new window is built after each UseTheme, so its controls pick up that
                // palette's brushes rather than the previous theme's.
                var window = new MainWindow(books, em.Id, "sample");
                var unset = new List<string>();
                var unlegible = new List<string>();
                int checkedInputs = 0;
                foreach (var nav in ShellVm.AllSections)
                    foreach (var tab in EachTab(window, nav.Section))
                    {
                        window.RouteTo(nav.Section);
                        if (window.RoutedContent is not { } view) continue;
                        foreach (var input in Descendants<Control>(Measured(view))
                                     .Where(c => (c is TextBox or ComboBox or PasswordBox) && Surfaces.IsProductControl(c)))
                        {
                            checkedInputs++;
                            // A missing brush or one that is not a single colour counts as unset,
                            // and continue skips the contrast step, since there is nothing to
                            // measure.
                            if (input.Background is not SolidColorBrush bg
                                || input.Foreground is not SolidColorBrush fg)
                            {
                                unset.Add($"{nav.Section}/{input.GetType().Name}");
                                continue;
                            }
                            // Each colour goes through Hex before ContrastRatio. A pair below 4.5
                            // is recorded with its ratio, giving an entry such as
                            // "Journals/TextBox at 3.20:1".
                            if (ContrastRatio(Hex(bg.Color), Hex(fg.Color)) < 4.5)
                                unlegible.Add($"{nav.Section}/{input.GetType().Name} at {ContrastRatio(Hex(bg.Color), Hex(fg.Color)):0.00}:1");
                        }
                    }

                // The floor of ten inputs stops a sweep that reaches almost nothing from passing
                // the two checks after it vacuously.
                Check($"[{theme.Name}] the sweep reached the product's input controls ({checkedInputs} of them)",
                      checkedInputs >= 10, $"{checkedInputs} found");
                // Labels repeat for every input of one type in a section, so Distinct collapses
                // them before the first four are shown.
                Check($"[{theme.Name}] every input control sets BOTH background and foreground", unset.Count == 0,
                      string.Join(", ", unset.Distinct().Take(4)));
                Check($"[{theme.Name}] ...and every one of them clears AA text contrast", unlegible.Count == 0,
                      string.Join(", ", unlegible.Distinct().Take(4)));
            }
        }
        finally
        {
            Surfaces.UseTheme(wasDark ? Dark : Light);
        }
    }

    /// <summary>
    /// A picker's open list is legible: in both themes the list rows have a style
    /// and template of their own, and a row at rest and a row under the pointer
    /// both clear AA text contrast against their own background.
    /// </summary>
    static void PickerListIsLegible()
    {
        // The text's colour on the row's own background clears AA. A brush that is missing, or is
        // not one colour, has no contrast to measure and fails.
        static void PaintsLegibly(string what, Brush? ink, Brush? face)
        {
            // A null brush, or a gradient or other non-solid brush, fails outright with "no solid
            // colour to measure".
            if (ink is not SolidColorBrush fg || face is not SolidColorBrush bg)
            {
                Check($"{what} clears AA text contrast", false, "no solid colour to measure");
                return;
            }
            var ratio = ContrastRatio(Hex(bg.Color), Hex(fg.Color));
            Check($"{what} clears AA text contrast", ratio >= 4.5, $"{ratio:0.00}:1");
        }

        Console.WriteLine();
        Console.WriteLine("Every state a picker's list row can be in, measured (Dana 2026-08-21):");
        bool wasDark = Surfaces.IsDark;
        try
        {
            foreach (var theme in (Palette[])[Light, Dark])
            {
                Surfaces.UseTheme(theme);
                // A lone picker built under the current theme, given two items and a selection so
                // it has rows to style. No rows are realised; everything below is read from
                // ItemContainerStyle and its template.
                var box = Surfaces.Picker(180);
                box.Items.Add("Standard rated");
                box.Items.Add("Zero rated");
                box.SelectedIndex = 0;
                var container = box.ItemContainerStyle;
                Check($"[{theme.Name}] the picker gives its list rows a style of their own",
                      container is not null, "no ItemContainerStyle, so rows fall back to the system's");
                // Without a container style there are no setters or triggers to read, so the rest
                // of this theme's checks are skipped rather than reported.
                if (container is null) continue;

                // The resting row's text colour is the style's Foreground setter, measured against
                // CardBrush as the row's background.
                var rowForeground = SetterValue(container.Setters, Control.ForegroundProperty) as Brush;
                var template = SetterValue(container.Setters, Control.TemplateProperty) as ControlTemplate;
                Check($"[{theme.Name}] a list row is drawn by the product's own template", template is not null,
                      "no template, so the row is the system's rectangle");
                PaintsLegibly($"[{theme.Name}] a list row at rest", rowForeground, Surfaces.CardBrush);

                // The highlight background is read from a trigger inside the template that sets
                // Border.Background. The highlight text colour comes from the style's own
                // triggers, so the two are found in different places.
                var lit = TriggerValue(template?.Triggers, ComboBoxItem.IsHighlightedProperty, Border.BackgroundProperty);
                var litForeground = TriggerValue(container.Triggers, ComboBoxItem.IsHighlightedProperty, Control.ForegroundProperty);
                Check($"[{theme.Name}] the highlight paints the row", lit is not null,
                      "no template trigger for IsHighlighted");
                Check($"[{theme.Name}] ...and moves the text with it", litForeground is not null,
                      "the row changes colour and the text does not, which is the defect");
                // The highlighted pair is measured only when both the template trigger and the
                // style trigger supply solid brushes; otherwise PaintsLegibly fails it.
                PaintsLegibly($"[{theme.Name}] a list row under the pointer", litForeground, lit);
            }
        }
        finally
        {
            Surfaces.UseTheme(wasDark ? Dark : Light);
        }

        // The same measure proves it can fail: a colour against itself is 1:1.
        var same = ContrastRatio(Light.Card, Light.Card);
        Check("control: the measurement still fails when a colour is drawn on itself", same < 4.5,
              $"{same:0.00}:1 — if this passed, a clean result would mean nothing");
    }

    /// <summary>
    /// Returns the value of the first plain Setter for the property, or null when there is none.
    /// Other SetterBase kinds in the collection are ignored.
    /// </summary>
    static object? SetterValue(SetterBaseCollection setters, DependencyProperty property) =>
        setters.OfType<Setter>().FirstOrDefault(s => s.Property == property)?.Value;

    /// <summary>
    /// Looks only at property triggers whose condition is the given property equal to true,
    /// flattens their setters and takes the first that sets the target property. A null collection,
    /// no match, or a first match whose value is not a Brush all give null.
    /// </summary>
    static Brush? TriggerValue(TriggerCollection? triggers, DependencyProperty when, DependencyProperty set) =>
        (triggers?.OfType<Trigger>().Where(t => t.Property == when && Equals(t.Value, true))
                  .SelectMany(t => t.Setters.OfType<Setter>()).FirstOrDefault(s => s.Property == set)?.Value) as Brush;

    /// <summary>
    /// Grids paint their own selection and every cell a user types in reads as
    /// typeable, in both themes, walked over every section's tabs and the review
    /// queue; ink on a selected cell clears AA text contrast.
    /// </summary>
    static void GridsPaintTheirOwnSelection(string dir)
    {
        // One sampled cell, as drawn in the given state: a selected cell paints `selection` and
        // puts its text in `ink`. The cell is the grid's current one; a cell the grid has not
        // drawn, or has not selected, is not measured.
        static void Trace(string where, string state, DataGridColumn column, bool focused, DataGrid grid,
            List<string> unpainted, List<string> system)
        {
            // Forces layout so the cell for the current cell just set is generated before
            // GetCellContent looks for it.
            grid.UpdateLayout();
            if (grid.CurrentItem is not { } item
                || column.GetCellContent(item)?.Parent is not DataGridCell cell || !cell.IsSelected) return;
            string at = $"{where} ({state}{(focused ? ", focused" : "")})";
            // The background must be exactly the Selection token. A non-solid brush counts as
            // unpainted as well.
            if (cell.Background is not SolidColorBrush fill || fill.Color != Surfaces.Selection)
                unpainted.Add(at);
            // Any text colour other than the Ink token, including a non-solid one, goes to the
            // system list.
            if (cell.Foreground is not SolidColorBrush ink || ink.Color != Surfaces.Ink)
                system.Add(at);
        }

        Console.WriteLine();
        Console.WriteLine("Every grid's selection and every typeable cell take their colours from tokens (D-226, F9, N8):");
        bool wasDark = Surfaces.IsDark;
        // The sample book is created outside the try, so the finally block only has to restore the
        // theme.
        var path = SampleBooks.Create(Path.Combine(dir, "grid-paint"));
        try
        {
            using var books = BooksFile.Open(path, "sample");
            var em = books.GetEntities().Single();
            foreach (var theme in (Palette[])[Light, Dark])
            {
                Surfaces.UseTheme(theme);
                var window = new MainWindow(books, em.Id, "sample");
                int grids = 0, typeable = 0;
                var system = new List<string>();
                var unpainted = new List<string>();
                var unboxed = new List<string>();
                // A local function closing over window and the counters, so every view walked adds
                // to the same theme's totals and lists.
                void Measure(string view)
                {
                    if (window.RoutedContent is not { } top) return;
                    foreach (var grid in Descendants<DataGrid>(Measured(top)))
                    {
                        grids++;
                        // Focus is read once per grid, before the loop moves its selection.
                        bool focused = grid.IsKeyboardFocusWithin;
                        // At most three rows are sampled per grid. For example, a grid with seven
                        // items samples rows 0 to 2, and an empty grid samples none.
                        int rows = System.Math.Min(grid.Items.Count, 3);
                        for (int row = 0; row < rows; row++)
                        foreach (var column in grid.Columns)
                        {
                            if (grid.ColumnFromDisplayIndex(column.DisplayIndex) is null) continue;
                            if (grid.Items.Count == 0) grid.SelectedItem = null; else grid.SelectedIndex = row;
                            // Making this row and column the current cell is what lets Trace find
                            // the cell through CurrentItem. CancelEdit leaves the cell in its
                            // normal, non-editing state before the first trace.
                            grid.CurrentCell = new DataGridCellInfo(grid.Items[row], column);
                            grid.CancelEdit();
                            // Each cell is traced with focus off and then with the grid's own
                            // focus state, so a grid that had keyboard focus is checked both ways.
                            Trace($"{view}/grid[{grids}]/{row}/{column.Header}",
                                  "normal", column, false, grid, unpainted, system);
                            Trace($"{view}/grid[{grids}]/{row}/{column.Header}",
                                  "normal", column, focused, grid, unpainted, system);
                            // Only a selected cell in the column bound to Charge.Code is put into
                            // edit mode and traced while editing; the edit is cancelled
                            // afterwards.
                            if (grid.SelectedItem is not null && column.SortMemberPath == "Charge.Code")
                            {
                                grid.BeginEdit();
                                Trace($"{view}/grid[{grids}]/{row}", "editing", column, focused, grid, unpainted, system);
                                grid.CancelEdit();
                            }
                        }
                        // A read-only grid still counts toward grids but contributes no typeable
                        // columns.
                        if (grid.IsReadOnly) continue;
                        foreach (var column in grid.Columns.Where(c => !c.IsReadOnly))
                        {
                            typeable++;
                            // A column's own CellStyle takes precedence over the grid's. With
                            // neither, an empty collection makes the column count as not resting
                            // on Field.
                            var setters = (column.CellStyle ?? grid.CellStyle)?.Setters ?? new SetterBaseCollection();
                            if (SetterValue(setters, Control.BackgroundProperty) is not SolidColorBrush b || b.Color != Surfaces.Field)
                                unboxed.Add($"{view}/{column.Header}");
                        }
                    }
                }
                foreach (var nav in ShellVm.AllSections)
                    foreach (var tab in EachTab(window, nav.Section))
                    {
                        window.RouteTo(nav.Section);
                        Measure(nav.Section.ToString());
                    }
                // The review queue has a route of its own and is measured once after the sections.
                window.RouteToReviewQueue();
                Measure("Review queue");

                // Floors of ten grids and eight typeable columns stop a walk that misses most
                // views from passing the checks after it.
                Check($"[{theme.Name}] the walk reached the product's grids ({grids}) and its typing columns ({typeable})",
                      grids >= 10 && typeable >= 8, $"{grids} grids, {typeable} typeable columns");
                Check($"[{theme.Name}] every grid's cells paint `selection` when selected, focused or not", unpainted.Count == 0,
                      string.Join(", ", unpainted.Distinct().Take(4)));
                Check($"[{theme.Name}] ...and move their text to `ink` with it, not to Windows' highlight text", system.Count == 0,
                      string.Join(", ", system.Distinct().Take(4)));
                Check($"[{theme.Name}] every column a user types in rests on `field`, so it reads as typeable", unboxed.Count == 0,
                      string.Join(", ", unboxed.Distinct().Take(4)));
                // Checks the theme's token pair directly, independent of whether any cell was
                // sampled.
                var legible = ContrastRatio(theme.Selection, theme.Ink);
                Check($"[{theme.Name}] ink on a selected cell clears AA ({legible:0.00}:1)", legible >= 4.5, $"{legible:0.00}:1");
            }
        }
        finally
        {
            Surfaces.UseTheme(wasDark ? Dark : Light);
        }
    }

    /// <summary>
    /// Every closed-set field picks from its list, ranked, and every date opens a
    /// calendar. The ranking is checked on a fixed list, the calendar on a lone
    /// date box, and then the forms are walked so every reference field and every
    /// date field is found and asserted.
    /// </summary>
    static void PickersOnEveryClosedSetField(string dir)
    {
        // Joins the codes with commas so a whole ranking can be compared as one string.
        string Codes(IReadOnlyList<LookupItem> xs) => string.Join(",", xs.Select(x => x.Code));

        Console.WriteLine();
        Console.WriteLine("Closed-set fields pick from their lists, ranked; every date opens a calendar (D-226, N1):");
        var accounts = new List<LookupItem>
        {
            new LookupItem("41", "Income"), new LookupItem("4100", "Rental income"),
            new LookupItem("4110", "Service charge income"), new LookupItem("1100", "Bank current account"),
            new LookupItem("2410", "Accrued rent"), new LookupItem("6100", "Rent expense"),
            new LookupItem("6200", "Repairs")
        };
        // For "41", the exact code 41 comes first, then 4100 and 4110, which begin with it, then
        // 2410, which only contains it. 1100, 6100 and 6200 hold no "41" and are left out.
        var byCode = Codes(LookupFilter.Match(accounts, "41", 12));
        Check("a code typed in full comes first, then the codes it begins, then codes holding it",
              byCode == "41,4100,4110,2410", byCode);
        // For "rent", Rental income and Rent expense begin with it, Accrued rent has it as a later
        // word, and Bank current account holds it only inside current. Repairs and Income are left
        // out.
        var byName = Codes(LookupFilter.Match(accounts, "rent", 12));
        Check("...a name that begins with the word, then a word inside a name, then the text anywhere",
              byName == "4100,6100,2410,1100", byName);
        Check("...and text found nowhere offers nothing", LookupFilter.Match(accounts, "zzz", 12).Count == 0, "");
        Check("a name typed in full resolves to its code", LookupFilter.Exact(accounts, "rental income")?.Code == "4100", "");
        // Adding a second record named Repairs makes the name ambiguous, so Exact must return null
        // rather than pick one.
        var shared = accounts.Append(new LookupItem("6300", "Repairs")).ToList();
        Check("...but a name two records share resolves to neither", LookupFilter.Exact(shared, "Repairs") is null, "");
        // Codes 1000 to 1039 all begin with "1", giving forty matches, so the result must be cut
        // to the limit of 12.
        var many = Enumerable.Range(0, 40).Select(i => new LookupItem($"{1000 + i}", $"Account {i}")).ToList();
        Check("a narrowed list stops at 12", LookupFilter.Match(many, "1", 12).Count == 12, "");

        var dateBox = new TextBox();
        // A date box using day-month-year order is measured and its first button clicked, which
        // should attach a calendar to the text box.
        Descendants<Button>(Measured(Pickers.DateBox(dateBox, () => "dd/MM/yyyy"))).FirstOrDefault()
            ?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Setting SelectedDate stands in for the user picking a day. With no calendar attached the
        // text stays unchanged and the failure shows what was written.
        if (Pickers.CalendarOf(dateBox) is { } calendar) calendar.SelectedDate = new DateTime(2026, 3, 9);
        Check("a day picked on the calendar is written in the user's date order", dateBox.Text == "09/03/2026",
              $"wrote \"{dateBox.Text}\"");

        using var books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "pickers")), "sample");
        var em = books.GetEntities().Single();
        var window = new MainWindow(books, em.Id, "sample");
        // The three orders used to recognise a box already showing a date, whatever order the user
        // has chosen.
        var orders = new[] { "dd/MM/yyyy", "MM/dd/yyyy", "yyyy-MM-dd" };
        var picked = new HashSet<string>();
        var bareRefs = new List<string>();
        var dated = new List<string>();
        var bareDates = new List<string>();

        // Every box on the shown screen: a reference field is noted as reached and must pick from
        // its list; a date field (one with a calendar, or one showing a date in any order a user
        // may choose) must open a calendar.
        void Walk(string where)
        {
            if (window.RoutedContent is not { } top) return;
            foreach (var box in Descendants<TextBox>(Measured(top)))
            {
                // A box with no automation name gets the empty string, so the set lookup and the
                // labels still work.
                string name = AutomationProperties.GetName(box) ?? "";
                if (ReferenceFields.Contains(name))
                {
                    picked.Add(name);
                    if (!Pickers.HasList(box)) bareRefs.Add($"{where}: {name}");
                }
                // A box counts as a date field if it has a calendar or its current text parses in
                // one of the three orders under the invariant culture. A date-looking box without
                // a calendar lands in bareDates.
                if (Pickers.HasCalendar(box) || DateTime.TryParseExact(box.Text, orders,
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                {
                    dated.Add($"{where}: {name}");
                    if (!Pickers.HasCalendar(box)) bareDates.Add($"{where}: {name}");
                }
            }
        }

        bool Unreached(string field) => !picked.Contains(field);

        window.RouteTo(Section.Journals);
        Walk("Journals");
        // The bill form is opened, walked, then closed before the next route.
        window.RouteToNewBill();
        Walk("Bill");
        window.CloseBill();
        window.RouteTo(Section.Leases);
        Walk("Leases");
        // The charge-code form is walked only when the entity has at least one charge code.
        if (books.GetChargeCodes(em.Id).FirstOrDefault() is { } charge)
        {
            window.RouteToChargeCode(charge.Code);
            Walk("Charge code");
        }
        window.RouteTo(Section.MasterData);
        // For each master-data kind, its register is chosen by label prefix and then an "Add a"
        // button is clicked, so the add form's fields are on screen for the walk.
        foreach (var kind in MasterDataVm.Kinds)
        {
            ClickByPrefix(window, MasterRegister.Label(kind));
            ClickByPrefix(window, "Add a");
            Walk($"Master data, {MasterRegister.Label(kind)}");
        }
        window.RouteTo(Section.Reports);
        // Choosing Owner statement as the tile's source puts the pin-a-figure fields on screen.
        Pick(window, "Report the tile comes from", "Owner statement");
        Walk("Reports, pin a figure");
        // The two export routes cover a form asking for a period and one asking for a single date.
        window.RouteToExport("Owner statement");
        Walk("Export, a period");
        window.RouteToExport("Rent roll");
        Walk("Export, a date");

        // Any name in ReferenceFields that no walked box carried is reported as not found.
        var missing = ReferenceFields.Where(Unreached).ToList();
        Check($"the walk reached every reference field ({ReferenceFields.Length})", missing.Count == 0,
              "not found: " + string.Join(", ", missing));
        Check("...and every one of them picks from its list", bareRefs.Count == 0, string.Join("; ", bareRefs.Take(4)));
        // The floor of ten date fields stops a walk that missed most forms from passing the
        // calendar check vacuously.
        Check($"the walk found the date fields on every form ({dated.Count})", dated.Count >= 10, string.Join("; ", dated));
        Check("...and every one of them opens a calendar", bareDates.Count == 0, string.Join("; ", bareDates.Take(4)));
    }
}
