using System.Globalization;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The manual on paper: its chapters laid out as a flow document, paginated to the page, each
/// page footed with the version and its number, and sent to the printer the person chooses.
/// The same pages can be drawn to pictures, which is how a check sees what would print.
/// </summary>
internal static class ManualPrint
{
    /// <summary>An A4 page in device-independent pixels (1/96 inch): 210 by 297 millimetres.</summary>
    private static readonly Size A4 = new(210 / 25.4 * 96, 297 / 25.4 * 96);

    /// <summary>Two centimetres of margin on every side, as the saved copy has.</summary>
    private const double Margin = 2 / 2.54 * 96;

    /// <summary>The room kept at the foot of each page for its footer line.</summary>
    private const double FooterRoom = 24;

    /// <summary>
    /// Asks for a printer and prints the manual on it. Returns what happened, in the words the
    /// Help screen shows: printed, cancelled, or why it could not be.
    /// </summary>
    internal static string Print(ManualDoc doc, string version)
    {
        try
        {
            var dialog = new PrintDialog { UserPageRangeEnabled = false };
            if (dialog.ShowDialog() != true)
            {
                return "Printing was cancelled; nothing was sent to the printer.";
            }
            // The printer's own page, where it says one; A4 where it does not.
            var page = dialog.PrintableAreaWidth > 0 && dialog.PrintableAreaHeight > 0
                ? new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)
                : A4;
            var pages = Paginated(doc, version, page);
            pages.ComputePageCount();
            dialog.PrintDocument(pages, $"GardeLia {version} user manual");
            return $"Sent the manual to {dialog.PrintQueue?.FullName ?? "the printer"}: "
                   + Words.Count(pages.PageCount, "page") + ".";
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException or IOException)
        {
            return "The manual could not be printed: " + ex.Message;
        }
    }

    /// <summary>
    /// Draws every page the printer would get, on A4, to a PNG each in <paramref name="dir"/>,
    /// and returns their paths in page order.
    /// </summary>
    /// <param name="scale">How large to draw each page, as a number ("2", "1.5") or a percentage
    /// ("150%"); text that is neither draws the page at its own size.</param>
    internal static IReadOnlyList<string> RenderPages(ManualDoc doc, string dir, string scale)
    {
        Directory.CreateDirectory(dir);
        var factor = ScaleOf(scale);
        var pages = Paginated(doc, new AboutVm().Version, A4);
        pages.ComputePageCount();
        var written = new List<string>();
        for (var n = 0; n < pages.PageCount; n++)
        {
            using var page = pages.GetPage(n);
            if (page == DocumentPage.Missing)
            {
                break;
            }
            var width = (int)Math.Ceiling(page.Size.Width * factor);
            var height = (int)Math.Ceiling(page.Size.Height * factor);
            var bitmap = new RenderTargetBitmap(width, height, 96 * factor, 96 * factor, PixelFormats.Pbgra32);
            // Paper first, so the picture is of a page and not of its ink alone.
            var paper = new DrawingVisual();
            using (var context = paper.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(page.Size));
            }
            bitmap.Render(paper);
            bitmap.Render(page.Visual);
            var path = Path.Combine(dir, $"page-{n + 1:000}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(path))
            {
                encoder.Save(file);
            }
            written.Add(path);
        }
        return written;
    }

    /// <summary>The scale a text asks for: a number, or a percentage; 1 where it is neither or
    /// is not above nought.</summary>
    private static double ScaleOf(string scale)
    {
        var text = (scale ?? "").Trim();
        var percent = text.EndsWith('%');
        if (percent)
        {
            text = text[..^1];
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            return 1;
        }
        return percent ? value / 100 : value;
    }

    /// <summary>The manual's pages at the given page size, each with its footer.</summary>
    private static FooterPaginator Paginated(ManualDoc doc, string version, Size page)
    {
        var flow = Flow(doc, page);
        var inner = ((IDocumentPaginatorSource)flow).DocumentPaginator;
        inner.PageSize = page;
        return new FooterPaginator(inner, version);
    }

    /// <summary>
    /// The manual as a flow document: a chapter starts a page, its headings, paragraphs, tables
    /// and screenshots follow in order, in the house type.
    /// </summary>
    private static FlowDocument Flow(ManualDoc doc, Size page)
    {
        var flow = new FlowDocument
        {
            PageWidth = page.Width,
            PageHeight = page.Height,
            PagePadding = new Thickness(Margin, Margin, Margin, Margin + FooterRoom),
            // One column across the page: a flow document otherwise splits a wide page in two.
            ColumnWidth = page.Width,
            FontFamily = Surfaces.Body,
            FontSize = 10.5,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };
        var firstChapter = true;
        foreach (var chapter in doc.Chapters)
        {
            var chapterStart = true;
            foreach (var block in chapter.Blocks)
            {
                var drawn = Block(doc, block);
                // Each chapter after the first begins on a new page.
                if (chapterStart && !firstChapter)
                {
                    drawn.BreakPageBefore = true;
                }
                chapterStart = false;
                flow.Blocks.Add(drawn);
            }
            firstChapter = false;
        }
        return flow;
    }

    private static Block Block(ManualDoc doc, ManualBlock block) => block switch
    {
        ManualHeading heading => new Paragraph(new Run(heading.Text))
        {
            FontFamily = heading.Level == 1 ? Surfaces.Display : Surfaces.BodySemiBold,
            FontSize = heading.Level == 1 ? 18 : heading.Level == 2 ? 13 : 11.5,
            Margin = new Thickness(0, heading.Level == 1 ? 0 : 12, 0, 4),
            KeepWithNext = true,
        },
        ManualParagraph paragraph => Paragraph(paragraph),
        ManualTable table => Table(table),
        ManualImage image => Image(doc, image),
        _ => new Paragraph(),
    };

    private static Paragraph Paragraph(ManualParagraph paragraph)
    {
        var drawn = new Paragraph { Margin = new Thickness(0, 6, 0, 0), LineHeight = 15 };
        foreach (var span in paragraph.Spans)
        {
            var run = new Run(span.Text);
            // Code after bold, as Help draws it: a span that is both takes the figures face.
            if (span.Bold) run.FontFamily = Surfaces.BodySemiBold;
            if (span.Code)
            {
                run.FontFamily = Surfaces.Figures;
                run.FontSize = 9.5;
            }
            drawn.Inlines.Add(run);
        }
        return drawn;
    }

    private static Table Table(ManualTable table)
    {
        var drawn = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 4) };
        foreach (var _ in table.Headers)
        {
            drawn.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }
        var rows = new TableRowGroup();
        rows.Rows.Add(Row(table.Headers, header: true, table.Headers.Count));
        foreach (var row in table.Rows)
        {
            rows.Rows.Add(Row(row, header: false, table.Headers.Count));
        }
        drawn.RowGroups.Add(rows);
        return drawn;
    }

    /// <summary>One table row, as wide as the headers: a short row is padded, a long one cut.</summary>
    private static TableRow Row(IReadOnlyList<string> cells, bool header, int columns)
    {
        var row = new TableRow();
        for (var c = 0; c < columns; c++)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(c < cells.Count ? cells[c] : ""))
            {
                FontFamily = header ? Surfaces.BodySemiBold : Surfaces.Body,
                Margin = new Thickness(0),
            })
            {
                Padding = new Thickness(4, 3, 4, 3),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                Background = header ? new SolidColorBrush(Color.FromRgb(0xE6, 0xEE, 0xF4)) : null,
            });
        }
        return row;
    }

    /// <summary>A screenshot at most the width of the text; a missing file is named instead.</summary>
    private static Block Image(ManualDoc doc, ManualImage image)
    {
        var path = Path.Combine(doc.Root, image.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            return new Paragraph(new Run("[missing screenshot: " + image.RelativePath + "]"))
            {
                Margin = new Thickness(0, 8, 0, 4),
            };
        }
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // Read whole at once, so the file is not held while the document lives.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        var picture = new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            MaxWidth = Math.Min(bitmap.Width, A4.Width - 2 * Margin),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        System.Windows.Automation.AutomationProperties.SetName(picture, image.Alt);
        return new BlockUIContainer(picture) { Margin = new Thickness(0, 8, 0, 4) };
    }

    /// <summary>
    /// The flow document's pages with a footer drawn on each: the version, and the page's number
    /// of how many there are.
    /// </summary>
    private sealed class FooterPaginator(DocumentPaginator inner, string version) : DocumentPaginator
    {
        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;
        public override IDocumentPaginatorSource Source => inner.Source;

        public override Size PageSize
        {
            get => inner.PageSize;
            set => inner.PageSize = value;
        }

        public override void ComputePageCount() => inner.ComputePageCount();

        public override DocumentPage GetPage(int pageNumber)
        {
            var page = inner.GetPage(pageNumber);
            if (page == DocumentPage.Missing)
            {
                return page;
            }
            // The count is known once the flow has been laid out to the end.
            if (!inner.IsPageCountValid)
            {
                inner.ComputePageCount();
            }
            var footer = new DrawingVisual();
            using (var context = footer.RenderOpen())
            {
                var text = new FormattedText(
                    $"GardeLia {version} user manual · page {pageNumber + 1} of {inner.PageCount}",
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(Surfaces.Body, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    9, Brushes.DimGray, VisualTreeHelper.GetDpi(footer).PixelsPerDip);
                context.DrawText(text, new Point((page.Size.Width - text.Width) / 2,
                    page.Size.Height - Margin - FooterRoom + (FooterRoom - text.Height) / 2));
            }
            var whole = new ContainerVisual();
            whole.Children.Add(page.Visual);
            whole.Children.Add(footer);
            return new DocumentPage(whole, page.Size, page.BleedBox, page.ContentBox);
        }
    }
}
