/*
 * Declares the kernel's enumerations, giving every member an explicit integer starting at zero, so
 * each enum's default value is its first member, such as Pending for ReviewState.
 */
namespace GardeLia.Kernel;

public enum AssetKind
{
    Tangible = 0,
    Intangible = 1,
}

public enum BankArchetype
{
    Dedicated = 0,
    Pooled = 1,
}

public enum CashFlowSection
{
    Unclassified = 0,
    Operating = 1,
    Investing = 2,
    Financing = 3,
}

public enum ControlSide
{
    Debit = 0,
    Credit = 1,
}

public enum DepreciationMethod
{
    StraightLine = 0,
    ReducingBalance = 1,
}

public enum MasterFieldRule
{
    Key = 0,
    Settled = 1,
    Free = 2,
}

public enum MasterKind
{
    Account = 0,
    Property = 1,
    BankAccount = 2,
    ChargeCode = 3,
    TaxRate = 4,
}

public enum ReviewState
{
    /// <summary>
    /// ReviewQueue acts only on items still Pending; Accepted and Rejected are the states it passes
    /// to ResolveReview.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Rejected = 2,
}

public enum VatTreatment
{
    Standard = 0,
    ZeroRated = 1,
    Exempt = 2,
    OutOfScope = 3,
}
