/*
 * Immutable record pairing a month count with a monthly cash rent in Fils.
 */
namespace GardeLia.Kernel;

public sealed record LeaseSegment(int Months, Fils MonthlyCashRent);
