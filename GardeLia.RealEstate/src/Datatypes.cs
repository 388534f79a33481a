/*
 * Declares the enumerations the real-estate code shares: fee bases, catch-up posting kinds, lease
 * types, schedule fields, and rent-period and Pdc states and events.
 */
using GardeLia.Kernel;

namespace GardeLia.RealEstate;
public enum ManagementFeeBasis { CollectedRent, InvoicedRent, RecognizedRevenue }

/// <summary>
/// The kind of catch-up posting a lease requires.
/// </summary>
public enum CatchUpKind
{
    RentInvoice,
    Recognition,
    StraightLining,
    ChargeInvoice,
    ChargeRelease,
    Depreciation,
    PrepaymentRelease,
}

public enum LeaseType
{
    ResidentialExempt,
    CommercialStandard,
    ShortStayStandard,
}

public enum ScheduleField { Charge, Due, Cheque, Amount, From, To, Term, Schedule }

/// <summary>
/// None comes first, so an unset RentPeriodState field defaults to None.
/// </summary>
public enum RentPeriodState { None, Rejected, Pending, Posted }

public enum PdcDirection { Received, Issued }

/// <summary>
/// OnHand is the default value of an unset PdcState.
/// </summary>
public enum PdcState { OnHand, Deposited, Cleared, Bounced, Replaced, Returned }

public enum PdcEvent { Deposit, Clear, DirectClear, Bounce, Replace, Return, Present, Stop }
