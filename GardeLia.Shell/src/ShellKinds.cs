/*
 * Holds only enumerations shared across the shell: navigation sections, wizard steps, history
 * tabs, register forms and field shapes, export artifacts, entity kinds and VAT treatments. None
 * assigns explicit values, so each member's number is its declared position, starting at zero.
 */
namespace GardeLia.Shell;

public enum Availability { Built, AwaitingDependency, AwaitingPhase }

public enum EntityKind { IndividualOwner, FamilyCompany, ManagementFirm, Corporation, PrivateCompany }

/// <summary>
/// Names the columns of an entry row, in the order declared.
/// </summary>
public enum EntryColumn { Account, Property, Description, Debit, Credit }

public enum ExportArtifact { Csv, PlainXlsx, FormattedXlsx, Pdf }

public enum HistoryTab { Journals, Sales, Purchases, Pdc, Leases, Banking }

public enum LeasePart { Header, Payment }

public enum PurchaseVatTreatment { Recoverable, Blocked, Apportioned, ReverseCharge, NoVat }

public enum RegisterFieldShape { Text, Money, Date, Choice, Pick }

public enum RegisterForm
{
    Asset,
    Disposal,
    Prepayment,
    Advance,
    Application,
    Termination,
    OwnerCollection,
    ManagementFee,
    OwnerPayment,
    Allocation,
    Amendment,
}

/// <summary>
/// Tells which inputs a report asks for: none, a single as-of date, or a period.
/// </summary>
public enum ReportInputs { None, AsOf, Period }

public enum Section
{
    Home,
    Journals,
    Banking,
    Sales,
    Purchases,
    PdcRegister,
    Leases,
    Properties,
    MonthlyRuns,
    MasterData,
    ContractScan,
    Reports,
    Settings,
    About,
    Help,
}

public enum TemplateKind { Opening, Journal }

public enum WizardStep { Welcome, Entity, Tax, Properties, Opening, Security, Done }
