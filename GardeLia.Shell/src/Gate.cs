using System.IO;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GardeLia.Kernel;
using GardeLia.Rendering;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GardeLia.Shell;

/// <summary>
/// Screenshot inspection of the assembled shell. Builds the real <see cref="MainWindow"/>,
/// routes it to each section, draws it at the client size <c>scripts/ui-check.ps1</c> keeps,
/// and measures what it drew.
///
/// This is the gate (the standing correction: a surface that is wired is not a surface that
/// reads). It cannot read the installed edition's source to measure this binary against it, so
/// the split is explicit: the rendering contract is proven against its pixel reference, and
/// everything below proves that the shell really composes those surfaces - that the content
/// names what the active tile names, that the data behind them is the data on disk, and that
/// the frame fills the client area.
/// </summary>
internal static partial class Gate
{
    // The client size the published screenshots are taken at (scripts/ui-check.ps1).
    private const double ClientW = 1264, ClientH = 761;
    // The scratch password used by gate-created test books. Long and mixed so the
    // Save As strength meter reads "strong" rather than "weak"; printable, so the
    // hidden password box carries it end to end.
    private const string FixturePass = "d295-v16-fixture";
    // The retired lease password: a book still carrying it must open, without a prompt.
    private const string OldPass = "d230-old-file";
    /// <summary>
    /// These counters are shared by every check in the run. They are static, so they accumulate
    /// across all the sections Run calls and are never reset within it.
    /// </summary>
    private static int _passed, _failed;

    /// <summary>Ten thousand rows drawn on every screen within two seconds — the README's claim.</summary>
    private const int ScaleRows = 10_000;
    /// <summary>
    /// This is the time budget, in milliseconds, that ScaleRows rows must draw within on each
    /// screen.
    /// </summary>
    private const double ScaleBandMs = 2_000;

    /// <summary>
    /// The operator's password for the multi-book gate.
    /// </summary>
    private const string ScalePass = "gate";

    /// <summary>One welcome pass: the book list plus three today-aware book loads.</summary>
    private const double HomeBandMs = 5_000;

    /// <summary>
    /// The account is a debit account, so that a sale posted against it closes in settlement rather
    /// than leaving a balance.
    /// </summary>
    private const string ThrowawayDebit = "1220"; // Fixed assets — a debit, so a sale closes in settlement

