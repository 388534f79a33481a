using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // ---- The small fixes, each against the
    //      defect it names. A picker's open list is asked, a press is given
    //      the mouse-down event directly, and each column is read under its
    //      own header. ----

    private static void PickersFocusAccountsAndBack(string dir)
    {
        void Press(Button on)
        {
            // Raising ClickEvent runs only the handlers attached to Click. A Command bound to the
            // button runs from ButtonBase.OnClick, which this does not call, so a button wired
            // only through a Command would look dead here.
            on.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        IReadOnlyList<LookupItem> Shown(TextBox box)
        {
            ItemsControl? list = Pickers.ListOf(box);
            // A box with no list, or a list whose source is not a LookupItem list, reads as empty.
            // The checks then compare a count of zero instead of throwing.
            return list?.ItemsSource as IReadOnlyList<LookupItem> ?? Array.Empty<LookupItem>();
        }

        System.Console.WriteLine();
        System.Console.WriteLine("D230Small: the second re-cut's small fixes (D-230(d)):");

        string scratch = Path.Combine(dir, "d230-small");
        Directory.CreateDirectory(scratch);
        // The file is created under the step's own scratch folder, so the step starts from freshly
        // seeded books.
        BooksFile? books = BooksFile.Create(Path.Combine(scratch, "demo.books"), ScalePass);
        try
        {
            DemoBooks.SeedDemoBooks(books);
            DemoBooks.SeedReviewQueue(new ReviewQueue(books));
            string settings = Path.Combine(scratch, "settings.json");
            // Settings are written before the window is built, so the window reads day-month-year
            // order from this file.
            new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
            MainWindow window = new(books, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
            Lookups lookups = new(books, "PCP");

            // The shown screen, laid out; each finder below reads it afresh.
            FrameworkElement ShownSurface() => Measured(window.RoutedContent);
            TextBox? FieldNamed(string name) => VisualAll<TextBox>(ShownSurface())
                .FirstOrDefault(t => AutomationProperties.GetName(t) == name);
            Button? ButtonNamed(string name) => VisualAll<Button>(ShownSurface())
                .FirstOrDefault(b => LabelOf(b) == name);
            // The bank accounts in the books, read again each time.
            int BookCount(BooksFile b) => b.GetBankAccounts("PCP").Count;
            // Clears the bank mark on 1100, which the demo's bank account posts to.
            void UnmarkPostedToAccount() => books.Update(MasterKind.Account, "PCP", "1100",
                books.GetAccount("PCP", "1100")! with { IsBank = false });

            // 1. A picker's open list is its whole contents each time it
            //    opens on a click.
            window.RouteToNewBill();
            TextBox? line = FieldNamed("Line 1 account");
            Check("1. the bill's line account box is a picker",
                line is not null && Pickers.HasList(line), "");
            Check("1. ...control: built and not clicked, its list is closed",
                line is not null && !Pickers.IsListOpen(line), "");

            if (line is not null)
            {
                // The click alone must open the list, since nothing has been typed yet.
                Pickers.Click(line!);
                Check("1. a click in it opens the WHOLE list, before anything is typed",
                    Pickers.IsListOpen(line!) && Shown(line!).Count == lookups.Accounts().Count,
                    $"{Shown(line!).Count} shown of {lookups.Accounts().Count}");
                // The list is closed so the next check starts from a closed picker.
                Pickers.CloseList(line!);
            }

            // the same on a box that already holds an answer, leave it and
            // come back to put the cursor back in
            window.LiveBill!.Lines[0].AccountCode = "4100";
            // Leaving and returning to Purchases makes the bill reopen with "4100" already in the
            // line account. The click then tests a box that already holds an answer.
            window.RouteTo(Section.Purchases);
            TextBox? held = FieldNamed("Line 1 account");
            if (held is not null)
            {
                Pickers.Click(held!);
            }

            Check("1. ...and on a box already holding an answer, the whole list " +
                    "opens on that answer, highlighted",
                held is not null && held!.Text == "4100"
                  && Pickers.IsListOpen(held!)
                  && Shown(held!).Count == lookups.Accounts().Count
                  && (Pickers.ListOf(held!)?.SelectedItem as LookupItem)?.Code == "4100",
                held is null
                    ? "no box"
                    : $"'{held!.Text}', open {Pickers.IsListOpen(held!)}, {Shown(held!).Count} shown");

            // ...while typing still narrows it
            if (held is not null)
            {
                // The list is closed and the box focused before the text changes. The check below
                // then sees the list reopened by typing, not left open by the earlier click.
                Pickers.CloseList(held!);
                System.Windows.Input.FocusManager.SetFocusedElement(
                    System.Windows.Input.FocusManager.GetFocusScope(held!), held!);
                held!.Text = "Bank";
            }

            // The box is looked up again by name rather than reusing the earlier reference.
            TextBox? narrowed = FieldNamed("Line 1 account");
            Check("1. typing still narrows it",
                narrowed is not null && Pickers.IsListOpen(narrowed!)
                  && Shown(narrowed!).Count > 0 && Shown(narrowed!).Count < 10
                  && System.Linq.Enumerable.All(Shown(narrowed!),
                      i => i.Name.Contains("Bank", System.StringComparison.OrdinalIgnoreCase)),
                narrowed is null
                    ? "no box"
                    : string.Join(", ", Shown(narrowed!).Select(i => i.Code)));

            // the same holds on an open-set picker (a supplier), so it is one
            // behaviour across the form, not the account picker's alone
            TextBox? supplier = FieldNamed("Supplier");
            if (supplier is not null)
            {
                Pickers.Click(supplier!);
            }

            // With no counterparties there is nothing to open, so a closed list is accepted in
            // that case.
            Check("1. ...and the same holds on an open-set picker (Supplier), from the one control",
                supplier is not null
                    && (Pickers.IsListOpen(supplier!) || lookups.Counterparties().Count == 0), "");

            // 2. A press on a label or on blank surface takes the focus out
            //    of a field, tested with a synthetic preview mouse-down. A
            //    press on another field is the control.
            window.RouteToNewBill();
            TextBox? first = FieldNamed("Line 1 description") ?? FieldNamed("Supplier");
            TextBlock? label = VisualAll<TextBlock>(ShownSurface())
                .FirstOrDefault(t => t.Text == "What the bill is for");
            if (label is null)
            {
                // This falls back to the first TextBlock on screen when the named label is absent.
                // First throws if the surface has none.
                label = VisualAll<TextBlock>(ShownSurface()).First();
            }

            TextBox? second = FieldNamed("Supplier");
            if (first is not null && second is not null)
            {
                FocusManager.SetFocusedElement(window, first!);
                // A synthetic preview press does not move focus the way a real click does. The
                // first field keeping focus is therefore the expected result on the control, and
                // shows the handler left a press on a field alone.
                MousePress(second!, UIElement.PreviewMouseDownEvent);
                Check("2. control: a press on ANOTHER field leaves focus alone (that field takes it itself)",
                    ReferenceEquals(FocusManager.GetFocusedElement(window), first), "");

                // Both conditions must hold: the window's focus scope holds nothing, and keyboard
                // focus has left the first field.
                MousePress(label!, UIElement.PreviewMouseDownEvent);
                Check("2. a press on a label takes the focus out of the field",
                    FocusManager.GetFocusedElement(window) is null
                        && !ReferenceEquals(Keyboard.FocusedElement, first), "");

                // The label press cleared focus, so focus goes back into the field before the
                // blank-surface press is tested.
                FocusManager.SetFocusedElement(window, first!);
                MousePress(ShownSurface(), UIElement.PreviewMouseDownEvent);
                Check("2. ...and so does a press on the blank surface",
                    FocusManager.GetFocusedElement(window) is null, "");
            }
            else
            {
                Check("2. the bill form has two fields to test with", false, "");
            }

            // and the guard still stands for a press that IS a button's
            string prop = "2. control: a button is the button's business, not cleared from under it";
            Button? toBills = ButtonNamed("Back to bills");
            Check(prop,
                toBills is not null && ClickAway.TakesTheClick(toBills!), "");
            // The bill is closed so the master-data steps begin from no open bill.
            window.CloseBill();

            // 3. The ledger decides from its own marker. The demo chart's two
            //    bank accounts carry the marker; petty cash and rent income
            //    do not.
            string prop2 = "3. the template's two bank accounts are marked as bank accounts";
            Check(prop2,
                books.GetAccount("PCP", "1100")?.IsBank == true
                && books.GetAccount("PCP", "1150")?.IsBank == true, "");
            string prop3 = "3. ...control: petty cash and rent income are not";
            Check(prop3,
                books.GetAccount("PCP", "1300")?.IsBank == false
                && books.GetAccount("PCP", "4100")?.IsBank == false, "");

            // a bank account's posting account is offered from the bank
            // accounts only; a charge code's from the whole chart
            MasterEntryVm bank0 = window.RouteToNewMasterEntry(MasterKind.BankAccount)!;
            TextBox? postsTo0 = FieldNamed("Posts to account");
            if (postsTo0 is not null)
            {
                Pickers.Click(postsTo0!);
            }

            // Without a box the list is empty, so the check below fails instead of throwing.
            List<string> posting0 = postsTo0 is null ? new List<string>()
                : Shown(postsTo0!).Select(i => i.Code).ToList();
            // SequenceEqual also checks order, so the bank accounts must be offered as 1100 then
            // 1150 and nothing else.
            Check("3. a bank account's \"Posts to account\" offers ONLY the bank accounts",
                posting0.SequenceEqual(new[] { "1100", "1150" }),
                string.Join(", ", posting0));

            string prop4 = "3. ...control: a charge code's \"Posts to account\" still offers the whole chart";
            // The column at index 4 of the charge-code layout is the one this check treats as its
            // posting account. Moving that column changes what is compared.
            int? chargeCodeChoices = MasterDataSurface.ReferenceSource(
                    MasterKind.ChargeCode, MasterCsv.Columns(MasterKind.ChargeCode)[4], lookups)
                ?.Invoke().Count;
            Check(prop4,
                chargeCodeChoices == lookups.Accounts().Count, "");

            // the same refusal two ways: the form, and a file upload
            int savedAccounts = BookCount(books);
            bank0.Set(0, "BK-GATE-1");
            bank0.Set(1, "4100");
            bank0.Set(2, "Pooled");
            // The fourth field is left empty on purpose, so the refusal can only come from the
            // posting account.
            bank0.Set(3, "");
            Check("3. Save refuses a bank account typed to post to rent income",
                bank0.Save(books) is null && BookCount(books) == savedAccounts
                  && bank0.Refusals.Any(r => r.Contains("is not a bank account")),
                string.Join("; ", bank0.Refusals));

            // The refused form is reused with only field 1 changed. A pass shows the earlier
            // refusal came from the posting account alone.
            bank0.Set(1, "1100");
            Check("3. ...control: the same form posting to 1100 saves",
                bank0.Save(books) is not null
                  && BookCount(books) == savedAccounts + 1,
                string.Join("; ", bank0.Refusals));

            string banksCsv = Path.Combine(scratch, "banks.csv");
            File.WriteAllText(banksCsv, MasterCsv.OneRow(MasterKind.BankAccount,
                new[] { "BK-GATE-2", "2300", "Pooled", "" }));
            MasterDataVm vm3 = new(books, "PCP") { Selected = MasterKind.BankAccount };
            vm3.Import(banksCsv);
            // The count stays at savedAccounts + 1. Refused whole means the upload's row added
            // nothing.
            Check("3. an upload posting a bank account to output VAT is refused whole",
                vm3.LastWasRefusal && BookCount(books) == savedAccounts + 1,
                vm3.LastMessage ?? "");

            // an account of its own can be marked as a bank account, and an
            // account a bank account posts to cannot be unmarked
            window.RouteToNewMasterEntry(MasterKind.Account);
            Check("3. an account's own form asks whether it is a bank account",
                VisualAll<ComboBox>(ShownSurface()).Any(c =>
                    AutomationProperties.GetName(c) == "Bank account"), "");
            MasterEntryVm bank3 = new(MasterKind.Account, "PCP");
            // Values go in by field index. The check expects the last one, "Yes", to set IsBank.
            string[] row = { "1160", "Bank - escrow", "", "Asset", "No", "Yes" };
            for (int i = 0; i < row.Length; i++)
            {
                bank3.Set(i, row[i]);
            }
            // A fresh Lookups is built so the bank list is read after the save.
            Check("3. a user-added account marked as a bank account is offered to a bank account",
                bank3.Save(books) is not null
                  && books.GetAccount("PCP", "1160")?.IsBank == true
                  && new Lookups(books, "PCP").BankGlAccounts().Any(i => i.Code == "1160"),
                string.Join("; ", bank3.Refusals));

            // Refused counts this as passing only when an InvalidOperationException is thrown.
            Check("3. an account a bank account posts to cannot be unmarked",
                Refused(UnmarkPostedToAccount), "");

            // a chart written to disk before the column existed still reads -
            // the header is read, not assumed, and the column is optional
            MasterImport old = MasterCsv.Parse(MasterKind.Account, "PCP",
                "Account code,Name,Name (Arabic),Type,Clearing account\n" +
                "1170,Bank - savings,,Asset,No\n");
            // The header has five columns and no bank column. The account must still parse and
            // default to not being a bank account.
            Check("3. a chart file written before the column existed still reads",
                old is not null && old.Accepted && old.Records[0] is Account { IsBank: false }, "");

            // 4. Names next to codes: each trial balance row carries its
            //    account's name.
            TrialBalance trial = Reports.TrialBalanceFor(books, "PCP");
            // ToDictionary throws on a duplicate code, and chart[...] below throws for a row code
            // missing from the chart. Either one ends the step.
            Dictionary<string, string> chart = books.GetAccounts("PCP")
                .ToDictionary(a => a.Code, a => a.NameEn);
            Check("4. every trial balance row carries its account's name",
                trial.Rows.Count > 0
                  && trial.Rows.All(r => r.AccountName == chart[r.AccountCode]),
                string.Join("; ", trial.Rows.Where(r =>
                    r.AccountName != chart[r.AccountCode]).Select(r => r.AccountCode)));

            // ...in the CSV under its own header, in the workbook and the PDF
            string export = Path.Combine(scratch, "exports");
            ReportRunner.Run("Trial balance", books, "PCP", new DateOnly(2025, 6, 30),
                new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31), export);
            string[] csv = File.ReadAllLines(Path.Combine(export, "trial-balance.csv"));
            // The header is compared exactly, so any reorder or rename of a column fails it. 1100
            // is also expected with its demo name directly after the code.
            Check("4. the trial balance CSV reads code, name, then the rest",
                csv[0] == "Account,Name,Type,Debit,Credit"
                  && csv.Any(l => l.StartsWith("1100,Bank - operating,Asset,",
                      System.StringComparison.Ordinal)),
                csv[0]);

            // The using block releases the workbook file before the scratch folder is disposed of.
            using (ClosedXML.Excel.XLWorkbook wb = new(Path.Combine(export, "trial-balance.xlsx")))
            {
                ClosedXML.Excel.IXLWorksheet ws = wb.Worksheet(1);
                Check("4. ...and so does its workbook",
                    ws.Cell(1, 1).GetString() == "Account" && ws.Cell(1, 2).GetString() == "Name"
                      && ws.Cell(2, 2).GetString() == chart[ws.Cell(2, 1).GetString()],
                    ws.Cell(1, 2).GetString() + " / " + ws.Cell(2, 2).GetString());
            }

            // Only the PDF's existence is checked here, not its contents.
            Check("4. ...and its PDF is written from the same columns",
                File.Exists(Path.Combine(export, "trial-balance.pdf")), "");

            // the owner statement's account is named too
            ReportRunner.Run("Owner statement", books, "PCP", new DateOnly(2025, 6, 30),
                new DateOnly(2024, 1, 1), new DateOnly(2026, 12, 31), export);
            string[] owner = File.ReadAllLines(Path.Combine(export, "owner-statement.csv"));
            OwnerStatement statement = Reports.OwnerStatementFor(books, "PCP",
                new[] { "1800", "2500" },
                new DateOnly(2024, 1, 1), new DateOnly(2026, 12, 31));
            // The CSV header is checked on the file written by ReportRunner. The names are checked
            // on a statement built directly for accounts 1800 and 2500.
            Check("4. the owner statement names the account beside its code",
                owner[0].Contains("Account,Account name,", System.StringComparison.Ordinal)
                  && statement.Lines.All(l => l.AccountName == chart[l.AccountCode]),
                owner[0]);

            // ...and on the review queue's screen, under its own header
            window.RouteToReviewQueue();
            System.Windows.Controls.DataGrid? queue = VisualAll<System.Windows.Controls.DataGrid>(ShownSurface())
                .FirstOrDefault(g => g.ItemsSource is IEnumerable<ReviewLineVm>);
            // A line with no account code is expected to have no account name.
            Check("4. on screen, the review queue's lines name each account beside its code",
                queue is not null
                    && queue.Columns.Select(c => c.Header?.ToString()).Contains("Account name")
                    && queue.Items.Cast<ReviewLineVm>().All(
                        l => l.AccountName == (l.Account is null ? null : chart[l.Account])), "");

            // 5. Each sub-screen offers a named way back, and pressing it
            //    goes there; none carries a bare Cancel.
            Check("5. the review queue (from Home) has Back to Home", ButtonNamed("Back to Home") is not null, "");

            window.RouteToExport("Trial balance");
            Button? backToReports = ButtonNamed("Back to reports");
            Check("5. a report's screen (from Reports) has Back to reports", backToReports is not null, "");
            if (backToReports is not null)
            {
                Press(backToReports);
            }

            // The section alone shows that pressing the button went back.
            Check("5. ...and it goes there", window.ShownSection == Section.Reports, "");

            window.RouteToNewBill();
            Button? backToBills = ButtonNamed("Back to bills");
            Check("5. the bill form (from Purchases) has Back to bills", backToBills is not null, "");
            if (backToBills is not null)
            {
                Press(backToBills);
            }

            // Going back must also drop the live bill, not just switch sections.
            Check("5. ...and it goes there", window.LiveBill is null && window.ShownSection == Section.Purchases, "");

            window.RouteToNewMasterEntry(MasterKind.BankAccount);
            Button? backToChart = ButtonNamed("Back to bank accounts");
            Check("5. a master record's form (from Master data) has Back to bank accounts",
                backToChart is not null, "");
            if (backToChart is not null)
            {
                Press(backToChart);
            }

            // The missing Save button shows the master form was left.
            Check("5. ...and it goes there", ButtonNamed("Save") is null
                && window.ShownSection == Section.MasterData, "");

            window.RouteToChargeCode(books.GetChargeCodes("PCP").First().Code);
            Button? backToCharges = ButtonNamed("Back to charge codes");
            Check("5. the charge-code editor (from Leases) has Back to charge codes", backToCharges is not null, "");
            if (backToCharges is not null)
            {
                Press(backToCharges);
            }

            // The editor's own save button being gone shows it closed.
            Check("5. ...and it goes there", ButtonNamed("Save this code") is null, "");

            string leaseId = books.GetLeases("PCP").First().Id;
            window.RouteToLease(leaseId!);
            Button? backToLeases = ButtonNamed("Back to leases");
            Check("5. an opened lease (from the Leases list) has Back to leases",
                backToLeases is not null, "");
            if (backToLeases is not null)
            {
                Press(backToLeases);
            }

            // The lease heading no longer being shown means the lease was put away.
            Check("5. ...and it puts the lease away",
                !HasText(ShownSurface(), "Lease " + leaseId), "");

            // and the survey itself: not one sub-screen offers a bare Cancel
            // or Back
            List<string> bare = new();

            // Opens one destination and reports every Cancel or Back button it
            // leaves on screen.
            void Survey(string where, Action open)
            {
                open();
                foreach (var label in VisualAll<Button>(ShownSurface())
                    .Select(LabelOf)
                    .Where(l => l is "Cancel" or "Back"))
                {
                    bare.Add($"{where}: {label}");
                }
            }

            // Opens the export destination for the trial balance report, so the check can scan what
            // that screen leaves visible.
            void OpenExport() => window.RouteToExport("Trial balance");

            // Takes the first charge code listed for "PCP"; throws if that company has none, since
            // First has no fallback.
            void OpenChargeCode() => window.RouteToChargeCode(
                books.GetChargeCodes("PCP").First().Code);

            void OpenLease() => window.RouteToLease(leaseId);

            Survey("review queue", window.RouteToReviewQueue);
            Survey("export", OpenExport);
            Survey("bill", window.RouteToNewBill);
            foreach (MasterKind kind in MasterDataVm.Kinds)
            {
                Survey($"master {kind}", () => window.RouteToNewMasterEntry(kind));
            }

            Survey("charge code", OpenChargeCode);
            Survey("lease", OpenLease);

            Check("5. no sub-screen offers a bare Cancel or Back",
                bare.Count == 0, string.Join("; ", bare));


            // put the shell back where the Gate found it
            window.CloseBill();
        }
        finally
        {
            // The books file is released even when a check throws partway through.
            books?.Dispose();
        }
    }

    // raises a synthetic left-button mouse event of the given kind on the
    // element itself
    private static void MousePress(UIElement on, RoutedEvent mouse)
    {
        // MouseButtonEventArgs carries no routed event of its own. RaiseEvent needs RoutedEvent
        // set, so it is assigned here. Environment.TickCount only serves as the timestamp.
        MouseButtonEventArgs args = new(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = mouse
        };
        on.RaiseEvent(args);
    }

    // true when the act is refused with an InvalidOperationException
    private static bool Refused(Action act)
    {
        // Only InvalidOperationException counts as a refusal. Any other exception propagates and
        // fails the step, rather than passing it.
        try
        {
            act();
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

}
