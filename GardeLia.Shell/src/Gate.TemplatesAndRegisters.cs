/*
 * Drives three screen checks in-process against real MainWindow instances and records each outcome
 * through Check. Spreadsheet templates are downloaded and imported through the window's chooser
 * seams, and the journal import is traced into the review queue. The add-new screen of each
 * register is checked for Back, for keeping unsaved work, and for Save returning to the history. A
 * property saved and a form left kept on one set of books are checked not to follow the window
 * into books it opens afterwards. Each screen is read only after pending dispatcher work has run,
 * so each check sees what the window now draws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GardeLia.Kernel;
namespace GardeLia.Shell
{
    internal static partial class Gate
    {

        // The spreadsheet panel goes through the window's own seams, so
        // the gate picks a file and a save location without a dialog opening.
        private static void SpreadsheetTemplatesScreen(string dir)
        {
            // Invoking an empty action at ApplicationIdle priority blocks until the dispatcher has
            // run all higher-priority queued work, such as bindings and layout, so the tree read
            // afterwards reflects the last press.
            void Pump() => System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { },
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Unlike the registers test's helper, this measures only the routed content, not the
            // whole window, so text elsewhere in the window does not satisfy HasText.
            FrameworkElement Shown(MainWindow win)
            {
                Pump();
                // Pump runs first because a press only queues its redraw, and reading straight
                // away would show the screen from before it.
                return Measured(win.RoutedContent);
            }

            // A blank line and a heading group this test's Check lines in the console output.
            System.Console.WriteLine();
            System.Console.WriteLine("Spreadsheet templates on the Windows screens (D-296):");
            // Every file this test writes goes under its own subfolder of the run directory, and
            // CreateDirectory does nothing if the folder already exists.
            string fd = System.IO.Path.Combine(dir, "d296-templates-screen");
            System.IO.Directory.CreateDirectory(fd);

            // The first-run wizard's Opening balances step.
            string? chosen = null;
            // The wizard state is built directly at the Opening step, so no earlier step has to be
            // clicked through to reach it.
            FirstRunVm run = new() { Step = WizardStep.Opening, EntityId = "OPN", NameEn = "Opening Test LLC" };
            // Both choosers stand in for file dialogs: a save goes to the suggested name inside
            // the test folder, and an import reads whatever chosen holds when the button is
            // pressed, so reassigning chosen between presses steers each import and null acts as a
            // cancelled panel.
            MainWindow wizard = new()
            {
                TemplateSaveChooser = name => System.IO.Path.Combine(fd, name),
                SpreadsheetChooser = () => chosen
            };
            wizard.StartWizardWith(run);
            // The && chain short-circuits, so the file and the message are only looked for once
            // the Download template button was found and pressed.
            Check("the Opening balances step offers Download template, and it writes the template where the panel said",
                ClickByText(wizard, "Download template")
                && System.IO.File.Exists(System.IO.Path.Combine(fd, "gardelia-opening-balances-template.xlsx"))
                && HasText(Shown(wizard), "Template saved to"), "");
            // The same name the previous check asserted on, so editing the template here edits the
            // file the window just wrote.
            string opening = System.IO.Path.Combine(fd, "gardelia-opening-balances-template.xlsx");
            // The using block disposes the workbook before the import reads the file, so the
            // window does not meet a file still held open.
            using (ClosedXML.Excel.XLWorkbook book = new(opening))
            {
                // First throws if no used row holds that code in column 1, so the template must
                // list both accounts or the test stops here with an exception rather than a failed
                // check.
                ClosedXML.Excel.IXLWorksheet sheet = book.Worksheet("Opening balances");
                sheet.RowsUsed(ClosedXML.Excel.XLCellsUsedOptions.AllContents)
                    .First(r => r.Cell(1).GetString() == "1100").Cell(3).Value = 1000;
                sheet.RowsUsed(ClosedXML.Excel.XLCellsUsedOptions.AllContents)
                    .First(r => r.Cell(1).GetString() == "2400").Cell(4).Value = 400;
                // Save must run before chosen points at this file, since the import reads what is
                // on disk.
                book.Save();
            }
            // Only now does the import see a workbook, and it is the one holding the two filled
            // amounts.
            chosen = opening;
            // A count of exactly 2 means only the two filled rows became balances. The two amounts
            // (1000 and 400) differ, and the check also expects the step to mention Balancing
            // equity.
            Check("...and Import from spreadsheet puts the balances on the step and says they post with the books",
                ClickByText(wizard, "Import from spreadsheet") && run.Opening.Count == 2
                && HasText(Shown(wizard), "2 opening balances imported from") && HasText(Shown(wizard), "Balancing equity"), "");
            // The file carries an .xlsx name but holds plain text, so the refusal has to come from
            // reading the contents, not from the extension.
            string junk = System.IO.Path.Combine(fd, "junk.xlsx");
            System.IO.File.WriteAllText(junk, "not a workbook");
            chosen = junk;
            // The count still being 2 shows a failed import leaves the balances from the earlier
            // import in place.
            Check("a file that is not the template is refused on the step, and the balances stay",
                ClickByText(wizard, "Import from spreadsheet") && run.Opening.Count == 2
                && HasText(Shown(wizard), "could not be read as a spreadsheet"), "");
            // Null is what the chooser returns for a cancelled panel.
            chosen = null;
            Check("a cancelled panel changes nothing",
                ClickByText(wizard, "Import from spreadsheet") && run.Opening.Count == 2, "");

            // The New journal tab, on the demo books.
            using (BooksFile f = BooksFile.Create(System.IO.Path.Combine(fd, "demo.books"), ScalePass))
            {
                // The demo seed supplies the PCP entity and the accounts named in the journal rows
                // below.
                DemoBooks.SeedDemoBooks(f);
                // The window opens directly on the seeded books for entity PCP with the same two
                // chooser seams as the wizard, and chosen is still null from the cancel check
                // until it is set below.
                MainWindow w = new(f, "PCP", ScalePass, new DateOnly(2025, 6, 30),
                    System.IO.Path.Combine(fd, "settings-never-written.json"))
                {
                    TemplateSaveChooser = name => System.IO.Path.Combine(fd, name),
                    SpreadsheetChooser = () => chosen
                };
                // Routing by section and tab label lands on the journal form without clicking
                // through the navigation.
                w.RouteToTab(Section.Journals, "New journal");
                Check("the New journal tab says a journal of many lines can come from a spreadsheet",
                    HasText(Shown(w), "Many lines? Download the template"), "");
                Check("...and Download template writes the journal template",
                    ClickByText(w, "Download template")
                    && System.IO.File.Exists(System.IO.Path.Combine(fd, "gardelia-journal-template.xlsx"))
                    && HasText(Shown(w), "Template saved to"), "");
                // The journal template is filled in two rows under the header: accounts 1100 and
                // 4100, both with PCP-02 in column 3, and 525 in column 5 on the first and in
                // column 6 on the second.
                string journal = System.IO.Path.Combine(fd, "gardelia-journal-template.xlsx");
                using (ClosedXML.Excel.XLWorkbook book = new(journal))
                {
                    ClosedXML.Excel.IXLWorksheet sheet = book.Worksheet("Journal");
                    sheet.Cell(2, 1).Value = "1100";
                    sheet.Cell(2, 3).Value = "PCP-02";
                    sheet.Cell(2, 5).Value = 525;
                    sheet.Cell(3, 1).Value = "4100";
                    sheet.Cell(3, 3).Value = "PCP-02";
                    sheet.Cell(3, 6).Value = 525;
                    book.Save();
                }
                chosen = journal;
                // The form's number is read before any import so it can be matched against the
                // queued journal and the form that replaces it.
                string firstNo = w.LiveEntry.DocNo;
                // The description is still empty at this point, so this press must be refused, and
                // a pending count of 0 shows nothing reached the queue.
                Check("Import from spreadsheet with no description says to type it first, and files nothing",
                    ClickByText(w, "Import from spreadsheet") && new ReviewQueue(f).PendingCount("PCP") == 0
                    && HasText(Shown(w), "Type the journal's description first"), "");
                // Setting the view model's description directly takes the place of typing it into
                // the form.
                w.LiveEntry.Description = "Cedar Court receipts";
                // SingleOrDefault yields null when nothing is queued and throws when more than one
                // draft is pending. The queued draft must carry the typed description and the
                // form's own number, and the message counts the 2 rows read from the named file.
                Check("...with one, the lines go to the review queue as one journal and the cleared form says so",
                    ClickByText(w, "Import from spreadsheet")
                    && new ReviewQueue(f).Pending("PCP").SingleOrDefault()?.Draft is JournalDraft queued
                    && queued.Description == "Cedar Court receipts" && queued.DocNo == firstNo
                    && HasText(Shown(w), $"Journal {firstNo}, 2 lines from gardelia-journal-template.xlsx, went to the review queue."), "");
                // After a successful import the form is replaced with an empty one whose number
                // differs from the queued journal's. The detail shows the new number if the check
                // fails.
                Check("...under a fresh form numbered past the one waiting",
                    w.LiveEntry is JournalEntryVm fresh && fresh.Description == "" && fresh.DocNo != firstNo,
                    w.LiveEntry?.DocNo ?? "");
                // The month is closed on the books directly through the posting engine while the
                // window stays open, so the form must learn of the closed period from the books
                // rather than from anything it already holds.
                new PostingEngine(f).ClosePeriod("PCP", "2025-05");
                // The pending count is captured because the earlier import left a journal waiting,
                // so the refusal is measured against that count, not zero.
                int waiting = new ReviewQueue(f).PendingCount("PCP");
                // The date is written in the form's own date format with the invariant culture, so
                // the text parses the same way whatever the machine's regional settings. It falls
                // on the last day of the month closed above.
                w.LiveEntry.PostingDateText = new DateOnly(2025, 5, 31).ToString(w.LiveEntry.DateFormat,
                    System.Globalization.CultureInfo.InvariantCulture);
                w.LiveEntry.Description = "Dated in a closed month";
                // The description still being on the form shows a refused import does not clear
                // it. PostError becomes the detail when the check fails.
                Check("a journal dated in a closed month is refused on the form with the month and the fix, and nothing is queued",
                    ClickByText(w, "Import from spreadsheet") && new ReviewQueue(f).PendingCount("PCP") == waiting
                    && HasText(Shown(w), "May 2025 is a closed period")
                    && w.LiveEntry?.Description == "Dated in a closed month",
                    w.LiveEntry?.PostError ?? "");
            }
        }

        // The registers split into a history screen and an add-new
        // screen, the add's Back naming its destination, and the unsaved note
        // saying where the unsaved thing is kept and how to open it.
        private static void RegistersSplit(string dir)
        {
            // Console heading for this test's group of checks.
            System.Console.WriteLine();
            System.Console.WriteLine("Registers split into a history screen and an add-new screen, each with Back, on Windows (D-297):");

            // The window laid out as it stands once the work a press queued has run, so what is
            // read is what it now draws.
            FrameworkElement Shown(MainWindow m)
            {
                // This helper settles and measures the whole window, so button lists and text
                // checks below cover everything it draws, not only the routed content.
                Settle();
                // Measuring the window itself rather than its routed content means controls
                // outside the routed area also count toward the checks.
                return Measured(m);
            }
            // The label of every button the window draws, as a person reads it.
            System.Collections.Generic.List<string> Buttons(MainWindow m)
                => VisualAll<System.Windows.Controls.Primitives.ButtonBase>(Shown(m)).Select(b => LabelOf(b) ?? "").ToList();
            // For a failed check: what the screen offers, which says which screen is open.
            string OpenGroups(MainWindow m) => "offered: " + string.Join(" | ", Buttons(m).Where(l => l.Length > 0));
            // Presses the enabled button with this label, then lets the window redraw.
            void ClickNamed(MainWindow m, string label)
            {
                // The return value of ClickByText is dropped, so a missing button shows up only
                // through the check that follows.
                ClickByText(m, label);
                // The redraw is forced here so the next helper call reads the screen the press
                // leads to.
                Shown(m);
            }
            // The text box with this accessible name, or null when the screen has none.
            TextBox? BoxContaining(MainWindow m, string label)
                => VisualAll<TextBox>(Shown(m)).FirstOrDefault(b => AutomationProperties.GetName(b) == label);
            // Types into that box, replacing what it held.
            void Fill(MainWindow m, string label, string text)
            {
                // When no box carries that name nothing is typed, and the later checks on the
                // box's text fail rather than this call throwing.
                if (BoxContaining(m, label) is { } box) box.Text = text;
                // A settle after typing lets anything bound to the text update before the next
                // read.
                Shown(m);
            }
            // The button with this accessible name, such as a row's "Edit 1300".
            Button? Visual(MainWindow m, string name)
                => VisualAll<Button>(Shown(m)).FirstOrDefault(b => AutomationProperties.GetName(b) == name);
            // Presses a button found on the screen and lets the window settle.
            void ClickElement(Button b) => Fire(b);

            // This test's own folder, so its books file and settings path stay apart from the
            // other tests' files.
            string fd = System.IO.Path.Combine(dir, "d297-register-split");
            System.IO.Directory.CreateDirectory(fd);
            using (BooksFile f = BooksFile.Create(System.IO.Path.Combine(fd, "demo.books"), ScalePass))
            {
                DemoBooks.SeedDemoBooks(f);
                var w = new MainWindow(f, "PCP", ScalePass, new DateOnly(2025, 6, 30),
                    System.IO.Path.Combine(fd, "settings-never-written.json"));

                // Every register kind: history on one screen, its add on its
                // own.
                foreach (MasterKind kind in MasterDataVm.Kinds)
                {
                    // The add label and the Back label both come from the view model for each
                    // kind, so the checks follow whatever wording that view model gives.
                    string label = MasterEntryVm.AddLabel(kind), back = MasterEntryVm.BackTo(kind);
                    // Opening a start step for the MasterData section with a kind lands on that
                    // kind's register history.
                    w.OpenStartStep(new StartStep("", "", Section.MasterData, "", null, kind));
                    // On the history, the add and the download are offered and the add screen's
                    // Back is not.
                    Check($"[{kind}] Master data opens on its history, with {label} and Download template",
                        Buttons(w).Contains(label) && Buttons(w).Contains("Download template") && !Buttons(w).Contains(back),
                        OpenGroups(w));
                    ClickNamed(w, label);
                    // Any button starting with this register's label followed by " (" is a
                    // register-picker button, and all of them must be gone for the add screen to
                    // count as shown alone.
                    Check($"[{kind}] ...{label} opens the add screen alone: {back} and Save offered, the list's own actions gone",
                        Buttons(w).Contains(back) && Buttons(w).Contains("Save")
                        && !Buttons(w).Contains("Download template") && !Buttons(w).Contains(label)
                        && !Buttons(w).Any(c => c.StartsWith(MasterRegister.Label(kind) + " (", StringComparison.Ordinal)),
                        OpenGroups(w));
                    ClickNamed(w, back);
                    // With nothing typed, Back must leave no Not saved note, so an empty form is
                    // discarded rather than kept.
                    Check($"[{kind}] ...{back} with nothing typed returns to the history, and nothing is kept",
                        Buttons(w).Contains(label) && !Buttons(w).Contains(back) && !HasText(w, "Not saved:"),
                        OpenGroups(w));
                }

                // The Property form: typed, Back away, and the note says it is
                // kept; the add opens the kept form; Save returns to the
                // history screen.
                MasterKind prop = MasterKind.Property;
                // The add and Back labels for the Property kind are read once and reused for each
                // press below.
                string adding = MasterEntryVm.AddLabel(prop), backTo = MasterEntryVm.BackTo(prop);
                var cols = MasterCsv.Columns(prop);
                // The example value for the first column becomes the new property's code, which is
                // what the row's Edit button is later named after.
                string first = ExampleFor(prop, cols[0]);
                w.OpenStartStep(new StartStep("", "", Section.MasterData, "", null, prop));
                ClickNamed(w, adding);
                // Only the first column is typed, so the kept form holds one known value to look
                // for when it is reopened.
                Fill(w, cols[0].Header, first);
                ClickNamed(w, backTo);
                // The note must name the add button's own label as the way back into the kept
                // form.
                Check("[Property] typed on and left by Back: the history is back and says the form is kept, not saved, and how to open it",
                    Buttons(w).Contains(adding)
                    && HasText(w, "Not saved: your new property is kept as you left it. " + adding + " opens it again."),
                    "");
                ClickNamed(w, adding);
                // The detail reports the box's text, or says no field was found, so a failure
                // tells an empty box apart from a missing one.
                Check("[Property] ..." + adding + " opens it again holding what was typed",
                    BoxContaining(w, cols[0].Header)?.Text == first, BoxContaining(w, cols[0].Header)?.Text ?? "(no field)");
                // The property count before saving, so the check can require exactly one more
                // afterwards.
                int before = f.GetProperties("PCP").Count;
                // FillForm reports how many columns it filled, and the check below requires all of
                // them to be filled before Save is pressed.
                int filled = FillForm(w, cols, prop);
                ClickNamed(w, "Save");
                // Edit followed by the code must appear as a row button on the history, and the
                // books must hold one more property. The detail lists every Edit button name so a
                // wrong code is visible.
                Check("[Property] ...Save on the add screen returns to the history, with the new property on it and in the books",
                    filled == cols.Count && Buttons(w).Contains(adding) && Visual(w, "Edit " + first) is not null
                    && f.GetProperties("PCP").Count == before + 1 && !HasText(w, "Not saved:"),
                    $"{filled} of {cols.Count} filled; {f.GetProperties("PCP").Count} vs {before}; code {first}; names {string.Join(",", VisualAll<Button>(w).Select(b => AutomationProperties.GetName(b)).Where(n => n.StartsWith("Edit")))}");

                // The account: its history edit, and its changes kept where
                // Back leaves them while the books keep the old name.
                w.OpenStartStep(new StartStep("", "", Section.MasterData, "", null, MasterKind.Account));
                // First throws if the demo books lack account 1300, so this section relies on the
                // seed having it.
                Account account = f.GetAccounts("PCP").First(a => a.Code == "1300");
                var editRow = Visual(w, "Edit " + account.Code);
                // A missing row button skips the press instead of throwing, and the check below
                // then fails on the name box.
                if (editRow is not null) ClickElement(editRow);
                Fill(w, "Name", "Petty cash, front desk");
                ClickNamed(w, MasterEntryVm.BackTo(MasterKind.Account));
                // The note is read before Edit is pressed again, because opening the form replaces
                // the history screen that shows it.
                bool kept = HasText(w, "Not saved: your changes to account " + account.Code + " are kept as you left them.");
                var again = Visual(w, "Edit " + account.Code);
                if (again is not null) ClickElement(again);
                // The books are read again, and the account still carrying its original English
                // name shows the kept edit was never saved.
                Check("[Account] an edit changed and left by Back is kept: the history says so, Edit on that row opens the change, and the books keep the old name",
                    kept && BoxContaining(w, "Name")?.Text == "Petty cash, front desk"
                    && f.GetAccounts("PCP").First(a => a.Code == account.Code).NameEn == account.NameEn, "");
                // Leaving the account form by Back again takes the window off the master data
                // screen before it is routed to the Properties section.
                ClickNamed(w, MasterEntryVm.BackTo(MasterKind.Account));

                // A register one level down: the Properties section's assets.
                w.RouteToTab(Section.Properties, "Assets and intangibles");
                // The register counts as shown only if some DataGrid on screen holds at least one
                // asset row, which the demo seed is expected to supply.
                Check("Assets and intangibles opens on its register, with Add an asset",
                    Buttons(w).Contains("Add an asset") && VisualAll<DataGrid>(w).Any(g => g.Items.OfType<AssetRowVm>().Any()),
                    OpenGroups(w));
                ClickNamed(w, "Add an asset");
                string assetsSide = "...Add an asset opens its form alone on the tab: Back to properties offered, the register and its buttons gone";
                // The asset form must stand alone while the Properties section still has the same
                // tab chosen, so the register was replaced inside the tab rather than the tab
                // being changed.
                Check(assetsSide,
                    Buttons(w).Contains("Back to properties") && Buttons(w).Contains("Save and propose")
                    && !Buttons(w).Contains("Add an asset") && !Buttons(w).Contains("Dispose of an asset")
                    && !VisualAll<DataGrid>(w).Any(g => g.Items.OfType<AssetRowVm>().Any())
                    && w.ChosenTab(Section.Properties) == "Assets and intangibles", OpenGroups(w));
                Fill(w, "Property", "PCP-01");
                // The cost is typed with a group separator, as a person would type it.
                Fill(w, "Cost", "4,800");
                ClickNamed(w, "Back to properties");
                // The expected note text is built by RegisterEntryVm.KeptNote from the add label,
                // so the test follows that helper's wording.
                bool assetKept = HasText(w, RegisterEntryVm.KeptNote("Add an asset"))
                    && Buttons(w).Contains("Add an asset");
                ClickNamed(w, "Add an asset");
                // The pattern accepts the cost either as typed or with two decimals, since the
                // form may reformat the amount once it is left. The detail shows what the box
                // actually holds.
                Check("...typed on and left by Back: the register says the form is kept, and Add an asset opens it holding what was typed",
                    assetKept && BoxContaining(w, "Cost")?.Text is "4,800" or "4,800.00"
                    && BoxContaining(w, "Property")?.Text == "PCP-01", BoxContaining(w, "Cost")?.Text ?? "(no field)");
                // These fields complete the kept form so that Save and propose has a full asset to
                // save.
                Fill(w, "Brought into use", "2025-06-01");
                Fill(w, "Useful life in months", "48");
                Fill(w, "Description", "Reception desk");
                ClickNamed(w, "Save and propose");
                // The new asset is found on the register by its description, and no Not saved note
                // remains after the save.
                Check("...Save returns to the register, and the new asset is on it",
                    Buttons(w).Contains("Add an asset")
                    && VisualAll<DataGrid>(w).Any(g => g.Items.OfType<AssetRowVm>().Any(r => r.Description == "Reception desk"))
                    && !HasText(w, "Not saved:"), OpenGroups(w));

                // A back of the same kind, in the same section.
                w.RouteToTab(Section.Properties, "Prepayments");
                ClickNamed(w, "Add a prepayment");
                // The result of each step is carried in a bool so that a single check covers the
                // whole round trip to the form and back.
                bool preSide = Buttons(w).Contains("Back to properties")
                    && !Buttons(w).Contains("Add a prepayment");
                ClickNamed(w, "Back to properties");
                // Back with nothing typed must return to the same tab with no note, matching the
                // untouched-form case for the master data registers.
                bool preRestored = preSide && Buttons(w).Contains("Add a prepayment") && !HasText(w, "Not saved:")
                    && w.ChosenTab(Section.Properties) == "Prepayments";
                Check("Prepayments: Add a prepayment opens alone with its Back, and Back with nothing typed returns to the register keeping nothing", preRestored, OpenGroups(w));

                // Owners: rent collected for an owner.
                w.RouteToTab(Section.Properties, "Owners");
                ClickNamed(w, "Rent collected for an owner");
                // The Owners tab's Pay an owner button disappearing shows the form replaced the
                // register.
                bool ownerSide = Buttons(w).Contains("Back to properties") && !Buttons(w).Contains("Pay an owner");
                ClickNamed(w, "Back to properties");
                // Back must return to the Owners tab in particular, not just to the Properties
                // section.
                Check("Owners: Rent collected for an owner opens alone with its Back, and Back returns to the Owners tab",
                    ownerSide && Buttons(w).Contains("Pay an owner")
                    && w.ChosenTab(Section.Properties) == "Owners", OpenGroups(w));

                // Advances on account: the Sales side. Back with nothing typed
                // returns to the register, keeping nothing.
                w.RouteToTab(Section.Sales, "Advances on account");
                ClickNamed(w, "Record an advance");
                // The advances register must be gone while the form is shown: no DataGrid may hold
                // an advance row.
                bool advSide = Buttons(w).Contains("Back to sales")
                    && !Buttons(w).Contains("Record an advance")
                    && !VisualAll<DataGrid>(w).Any(g => g.Items.OfType<AdvanceRowVm>().Any());
                ClickNamed(w, "Back to sales");
                // Back to sales must bring back the add button with the same Sales tab still
                // chosen.
                Check("Advances on account: Record an advance opens alone with its Back, and Back to sales returns to the advances register",
                    advSide && Buttons(w).Contains("Record an advance")
                    && w.ChosenTab(Section.Sales) == "Advances on account", OpenGroups(w));

                // Charge codes, in the Leases section: a list with its own add
                // form.
                w.RouteToTab(Section.Leases, "Charge codes");
                // As with assets, the list is recognised by a DataGrid holding charge-code rows.
                Check("Charge codes opens on its list, with Add a charge code",
                    Buttons(w).Contains("Add a charge code")
                    && VisualAll<DataGrid>(w).Any(g => g.Items.OfType<ChargeCodeRowVm>().Any()), OpenGroups(w));
                ClickNamed(w, "Add a charge code");
                string chSide = "...Add a charge code opens the form alone: Back to charge codes offered, the list and Edit the selected code gone";
                // Save this code present and the list's row-edit button absent mark the form as
                // shown alone.
                Check(chSide,
                    Buttons(w).Contains("Back to charge codes") && Buttons(w).Contains("Save this code")
                    && !Buttons(w).Contains("Edit the selected code")
                    && !VisualAll<DataGrid>(w).Any(g => g.Items.OfType<ChargeCodeRowVm>().Any()), OpenGroups(w));
                // The code is made unique to this test so the later lookup by code cannot match a
                // seeded charge code.
                Fill(w, "Code", "parking-d297");
                Fill(w, "Charge", "Parking fee");
                ClickNamed(w, "Back to charge codes");
                // The note is read before the add is pressed again, since the form then replaces
                // the list that shows it.
                bool cdRestored = HasText(w, "Not saved: your new charge code is kept as you left it. Add a charge code opens it again.");
                ClickNamed(w, "Add a charge code");
                Check("...typed on and left by Back: the list says the code is kept, and Add a charge code opens it holding what was typed",
                    cdRestored && BoxContaining(w, "Code")?.Text == "parking-d297"
                    && BoxContaining(w, "Charge")?.Text == "Parking fee", "");
                // Posts to the account a non-rent charge code already uses.
                string cashSide = f.GetChargeCodes("PCP").Where(c => !c.IsRent).Select(c => c.AccountCode).First();
                Fill(w, "Posts to", cashSide);
                // The Arabic name field is filled with the value given here before saving.
                Fill(w, "Arabic name", "رسوم المواقف");
                ClickNamed(w, "Save this code");
                // The code must exist in the books and as a list row. The detail gathers up to
                // eight on-screen texts mentioning a code or an account, so the message from a
                // refused save appears in the output.
                Check("...Save this code returns to the list, and the new code is on it",
                    Buttons(w).Contains("Add a charge code") && f.GetChargeCode("PCP", "parking-d297") is not null
                    && VisualAll<DataGrid>(w).Any(g => g.Items.OfType<ChargeCodeRowVm>().Any(r => r.Code == "parking-d297")),
                    string.Join(" / ", VisualAll<TextBlock>(w).Select(t => t.Text).Where(t =>
                        t.Contains("code", StringComparison.OrdinalIgnoreCase)
                        || t.Contains("account", StringComparison.OrdinalIgnoreCase)).Take(8)));

                // Journals: the two-tab model already satisfies the convention.
                w.RouteToTab(Section.Journals, "New journal");
                // Text set on the live entry before leaving the tab, to see whether switching tabs
                // keeps it.
                w.LiveEntry.Description = "Typed, then away to the posted list";
                w.RouteToTab(Section.Journals, "Posted journals, most recent first");
                // Import from spreadsheet being absent shows the posted list, not the form, is
                // what is drawn.
                bool arrived = !Buttons(w).Contains("Import from spreadsheet");
                w.RouteToTab(Section.Journals, "New journal");
                // Back on New journal, the same description and the Clear button show the same
                // form came back rather than a new one.
                Check("Journals is two tabs already: away to Posted journals and back, New journal keeps what was typed",
                    arrived && w.LiveEntry?.Description == "Typed, then away to the posted list" && Buttons(w).Contains("Clear"), OpenGroups(w));
                Check("...and New journal still offers Download template and Import from spreadsheet (D-296)",
                    Buttons(w).Contains("Download template") && Buttons(w).Contains("Import from spreadsheet"), OpenGroups(w));
            }
        }

        // Master data after the books are switched: nothing read from the books left behind
        // follows the window into the ones it opens (MainWindow.Adopt), neither a record only the
        // other books hold nor a form kept there unsaved.
        private static void MasterDataAfterSwitch(string dir)
        {
            // Console heading for the book-switch checks.
            System.Console.WriteLine();
            System.Console.WriteLine("Master data after switching books shows the books now open, and nothing kept from the others:");
            string fd = System.IO.Path.Combine(dir, "master-after-switch");
            // This test writes into its own subfolder, apart from the other tests' files.
            System.IO.Directory.CreateDirectory(fd);
            // The books switched to: the sample, seeded from the same demo as the first books.
            string other = SampleBooks.Create(System.IO.Path.Combine(fd, "other"));
            // The first books are made and seeded fresh, as in the other tests.
            using (BooksFile f = BooksFile.Create(System.IO.Path.Combine(fd, "demo.books"), ScalePass))
            {
                DemoBooks.SeedDemoBooks(f);
                // The seeded property IDs are captured in ordinal order before anything is added,
                // matching the order Listed returns, so the two lists can be compared with
                // SequenceEqual.
                var seeded = f.GetProperties("PCP").Select(p => p.Id).Order(StringComparer.Ordinal).ToList();
                // The window starts on the first books and is switched away from them partway
                // through this test.
                var w = new MainWindow(f, "PCP", ScalePass, new DateOnly(2025, 6, 30),
                    System.IO.Path.Combine(fd, "settings-never-written.json"));

                // Read again on every call: each route, press or switch redraws the routed content.
                FrameworkElement Page() => Measured(w.RoutedContent);
                // The records the register on screen lists, by its rows' Edit buttons.
                System.Collections.Generic.List<string> Listed() => VisualAll<Button>(Page())
                    .Select(b => AutomationProperties.GetName(b) ?? "")
                    .Where(n => n.StartsWith("Edit ", StringComparison.Ordinal)).Select(n => n["Edit ".Length..])
                    .Order(StringComparer.Ordinal).ToList();

                // On the first books: a property saved through the form, and another left typed
                // and unsaved.
                MasterKind prop = MasterKind.Property;
                // The Property register's columns drive both the form filling and the name of the
                // first field.
                var cols = MasterCsv.Columns(prop);
                string code = ExampleFor(prop, cols[0]);
                // The new-entry form is opened and saved through the window's own methods rather
                // than its buttons, so the saved property does not rely on a press succeeding.
                w.RouteToNewMasterEntry(prop);
                int filled = FillForm(w, cols, prop);
                w.SaveMasterEntryNow();
                // A second add form is opened by its button so it can be typed on and left
                // unsaved.
                ClickByText(w, MasterEntryVm.AddLabel(prop));
                // If the first field's box is absent nothing is typed, and the control check then
                // fails on the missing Not saved note.
                if (NamedTextBox(Page(), cols[0].Header) is { } typed) typed.Text = "KEPT-ON-FIRST";
                // Leaving by Back keeps the typed form, which is the kept state the later checks
                // expect not to carry over.
                ClickByText(w, MasterEntryVm.BackTo(prop));
                // This control proves both the saved property and the kept form exist on the first
                // books, so their absence after the switch comes from the switch and not from
                // setup.
                Check("control: on the first books the new property is saved and listed, and the typed form is kept with its note",
                    filled == cols.Count && f.GetProperties("PCP").Any(p => p.Id == code) && Listed().Contains(code)
                    && HasText(Page(), "Not saved:"), string.Join(", ", Listed()));

                // OpenBooksFile reports whether the other books opened, and the rest of the test
                // only means something if it did.
                Check("the window opens the other books", w.OpenBooksFile(other, SampleBooks.Passphrase), "");
                w.RouteTo(Section.MasterData);
                // After the switch the register shown must be Account, whatever register was open
                // on the first books. The detail names the register that is live.
                Check("...and Master data opens on its first register, not on the one the other books were left at",
                    w.LiveMasterKind == MasterKind.Account, $"{w.LiveMasterKind}");
                // The Property register is chosen by its picker button, whose label starts with
                // the register label followed by " (".
                ClickByPrefix(w, MasterRegister.Label(prop) + " (");
                // The list must equal the IDs read from the first books before the save, which
                // holds only if the other books carry the same seeded properties, and must not
                // include the code saved on the first books.
                Check("the Property register lists the books now open, not the property saved in the others",
                    Listed().SequenceEqual(seeded) && !Listed().Contains(code), string.Join(", ", Listed()));
                // The && order matters: the note is checked on the register before Add is pressed,
                // and only then is the first field required to exist and be empty.
                Check("...and says nothing of the form kept in the others: no note, and the add opens blank",
                    !HasText(Page(), "Not saved:") && ClickByText(w, MasterEntryVm.AddLabel(prop))
                    && NamedTextBox(Page(), cols[0].Header) is { Text: "" },
                    NamedTextBox(Page(), cols[0].Header)?.Text ?? "(no field)");

                // The books now open are let go the way a person lets go of them, so the file is
                // not left locked behind the run.
                ClickByPrefix(w, "Open another");
                // Closing the books through the window lets go of the other books' file before the
                // using block disposes the first books.
                ClickByText(w, "Close books");
            }
        }
    }
}
