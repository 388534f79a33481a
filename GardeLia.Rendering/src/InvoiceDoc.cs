/*
 * Holds one invoice's fields as an immutable record with value equality.
 */
using GardeLia.Kernel;

namespace GardeLia.Rendering;

/// <summary>
/// SupplierTrn, CustomerTrn and Emirate may be null; Net and Vat are kept as separate amounts.
/// </summary>
public sealed record InvoiceDoc(
    string InvoiceNo,
    DateOnly Date,
    string SupplierNameEn,
    string? SupplierTrn,
    string CustomerNameEn,
    string? CustomerTrn,
    string? Emirate,
    string LineDescription,
    Fils Net,
    Fils Vat);
