using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // Two bank statements stored at once, one chosen to show: the screen names each statement's bank account, offers a selector of every imported
    // statement, the two pickers (the next import's bank account, and the statement shown in the lines below) are labelled and sit left, a statement with no bank
    // account says so and asks, and removal asks first.
    private static void StatementsPerBankAccountScreen(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("D230Banking on the screen: the bank is asked, the statements are listed, removal asks first:");
        var d = Path.Combine(dir, "d230-screen");
        using var books = BooksFile.Open(SampleBooks.Create(d), "sample", null);
        var window = new MainWindow(books, "PCP", "sample");
        // The Banking screen as drawn now, measured afresh so a press's redraw is what is searched.
        FrameworkElement BankingPage(MainWindow shown) => Measured(shown.RoutedContent);
        // Matches a popup or modal combo by the end of its automation name, compared ordinally.
        // With no match it yields null, so every check below uses null-conditional access and
        // fails instead of throwing.
        ComboBox PopupCombo(string automationNameEnds) => window.EnumeratePopupModals().OfType<ComboBox>().FirstOrDefault(x => (x.GetValue(AutomationProperties.NameProperty) as string)?.EndsWith(automationNameEnds, StringComparison.Ordinal) == true);

        // The bank account combo offers both accounts, and with two, none is chosen for the user.
        var bankPicker = PopupCombo("Bank account the statement is for");
        Check("Banking asks which bank account the statement is for, offering both",
            bankPicker is not null && bankPicker.Items.Count == 2, $"{bankPicker?.Items.Count} offered");
        // This holds only because the sample books offer exactly two bank accounts, as the
        // previous check asserts.
        Check("...and with two, none is chosen for the user", bankPicker?.SelectedItem is null, "");

        // Importing with none chosen is stopped on the screen: it does not open a file picker, it says to choose.
        Check("pressing Import with none chosen says to choose one, and opens no file picker", ClickByPrefix(window, "Import a bank statement") && HasText(BankingPage(window), "Choose which bank account"), "");

        // Choosing the deposit account, then importing the first statement into the operating account and the second into the deposit account.
        Check("choosing the deposit account on the screen is what the next import will use",
            Pick(window, "Bank account the statement is for", "BK-DEP-1") && window.Banking.ImportBankAccountId == "BK-DEP-1", window.Banking.ImportBankAccountId ?? "none");
        // The two files differ in reference, date, amount and text, so the second import is not
        // refused as a duplicate of the first.
        var first = Path.Combine(d, "a.sta"); File.WriteAllText(first, Mt940Of("SCRA", [(new DateOnly(2025, 7, 1), 4321m, "A", "TFR IN A")]));
        var second = Path.Combine(d, "b.sta"); File.WriteAllText(second, Mt940Of("SCRB", [(new DateOnly(2025, 7, 2), 1234m, "B", "TFR IN B")]));
        Check("a statement imports for the operating account", window.LoadStatement(first, "BK-POOL-1"), window.ImportProblem ?? "");
        Check("a second imports for the deposit account", window.LoadStatement(second, "BK-DEP-1"), window.ImportProblem ?? "");

        // The screen offers a selector of every imported statement, and lists them.
        var screenPicker = PopupCombo("Statement on screen");
        Check("the screen offers a selector of every imported statement",
            screenPicker is not null && screenPicker.Items.Count == 2, $"{screenPicker?.Items.Count} in the selector");
        Check("...and lists them, each with its bank account", HasText(BankingPage(window), "Imported statements (2)")
            && HasText(BankingPage(window), "BK-POOL-1") && HasText(BankingPage(window), "BK-DEP-1"), "");

        // Both statement pickers are labelled, say what changing one does, and sit left at the head, not floated away from the statement they refer to.
        Check("[L17] the two pickers say which does what: the next import's bank account, and the statement shown below",
            HasText(BankingPage(window), "Bank account for the next import")
            && HasText(BankingPage(window), "Statement shown in the lines below")
            && HasText(BankingPage(window), "Choosing one here changes only what is on screen; each statement keeps the bank account it was imported for, named in the list."), "");
        // Both combos are looked up again, so this checks their current parents, not the instances
        // captured earlier.
        Check("[L17] ...and each sits left, under its own label, not floated away from it",
            PopupCombo("Statement on screen")?.Parent is StackPanel { HorizontalAlignment: HorizontalAlignment.Left }
         && PopupCombo("Bank account the statement is for")?.Parent is StackPanel { HorizontalAlignment: HorizontalAlignment.Left }, "");

        // Choosing the other statement puts it on the screen.
        Check("choosing the earlier one in the selector puts it on screen",
            Pick(window, "Statement on screen", "BK-POOL-1") && window.BankingState?.StatementLabel.Contains("a.sta", StringComparison.Ordinal) == true, window.BankingState?.StatementLabel ?? "none");
        // This expects the operating account because the earlier statement was chosen just above.
        // Reordering the selector check breaks it.
        Check("...and the screen says which bank account and ledger it is matched against", HasText(BankingPage(window), "For bank account BK-POOL-1"), "");

        // Removing: asks first, says nothing posted is touched, keeps asking after a keep.
        Check("Remove this statement asks before removing, saying what removal does",
            ClickByPrefix(window, "Remove this statement") && HasText(BankingPage(window), "Nothing posted is touched") && books.GetBankStatements("PCP").Count == 2, "");
        // Keep must leave both statements and close the question. A lingering prompt would make
        // the next Remove check pass without really asking again.
        Check("Keep it keeps both", ClickByPrefix(window, "Keep it") && books.GetBankStatements("PCP").Count == 2 && !HasText(BankingPage(window), "Nothing posted is touched"), "");
        // The earlier statement goes because it is the one put on screen by the selector pick
        // above, so the check depends on that step's order. Leaving the later one in the books is
        // what lets re-importing the same file below be refused as a duplicate.
        Check("Remove it, after asking again, removes the earlier one and leaves the later",
            ClickByPrefix(window, "Remove this statement") && ClickByPrefix(window, "Remove it")
            && books.GetBankStatements("PCP").Count == 1 && books.GetBankStatements("PCP")[0].BankAccountId == "BK-DEP-1",
            string.Join(", ", books.GetBankStatements("PCP").Select(s => s.SourceLabel)));

        // Importing the same file again is refused, and the refusal is on the screen.
        Check("importing the same file again is refused, and the refusal is on the screen",
            !window.LoadStatement(second, "BK-DEP-1") && HasText(BankingPage(window), "was already imported on"), "");

        // A statement with no bank account says so and asks which one, until someone does.
        var text = Mt940Of("SCRO", [(new DateOnly(2025, 7, 3), 99m, "O", "TFR IN OLD")]);
        var m = Mt940Import.Parse(text);
        // Stored directly, bypassing the window, so the statement carries no bank account. The
        // lookup on the next line relies on it being the only such statement. Its import time is a
        // minute after the two screen imports.
        StatementStore.Save(books, "PCP", m.Statements[0], "account 1, from the file old.sta", text, DateTime.UtcNow.AddMinutes(1), null);
        var oldId = books.GetBankStatements("PCP").First(s => s.BankAccountId is null).Id;
        // The statement stored above, found again by its id once it is linked.
        bool IsOldStatement(BankStatementMaster s) => s.Id == oldId;
        // Shown by id rather than through the selector, so the no-account prompt is reached
        // however the selector lists it.
        window.ShowStatement(oldId);
        Check("a statement with no bank account says so and asks which, once",
            HasText(BankingPage(window), "names no bank account") && PopupCombo("Bank account this statement is for") is not null, "");
        // The account must be picked before pressing Set. The same check then confirms the stored
        // statement changed and the prompt is gone.
        Check("answering on the screen links it", Pick(window, "Bank account this statement is for", "BK-POOL-1")
            && ClickByPrefix(window, "Set the bank account") && books.GetBankStatements("PCP").First(IsOldStatement).BankAccountId == "BK-POOL-1"
            && !HasText(BankingPage(window), "names no bank account"), "");

        // With no bank account at all, Banking says so and offers to add one rather than to import into nothing.
        using var none = LeaseBooks(d, "no-bank-screen.books");
        // A separate books file with no bank account at all, kept apart so the first window's
        // books are untouched.
        var noBankWindow = new MainWindow(none, "E1", "gate-pass-phrase");
        noBankWindow.RouteTo(Section.Banking);
        // The text and button searches run on the routed Banking content, not on the whole window.
        var noBank = Measured(noBankWindow.RoutedContent);
        Check("with no bank account, Banking says so and offers to add one rather than to import",
            HasText(noBank, "no bank account yet") && !Descendants<System.Windows.Controls.Primitives.ButtonBase>(noBank).Any(x => LabelOf(x) == "Import a bank statement"), "");
        Check("...and its button opens Master data on the Bank account register",
            ClickByPrefix(noBankWindow, "Add a bank account") && noBankWindow.LiveMasterKind == MasterKind.BankAccount, $"{noBankWindow.LiveMasterKind}");
    }

    /// <summary>Every element the window draws: its routed screen, measured, and inside it the content of
    /// any popup open over it, which stands in a visual tree of its own, and of any modal window it owns.</summary>
    internal static IEnumerable<DependencyObject> EnumeratePopupModals(this MainWindow window)
    {
        var drawn = new List<DependencyObject>();
        void Walk(DependencyObject root)
        {
            foreach (var element in VisualAll<DependencyObject>(root))
            {
                drawn.Add(element);
                if (element is System.Windows.Controls.Primitives.Popup { IsOpen: true, Child: { } child })
                {
                    drawn.Add(child);
                    Walk(child);
                }
            }
        }
        if (window.RoutedContent is { } page) Walk(Measured(page));
        foreach (Window modal in window.OwnedWindows) Walk(modal);
        return drawn;
    }
}
