using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>Self-checking: drives the product through its interface alone and checks what it leaves
/// behind.</summary>
internal static partial class Gate
{
    /// <summary>Self-checking and run only under the gate: the first-run wizard's Properties and Opening
    /// steps, driven as a user would, by typing into the boxes and pressing their buttons. The wizard
    /// then ends by creating the books, and the checks afterwards read the file. A second walk through
    /// the same steps that adds nothing is the control.</summary>
    private static void WizardStepsCanBeAnswered(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine(
            "The wizard's Properties and Opening steps can be ANSWERED, by typing and clicking:");

        // Each call builds a fresh view model, and the same password is read from it later to open
        // the file. The password must stay in step with what the wizard uses to create the books.
        FirstRunVm Answered(WizardStep at) => new()
        {
            Step = at,
            EntityId = "HRW",
            NameEn = "Harbour Row Holdings LLC",
            Password = "goodpass1",
            PasswordConfirm = "goodpass1",
        };

        string rows = Path.Combine(dir, "wizard-rows");
        Directory.CreateDirectory(rows);
        string target = Path.Combine(rows, "Harbour Row.books");
        FirstRunVm vm = Answered(WizardStep.Properties);
        // DestinationChooser is replaced so that Create writes to a known path instead of asking
        // the user where to save.
        MainWindow w = new() { DestinationChooser = _ => target };
        w.StartWizardWith(vm);

        // THE PROPERTIES STEP, DRIVEN. The fields are found by their labels.
        Check("the Properties step draws a box for the property code",
            TypeInto(w, "Property code", "MARINA"), "");
        Check("...and a box for its name", TypeInto(w, "Property name", "Marina Vista Tower"), "");
        Check("...and a picker for the emirate, so it is chosen rather than spelled",
            Pick(w, "Emirate", "Dubai"), "");
        Check("...and a picker for the use class", Pick(w, "Use", "Commercial"), "");
        Check("Add property is a real button on the step", ClickByText(w, "Add property"), "");
        // A refused addition KEEPS THE TEXT WRITTEN, so the user corrects it rather than retyping the
        // line. A second property with the same code is refused, and so is a blank code.
        Check("...and pressing it puts the row on the step", vm.Properties.Count == 1, $"{vm.Properties.Count} rows");
        // Lower case on purpose: the duplicate check must ignore case, so "marina" clashes with
        // "MARINA".
        TypeInto(w, "Property code", "marina");
        TypeInto(w, "Property name", "A second building");
        ClickByText(w, "Add property");
        Check("a second property with the same code is refused, case and all",
            vm.Properties.Count == 1 && vm.ValidationError != null, vm.ValidationError ?? "no message");
        Check("...and the refusal does NOT wipe what was typed, which would make the user retype it",
            vm.DraftPropertyName == "A second building", $"draft name '{vm.DraftPropertyName}'");
        // An empty code is typed while the draft name is still filled. Only the missing code can
        // be the cause of the refusal.
        TypeInto(w, "Property code", "");
        ClickByText(w, "Add property");
        Check("a property with no code is refused",
            vm.Properties.Count == 1 && vm.ValidationError != null, "");
        TypeInto(w, "Property code", "TEMP");
        TypeInto(w, "Property name", "Added by mistake");
        ClickByText(w, "Add property");
        Check("a second, different property adds", vm.Properties.Count == 2, $"{vm.Properties.Count} rows");
        // The list row's Remove, found the way a screen reader finds it: by the NAME that says WHICH row
        // it takes off.
        Check("each row's Remove is NAMED for the row it takes off, not just labelled Remove",
            ClickByAccessibleName(w, "Remove TEMP"), "");
        Check("...and it removes THAT row",
            vm.Properties.Count == 1 && vm.Properties[0].Id == "MARINA",
            string.Join(", ", vm.Properties.Select(p => p.Id)));

        // THE OPENING STEP, DRIVEN.
        Check("the step advances to Opening balances",
            ClickByText(w, "Continue") && vm.Step == WizardStep.Opening, "");
        Check("the Opening step draws a picker of accounts", Pick(w, "Account", "1100 · "), "");
        Check("...and a debit-or-credit picker", Pick(w, "Debit or credit", "Debit"), "");
        Check("...and a box for the amount", TypeInto(w, "Amount", "250000"), "");
        Check("Add opening balance is a real button", ClickByText(w, "Add opening balance"), "");
        Check("...and the line is on the step", vm.Opening.Count == 1, $"{vm.Opening.Count} lines");
        Pick(w, "Account", "1100 · ");
        TypeInto(w, "Amount", "not a number");
        ClickByText(w, "Add opening balance");
        Check("an amount that is not a number is refused rather than read as zero",
            vm.Opening.Count == 1 && vm.ValidationError != null, vm.ValidationError ?? "no message");
        // This reads the option list itself, not the drawn picker. No prefix Pick could then reach
        // that account.
        Check("the account picker does not offer opening balance equity at all",
            !FirstRunVm.OpeningAccountOptions.Any(o => o.StartsWith("3900", StringComparison.Ordinal)), "");
        // The amount box still holds "not a number" from the refused line. Continue must treat
        // that unadded text as pending and hold the step.
        Check("Continue over an opening balance typed but not added is refused, naming the button (D13)",
            ClickByText(w, "Continue") && vm.Step == WizardStep.Opening
            && vm.ValidationError is { } held && held.Contains("Add opening balance"), vm.ValidationError ?? "no message");
        // The box is cleared so that the next Continue has nothing pending and is allowed to
        // advance.
        TypeInto(w, "Amount", "");
        Check("the step advances to Security",
            ClickByText(w, "Continue") && vm.Step == WizardStep.Security, "");

        // THE WIZARD ENDS BY CREATING THE BOOKS: everything below is read off the FILE.
        Check("Create my books is pressed", ClickByText(w, "Create my books"), "");
        Check("...and the file is where the user said", File.Exists(target), target);
        // The product's own route onward closes the file this wizard just made.
        Check("the product's own route closes the file it just made",
            ClickByPrefix(w, "Open another") && ClickByText(w, "Close books"), "");
        {
            using BooksFile made = BooksFile.Open(target, Answered(WizardStep.Properties).Password);
            IReadOnlyList<Property> on = made.GetProperties(vm.EntityId);
            Check("THE PROPERTY TYPED INTO THE WIZARD IS IN THE BOOKS ON DISK",
                on.Count == 1 && on[0].Id == "MARINA",
                $"{on.Count}: {string.Join(", ", on.Select(p => p.Id))}");
            Check("...with the name and use class that were chosen, not defaults",
                on.Count == 1 && on[0].Name == "Marina Vista Tower" && on[0].UseClass == 'C',
                on.Count == 1 ? $"{on[0].Name} / {on[0].UseClass}" : "no property");
            Check("...and the removed one is NOT", on.All(p => p.Id != "TEMP"), "");
            List<PostedLine> lines = made.GetAllPostedLines().Where(l => l.AccountCode == "1100").ToList();
            // Fils.FromMajor converts the typed 250000 into the stored unit, so the comparison is
            // unit for unit.
            Check("THE OPENING BALANCE TYPED INTO THE WIZARD IS POSTED",
                lines.Count == 1 && lines[0].Debit == Fils.FromMajor(250000m),
                lines.Count == 1 ? lines[0].Debit.ToString() : $"{lines.Count} lines on {"1100"}");
        }
        // This is the control run. It uses the same answers but presses no Add, so any property or
        // line found afterwards would have come from the wizard itself, not from the typing above.
        string quiet = Path.Combine(rows, "Nothing Added.books");
        vm = Answered(WizardStep.Properties);
        w = new MainWindow { DestinationChooser = _ => quiet };
        w.StartWizardWith(vm);
        ClickByText(w, "Continue");
        ClickByText(w, "Continue");
        ClickByText(w, "Create my books");
        ClickByPrefix(w, "Open another");
        ClickByText(w, "Close books");
        {
            using BooksFile nothing = BooksFile.Open(quiet, Answered(WizardStep.Properties).Password);
            Check("control: walking the same two steps WITHOUT pressing Add leaves no property",
                nothing.GetProperties(vm.EntityId).Count == 0,
                $"{nothing.GetProperties(vm.EntityId).Count} properties");
            Check("control: ...and no opening balance", nothing.GetAllPostedLines().Count == 0,
                $"{nothing.GetAllPostedLines().Count} journal lines");
        }
    }