    public static int Run()
    {
        // A fresh GUID per run keeps concurrent or leftover runs from sharing files in the temp
        // folder.
        string folder = Path.Combine(Path.GetTempPath(), "gardelia-shell-gate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Sample books are redirected into the scratch folder before any check runs, so that no
        // check reads or writes the operator's real books location.
        SampleBooks.FolderOverride = SampleBooks.GateFolder(folder);
        try
        {
            Navigation();
            DateShorthand();
            ReviewQueueWorkflow(folder);
            Wizard(folder);
            PasswordsCanBeShown();
            ThemeCanBeChosen(folder);
            WindowCarriesItsMark(folder);
            Settings(folder);
            BackupOptionSaysWhatItDoes(folder);
            Formats();
            AttentionTint(folder);
            HouseStyle();
            KeyboardEntry(folder);
            LeaseEntryForm(folder);
            LeaseReview(folder);
            FreeTierLimit(folder);
            ChargeCodeScreen(folder);
            LeasesReadAsWords(folder);
            LeaseEnteredAsSchedule(folder);          // a lease carries its own password
            LeasesRunForward(folder);
            RegistersFilledByHand(folder);
            ReviewTicksPropertyRatesReversal(folder);
            LeaseFormsJournalButtonsAndAdvice(folder);
            ButtonsExplainedOnScreen(folder);
            ConfirmAllShownAndCountsNamed(folder);
            ControlAccountsRoutesAndOpeningDate(folder);
            PickersFocusAccountsAndBack(folder);
            ReviewPostsOnlyTicked(folder);
            Sample(folder);
            Vault(folder);
            ControlsRespond(folder);
            LicenceCanBeBought(folder);
            AnotherFileCanBeOpened(folder);
            InputsAreFullyThemed(folder);
            PickerListIsLegible();
            GridsPaintTheirOwnSelection(folder);
            PickersOnEveryClosedSetField(folder);
            TypingKeepsItsField(folder);
            MasterDataIsReachable(folder);
            MasterRecordsCanBeEdited(folder);
            BillsCanBeEnteredByClicking(folder);
            BillsDeriveTheirVat(folder);
            WizardStepsCanBeAnswered(folder);
            WhereBooksLive(folder);
            PostingIsInvokable(folder);
            EntriesCarryTheirAuthor(folder);
            TilesCanBePinnedByClicking(folder);
            JournalCanBeDated(folder);
            BankingReconciles(folder);
            StatementsPerBankAccount(folder);
            StatementsPerBankAccountScreen(folder);
            HomeAndMoneyScreensRead(folder);
            CountryDecidesSetup(folder);
            HistoryTabsAtScale(folder);
            HistoryTabsAtScaleScreens(folder);
            KeyboardInGridsAndFields(folder);
            MonthsCanBeClosed(folder);
            LeaseEndsAndOpeningWindows(folder);
            SetupBackupsStartupScreen(folder);
            SampleContractJourney(folder);
            CompanyPage(folder);
            SettingsCards(folder);
            OneTabPerSection(folder);
            CancelSetupScreen(folder);
            BackupFolderBrowse(folder);
            ReportsRowSelect(folder);
            DatedReportsAndFinancialYear(folder);
            SpreadsheetTemplates(folder);
            SpreadsheetTemplatesScreen(folder);
            RegistersSplit(folder);
            JournalFeedback(folder);
            FxBank(folder);
            FxBankScreen(folder);
            LeaseTenantFaf(folder);
            UxRehearsalModels(folder);
            UxRehearsal(folder);
            ChangePasswordAndBooksLine(folder);
            LeaseWordsTrialBalanceAndRestore(folder);
            LeasesScreenWordsAndBanners(folder);
            FrozenTabsDateBoxesAndFieldErrors(folder);
            MasterDataAfterSwitch(folder);
            ReportsExport(folder);
            ContentIsReachable(folder);
            TheFramePassPicturesWhatShips(folder);
            NoBooksSurfacesOpen();
            HelpSurfaceWorks(folder);
            ShellReadsPlainly(folder);
            Reachability(folder);
            ManualCoverage();
            Console.WriteLine();
            // The total is passed plus failed. This relies on every check going through Check,
            // which bumps exactly one of the two counters.
            Console.WriteLine($"{_passed}/{_passed + _failed} checks passed");
            // The exit code is 0 only when no check failed. A single failed check anywhere in the
            // run makes it 1.
            return _failed == 0 ? 0 : 1;
        }
        finally
        {
            // Cleanup failure is ignored on purpose, so that a locked or half-deleted scratch
            // folder cannot replace the run's result with an exception after the counts are
            // printed.
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    /// <summary>
    /// The wizard asked what kind of entity it was holding with a
    /// text box whose watermark was its only instruction (in the previous
    /// build), and rendered the company code, address and phone only when a step PRINTED
    /// an error. "tannas" came straight back from the entity step; "llc" was a company
    /// code it could never leave.
    ///
    /// Same standing correction as <see cref="ControlsRespond"/>: what it inspects is the
    /// surface the runner builds and the ENTRY-TAB relay measures.
    /// </summary>
    private static void WizardControlsAreReal()
    {
        // Every step is built from the same entity id and name, so a difference between steps
        // comes from the step itself and not from the data.
        FrameworkElement StepSurface(WizardStep step) => AppSurfaces.Wizard(new FirstRunVm
        {
            Step = step,
            EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC",
        });

        Console.WriteLine();
        Console.WriteLine("The wizard's controls are the right controls (D-132(b), D-132(d)):");

        FrameworkElement entity = Measured(StepSurface(WizardStep.Entity));
        var entityPickers = Descendants<ComboBox>(entity);
        // Pickers are identified by their automation name, so renaming a label's automation name
        // breaks these lookups.
        var type = entityPickers.FirstOrDefault(c => AutomationProperties.GetName(c) == "Type");
        Check("the Entity step renders a PICKER for Type rather than a text box", type is not null,
              $"{entityPickers.Count} pickers");
        // This compares the picker's item count with the number of EntityKind values. Adding an
        // enum member without offering it in the picker fails this check.
        Check("...and every EntityKind is reachable in it, so none is unreachable as before",
              type?.Items.Count == Enum.GetValues<EntityKind>().Length,
              type is not null ? $"{((CollectionView)type.Items).Count} options" : "no picker");
        Check("the Company Code rule is printed on the step, not held back until it refuses",
              HasText(entity, "3 to 6 letters or digits. It is stored in upper case and labels every posting."), "");
        Check("...and the Emirate picker, beside the country it depends on (D-230(b)), carries all seven",
              entityPickers.Any(c => AutomationProperties.GetName(c) == "Emirate"
                  && ((CollectionView)c.Items).Count == FirstRunVm.Emirates.Count),
              "no seven-item Emirate picker");

        // The names are sorted with an ordinal comparison, so the list patterns below match in a
        // fixed order whatever order the controls were laid out in.
        IReadOnlyList<string> Named(IEnumerable<FrameworkElement> controls)
            => controls.Select(c => AutomationProperties.GetName(c) ?? "")
                       .Order(StringComparer.Ordinal).ToList();

        FrameworkElement tax = Measured(StepSurface(WizardStep.Tax));
        var taxPickers = Descendants<ComboBox>(tax);
        var taxBoxes = Descendants<TextBox>(tax);
        // Exactly the two pickers shown must be present. An extra picker, or a renamed one, fails
        // the list pattern.
        Check("the Tax step renders VAT registration as a picker and the base currency as a type-ahead (D-230(b))",
              Named(taxPickers) is ["Registered for VAT", "Year ends on"]
              && taxBoxes.FirstOrDefault(b => AutomationProperties.GetName(b) == "Base currency") is { } currency
              && Pickers.ListOf(currency) is not null,
              "pickers " + string.Join(", ", Named(taxPickers)));
        Check("the Tax step asks the year end: twelve month ends, 31 December preselected (D-228(b))",
              taxPickers.FirstOrDefault(c => AutomationProperties.GetName(c) == "Year ends on") is { } fy
              && ((CollectionView)fy.Items).Count == 12
              && (fy.SelectedItem as string ?? fy.Text) == FinancialYear.EndWords(12),
              string.Join(" | ", taxPickers.Select(c =>
                  $"{AutomationProperties.GetName(c)}: {((CollectionView)c.Items).Count} opts, '{c.SelectedItem ?? c.Text}'")));
        Check("...so VAT registration is chosen, never spelled — 'yak' can no longer mean Yes",
              taxPickers.Any(c => ((CollectionView)c.Items).Count == 2
                  && ((CollectionView)c.Items).Contains("Yes")
                  && ((CollectionView)c.Items).Contains("No")),
              string.Join(" | ", taxPickers.Select(c => $"{((CollectionView)c.Items).Count} opts")));
        // With VatRegistered left at its default, the TRN and rate boxes must not exist as
        // TextBoxes at all, not merely be empty.
        Check("not registered: the currency is the only typed field, so no TRN or rate sits open and empty beside a No",
              Named(taxBoxes) is ["Base currency"], string.Join(", ", Named(taxBoxes)));

        FrameworkElement taxOn = Measured(AppSurfaces.Wizard(new FirstRunVm
        {
            Step = WizardStep.Tax, EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC",
            VatRegistered = true,
        }));
        var onBoxes = Descendants<TextBox>(taxOn);
        // Turning VatRegistered on is the only change from the plain Tax step, so the two extra
        // boxes are attributable to that flag.
        Check("...registered: the TRN is asked, with the commercial rate (residential is exempt) and the currency",
              Named(onBoxes) is ["Base currency", "Commercial lease rate (%)", "Tax registration number"]
              && HasText(taxOn, "Tax registration number"),
              string.Join(", ", Named(onBoxes)));

        FrameworkElement security = Measured(StepSurface(WizardStep.Security));
        var masked = Descendants<PasswordBox>(security);
        // Hidden reveal boxes exist in the tree beside each PasswordBox, so only the visible ones
        // count as password text shown in clear.
        var plain = Descendants<TextBox>(security).Where(b => b.Visibility == Visibility.Visible).ToList();
        Check("the Security step renders the password through a PasswordBox", masked.Count == 2,
              $"{masked.Count} masked boxes");
        Check("...and shows NO plain text box until asked, so the encryption password is never on screen in clear",
              plain.Count == 0, $"{plain.Count} plain boxes showing");
        Check("the password rule is printed on the step, before it can refuse anyone",
              HasText(security, "At least 8 characters, including a letter and a digit."), "");

        FrameworkElement kept = Measured(AppSurfaces.Wizard(new FirstRunVm
        {
            Step = WizardStep.Entity, Emirate = "Sharjah",
        }));
        var keptIn = Descendants<ComboBox>(kept);
        // Only Emirate is preset here, so a ComboBox selecting "Sharjah" can only have taken its
        // selection from the view model.
        Check("a picker opens on the value already held, so going Back does not lose an answer",
              keptIn.Any(c => c.SelectedItem as string == "Sharjah"),
              string.Join(" | ", keptIn.Select(c => c.SelectedItem as string ?? "none")));
    }

    /// <summary>
    /// Against the controls and not the words: every password box in the
    /// product has an eye, it has the same WIDTH with it and without it, and the
    /// box the operator is reading is the one that is filled in.
    /// </summary>
    private static void PasswordsCanBeShown()
    {
        List<Button> Eyes(FrameworkElement root)
            => Descendants<Button>(root)
                .Where(b => (AutomationProperties.GetName(b) ?? "").StartsWith("Show password"))
                .ToList();

        // A raised ClickEvent drives the same handlers a mouse click would, without needing the
        // window to be shown or to have focus.
        void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

        Console.WriteLine();
        Console.WriteLine("A password can be shown before it is fixed for good, and the step ends on its warning (D-226, F5):");

        var vm = new FirstRunVm { Step = WizardStep.Security };
        FrameworkElement security = Measured(AppSurfaces.Wizard(vm));
        List<Button> eyes = Eyes(security);
        Check("the Security step puts an eye on BOTH password boxes", eyes.Count == 2, $"{eyes.Count} eyes");

        PasswordBox? box = Descendants<PasswordBox>(security).FirstOrDefault();
        if (eyes.Count > 0 && box is not null)
        {
            // The password is set before the click, so the reveal must carry over what was already
            // typed rather than start empty.
            box.Password = "Ledger-42";
            Click(eyes[0]);
            // Once the eye is clicked, the only visible TextBox on the step should be the reveal
            // box for the first password.
            var revealed = Descendants<TextBox>(security).FirstOrDefault(b => b.Visibility == Visibility.Visible);
            Check("clicking the eye shows the password typed so far, in clear",
                  revealed?.Text == "Ledger-42" && PasswordReveal.IsShown(box), "shows \"" + revealed?.Text + "\"");
            Check("...and the eye now says it hides it",
                  (AutomationProperties.GetName(eyes[0]) ?? "").StartsWith("Hide password"),
                  AutomationProperties.GetName(eyes[0]));

            // Typing goes into the revealed TextBox rather than the PasswordBox. This proves the
            // two are synchronised in both directions and with the view model.
            if (revealed is not null) revealed.Text = "Ledger-43";
            Check("what is typed while shown IS the password the wizard keeps",
                  vm.Password == "Ledger-43" && box.Password == "Ledger-43",
                  "wizard holds \"" + vm.Password + "\"");

            Click(eyes[0]);
            // A TextBox counts as clear if it is visible or still holds text. A hidden box that
            // kept the password would still leave it behind in memory and in the visual tree.
            var clear = Descendants<TextBox>(security).Where(b => b.Visibility == Visibility.Visible || b.Text.Length > 0).ToList();
            Check("a second click masks it again and leaves nothing in clear behind",
                  !PasswordReveal.IsShown(box) && clear.Count == 0, $"{clear.Count} clear boxes left");
        }

        // The warning leaves the introduction and lands on the step, highlighted.
        var texts = Descendants<TextBlock>(security);
        var warning = texts.FirstOrDefault(t => AutomationProperties.GetName(t) == "Warning");
        // Exactly one mention is expected, and that one is the highlighted warning line. Two would
        // mean the introduction still repeats it.
        Check("the 'cannot be recovered' warning is no longer in the step's introduction",
              texts.Count(t => t.Text.Contains("cannot be recovered")) == 1,
              $"{texts.Count(t => t.Text.Contains("cannot be recovered"))} mentions");
        Check("...it is on the step, highlighted",
              warning is not null && warning.Text.Contains("cannot be recovered")
              && warning.Background is SolidColorBrush tint && tint.Color == Surfaces.FlagTint,
              warning is null ? "no warning line" : $"background {warning.Background}");
        var create = Descendants<Button>(security)
            .FirstOrDefault(b => (b.Content as TextBlock)?.Text == "Create my books");
        // This checks the order top to bottom: the last password box, then the warning, then
        // Create my books. Each pair is checked with Below against the same root.
        Check("...and sits BELOW both password boxes and above Create my books",
              warning is not null && create is not null && box is not null
              && Below(warning, Descendants<PasswordBox>(security).Last(), security)
              && Below(create, warning, security),
              "out of order");

        // One rule for both boxes: the unlock prompt offers the same control.
        string? submitted = null;
        // The callback records what the prompt submits, so the check can see which text Open
        // actually sent.
        FrameworkElement prompt = Measured(AppSurfaces.PasswordPrompt("books.gardelia",
            null, (p, _) => submitted = p));
        List<Button> promptEyes = Eyes(prompt);
        Check("the open prompt puts an eye on its password box", promptEyes.Count == 1, $"{promptEyes.Count} eyes");
        if (promptEyes.Count == 1)
        {
            Descendants<PasswordBox>(prompt)[0].Password = "Open-me";
            Click(promptEyes[0]);
            var shown = Descendants<TextBox>(prompt).FirstOrDefault(b => b.Visibility == Visibility.Visible);
            // The text is changed while it is shown, so Open must submit the revealed text,
            // "Open-me-2", and not the value typed into the masked box before.
            if (shown is not null) shown.Text = "Open-me-2";
            var open = Descendants<Button>(prompt).FirstOrDefault(
                b => (b.Content as TextBlock)?.Text == "Open");
            if (open is not null) Click(open);
            Check("...and Open, pressed while it is shown, opens with what the box shows",
                  submitted == "Open-me-2", "submitted \"" + submitted + "\"");
        }

        // The count is only worth having because it is from the page:
        Check("control: the Tax step has no eye, so the count is of password boxes and not of buttons",
              Eyes(Measured(AppSurfaces.Wizard(new FirstRunVm { Step = WizardStep.Tax }))).Count == 0, "");
    }

    /// <summary>
    /// The whole of the product's theming decision: Light,
    /// Dark or System, chosen and remembered, following Windows by default. Proven as the
    /// operator proves it: choose it, and the window redraws.
    /// </summary>
    private static void ThemeCanBeChosen(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The theme is chosen in Settings, System by default, and takes effect at once (D-226(b), F8):");
        // This captures the active theme so the finally block can restore it.
        var before = Surfaces.Active;
        try
        {
            Check("a fresh install follows Windows: the saved default is System",
                  new AppSettings().Theme == ThemeChoice.System, "");

            string folder = Path.Combine(dir, "theme");
            string path = SampleBooks.Create(folder);
            string settings = Path.Combine(folder, "theme-settings.json");
            using BooksFile books = BooksFile.Open(path, "sample");
            // The settings path is passed in explicitly, so the saved theme lands in the scratch
            // folder and AppSettings.Load can read it back below.
            var win = new MainWindow(books, books.GetEntities().Single().Id, "sample", null, settings);

            // This finds the Theme picker as the ComboBox whose items include "Dark", because it
            // carries no automation name to search by.
            ComboBox? Theme(MainWindow m) => Descendants<ComboBox>(m.RoutedContent)
                .FirstOrDefault(c => ((CollectionView)c.Items).Contains("Dark"));

            // There is a place to choose it, offering all three and no others:
            ComboBox? theme = Theme(win);
            Check("Settings shows a Theme picker offering System, Light and Dark",
                  theme is not null && ((CollectionView)theme.Items).Count == 3 && (string)theme.Items[0]! == "System",
                  theme is null ? "no picker" : string.Join("/", ((IEnumerable)theme.Items).Cast<string>()));
            // Without a picker none of the following checks can act, so the section stops here.
            // Its one failure is already recorded.
            if (theme is null) return;

            // It opens on what is saved, and System to begin with:
            Check("...opened on System", theme.SelectedItem as string == "System", theme.SelectedItem as string ?? "none");

            // Choosing Dark draws the window dark at once and remembers it:
            theme.SelectedItem = "Dark";
            Check("choosing Dark draws the window dark at once, whatever Windows says", Surfaces.IsDark, "");
            Check("...and is saved, so the next launch opens dark",
                  AppSettings.Load(settings).Item1.Theme == ThemeChoice.Dark
                  && ReferenceEquals(OsTheme.Resolve(AppSettings.Load(settings).Item1.Theme), GardeLia.Rendering.Brand.Dark), "");

            // The picker still shows what is chosen - Refresh() redraws, and the pick
            // the operator just made must survive the redraw.
            Check("...and Settings, drawn again, shows Dark chosen",
                  Theme(win)?.SelectedItem as string == "Dark", "");

            // The picker is looked up again after each choice, because choosing a theme redraws
            // Settings. The earlier ComboBox reference may no longer be the one on screen.
            theme = Theme(win);
            if (theme is not null) theme.SelectedItem = "Light";
            Check("choosing Light draws it light", !Surfaces.IsDark, "");

            theme = Theme(win);
            if (theme is not null) theme.SelectedItem = "System";
            Check("choosing System hands the choice back to Windows",
                  ReferenceEquals(Surfaces.Active, OsTheme.Current()),
                  Surfaces.Active.Name + " against Windows' " + OsTheme.Current().Name);

            Check("...and the Appearance line says which Windows is asking for",
                  win.RoutedContent is { } system && Descendants<TextBlock>(system)
                      .Any(b => b.Text.StartsWith("System: follows Windows")), "");

            // Let the pending redraws run before the books are closed.
            win.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        finally
        {
            // The theme that was active before this check is always put back, even after an early
            // return or an exception. Otherwise every later check would draw in whatever theme was
            // chosen last here.
            Surfaces.UseTheme(before);
        }
    }

    /// <summary>
    /// The product wears its mark. The brief is explicit that the mark belongs
    /// to the product and not to the header - so the FRAME has it (Window.Icon is the
    /// title bar's icon and the taskbar's), and the welcome screen keeps the mark it
    /// always had, blue and white and used nowhere else (the window is almost all Ink now).
    /// </summary>
    private static void WindowCarriesItsMark(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The window and its header carry the GardeLia mark (D-226, F2):");
        var win = new MainWindow(Path.Combine(dir, "mark-settings.json"));

        // The product's own mark (Surfaces.Mark, tagged "gardelia-mark"), drawn somewhere in the
        // surface: the same mark, not a look-alike.
        void Carries(string where, FrameworkElement? surface)
        {
            var marks = surface is null ? [] : Descendants<Viewbox>(Measured(surface))
                .Where(v => Equals(v.Tag, "gardelia-mark")).ToList();
            Check(where + " carries the GardeLia mark", marks.Count > 0, $"{marks.Count} marks");
        }

        // The icon must be a decoded image of at least 16 pixels carrying four or more frames, so
        // that the title bar and the taskbar each have a size to pick from.
        Check("the title bar has the product's icon, not WPF's generic one",
              win.Icon is System.Windows.Media.Imaging.BitmapFrame { PixelWidth: >= 16 } frame
              && frame.Decoder.Frames.Count >= 4,
              win.Icon is not null
                  ? $"{(win.Icon as System.Windows.Media.Imaging.BitmapFrame)?.Decoder.Frames.Count} sizes" : "no icon");

        // Every surface carries the same mark: the routed section, and the chrome the
        // operator sees before a book is in view.
        var samples = SampleBooks.Create(Path.Combine(dir, "mark"));
        using (var books = GardeLia.Kernel.BooksFile.Open(samples, "sample"))
        {
            var routed = new MainWindow(books, books.GetEntities().Single().Id, "sample");
            // The window is routed to Journals so that the checked content is a books section
            // rather than the welcome screen.
            routed.RouteTo(Section.Journals);
            Carries("a books surface (Journals, with its Open another)", routed.RoutedContent);
            Carries("the welcome screen", win.RoutedContent);
            Carries("the setup wizard", AppSurfaces.Wizard(new FirstRunVm { Step = WizardStep.Entity }));
            Carries("the password prompt", AppSurfaces.PasswordPrompt("books.gardelia", null));
        }
    }

    /// <summary>
    /// Home and the money screens (Banking, Sales, Purchases) read, in the standing correction's
    /// sense: each is the section its rail tile names, Home's figures are the ledger's, and a sale
    /// and a bill written to the books show on the screens that list them, in money and never in
    /// fils.
    /// </summary>
    private static void HomeAndMoneyScreensRead(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Home and the money screens read what the books hold:");
        string folder = Path.Combine(dir, "home-money");
        Directory.CreateDirectory(folder);
        using var books = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        DemoBooks.SeedReviewQueue(new ReviewQueue(books));
        var window = new MainWindow(books, "PCP", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(folder, "settings-never-written.json"));

        // Read again on every call: each RouteTo swaps the routed content.
        FrameworkElement Desktop() => Measured(window.RoutedContent);

        // The figure on the Home tile whose caption starts so (the caption carries the currency),
        // read as money; MinValue when there is no such tile.
        decimal Tile(string caption)
        {
            var tile = Descendants<Border>(Desktop()).FirstOrDefault(b => CardTitle(b).StartsWith(caption, StringComparison.Ordinal));
            return tile?.Child is StackPanel card && card.Children.OfType<TextBlock>().ElementAtOrDefault(1) is { } figure
                ? ParseMoney(figure.Text) : decimal.MinValue;
        }

        // Whether a grid on the routed screen lists the document, with this party on its row.
        bool Lists(string docNo, string party) => VisualAll<DataGrid>(Desktop())
            .Any(g => g.Items.OfType<MoneyRowVm>().Any(r => r.Doc == docNo && r.Counterparty == party));

        foreach (Section section in new[] { Section.Home, Section.Banking, Section.Sales, Section.Purchases })
        {
            window.RouteTo(section);
            FrameworkElement page = Desktop();
            string tile = ShellVm.AllSections.First(s => s.Section == section).Label;
            // The rail lights its tile as a Border marked Selected; the page heads itself at level one.
            string? lit = Descendants<Border>(page).Where(b => AutomationProperties.GetItemStatus(b) == "Selected")
                .Select(b => AutomationProperties.GetName(b)).FirstOrDefault();
            string? heading = Descendants<TextBlock>(page)
                .FirstOrDefault(t => AutomationProperties.GetHeadingLevel(t) == AutomationHeadingLevel.Level1)?.Text;
            Check($"{tile}: the rail lights {tile} and the page is headed {tile}",
                window.ShownSection == section && lit == tile && heading == tile, $"lit {lit}, heading {heading}");
            var fils = TextsIn(page).Where(t => !HasNoFilsWord(t)).ToList();
            Check($"{tile}: ...and no figure on it is spelled in fils", fils.Count == 0, string.Join(" | ", fils));
        }

        window.RouteTo(Section.Home);
        TrialBalance tb = GardeLia.Kernel.Reports.TrialBalanceFor(books, "PCP", new DateOnly(2025, 6, 30));
        decimal Ledger(string code) => tb.Rows.FirstOrDefault(r => r.AccountCode == code)?.Net.ToMajor() ?? 0m;
        Check("Home's Cash and Receivables are the ledger's, as the trial balance has them at Home's date",
            Tile("Cash") == Ledger("1100") && Tile("Receivables") == Ledger("1200"),
            $"cash {Tile("Cash")} against {Ledger("1100")}, receivables {Tile("Receivables")} against {Ledger("1200")}");
        int waiting = new ReviewQueue(books).PendingCount("PCP");
        Check($"...and Home says what waits in the review queue ({waiting})",
            waiting > 0 && HasText(Desktop(), $"{Words.Count(waiting, "entry", "entries")} wait in the review queue"), "");

        // A sale and a bill, written to the books behind the screens' back.
        decimal owedBefore = Tile("Receivables");
        var engine = new PostingEngine(books);
        var day = new DateOnly(2025, 6, 20);
        engine.Post(new JournalDraft("INV-GATE-HOME", day, day, "manual", "INV-GATE-HOME", "Gate sale, read back",
            [
                new LineDraft("PCP", "1200", "PCP-01", new Fils(105_000), Fils.Zero, "Gate sale"),
                new LineDraft("PCP", "4100", "PCP-01", Fils.Zero, new Fils(105_000), "Gate sale"),
            ], "Gate Home Tenant"));
        engine.Post(new JournalDraft("BILL-GATE-HOME", day, day, "manual", "BILL-GATE-HOME", "Gate bill, read back",
            [
                new LineDraft("PCP", ThrowawayDebit, "PCP-01", new Fils(42_000), Fils.Zero, "Gate bill"),
                new LineDraft("PCP", "2100", "PCP-01", Fils.Zero, new Fils(42_000), "Gate bill"),
            ], "Gate Home Supplier"));
        window.RouteTo(Section.Home);
        Check("Home's Receivables rise by the sale written to the books, 1,050.00",
            Tile("Receivables") - owedBefore == 1_050m, $"{owedBefore} to {Tile("Receivables")}");
        window.RouteTo(Section.Sales);
        Check("Sales lists the sale written to the books, with its customer", Lists("INV-GATE-HOME", "Gate Home Tenant"), "");
        window.RouteTo(Section.Purchases);
        Check("Purchases lists the bill written to the books, with its supplier", Lists("BILL-GATE-HOME", "Gate Home Supplier"), "");
    }

    /// <summary>
    /// A lease's tenant reaches the FTA audit file: the lease's postings, confirmed from the review
    /// queue on the screen, carry the tenant in their narration, and the file the Reports screen
    /// writes for the period names the tenant on each of their ledger lines; that file is the one
    /// FafBuilder makes for the period, its timestamp aside.
    /// </summary>
    private static void LeaseTenantFaf(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A lease's tenant is named in the FTA audit file, from the review queue to the export:");
        string folder = Path.Combine(dir, "lease-tenant-faf");
        Directory.CreateDirectory(folder);
        using var books = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        DemoBooks.SeedReviewQueue(new ReviewQueue(books));
        var window = new MainWindow(books, "PCP", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(folder, "settings-never-written.json"));

        // Read again on every call: each route or press redraws the routed content.
        FrameworkElement Page() => Measured(window.RoutedContent);

        // What the demo queues is the main lease's own postings (DemoBooks.SeedReviewQueue).
        var queued = books.GetReviewItems(ReviewState.Pending, "PCP");
        string tenant = books.GetLeases("PCP").Single(l => l.Id == "L-MARINA-07").TenantName;
        Check($"the lease's postings wait in the review queue, each naming {tenant} as counterparty and in its narration",
            queued.Count > 0 && queued.All(q => q.Draft.CounterpartyName == tenant
                && q.Draft.Description.Contains(tenant, StringComparison.Ordinal)),
            string.Join(" | ", queued.Select(q => q.Draft.Description)));

        window.RouteToReviewQueue();
        Check("Confirm all, then Post, on the review queue posts them",
            ClickByText(window, "Confirm all") && ClickByText(window, "Post")
            && books.GetReviewItems(ReviewState.Pending, "PCP").Count == 0, "");

        string outDir = Path.Combine(folder, "out");
        IReadOnlyList<string> files = window.RouteToExportAndRun("FTA audit file", outDir);
        ExportDialogVm export = window.ExportState;
        string written = files.Count == 1 ? File.ReadAllText(Path.Combine(outDir, files[0])) : "";
        Check("the Reports screen writes the FTA audit file for the tax period, and says where",
            files.Count == 1 && HasText(Page(), "Written into"), export?.Problem ?? string.Join(", ", files));

        // The general ledger table: one row per posted line, the document number among its cells.
        var docs = queued.Select(q => q.Draft.DocNo).ToList();
        var ledger = written.Split('\n').SkipWhile(l => !l.StartsWith("GLDataStart", StringComparison.Ordinal)).Skip(1)
            .TakeWhile(l => !l.StartsWith("GLDataEnd", StringComparison.Ordinal))
            .Where(l => docs.Any(d => l.Contains("," + d + ",", StringComparison.Ordinal))).ToList();
        Check($"...and names {tenant} on every ledger line of the lease's postings ({ledger.Count} lines)",
            ledger.Count >= 2 && ledger.All(l => l.Contains(tenant, StringComparison.Ordinal)),
            string.Join(" | ", ledger.Where(l => !l.Contains(tenant, StringComparison.Ordinal))));

        Entity pcp = books.GetEntities().Single(e => e.Id == "PCP");
        (string made, _) = GardeLia.Statutory.FafBuilder.Build(books, pcp, export.From, export.To, "2300", "2310");
        Check("...and the file is the one FafBuilder makes for that period, its timestamp aside",
            written.Length > 0 && NoTimestamp(written) == NoTimestamp(made),
            $"{export.From:yyyy-MM-dd} to {export.To:yyyy-MM-dd}");
    }

    /// <summary>
    /// True when lower starts at or below the bottom of upper inside root. Both elements must be
    /// descendants of root that have already been laid out, because TransformToAncestor and
    /// ActualHeight depend on layout.
    /// </summary>
    private static bool Below(FrameworkElement lower, FrameworkElement upper, FrameworkElement root)
    {
        // This is the top edge of the lower element in root's coordinates. Both points must go
        // through the same root, or the comparison mixes two coordinate spaces.
        double a = lower.TransformToAncestor(root).Transform(new Point(0, 0)).Y;
        // This measures the upper element's bottom edge: its origin plus its ActualHeight, mapped
        // into root's coordinates. Comparing the two tops instead would pass even when the
        // elements overlap.
        double b = upper.TransformToAncestor(root).Transform(new Point(0, upper.ActualHeight)).Y;
        // Half a pixel of slack, so that layout rounding cannot make two touching elements read as
        // overlapping. With the lower top at 100.2 and the upper bottom at 100.6, the check still
        // passes.
        return a >= b - 0.5;
    }
}
