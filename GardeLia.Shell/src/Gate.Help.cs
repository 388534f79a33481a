using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void HelpSurfaceWorks(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Help, its search, and Save a copy (PRD scope 3.4):");

        string root = Path.Combine(dir, "help");
        Directory.CreateDirectory(root);

        // Without a readable manual there are no chapter titles or headings to check against, so
        // the whole test ends here.
        ManualDoc? doc = ManualShipsAndReads();
        if (doc is null) return;

        BooksFile books = BooksFile.Open(SampleBooks.Create(Path.Combine(root, "books")), "sample");
        try
        {
            Entity e = books.GetEntities().Single();
            MainWindow w = new(books, e.Id, "sample");

            w.RouteTo(Section.Help);
            FrameworkElement? fresh = w.RoutedContent;
            Check("Help routes and draws", fresh is not null && Measured(fresh).ActualHeight > 0);

            if (fresh is null) return;

            // The reader arrives knowing nothing, so the first thing Help shows is the way IN — the
            // table of contents, with every chapter one tap away.
            Check("...and shows the contents, so a reader can get to a chapter they were not sent to",
                HasText(Measured(fresh), doc.Chapters[^1].Title), $"{doc.Chapters[^1].Title}");
            Check("...and carries the two things a reader takes away with them",
                HasText(Measured(fresh), "Print")
                && HasText(Measured(fresh), "Save a copy"));

            // Search, the way it is used: something typed, then asked for.
            w.RouteToHelpSearch("reconcil");
            FrameworkElement? found = w.RoutedContent;
            Check("a search typed into Help puts its results on the screen",
                found is not null && HasText(Measured(found), "mention"),
                "the results heading is not on the routed surface");

            // A term expected to match nothing, used to draw out the empty-result message.
            w.RouteToHelpSearch("zzzquux");
            FrameworkElement? noneFound = w.RoutedContent;
            Check("...and a search that matches nothing says so rather than showing an empty pane",
                noneFound is not null && HasText(Measured(noneFound), "Nothing in the manual matches"));

            // And choosing a chapter, the way the contents list is used.
            string chapterHeading = doc.Chapters[1].Blocks.OfType<ManualHeading>()
                .First(h => h.Level > 1).Text;
            w.RouteToHelpChapter(1);
            FrameworkElement? opened = w.RoutedContent;
            bool openedIt = opened is not null && HasText(Measured(opened), chapterHeading);
            // Neither the no-match message nor the results heading may still be showing after the
            // chapter opens.
            bool searchCleared = opened is not null
                && !HasText(Measured(opened), "Nothing in the manual matches")
                && !HasText(Measured(opened), "in the manual mention");
            Check("choosing a chapter opens it and leaves the search behind",
                openedIt & searchCleared, $"opened={openedIt} searchCleared={searchCleared}");

            // The same search, but by the button rather than direct navigation — the way a user does
            // it, and the only way one can do it with the keyboard.
            w.RouteToHelpSearch("");
            List<ButtonBase> helpButtons = [];
            if (w.RoutedContent is { } fromHelp) CollectButtons(Measured(fromHelp), helpButtons);
            ButtonBase? searchButton = helpButtons.FirstOrDefault(b => NameOf(b) == "Search");
            TextBox? searchBox = w.RoutedContent is { } sb ? FirstOfType<TextBox>(Measured(sb)) : null;
            Check("the search box and its button are both on the screen, not only in the handler",
                searchButton is not null && searchBox is not null,
                string.Join(", ", helpButtons.Select(NameOf).Take(6)));
            if (searchButton is not null && searchBox is not null)
            {
                searchBox.Text = "reconcil";
                searchButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                FrameworkElement? byButton = w.RoutedContent;
                Check("...and pressing it searches what was typed into the box",
                    byButton is not null && HasText(Measured(byButton), "in the manual mention"));
            }

            w.RouteToHelpSearch("");
            List<ButtonBase> chapterList = [];
            if (w.RoutedContent is { } fromHelp2) CollectButtons(Measured(fromHelp2), chapterList);
            ButtonBase? pickChapter = chapterList.FirstOrDefault(b =>
                NameOf(b) == doc.Chapters[1].Title);
            Check("the contents list is a set of buttons, so a chapter can be opened from the keyboard",
                pickChapter is not null, string.Join(", ", chapterList.Select(NameOf).Take(6)));
            if (pickChapter is not null)
            {
                // Chapter 0 is opened first, so reaching chapter 1's heading can only come from
                // pressing the button.
                w.RouteToHelpChapter(0);
                pickChapter.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                FrameworkElement? byContents = w.RoutedContent;
                Check("...and activating one opens that chapter",
                    byContents is not null && HasText(Measured(byContents), chapterHeading), chapterHeading);
            }

            // ---- Save a copy: the PDF really is produced ----------------------------
            string pdfPath = Path.Combine(root, "manual.pdf");
            string saveReport = w.RouteToHelpAndSaveCopy(pdfPath);
            // The 40,000-byte floor tells a real manual apart from a PDF that was written with no
            // pages in it.
            Check("Save a copy writes a PDF from the screen the button is on",
                File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 40_000,
                File.Exists(pdfPath) ? $"{new FileInfo(pdfPath).Length} bytes — {saveReport}" : saveReport);
            FrameworkElement? afterSaving = w.RoutedContent;
            Check("...and the surface says where it went, rather than leaving the user guessing",
                afterSaving is not null && HasText(Measured(afterSaving), "Saved a copy to"));

            // ---- Print: paginates rather than printing one tall page ----------------
            IReadOnlyList<string> pages = ManualPrint.RenderPages(doc, Path.Combine(root, "print"), ScalePass);
            Check($"the manual paginates for the printer rather than becoming one tall page ({pages.Count} pages)",
                pages.Count > 1, $"{pages.Count}");

            // A page can be opaque everywhere and still have nothing on it, so a page counts as
            // empty when every sampled pixel is the same colour.
            List<string> blank = pages.Where(IsEmptyPage).ToList();
            Check($"...and not one of those pages is empty",
                pages.Count > 0 && blank.Count == 0,
                string.Join("; ", blank.Take(4).Select(Path.GetFileName)));
            // ...and the witness: a solid page with nothing on it is not blank by its transparency,
            // but it IS empty.
            string control = Path.Combine(root, "print", "control-empty.png");
            Surfaces.RenderToPng(
                new System.Windows.Controls.Border { Background = Surfaces.PaperBrush, Width = 320, Height = 200 },
                control, 320, 200);
            // A page painted in one solid colour is not blank by transparency, but the
            // single-colour rule still calls it empty.
            Check("control: an opaque page with nothing on it IS empty, which the transparency rule could not say",
                IsEmptyPage(control) && !Surfaces.IsBlank(control));

            // ---- A build with no manual does not fail -------------------------------
            string? missingManual = null;
            FrameworkElement? notice = null;
            // Every optional input is null here, including the manual, which is the state of a
            // build that ships without it.
            try { notice = HelpSurface.Build(null, new HelpVm(), new HomeVm(), null, null, null, null, null, null); }
            catch (Exception ex) { missingManual = $"{ex.GetType().Name}: {ex.Message}"; }
            Check("a build with no manual in it opens Help without throwing", missingManual is null, missingManual ?? "");
            Check("...and the screen says the manual is missing instead of showing an empty pane",
                notice is not null && HasText(Measured(notice), "The manual is not in this build"));
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Whether a rendered page has nothing on it: every sampled pixel is the same colour.
    /// </summary>
    private static bool IsEmptyPage(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The image is converted to Bgra32 so each pixel is four bytes and can be compared as a
        // single uint, whatever format the file was saved in.
        System.Windows.Media.Imaging.FormatConvertedBitmap bitmap = new(System.Windows.Media.Imaging.BitmapFrame.Create(
                stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad),
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = bitmap.PixelWidth, h = bitmap.PixelHeight;
        // A single row buffer, reused for each sampled row: width × 4 bytes, e.g. 320 pixels take
        // 1,280 bytes.
        byte[] one = new byte[w * 4];
        uint? first = null;
        // Every 8th row rather than all of them.
        for (int y = 0; y < h; y += 8)
        {
            bitmap.CopyPixels(new System.Windows.Int32Rect(0, y, w, 1), one, w * 4, 0);
            for (int x = 0; x < one.Length; x += 4)
            {
                uint now = BitConverter.ToUInt32(one, x);
                // The first pixel read becomes the colour every other sampled pixel has to match.
                first ??= now;
                if (now != first) return false;
            }
        }
        // A page of zero height samples nothing and still returns true, so it counts as empty.
        return true;
    }
}
