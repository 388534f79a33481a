// Stand-in for the OCR side of the outside LeaseRail engine. Text recognition needs models that cannot be
// had here, so these types only carry the members GardeLia calls: nothing is rendered or recognised, and
// a PDF without a text layer is reported unreadable by LeaseRailEngine.
namespace LeaseRail.Ocr
{
    /// <summary>Where pages are rendered from for text recognition.</summary>
    public interface IPdfPageSource;

    public static class PageRasterizer
    {
        public static IPdfPageSource Source { get; set; } = new PdfiumPageSource();
    }

    /// <summary>The default page source (PDFium).</summary>
    public sealed class PdfiumPageSource : IPdfPageSource;

    /// <summary>The text recogniser; the stand-in holds no models and recognises nothing.</summary>
    public sealed class PaddleOcrEngine : IDisposable
    {
        public PaddleOcrEngine(string modelsDir, bool useGpu) { }

        public void Dispose() { }
    }
}

namespace LeaseRail.Ocr.Windows
{
    /// <summary>The page source of Windows' own PDF renderer.</summary>
    public sealed class WindowsPdfPageSource : IPdfPageSource
    {
        public static WindowsPdfPageSource ForThisProcess() => new();
    }
}