    /// <summary>Presses the list row's REAL Remove, found by the accessible name that says WHICH row it
    /// takes off (the same way a screen reader finds it). Matching its label instead would pass while
    /// the control read nothing but "Remove", so the NAME is the thing under test.</summary>
    private static bool ClickByAccessibleName(MainWindow window, string name)
    {
        FrameworkElement? root = window.RoutedContent;
        if (root == null) return false;
        List<System.Windows.Controls.Primitives.ButtonBase> buttons = [];
        CollectButtons(Measured(root), buttons);
        // The match is on the accessible name, not the drawn label. Several rows can each draw
        // "Remove", so only the name tells them apart, and only the first enabled match is
        // pressed.
        var button = buttons.FirstOrDefault(b => b.IsEnabled && NameOf(b) == name);
        if (button == null) return false;
        // Raising ClickEvent directly runs the button's Click handlers and its command just as a
        // press would. It bypasses hit-testing, so the IsEnabled filter above is what keeps a
        // disabled button from being pressed.
        button.RaiseEvent(new System.Windows.RoutedEventArgs(
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        return true;
    }

    /// <summary>Sets the single box on a wizard step found by its accessible name, so a gate checks the
    /// same screen a user uses.</summary>
    private static bool TypeInto(MainWindow window, string label, string text)
    {
        FrameworkElement? root = window.RoutedContent;
        if (root == null) return false;
        var box = Descendants<System.Windows.Controls.TextBox>(Measured(root))
            .FirstOrDefault(b => System.Windows.Automation.AutomationProperties.GetName(b) == label);
        if (box == null) return false;
        box.Text = text;
        return true;
    }

    /// <summary>Makes a wizard step's ONE combo box hold the item whose text STARTS WITH the given
    /// prefix, exactly as choosing it in the open list would (SelectionChanged fires, which is the
    /// route the emirate and the use class take onto the view model).</summary>
    private static bool Pick(MainWindow window, string label, string valuePrefix)
    {
        FrameworkElement? root = window.RoutedContent;
        if (root == null) return false;
        var combo = Descendants<System.Windows.Controls.ComboBox>(Measured(root))
            .FirstOrDefault(b => System.Windows.Automation.AutomationProperties.GetName(b) == label);
        if (combo == null) return false;
        // The match is a case-insensitive prefix on each item's ToString. The first item that fits
        // wins, so "1100 · " picks the account whose text begins with that code, whatever follows
        // the dot.
        int at = combo.Items.Cast<object>().ToList()
            .FindIndex(o => (o?.ToString() ?? "").StartsWith(valuePrefix, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return false;
        // Setting SelectedIndex raises SelectionChanged, the same route a choice from the open
        // list takes. Setting the bound property directly would skip the handler under test.
        combo.SelectedIndex = at;
        return true;
    }

    /// <summary>Fills the currently built master-file form ENTIRELY THROUGH ITS CONTROLS, exactly as a
    /// user does: each column's TextBox is found among the form's descendants and given its
    /// <see cref="ExampleFor"/> value; a picker is set to the item matching that value, or to its first
    /// item when none matches. Returns how many controls were filled, so the caller can refuse to answer
    /// a form that drew none. Columns with neither control are left alone.</summary>
    private static int FillForm(MainWindow window, IReadOnlyList<MasterColumn> columns, MasterKind kind)
    {
        FrameworkElement? root = window.RoutedContent;
        if (root == null) return 0;
        FrameworkElement form = Measured(root);
        int filled = 0;
        foreach (MasterColumn column in columns)
        {
            string example = ExampleFor(kind, column);
            var box = Descendants<System.Windows.Controls.TextBox>(form)
                .FirstOrDefault(b => System.Windows.Automation.AutomationProperties.GetName(b) == column.Header);
            // A column drawn as a box is never also looked up as a picker. The box wins when both
            // carry the same name.
            if (box != null) { box.Text = example; filled++; continue; }
            var combo = Descendants<System.Windows.Controls.ComboBox>(form)
                .FirstOrDefault(b => System.Windows.Automation.AutomationProperties.GetName(b) == column.Header);
            if (combo == null) continue;
            int at = combo.Items.Cast<object>().ToList()
                .FindIndex(o => string.Equals(o?.ToString(), example, StringComparison.OrdinalIgnoreCase));
            // If no item equals the example, the picker falls back to its first item, so a picker
            // is always counted as filled. An empty picker gets index 0 all the same.
            combo.SelectedIndex = at >= 0 ? at : 0;
            filled++;
        }
        return filled;
    }

    /// <summary>Self-checking and run only under the gate: the Buy and Restore controls on About. Buy
    /// opens the shop in the browser rather than the app connecting anywhere, a wrong licence key is
    /// refused and leaves the free tier as it was, and the drawn states once bought and while a store
    /// call is under way are checked on the About surface itself.</summary>
    private static void LicenceCanBeBought(string dir)
    {
        // The labels of the product's own controls on the routed screen, in visual-tree order.
        static List<string> CollectControlLabels(MainWindow window)
        {
            List<System.Windows.Controls.Primitives.ButtonBase> buttons = [];
            if (window.RoutedContent is { } page) CollectButtons(Measured(page), buttons);
            return buttons.Select(LabelOf).ToList();
        }

        // The About screen's words as drawn, one line each, read afresh after every press.
        static string AboutMetaColumn(MainWindow window)
            => window.RoutedContent is { } page
                ? string.Join("\n", VisualAll<System.Windows.Controls.TextBlock>(Measured(page)).Select(t => t.Text))
                : "";

        System.Console.WriteLine();
        System.Console.WriteLine("The licence is bought and restored from About (C8, D-212):");

        string bookDir = Path.Combine(dir, "licence");
        string book = SampleBooks.Create(bookDir);
        using BooksFile file = BooksFile.Open(book, "sample");
        Entity entity = file.GetEntities().Single();

        var shellWindow = new MainWindow(file, entity.Id, "sample", null,
            Path.Combine(bookDir, "settings-never-written.json"));
        // OpenUrl is swapped for a recorder after this, so no browser starts. The check reads the
        // captured list instead.
        shellWindow.OpenDirectDoor(Path.Combine(bookDir, "door"));
        List<string> opened = [];
        shellWindow.OpenUrl = url => { opened.Add(url); return true; };
        shellWindow.RouteTo(Section.About);

        List<string> controls = CollectControlLabels(shellWindow);
        FrameworkElement? about = shellWindow.RoutedContent;
        bool keyBox = about != null && Descendants<System.Windows.Controls.TextBox>(Measured(about))
            .Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Licence key");
        Check("About offers Buy at licence-shop.example while the lease limit stands, and the licence-key box in Restore's place",
            controls.Contains("Buy a licence at licence-shop.example")
                && controls.Contains("Unlock")
                && keyBox
                && !controls.Contains("Restore purchase")
                && AboutMetaColumn(shellWindow).Contains("Free tier (1 entity, 5 active leases)"),
            string.Join(", ", controls));
        Check("pressing Buy opens licence-shop.example in the browser and says so; the app itself makes no connection",
            ClickByText(shellWindow, "Buy a licence at licence-shop.example")
                && opened.SequenceEqual(new[] { "https://licence-shop.example/" })
                && AboutMetaColumn(shellWindow).Contains(DirectLicence.Words.Opened("licence-shop.example"))
                && AboutMetaColumn(shellWindow).Contains(
                    "Opens licence-shop.example in your browser. GardeLia itself makes no connection."),
            string.Join(", ", opened));
        Check("...and leaves the free tier as it was",
            AboutMetaColumn(shellWindow).Contains("Free tier"), "");

        Check("a wrong key in the key box is refused, and the free tier stays as it was",
            TypeInto(shellWindow, "Licence key", "hbk1.not-a-real-key.at-all")
                && ClickByText(shellWindow, "Unlock")
                && AboutMetaColumn(shellWindow).Contains(
                    "That key does not open GardeLia on this computer. Copy the whole key from your licence page and paste it again.")
                && AboutMetaColumn(shellWindow).Contains("Free tier (1 entity, 5 active leases)"), "");

        // Once bought, drawn straight from the About surface.
        AboutVm drawState = new() { Entitlement = new EntitlementView(
            new HashSet<string> { "caps.remove" }, EntitlementSource.Live),
        // Empty handlers are given, presumably so that the buttons are drawn. The busy check below
        // then expects exactly two buttons.
            OnBuy = () => { },
            OnRestore = () => { } };
        List<System.Windows.Controls.Primitives.ButtonBase> boughtButtons = [];
        CollectButtons(Measured(AppSurfaces.About(drawState, new HomeVm(), null, null, null)), boughtButtons);
        Check("once bought, Buy is gone and Restore stays",
            boughtButtons.All(b => !LabelOf(b).StartsWith("Buy", StringComparison.Ordinal))
                && boughtButtons.Any(b => LabelOf(b) == "Restore purchase"),
            string.Join(", ", boughtButtons.Select(LabelOf)));

        // While a store call is under way, drawn the same way.
        AboutVm drawStart = new()
        {
            OnBuy = () => { },
            OnRestore = () => { },
            LicenceBusy = true,
            Price = "USD 269.00",
        };
        List<System.Windows.Controls.Primitives.ButtonBase> startButtons = [];
        CollectButtons(Measured(AppSurfaces.About(drawStart,
            new HomeVm(), null, null, null)), startButtons);
        // Count == 2 pins the busy surface to Buy and Restore only. Any other product button drawn
        // would fail it.
        Check("while a store call is under way neither button can be pressed again, and Buy shows the "
            + "store's price",
            startButtons.Count == 2 && startButtons.All(b => !b.IsEnabled)
                && startButtons.Any(b => LabelOf(b) == "Buy GardeLia Real Estate · USD 269.00"),
            string.Join(", ", startButtons.Select(LabelOf)));

        shellWindow.Close();
    }

    /// <summary>Presses the single control whose drawn label is <paramref name="text"/>, exactly as a
    /// user presses it, and reports whether it was found. Enabled controls only: a disabled control is
    /// drawn but not live, and pressing it would not be driving the surface the way a user can.</summary>
    private static bool ClickByText(MainWindow window, string text)
        => Click(window, t => t == text);

    /// <summary>Presses the single control whose drawn label STARTS WITH <paramref name="prefix"/>,
    /// for labels whose full text varies.</summary>
    private static bool ClickByPrefix(MainWindow window, string prefix)
        => Click(window, t => t.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Only the first enabled control whose label matches is pressed, in visual-tree order. False
    /// means nothing enabled matched, or no surface is routed.
    /// </summary>
    private static bool Click(MainWindow window, Func<string, bool> matches)
    {
        FrameworkElement? root = window.RoutedContent;
        if (root == null) return false;
        List<System.Windows.Controls.Primitives.ButtonBase> buttons = [];
        CollectButtons(Measured(root), buttons);
        var button = buttons.FirstOrDefault(b => b.IsEnabled && matches(LabelOf(b)));
        if (button == null) return false;
        button.RaiseEvent(new System.Windows.RoutedEventArgs(
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        return true;
    }

    /// <summary>The label a control draws: the text of its TextBlock content, or its accessible name
    /// when its content is not a TextBlock.</summary>
    private static string LabelOf(System.Windows.Controls.Primitives.ButtonBase b)
        => b.Content is System.Windows.Controls.TextBlock tb
            ? tb.Text
            : System.Windows.Automation.AutomationProperties.GetName(b);

    /// <summary>Collects every product ButtonBase under <paramref name="root"/> in visual-tree order,
    /// walking the whole tree.</summary>
    private static void CollectButtons(DependencyObject root, List<System.Windows.Controls.Primitives.ButtonBase> into)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // Only controls that Surfaces.IsProductControl accepts are kept. The walk still goes
            // into every child, so product buttons inside rejected ones are found.
            if (child is System.Windows.Controls.Primitives.ButtonBase b
                && Surfaces.IsProductControl(b))
                into.Add(b);
            CollectButtons(child, into);
        }
    }

    /// <summary>Self-checking and run only under the gate: THIS PRODUCT'S OWN MONEY MOVEMENT. A
    /// statement is imported into the sample book and reconciled against its open sales invoices: one
    /// receipt matches, one lands in suspense and the money-out line is shown. A statement whose
    /// balances do not tie is refused; the imported statement is kept in the books file, so it is still
    /// there in a fresh window; re-importing the same file is refused; and removing the statement takes
    /// it out of the books, after which it can be imported again.</summary>
    private static void BankingReconciles(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("Banking imports a statement and reconciles it:");

        string bookDir = Path.Combine(dir, "banking");
        string book = SampleBooks.Create(bookDir);
        using BooksFile file = BooksFile.Open(book, "sample");
        Entity entity = file.GetEntities().Single();
        var w = new MainWindow(file, entity.Id, "sample");
        w.RouteTo(Section.Banking);
        FrameworkElement? none = w.RoutedContent;
        // Measured is applied first, before the tree is searched for text.
        Check("with no statement, Banking says so rather than showing an empty grid",
            none != null && HasText(Measured(none), "No bank statement imported"), "");
        Check("...and offers the import that is the only way forward",
            none != null && HasText(none, "Import a bank statement"), "");

        List<OpenItem> openInvoices = Subledger.OpenItems(file, entity.Id, SubledgerKind.Receivable, "1200")
            .Where(i => i.IsOpen).ToList();
        Check($"the sample book has open receivables to reconcile against ({openInvoices.Count})",
            openInvoices.Count > 0, "");
        // The checks below need a receivable to match. With none, the rest cannot mean anything,
        // so the run stops after the failed check above.
        if (openInvoices.Count == 0) return;
        OpenItem invoice = openInvoices[0];
        string statement = Path.Combine(bookDir, "statement.sta");
        // The statement is built from the first open invoice, so one receipt can match it exactly.
        // The outcome counts checked below (1 matched, 1 unmatched, 1 money-out, 3 rows) depend on
        // what Mt940 writes.
        File.WriteAllText(statement, Mt940(invoice));

        // The import is told which bank account the statement belongs to. The same code is reused
        // below so that the duplicate check compares like with like.
        Check("the statement imports", w.LoadStatement(statement, "BK-POOL-1"), w.ImportProblem ?? "");
        w.RouteTo(Section.Banking);
        // The banking history is cleared after routing, so that the state read next is the freshly
        // imported one.
        w.HistoryOf(HistoryTab.Banking)?.Clear();

        ReconciliationVm? after = w.BankingState;
        if (after == null)
        {
            Check("the Banking surface built a view model from the import", false, "");
            return;
        }

        Check($"the receipt matching an open invoice is MATCHED ({after.MatchedCount})",
            after.MatchedCount == 1, $"{after.MatchedCount}");
        Check($"the receipt matching nothing is UNMATCHED and lands in suspense ({after.SuspenseText})",
            after.UnmatchedCount == 1 && after.SuspenseText.Length > 0, $"{after.UnmatchedCount}");
        Check($"the money-out line is SHOWN, not silently dropped ({after.NotConsideredCount})",
            after.NotConsideredCount == 1, $"{after.NotConsideredCount}");
        Check("every line on the statement appears on the screen", after.Rows.Count == 3, $"{after.Rows.Count} of 3");

        // The rows keep the statement's own order, and the matched invoice is named on its row.
        var dates = after.Rows.Select(r => r.Date).ToList();
        // Dates are compared as strings with ordinal order. This holds only while Date is written
        // in a sortable form with the year first.
        Check($"the lines are in date order, as the statement is ({string.Join(", ", dates)})",
            dates.SequenceEqual(dates.OrderBy(d => d, StringComparer.Ordinal)), string.Join(", ", dates));
        // First, not FirstOrDefault: the matched-count check above already requires exactly one
        // matched row. If that check failed, this line throws.
        ReconRowVm done = after.Rows.First(r => r.IsMatched);
        Check($"the match names the invoice it matched ({done.MatchedTo})",
            done.MatchedTo.Contains(invoice.DocNo, StringComparison.Ordinal), done.MatchedTo);
        Check($"and its reason is one the matcher actually has ({done.MatchReason})",
            done.MatchReason.Contains("exact amount", StringComparison.OrdinalIgnoreCase), done.MatchReason);

        // A statement whose opening balance and lines do not reach its closing balance.
        string untying = Path.Combine(bookDir, "untying.sta");
        // The opening balance of 1000,00 plus one credit of 500,00 comes to 1500,00, but the
        // closing balance says 9999,00. The import must refuse it because the totals do not tie.
        File.WriteAllText(untying,
            ":20:BAD001\r\n:25:1234567890\r\n:28C:1/1\r\n:60F:C250101AED1000,00\r\n"
            + ":61:250102C500,00NTRF//R1\r\n:86:PAYMENT\r\n:62F:C250102AED9999,00\r\n");
        Check("a statement whose balances do not tie is refused by the import, with a reason",
            !w.LoadStatement(untying, "BK-POOL-1") && w.ImportProblem != null,
            w.ImportProblem ?? "it was accepted");

        // The statement is kept in the books file: a fresh window over the same file restores it.
        var reopened = new MainWindow(file, entity.Id, "sample");
        reopened.RouteTo(Section.Banking);
        reopened.HistoryOf(HistoryTab.Banking)?.Clear();
        ReconciliationVm? restored = reopened.BankingState;
        Check("a statement imported before the app closed is STILL THERE when it opens again",
            restored != null && restored.Rows.Count == 3,
            restored == null ? "no statement was restored" : $"{restored.Rows.Count} rows");
        Check("...with the same three outcomes, so the work resumes rather than restarting",
            restored != null && restored.MatchedCount == 1 && restored.UnmatchedCount == 1
                && restored.NotConsideredCount == 1,
            restored == null ? "" : $"{restored.MatchedCount}/{restored.UnmatchedCount}/{restored.NotConsideredCount}");
        FrameworkElement? saved = reopened.RoutedContent;
        Check("the screen says the statement is SAVED, and no longer says it is held for the session only",
            saved != null && HasText(Measured(saved), "saved in your books file")
                && !HasText(saved, "held for this session only"), "");
        // The same path that imported above is offered again. The refusal must be by content
        // already in the books, since this window never imported it.
        Check("re-importing the very same file is refused, and the refusal says it is already there",
            !reopened.LoadStatement(statement, "BK-POOL-1")
                && (reopened.ImportProblem ?? "").Contains("was already imported on", StringComparison.Ordinal),
            reopened.ImportProblem ?? "it imported a second time");
        // The window is routed again before reading BankingState, so the check sees the state
        // after the refused import, not a cached one.
        reopened.RouteTo(Section.Banking);
        Check("...and the refusal left the statement that WAS there untouched",
            reopened.BankingState is { } kept && kept.Rows.Count == 3,
            $"{reopened.BankingState?.Rows.Count} rows");
        reopened.RemoveStatement();
        // Both halves are needed. The file must hold no statement, and the window must show none;
        // clearing only the screen would pass the second half alone.
        Check("removing the statement clears it from the books, not just from the screen",
            file.GetBankStatements(entity.Id).Count == 0 && reopened.BankingState == null,
            $"{file.GetBankStatements(entity.Id).Count} held");
        // This passes only if removal also cleared whatever the duplicate check reads.
        Check("...and the same file can then be imported again, since it is no longer a duplicate",
            reopened.LoadStatement(statement, "BK-POOL-1"), reopened.ImportProblem ?? "");
    }
}
