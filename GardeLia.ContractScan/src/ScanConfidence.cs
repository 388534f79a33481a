/*
 * Ranks how surely a value was read, from weakest to strongest.
 */
namespace GardeLia.ContractScan;

/// <summary>
/// Low must stay lowest, because PostingConfidence takes the minimum and blocks on Low.
/// </summary>
public enum ScanConfidence { Low = 0, Medium = 1, High = 2 }
