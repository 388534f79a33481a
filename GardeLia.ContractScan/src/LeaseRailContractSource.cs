using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LeaseRail.Core;
using LeaseRail.Ocr;

namespace GardeLia.ContractScan;

/// <summary>
/// GardeLia's adapter over LeaseRailEngine, reading a contract and mapping the result onto the
/// scan model.
/// </summary>
public sealed class LeaseRailContractSource : IContractSource, IDisposable
{
    private readonly PaddleOcrEngine? _ocr;
    private readonly LeaseRailEngine _engine;

    /// <param name="modelsDir">Defaults to the models folder bundled beside the executable.</param>
    public LeaseRailContractSource(string? modelsDir = null)
    {
        // A null directory resolves to "models" beside the executable; an explicit path is used
        // exactly as given.
        modelsDir ??= Path.Combine(AppContext.BaseDirectory, "models");
        // OCR is only set up where it is supported and its models are present.
        if (OcrSupportedHere && Directory.Exists(modelsDir))
            _ocr = new PaddleOcrEngine(modelsDir, false);

        // When OCR is off, a null engine is passed, and ReadsScans reports false; only text-based
        // reading is then available.
        _engine = new LeaseRailEngine(injectedSource: null, extraTemplates: null, ocr: _ocr);
    }

    public bool ReadsScans => _ocr is not null;

    /// <summary>OCR is off on Windows ARM64 when pages are rasterised through PDFium.</summary>
    public static bool OcrSupportedHere
        => (!OperatingSystem.IsWindows()
            || RuntimeInformation.ProcessArchitecture != Architecture.Arm64
            || !(PageRasterizer.Source is PdfiumPageSource));

    public ScannedContract Read(string path)
        => Map(_engine.Process(path));

    /// <summary>
    /// Maps the engine's result onto the scan model. Enum values carry over by name; a name this
    /// side does not know takes the fallback.
    /// </summary>
    public static ScannedContract Map(DocumentResult r)
    {
        var source = r.SourceFile;
        var family = r.FormFamily;
        // Tiers, routes and origins unknown on this side become Unknown; unknown confidences
        // become Low, so an unmatched value never reads as certain.
        var tier = ByName<ExtractionTier, ScanTier>(r.Tier, ScanTier.Unknown);

        return new ScannedContract(source, family, tier,
            [.. r.Fields.Select(f => new ScanField(
                Name: f.Name,
                Value: f.Value,
                RawText: f.RawText,
                Confidence: ByName<Confidence, ScanConfidence>(f.Confidence, ScanConfidence.Low)))],
            [.. r.RedFlags.Select(f => new ScanFlag(
                Code: f.Code,
                Message: f.Message,
                FieldName: f.FieldName))],
            [.. r.Payments.Select(p => new ScanPayment(
                Sequence: p.Sequence,
                DueDate: p.DueDate,
                Amount: p.Amount,
                Currency: p.Currency,
                ChequeNumber: p.ChequeNumber,
                BankName: p.BankName,
                Confidence: ByName<Confidence, ScanConfidence>(p.Confidence, ScanConfidence.Low),
                ChargeType: p.ChargeType,
                ChargeLabel: p.ChargeLabel,
                PeriodLabel: p.PeriodLabel,
                CoveredFrom: p.CoveredFrom,
                CoveredTo: p.CoveredTo,
                VatAmount: p.VatAmount,
                TotalAmount: p.TotalAmount,
                Origin: ByName<PaymentOrigin, ScanPaymentOrigin>(p.Origin, ScanPaymentOrigin.Unknown)))],
            ByName<ExtractionRoute, ScanRoute>(r.Route, ScanRoute.Unknown));
    }

    /// <summary>
    /// Matching is by name, not numeric value, so reordering either enum cannot silently change the
    /// mapping. IsDefined rejects numeric strings that TryParse would otherwise accept as undefined
    /// values.
    /// </summary>
    private static TOut ByName<TIn, TOut>(TIn value, TOut fallback)
        where TIn : struct, Enum
        where TOut : struct, Enum
        => Enum.TryParse<TOut>(value.ToString(), out var parsed) && Enum.IsDefined(parsed)
            ? parsed : fallback;

    /// <summary>
    /// Only the OCR engine is disposed here; the LeaseRail engine is not disposed by this class.
    /// </summary>
    public void Dispose() => _ocr?.Dispose();
}
