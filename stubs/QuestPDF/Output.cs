// Stand-in for QuestPDF, written for GardeLia (no registry here serves QuestPDF). It holds only the
// members GardeLia.Rendering/src/PdfExports.cs calls. This file: pagination (header, content and
// footer on every page; "page n of total") and output: a PDF through SKDocument, or PNG pages.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>
/// Lays a document out into pages and writes them either as one PDF through SKDocument or as one
/// PNG per page, scaled by RasterDpi/72. Layout reruns LayoutOnce with the previous pass's page
/// count, at most three more times, so "of total" text can settle. On each page the header is
/// fitted first, then the footer, then as much content as fits; content is retried with Force when
/// nothing fits, and a part that cannot fit throws.
/// </summary>
internal static class Output
{
    private sealed record Page(PageDescriptor Set, Frag Header, Frag Content, Frag Footer, float Room);

    internal static void Pdf(Document document, string path)
    {
        var pages = Layout(document);
        using var file = File.Create(path);
        using var pdf = SKDocument.CreatePdf(file);
        foreach (var page in pages)
        {
            Paint(pdf.BeginPage(page.Set.PageSize.Width, page.Set.PageSize.Height), page);
            pdf.EndPage();
        }
        pdf.Close();
    }

    internal static void Images(Document document, Func<int, string> pathFor, ImageGenerationSettings settings)
    {
        if (settings.RasterDpi <= 0) throw new ArgumentOutOfRangeException(nameof(settings), "RasterDpi must be positive");
        var pages = Layout(document);
        float scale = settings.RasterDpi / 72f;
        for (int i = 0; i < pages.Count; i++)
        {
            var size = pages[i].Set.PageSize;
            var info = new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
            using var surface = SKSurface.Create(info) ?? throw new InvalidOperationException("no raster surface for the page");
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            Paint(surface.Canvas, pages[i]);
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            using var file = File.Create(pathFor(i));
            png.SaveTo(file);
        }
    }

    // Lays the document out again until the page count it prints ("of N") is the count it makes.
    private static List<Page> Layout(Document document)
    {
        var pages = LayoutOnce(document, 0);
        for (int pass = 0, total = 0; pass < 3 && pages.Count != total; pass++) pages = LayoutOnce(document, total = pages.Count);
        return pages;
    }

    private static List<Page> LayoutOnce(Document document, int total)
    {
        var pages = new List<Page>();
        var ctx = new Ctx { Total = total };
        foreach (var set in document.Pages)
        {
            ctx.PageStyle = set.Style;
            float margin = set.MarginPt, width = set.PageSize.Width - 2 * margin, height = set.PageSize.Height - 2 * margin;
            Element? content = set.ContentSlot;
            while (content != null)
            {
                ctx.Page = pages.Count + 1;
                var header = set.HeaderSlot.Place(ctx, width, height, out _) ?? throw TooBig("header", ctx.Page);
                var footer = set.FooterSlot.Place(ctx, width, height - header.H, out _) ?? throw TooBig("footer", ctx.Page);
                float room = ctx.Room = height - header.H - footer.H;
                var body = content.Place(ctx, width, room, out var rest);
                if (body == null)
                {
                    // Nothing fits on an empty page: let tables split the rows they would otherwise move.
                    ctx.Force = true;
                    body = content.Place(ctx, width, room, out rest);
                    ctx.Force = false;
                }
                if (body == null || (rest != null && body.H <= Element.Slack)) throw TooBig("content", ctx.Page);
                pages.Add(new Page(set, header, body, footer, room));
                content = rest;
            }
        }
        return pages;
    }

    private static InvalidOperationException TooBig(string part, int page) =>
        new($"the page {part} does not fit in the space a page offers (page {page})");

    private static void Paint(SKCanvas canvas, Page page)
    {
        float margin = page.Set.MarginPt, width = page.Set.PageSize.Width - 2 * margin;
        page.Header.Paint(canvas, margin, margin, width, page.Header.H);
        page.Content.Paint(canvas, margin, margin + page.Header.H, width, page.Room);
        page.Footer.Paint(canvas, margin, page.Set.PageSize.Height - margin - page.Footer.H, width, page.Footer.H);
    }
}
