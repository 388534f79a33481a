using LeaseRail.Ocr;
using LeaseRail.Ocr.Windows;

namespace GardeLia.Shell;

/// <summary>
/// Wires the Windows renderer of PDF pages in, so that scanned contracts
/// can be read by text recognition.
/// </summary>
internal static class ContractScanWindows
{
    /// <summary>
    /// This must run before a scanned contract is read, because the text recognition renders pages
    /// through the rasterizer's source.
    /// </summary>
    public static void Compose() =>
        PageRasterizer.Source = WindowsPdfPageSource.ForThisProcess();
}
