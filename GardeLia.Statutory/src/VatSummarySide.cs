/*
 * Marks a summary row as output VAT, which adds to Payable, or input VAT, which is subtracted from
 * it.
 */
namespace GardeLia.Statutory;

public enum VatSummarySide
{
    Output,
    Input
}
