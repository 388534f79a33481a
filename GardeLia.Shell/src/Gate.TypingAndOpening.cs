/*
 * Drives a real MainWindow over a freshly created sample books file to check how the shell
 * behaves: typing into a form that is rebuilt on every keystroke, leaving for a different books
 * file, opening surfaces with no file at all, the date a window is given, and posting a journal by
 * button and by Ctrl+Enter. Each check opens its books in its own subdirectory of the given folder
 * and disposes them in a finally block. Surfaces are reached through RouteTo, RouteToTab and the
 * other Route methods, then read back from RoutedContent after Measured lays them out. Controls
 * are found by their automation or text name and pressed by raising ClickEvent, and every outcome
 * is reported through Check with a detail string.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // ---- Typing into a form that redraws on every keystroke -----------------
    private static void TypingKeepsItsField(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Typing into a form that redraws on every keystroke keeps the field, the caret and the list (D-226):");

        // The sample books live in a "typing" subdirectory and stay open until the finally block
        // disposes them.
        BooksFile books = BooksFile.Open(
            SampleBooks.Create(Path.Combine(dir, "typing")),
            "sample");
        try
        {
            Entity entity = books.GetEntities().Single();
            MainWindow w = new(books, entity.Id, "sample");
            // Puts the new-bill form on RoutedContent, which is where F looks for the fields.
            w.RouteToNewBill();

            // Inserts one character at the caret, replacing any selection, then puts the caret
            // just past it. For example, with "INV-17" and the caret at 3, typing 'X' gives
            // "INVX-17" with the caret at 4. DeclareChangeBlock groups the edit and the caret move
            // so that TextChanged is raised once, after both have happened.
            static void Type(TextBox n, char ch)
            {
                using (n.DeclareChangeBlock())
                {
                    int at = n.SelectionStart;
                    n.SelectedText = ch.ToString();
                    n.Select(at + 1, 0);
                }
            }

            // The window's focused box, wherever the redraw has put it; null when focus is not in a box.
            static TextBox? At(MainWindow window) => FocusManager.GetFocusedElement(window) as TextBox;
            // A field of the shown form, found by the name Narrator reads.
            static TextBox? F(MainWindow window, string name) => window.RoutedContent is { } content
                ? Descendants<TextBox>(Measured(content)).FirstOrDefault(b => AutomationProperties.GetName(b) == name)
                : null;

            // Every later step types into this field, so if it is not there the failure is
            // reported once and the check stops.
            TextBox? invoice = F(w, "Invoice number");
            if (invoice is null)
            {
                Check("the bill form shows its Invoice number field", false);
                return;
            }

            // This sets the window's logical focus, which is the focus that At reads back.
            FocusManager.SetFocusedElement(w, invoice);

            // `Type` bypasses IME composition and key auto-repeat and anything WPF raises on the way in.
            string text = "INV-17";
            // Uses reference equality so that each TextBox object is counted once, even when two
            // boxes hold the same text.
            HashSet<TextBox> distinctBoxes = new(ReferenceEqualityComparer.Instance);

            // Focus is read again before each character because the previous keystroke may have
            // replaced the box. The loop stops early if focus has left every text box.
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                TextBox? now = At(w);
                if (now is null) break;
                distinctBoxes.Add(now);
                Type(now, ch);
            }

            TextBox? after = At(w);
            // With six characters, six distinct boxes are expected. Fewer would mean the form did
            // not redraw, and the checks that follow would then prove nothing about surviving a
            // redraw.
            Check("control: the form really is redrawn on each keystroke (a new box per character)",
                distinctBoxes.Count >= text.Length,
                $"{distinctBoxes.Count} boxes for {text.Length} characters");

            // The field is identified by its automation name, and the bill model's invoice number
            // has to match the text on screen.
            Check(
                "every character lands, in order, in the field being typed into",
                after is not null
                    && AutomationProperties.GetName(after) == "Invoice number"
                    && after.Text == "INV-17"
                    && w.LiveBill?.InvoiceNo == "INV-17",
                $"field \"{(after is null ? "none" : AutomationProperties.GetName(after))}\" holds "
                    + $"\"{after?.Text}\", the bill \"{w.LiveBill?.InvoiceNo}\"");
            // After six characters the caret should be at index 6.
            Check("...and the caret stays after the last one", after?.CaretIndex == text.Length,
                $"caret at {after?.CaretIndex}");

            if (after is not null)
            {
                // Index 3 places the caret between "INV" and "-17".
                after.Select(3, 0);
                Type(after, 'X');
            }
            TextBox? mid = At(w);
            // Inserting at index 3 should give "INVX-17", with the caret at 4, directly after the
            // new X.
            Check("a character typed mid-word lands there, and the caret stays beside it",
                mid is not null && mid.Text == "INVX-17" && mid.CaretIndex == 4,
                $"\"{At(w)?.Text}\" caret {At(w)?.CaretIndex}");

            // The list: a picker is open while a character lands on it, and a redraw has to put the
            // user back with the list still open.
            TextBox? account = F(w, "Line 1 account");
            // If the account field is missing, nothing is typed here and the next check reports
            // "none".
            if (account is not null)
            {
                FocusManager.SetFocusedElement(w, account);
                Type(account, '4');
            }

            TextBox? listed = At(w);
            Check("typing into a bill picker opens its list",
                listed is not null
                    && AutomationProperties.GetName(listed) == "Line 1 account"
                    && Pickers.IsListOpen(listed),
                $"\"{(listed is null ? "none" : AutomationProperties.GetName(listed))}\" list open "
                    + $"{listed is not null && Pickers.IsListOpen(listed)}");

            // Forces a redraw while the list is open. It is skipped when there was no account
            // field to type into.
            if (account is not null) w.RefreshBill();

            TextBox? inList = At(w);
            Check("a redraw while a picker's list is open puts the user back with the list still open",
                inList is not null
                    && AutomationProperties.GetName(inList) == "Line 1 account"
                    && inList.Text == "4"
                    && Pickers.IsListOpen(inList),
                $"\"{(inList is null ? "none" : AutomationProperties.GetName(inList))}\" list open "
                    + $"{inList is not null && Pickers.IsListOpen(inList)}");

            // Closes the list so that it is not left open while the window routes to Leases.
            if (inList is not null) Pickers.CloseList(inList);

            w.RouteTo(Section.Leases);
            FrameworkElement? leases = w.RoutedContent;
            // The check passes when no box has focus, or when the focused box is not one of the
            // boxes drawn on Leases.
            List<TextBox> before = leases is not null
                ? Descendants<System.Windows.Controls.TextBox>(Measured(leases))
                : [];
            Check("control: moving to another surface does not carry the field across",
                At(w) is not { } carried || !before.Contains(carried),
                "focus on \"" + (At(w) is { } c ? AutomationProperties.GetName(c) : "") + "\" on Leases");
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Formats a colour as #RRGGBB and drops alpha. For example, R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    private static string Hex(System.Windows.Media.Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    
    // ---------------------------------------------------- Open another file is reachable

    private static void AnotherFileCanBeOpened(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A different books file can be opened (D-132(g)):");
        BooksFile books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "switchable")),
            "sample");
        try
        {
            Entity e = books.GetEntities().Single();
            MainWindow w = new(books, e.Id, "sample");
            
            // Every surface, every tab: a surface you can only leave a different way is not one
            // you can leave.
            List<Section> unreachable = [];
            // Routes to each section once for every value EachTab yields. A section is added once
            // for each pass that lacks the button, so the same section can appear in the list more
            // than once.
            foreach (Section s in ShellVm.AllSections.Select(s => s.Section))
            foreach (string _ in EachTab(w, s))
            {
                w.RouteTo(s);
                List<ButtonBase> bs = [];
                if (w.RoutedContent is { } c) CollectButtons(Measured(c), bs);
                // An ordinal prefix match accepts any button whose name begins "Open another",
                // whatever follows.
                if (!bs.Any(b => NameOf(b).StartsWith("Open another", StringComparison.Ordinal)))
                    unreachable.Add(s);
            }
            // Say which surface, not only how many.
            Check("every surface offers the way back to a different books file",
                unreachable.Count == 0, string.Join(", ", unreachable));

            w.RouteTo(Section.Home);
            List<ButtonBase> drawn = [];
            if (w.RoutedContent is { } drawnTab) CollectButtons(Measured(drawnTab), drawn);
            // First throws if Home has no such button, which ends this check with an exception
            // instead of a Check failure.
            ButtonBase open = drawn.First(b =>
                NameOf(b).StartsWith("Open another", StringComparison.Ordinal));
            open.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

            // A non-null LiveEntry shows that the books are still bound while the question is
            // being shown.
            Check("...and pressing it first asks, in the header, before closing anything",
                w.RoutedContent is { } hd && HasText(Measured(hd),
                    "This will close your company books and take you to the start screen. Continue?")
                && w.LiveEntry is not null,
                "no question, or the books were closed before it was answered");

            // After Stay, the surface must show "Journals" again and the "Continue?" question must
            // be gone.
            Check("...and \"Stay\" keeps the books open and puts the button back",
                ClickByText(w, "Stay") && w.LiveEntry is not null
                    && w.RoutedContent is { } stayed && HasText(Measured(stayed), "Journals")
                    && (w.RoutedContent is not { } asked || !HasText(Measured(asked), "Continue?")));
            // The && short-circuits, so "Close books" is pressed only if the question could be
            // raised again.
            Check("...and asked again, \"Close books\" is what closes them",
                ClickByPrefix(w, "Open another") && ClickByText(w, "Close books"));
            Check("...and pressing it closes the file and returns to the welcome screen",
                w.RoutedContent is { } closed && HasText(Measured(closed), "GardeLia"),
                "no welcome screen after closing");
            // A null LiveEntry shows that the window has released the entry, not just changed what
            // it displays.
            Check("...having actually let go of the books, not merely navigated away from them",
                w.LiveEntry is null, "the entry is still bound to the closed file");
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Settings, About and Help opened on a window with no books file behind it, each alone and
    /// then walked one after another back to Home.
    /// </summary>
    private static void NoBooksSurfacesOpen()
    {
        Console.WriteLine();
        Console.WriteLine("Settings, About and Help open with no books file, which is the whole reason they are reachable:");
        // Each section gets a fresh window with no books file, and any exception from routing is
        // caught and reported so the remaining sections still run.
        foreach (Section section in new[] { Section.Home, Section.Settings, Section.About, Section.Help })
        {
            MainWindow w = new();
            string? failure = null;
            try { w.RouteTo(section); }
            catch (Exception ex) { failure = $"{ex.GetType().Name}: {ex.Message}"; }
            Check($"{section} opens on a machine with no books file", failure is null, failure ?? "");
            // The drawing check only makes sense when routing did not throw.
            if (failure is null)
            {
                Check($"...and {section} draws something",
                    w.RoutedContent is { } drawn && Measured(drawn).ActualHeight > 0);
            }
        }

        // A single window walks through all four surfaces, so whatever one surface leaves behind
        // is carried into the next route.
        MainWindow walked = new();
        string? walkFailure = null;
        try
        {
            walked.RouteTo(Section.Settings);
            walked.RouteTo(Section.About);
            walked.RouteTo(Section.Help);
            walked.RouteTo(Section.Home);
        }
        catch (Exception ex) { walkFailure = $"{ex.GetType().Name}: {ex.Message}"; }
        Check("a user can walk Settings, About, Help and back to Home before they own a books file",
            walkFailure is null, walkFailure ?? "");
        Check("...and Home is the welcome screen, which is the only Home there is with no file",
            walked.RoutedContent is { } home && HasText(Measured(home), "Welcome to GardeLia"));
    }

    private static void TheFramePassPicturesWhatShips(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The frame pass pictures what ships (D-136(e)):");
        string root = Path.Combine(dir, "frames-seam");
        BooksFile books = BooksFile.Open(SampleBooks.Create(root), "sample");
        try
        {
            Entity e = books.GetEntities().Single();
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            MainWindow w = new(books, e.Id, "sample");
            Check("a window opened the way the product opens one reads the real today",
                w.AsOf == today, $"{w.AsOf:yyyy-MM-dd}");

            // The five-argument constructor takes a pinned as-of date; its last argument is passed
            // as null here.
            DateOnly pinned = new(2025, 6, 30);
            MainWindow framed = new(books, e.Id, "sample", pinned, null);
            Check("...and the frame pass's own window takes the date it is given",
                framed.AsOf == pinned, $"{framed.AsOf:yyyy-MM-dd}");

            // The default tab must be the posted list, and "New journal" must be one of the tabs
            // beside it.
            framed.RouteTo(Section.Journals);
            Check("the Journals surface a frame is taken of opens on the posted list, the new-journal form a tab beside it",
                framed.RoutedContent is { } journals && HasText(Measured(journals), "Posted journals")
                    && framed.RoutedTabs.Contains("New journal"));

            string blank = Path.Combine(root, "blank.png");
            // An empty StackPanel rendered at 320×200 must count as blank. The paper-coloured
            // Border below must not. Together the pair shows that IsBlank can tell the two apart.
            Surfaces.RenderToPng(new StackPanel(), blank, 320, 200);
            Check("an empty picture is reported empty", Surfaces.IsBlank(blank));

            string drawnPath = Path.Combine(root, "drawn.png");
            Surfaces.RenderToPng(
                new Border { Background = Surfaces.PaperBrush, Width = 320, Height = 200 },
                drawnPath, 320, 200);
            Check("...and a picture with something on it is not", !Surfaces.IsBlank(drawnPath));
        }
        finally { books?.Dispose(); }
    }

    private static void PostingIsInvokable(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The engine's action can be invoked (D-132(e)):");
        BooksFile books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "postable")), "sample");
        try
        {
            Entity e = books.GetEntities().Single();
            MainWindow w = new(books, e.Id, "sample");
            w.RouteToTab(Section.Journals, "New journal");

            List<ButtonBase> shown = [];
            if (w.RoutedContent is { } form) CollectButtons(Measured(form), shown);
            ButtonBase? post = shown.FirstOrDefault(b => NameOf(b) == "Post");
            Check("the Journals surface carries a POST button, reachable with a mouse",
                post is not null, string.Join(", ", shown.Select(NameOf).Take(8)));

            JournalEntryVm? live = w.LiveEntry;
            Check("...and the surface is bound to the window's live entry, not a detached copy",
                live is not null);
            // Posting needs both the button and the live entry, so the check ends if either one is
            // missing.
            if (post is null || live is null) return;

            // The line count before posting is the baseline; one balanced journal should add
            // exactly two lines.
            int before = books.GetAllPostedLines().Count;
            live.PostingDateText = "2025-06-30";
            live.DocNo = "JV-BUTTON";
            live.Description = "Posted by pressing the button";
            live.Lines[0].AccountCode = ThrowawayDebit;
            live.Lines[0].PropertyId = "__OVERHEAD__";
            // The debit of 250.00 here is matched by the credit of 250.00 on the second line, so
            // the journal balances.
            live.Lines[0].DebitText = "250.00";
            live.CommitLine();
            live.Lines[1].AccountCode = "4100";
            live.Lines[1].PropertyId = "__OVERHEAD__";
            live.Lines[1].CreditText = "250.00";
            // Raising ClickEvent runs the button's own handler, the same path a mouse click takes.
            post.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

            IReadOnlyList<PostedLine> after = books.GetAllPostedLines();
            Check("pressing it posts the journal — asserted from the BOOKS, not from the form",
                after.Count == before + 2 && after.Any(l => l.PostingDate == new DateOnly(2025, 6, 30)),
                $"{after.Count - before} lines appeared");

            // Ctrl+Enter belongs to the panel that holds every entry field, not to the grid inside it.
            w.RouteToTab(Section.Journals, "New journal");
            // Takes the last StackPanel that has children and whose text includes "Ctrl+Enter
            // posts". The binding is expected on that panel.
            StackPanel? panel = w.RoutedContent is { } entry
                ? Descendants<StackPanel>(Measured(entry))
                    .LastOrDefault(p => p.Children.Count > 0 && HasText(p, "Ctrl+Enter posts"))
                : null;
            // The binding must be Enter with exactly the Control modifier; Ctrl+Shift+Enter would
            // not match.
            KeyBinding? ctrlEnter = panel?.InputBindings.OfType<KeyBinding>()
                .FirstOrDefault(k => k.Key == Key.Enter && k.Modifiers == ModifierKeys.Control);
            Check("Ctrl+Enter is declared on the entry PANEL, not on the grid inside it",
                ctrlEnter is not null,
                panel is null ? "no entry panel found" : $"{panel.InputBindings.Count} bindings, none Ctrl+Enter");
            // At least three text boxes inside the panel means the date, description and
            // counterparty fields all fall within the binding's reach.
            Check("...so the Date, Description and Counterparty fields are inside its reach",
                panel is not null && Descendants<TextBox>(panel).Count >= 3,
                panel is null ? "no panel" : $"{Descendants<TextBox>(panel).Count} fields in reach");

            if (ctrlEnter is not null)
            {
                // The form has just been routed to again and is left unfilled. If the command
                // posts through the same path as the button, it refuses the blank entry and the
                // line count stays the same.
                int beforeKey = books.GetAllPostedLines().Count;
                // The command is executed directly with a null parameter, with no key event
                // involved.
                ctrlEnter.Command.Execute(null);
                Check("...and firing it runs the same post path the button does (a blank entry is refused)",
                    books.GetAllPostedLines().Count == beforeKey,
                    "a blank entry posted, so the two paths are not the same code");
            }

            // Passes the same books and window to the document-number check, so it sees the
            // journal posted above.
            DocumentNumberIsIssued(books, w);
        }
        finally { books?.Dispose(); }
    }
}
