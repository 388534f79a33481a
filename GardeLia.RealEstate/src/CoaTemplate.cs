/*
 * Defines a fixed chart of accounts for a property management entity as public code constants, a
 * private catalogue and a seeding routine. The catalogue pairs each code with an English name, an
 * Arabic name, an account type and an elimination flag. SeedInto walks that catalogue in its
 * declared order and creates one Account per entry on the BooksFile. It then seeds the charge-code
 * catalogue with the chosen tax setup, and finally the entity's setting defaults. AllCodes and
 * AllAccounts project the same array, so a new catalogue entry shows up in seeding and in both
 * lists at once, while the two expense-code lists are fixed subsets kept by hand.
 */
using System.Collections.Generic;
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The UAE-aware chart of accounts seeded for a Property Management entity.
///
/// The numbers below are market judgment, not statute — a PM can adjust any of
/// them, but the *set* is what makes rent books, security deposits and
/// recoverable charges land in the right place.
/// </summary>
public static class CoaTemplate
{
    // ---- balance sheet ------------------------------------------------------
    public const string BankOperating       = "1100";
    /// <summary>
    /// With BankOperating, this is one of only two codes that SeedInto flags IsBank; it holds the
    /// cash side of what TenantDeposit records as owed.
    /// </summary>
    public const string BankDeposits        = "1150";   // tenant security deposits
    /// <summary>
    /// Seeded as an Asset but not flagged IsBank, because SeedInto compares only against 1100 and
    /// 1150.
    /// </summary>
    public const string ChequesInCollection = "1190";
    /// <summary>
    /// Sits beside TenantReceivable (1210) as a separate account, so rent and billed charges keep
    /// separate receivable balances.
    /// </summary>
    public const string RentReceivable      = "1200";
    public const string TenantReceivable    = "1210";   // charges billed to tenant
    /// <summary>
    /// One of exactly two catalogue entries with Eliminates set to true, so SeedInto creates it
    /// with IsClearing true; its partner is OwnerPayable (2500).
    /// </summary>
    public const string OwnerReceivable     = "1800";
    /// <summary>
    /// Although coded in the 2000 range, the catalogue seeds this as AccountType.Asset; the type
    /// always comes from the catalogue entry, never from the code's first digit.
    /// </summary>
    public const string StraightLineAccrual = "2600";   // residential smoothing; no cash
    public const string AccountsPayable     = "2100";
    /// <summary>
    /// The catalogue repeats the literal that UnearnedRevenueName holds, so callers that resolve
    /// this account by that constant only find it while the two strings stay identical.
    /// </summary>
    public const string UnearnedRevenue     = "2200";
    public const string OutputVat           = "2300";
    /// <summary>
    /// Liability counterpart of the cash held in BankDeposits (1150).
    /// </summary>
    public const string TenantDeposit       = "2400";   // security deposit liability
    /// <summary>
    /// The second of the two IsClearing accounts; paired with OwnerReceivable (1800).
    /// </summary>
    public const string OwnerPayable        = "2500";   // what the owner is due
    public const string OwnersCapital       = "3000";
    public const string RetainedEarnings    = "3100";
    /// <summary>
    /// Seeded as AccountType.Equity like 3000 and 3100, and placed third in the equity group of the
    /// catalogue.
    /// </summary>
    public const string OpeningBalanceEquity = "3900";  // migration plug

    // ---- revenue ------------------------------------------------------------
    public const string RentalIncome          = "4100";
    /// <summary>
    /// Income for the managing entity, distinct from PropertyManagementFees (5160), which the
    /// catalogue seeds as an expense.
    /// </summary>
    public const string ManagementFeeIncome   = "4200";
    public const string BounceChargeIncome    = "4300";
    /// <summary>
    /// Seeded as AccountType.Income; its name in the catalogue reads "Deposit forfeiture income".
    /// </summary>
    public const string ForfeitureIncome      = "4400";
    /// <summary>
    /// Catalogued as "Termination penalty income", separate from LatePaymentFeeIncome (4690).
    /// </summary>
    public const string PenaltyIncome         = "4500";

    // ---- additional "built-in" charge classes --------------------------------
    public const string InputVat               = "2310";  // VAT recoverable on supplier bills
    /// <summary>
    /// This block (4600 to 4640) is seeded entirely as AccountType.Income, including the recovery
    /// account at 4640.
    /// </summary>
    public const string ServiceChargeIncome    = "4600";
    public const string MaintenanceIncome      = "4610";
    public const string CommissionIncome       = "4620";
    public const string AdminFeeIncome         = "4630";
    /// <summary>
    /// Named as a recovery, not as income, but the catalogue still seeds it with
    /// AccountType.Income.
    /// </summary>
    public const string RegistrationRecovery   = "4640";

    // ---- receivables / prepayments / advances -------------------------------
    public const string OtherReceivables       = "1220";
    public const string PrepaidExpenses        = "1230";
    public const string AdvancesToSuppliers    = "1240";
    /// <summary>
    /// Although grouped here, this code is catalogued among the liabilities after AccruedExpenses,
    /// so AllCodes lists it there rather than with 1220 to 1240.
    /// </summary>
    public const string AdvancesFromCustomers  = "2210";
    /// <summary>
    /// An Asset that SeedInto does not flag IsBank, because only 1100 and 1150 are flagged.
    /// </summary>
    public const string PettyCash              = "1300";

    // ---- assets — fixed assets (Furniture and equipment, IT equipment,
    //      Motor vehicles, Leasehold improvements, Investment property) -----
    public const string FurnitureCost               = "1900";
    public const string FurnitureAccDep             = "1901";
    public const string OfficeEquipmentCost         = "1910";
    public const string OfficeEquipmentAccDep       = "1911";
    public const string ComputerEquipmentCost       = "1920";
    public const string ComputerEquipmentAccDep     = "1921";
    public const string MotorVehiclesCost           = "1930";
    public const string MotorVehiclesAccDep         = "1931";
    public const string LeaseholdImprovementsCost   = "1940";
    public const string LeaseholdImprovementsAccDep = "1941";
    /// <summary>
    /// Land has a cost account only, with no accumulated depreciation partner, unlike buildings at
    /// 1955 and 1956.
    /// </summary>
    public const string InvestmentPropertyLandCost  = "1950";
    public const string InvestmentPropertyBuildingsCost  = "1955";
    public const string InvestmentPropertyBuildingsAccDep = "1956";
    /// <summary>
    /// Follows the same pairing as the fixed assets but with accumulated amortisation at 1991,
    /// alongside AmortisationExpense (5510).
    /// </summary>
    public const string IntangibleAssetsCost        = "1990";
    public const string IntangibleAssetsAccAmort    = "1991";

    // ---- liabilities — accruals, payroll, loans, equity ---------------------
    public const string AccruedExpenses      = "2110";
    /// <summary>
    /// Balance-sheet side of SalariesAndWages (5300).
    /// </summary>
    public const string SalariesPayable      = "2120";
    public const string LoanPayableCurrent   = "2700";
    /// <summary>
    /// Current and non-current loan balances live in separate liability accounts, 2700 and 2900.
    /// </summary>
    public const string LoanPayableNonCurrent = "2900";
    /// <summary>
    /// Seeded as AccountType.Equity and catalogued directly after the second liability group.
    /// </summary>
    public const string OwnersDrawings       = "3200";

    // ---- income statement — additional property working income -------------
    public const string ParkingIncome            = "4650";
    public const string StorageIncome            = "4660";
    public const string AmenityIncome            = "4670";
    public const string ApplicationFeeIncome     = "4680";
    public const string LatePaymentFeeIncome     = "4690";
    public const string InterestIncome           = "4700";
    public const string OtherIncome              = "4710";
    public const string GainOnDisposal           = "4720";

    // ---- expenses — cost of rental operations (5100-5199) -------------------
    public const string RepairsAndMaintenance          = "5100";
    public const string CleaningServices               = "5110";
    public const string SecurityServices               = "5120";
    /// <summary>
    /// A separate account from FireSafetyEquipmentMaintenance (5199); services and equipment upkeep
    /// post to different codes.
    /// </summary>
    public const string FireAndLifeSafety              = "5121";
    public const string UtilitiesElectricity           = "5130";
    public const string UtilitiesGas                   = "5131";
    public const string UtilitiesCooling               = "5132";
    public const string UtilitiesWater                 = "5140";
    public const string SewerageCharges                = "5141";
    public const string PropertyInsurance              = "5150";
    /// <summary>
    /// An expense account, distinct from ManagementFeeIncome (4200).
    /// </summary>
    public const string PropertyManagementFees         = "5160";
    public const string PestControl                    = "5170";
    public const string LandscapingAndCam              = "5180";
    public const string WasteDisposal                  = "5190";
    public const string ElevatorMaintenance            = "5195";
    public const string HvacMaintenance                = "5196";
    public const string PoolMaintenance                = "5197";
    public const string GeneratorMaintenance           = "5198";
    public const string FireSafetyEquipmentMaintenance = "5199";

    // ---- expenses — general and administrative (5300-5499) ------------------
    public const string SalariesAndWages       = "5300";
    public const string StaffBenefits          = "5310";
    public const string OfficeRent             = "5320";
    public const string OfficeSuppliesAndStationery = "5330";
    public const string TelephoneAndInternet   = "5340";
    public const string PostageAndCourier      = "5350";
    public const string MarketingAndAdvertising = "5360";
    public const string VehicleRunningExpenses = "5370";
    public const string TrainingAndDevelopment = "5380";
    public const string RecruitmentExpenses    = "5390";
    public const string SoftwareSubscriptions  = "5400";
    public const string ProfessionalFeesLegal  = "5410";
    public const string ProfessionalFeesAudit  = "5420";
    public const string BankCharges            = "5430";
    public const string TravelAndEntertainment = "5440";
    public const string DonationsAndCsr        = "5450";
    public const string LicenceAndGovernmentFees = "5460";
    public const string SubscriptionsAndMemberships = "5470";
    /// <summary>
    /// Catalogued and seeded with the general and administrative expenses rather than the non-cash
    /// block that starts at 5500.
    /// </summary>
    public const string InterestExpense        = "5490";

    // ---- expenses — non-cash and other ---------------------------------------
    public const string DepreciationExpense    = "5500";
    public const string AmortisationExpense    = "5510";
    public const string BadDebtExpense         = "5520";
    public const string MiscellaneousExpenses  = "5900";
    public const string LossOnDisposal         = "5990";

    // ---- account names -------------------------------------------------------
    // Shared so callers can resolve the account without hard-coding the name in
    // two places.
    public const string UnearnedRevenueName = "Unearned rent and charges";

    /// <summary>
    /// The property operating expense accounts.
    /// </summary>
    public static readonly IReadOnlyList<string> PropertyOperatingExpenseCodes =
    [ RepairsAndMaintenance, CleaningServices, SecurityServices, FireAndLifeSafety,
      UtilitiesElectricity, UtilitiesGas, UtilitiesCooling, UtilitiesWater, SewerageCharges,
      PropertyInsurance, PropertyManagementFees, PestControl, LandscapingAndCam, WasteDisposal,
      ElevatorMaintenance, HvacMaintenance, PoolMaintenance, GeneratorMaintenance,
      FireSafetyEquipmentMaintenance ];

    /// <summary>
    /// A fixed list of ten codes, not derived from the catalogue, so adding an expense account to
    /// Accounts does not add it here.
    /// </summary>
    public static readonly IReadOnlyList<string> GeneralAndAdminExpenseCodes =
    [ SalariesAndWages, StaffBenefits, OfficeRent, OfficeSuppliesAndStationery,
      TelephoneAndInternet, SoftwareSubscriptions, ProfessionalFeesLegal,
      ProfessionalFeesAudit, BankCharges, TravelAndEntertainment ];

    // ---- full catalogue of account codes, names, categories and types ---------
    // Used by SeedInto(), AllCodes() and AllAccounts().
    private static readonly (string Code, string NameEn, string NameAr,
        AccountType Type, bool Eliminates)[] Accounts = new (string, string, string, AccountType, bool)[]
    {
        (BankOperating,       "Bank - operating",                          "البنك - التشغيلي",                 AccountType.Asset,     false),
        (BankDeposits,        "Bank - security deposits",                  "البنك - ودائع التأمين",            AccountType.Asset,     false),
        (ChequesInCollection, "Cheques in course of collection",           "شيكات برسم التحصيل",              AccountType.Asset,     false),
        (RentReceivable,      "Rent receivable",                           "إيجارات مستحقة القبض",             AccountType.Asset,     false),
        (TenantReceivable,    "Tenant charges receivable",                 "رسوم مستحقة على المستأجر",        AccountType.Asset,     false),
        (OwnerReceivable,     "Owner receivable (due from)",               "مستحق من المالك",                  AccountType.Asset,     eliminates: true),
        (StraightLineAccrual, "Straight-line rent accrual",                "تسوية الإيجار بالقسط الثابت",      AccountType.Asset,     false),

        (AccountsPayable,     "Accounts payable",                          "ذمم دائنة",                        AccountType.Liability, false),
        (UnearnedRevenue,     "Unearned rent and charges",                 "إيرادات إيجار ورسوم غير مكتسبة",   AccountType.Liability, false),
        (OutputVat,           "Output VAT",                                "ضريبة القيمة المضافة على المخرجات", AccountType.Liability, false),
        (TenantDeposit,       "Tenant deposit liability",                  "التزام ودائع المستأجرين",          AccountType.Liability, false),
        (OwnerPayable,        "Owner payable (due to)",                    "مستحق للمالك",                     AccountType.Liability, eliminates: true),

        (OwnersCapital,       "Owner's capital",                           "رأس مال المالك",                  AccountType.Equity,    false),
        (RetainedEarnings,    "Retained earnings",                         "أرباح مُبقاة",                     AccountType.Equity,    false),
        (OpeningBalanceEquity, "Opening balance equity",                   "حقوق ملكية الأرصدة الافتتاحية",   AccountType.Equity,    false),

        (RentalIncome,        "Rental income",                             "إيرادات الإيجار",                  AccountType.Income,   false),
        (ManagementFeeIncome, "Management fee income",                     "إيرادات رسوم الإدارة",            AccountType.Income,   false),
        (BounceChargeIncome,  "Bounce charge income",                      "إيرادات رسوم ارتداد الشيكات",     AccountType.Income,   false),
        (ForfeitureIncome,    "Deposit forfeiture income",                 "إيرادات مصادرة الودائع",          AccountType.Income,   false),
        (PenaltyIncome,       "Termination penalty income",                "إيرادات غرامات الإنهاء",          AccountType.Income,   false),
        (InputVat,            "Input VAT (recoverable)",                   "ضريبة القيمة المضافة على المدخلات", AccountType.Asset, false),
        (ServiceChargeIncome, "Service charge income",                     "إيرادات رسوم الخدمة",             AccountType.Income,   false),
        (MaintenanceIncome,   "Maintenance recharge income",               "إيرادات إعادة تحميل الصيانة",     AccountType.Income,   false),
        (CommissionIncome,    "Commission income",                         "إيرادات العمولة",                  AccountType.Income,   false),
        (AdminFeeIncome,      "Administrative fee income",                 "إيرادات الرسوم الإدارية",         AccountType.Income,   false),
        (RegistrationRecovery, "Registration fee recovery",                "استرداد رسوم التسجيل",            AccountType.Income,   false),

        (OtherReceivables,      "Other receivables",                       "حسابات مدينة أخرى",               AccountType.Asset, false),
        (PrepaidExpenses,       "Prepaid expenses",                        "مصروفات مدفوعة مقدماً",           AccountType.Asset, false),
        (AdvancesToSuppliers,   "Advances to suppliers",                   "دفعات مقدمة للموردين",            AccountType.Asset, false),
        (PettyCash,             "Petty cash",                              "صندوق النثرية",                   AccountType.Asset, false),

        (FurnitureCost,               "Furniture and fixtures - cost",                  "أثاث وتجهيزات - التكلفة",                AccountType.Asset, false),
        (FurnitureAccDep,             "Furniture and fixtures - accumulated depreciation", "أثاث وتجهيزات - مجمع الإهلاك",           AccountType.Asset, false),
        (OfficeEquipmentCost,         "Office equipment - cost",                        "معدات مكتبية - التكلفة",                 AccountType.Asset, false),
        (OfficeEquipmentAccDep,       "Office equipment - accumulated depreciation",    "معدات مكتبية - مجمع الإهلاك",            AccountType.Asset, false),
        (ComputerEquipmentCost,       "Computer equipment - cost",                      "أجهزة حاسوب - التكلفة",                   AccountType.Asset, false),
        (ComputerEquipmentAccDep,     "Computer equipment - accumulated depreciation",  "أجهزة حاسوب - مجمع الإهلاك",              AccountType.Asset, false),
        (MotorVehiclesCost,           "Motor vehicles - cost",                          "مركبات - التكلفة",                       AccountType.Asset, false),
        (MotorVehiclesAccDep,         "Motor vehicles - accumulated depreciation",      "مركبات - مجمع الإهلاك",                   AccountType.Asset, false),
        (LeaseholdImprovementsCost,   "Leasehold improvements - cost",                  "تحسينات على عقار مستأجر - التكلفة",       AccountType.Asset, false),
        (LeaseholdImprovementsAccDep, "Leasehold improvements - accumulated depreciation", "تحسينات على عقار مستأجر - مجمع الإهلاك", AccountType.Asset, false),
        (InvestmentPropertyLandCost,  "Investment property - land - cost",              "عقار استثماري - أرض - التكلفة",            AccountType.Asset, false),
        (InvestmentPropertyBuildingsCost, "Investment property - buildings - cost",     "عقار استثماري - مبانٍ - التكلفة",          AccountType.Asset, false),
        (InvestmentPropertyBuildingsAccDep, "Investment property - buildings - accumulated depreciation", "عقار استثماري - مبانٍ - مجمع الإهلاك", AccountType.Asset, false),
        (IntangibleAssetsCost,        "Intangible assets - cost",                       "أصول غير ملموسة - التكلفة",               AccountType.Asset, false),
        (IntangibleAssetsAccAmort,    "Intangible assets - accumulated amortisation",   "أصول غير ملموسة - مجمع الإطفاء",           AccountType.Asset, false),

        (AccruedExpenses,       "Accrued expenses",                          "مصروفات مستحقة",                  AccountType.Liability, false),
        (AdvancesFromCustomers, "Advances from customers",                   "دفعات مقدمة من العملاء",          AccountType.Liability, false),
        (SalariesPayable,       "Salaries payable",                          "رواتب مستحقة الدفع",              AccountType.Liability, false),
        (LoanPayableCurrent,    "Loan payable - current portion",            "قرض مستحق الدفع - الجزء المتداول", AccountType.Liability, false),
        (LoanPayableNonCurrent, "Loan payable - non-current",                "قرض مستحق الدفع - غير متداول",     AccountType.Liability, false),

        (OwnersDrawings,       "Owner's drawings",                          "مسحوبات المالك",                  AccountType.Equity,    false),

        (ParkingIncome,        "Parking income",                            "إيرادات مواقف السيارات",          AccountType.Income,   false),
        (StorageIncome,        "Storage income",                            "إيرادات التخزين",                  AccountType.Income,   false),
        (AmenityIncome,        "Amenity and facility income",               "إيرادات المرافق والمنشآت",        AccountType.Income,   false),
        (ApplicationFeeIncome, "Application and screening fee income",      "إيرادات رسوم طلب الاستئجار والفحص", AccountType.Income, false),
        (LatePaymentFeeIncome, "Late payment fee income",                   "إيرادات رسوم التأخير في السداد",   AccountType.Income, false),
        (InterestIncome,       "Interest income",                           "إيرادات الفوائد",                  AccountType.Income, false),
        (OtherIncome,          "Other income",                              "إيرادات أخرى",                    AccountType.Income, false),
        (GainOnDisposal,       "Gain on disposal of fixed assets",         "أرباح استبعاد أصول ثابتة",          AccountType.Income, false),

        (RepairsAndMaintenance, "Repairs and maintenance",                   "إصلاحات وصيانة",                  AccountType.Expense, false),
        (CleaningServices,     "Cleaning services",                         "خدمات التنظيف",                    AccountType.Expense, false),
        (SecurityServices,     "Security services",                         "خدمات الأمن",                      AccountType.Expense, false),
        (FireAndLifeSafety,    "Fire and life safety services",              "خدمات السلامة من الحريق",         AccountType.Expense, false),
        (UtilitiesElectricity, "Utilities - electricity",                   "مرافق - كهرباء",                   AccountType.Expense, false),
        (UtilitiesGas,         "Utilities - gas",                           "مرافق - غاز",                      AccountType.Expense, false),
        (UtilitiesCooling,     "Utilities - cooling",                       "مرافق - تبريد",                    AccountType.Expense, false),
        (UtilitiesWater,       "Utilities - water",                         "مرافق - مياه",                     AccountType.Expense, false),
        (SewerageCharges,      "Sewerage charges",                          "رسوم الصرف الصحي",                 AccountType.Expense, false),
        (PropertyInsurance,    "Property insurance",                        "تأمين العقار",                    AccountType.Expense, false),
        (PropertyManagementFees, "Property management fees",                "رسوم إدارة العقار",               AccountType.Expense, false),
        (PestControl,          "Pest control",                              "مكافحة الآفات",                    AccountType.Expense, false),
        (LandscapingAndCam,    "Landscaping and common area maintenance",   "تنسيق الحدائق وصيانة المناطق المشتركة", AccountType.Expense, false),
        (WasteDisposal,        "Waste disposal",                            "التخلص من النفايات",               AccountType.Expense, false),
        (ElevatorMaintenance,  "Elevator maintenance contract",             "عقد صيانة المصاعد",               AccountType.Expense, false),
        (HvacMaintenance,      "HVAC maintenance contract",                 "عقد صيانة التكييف",                AccountType.Expense, false),
        (PoolMaintenance,      "Swimming pool maintenance",                 "صيانة حمام السباحة",               AccountType.Expense, false),
        (GeneratorMaintenance, "Generator maintenance",                     "صيانة المولد الاحتياطي",           AccountType.Expense, false),
        (FireSafetyEquipmentMaintenance, "Fire safety equipment maintenance", "صيانة معدات السلامة من الحريق", AccountType.Expense, false),

        (SalariesAndWages,     "Salaries and wages",                        "رواتب وأجور",                      AccountType.Expense, false),
        (StaffBenefits,        "Staff benefits",                            "مزايا الموظفين",                   AccountType.Expense, false),
        (OfficeRent,           "Office rent",                               "إيجار المكتب",                      AccountType.Expense, false),
        (OfficeSuppliesAndStationery, "Office supplies and stationery",      "لوازم مكتبية وقرطاسية",           AccountType.Expense, false),
        (TelephoneAndInternet, "Telephone and internet",                    "هاتف وإنترنت",                     AccountType.Expense, false),
        (PostageAndCourier,    "Postage and courier",                       "بريد وشحن",                        AccountType.Expense, false),
        (MarketingAndAdvertising, "Marketing and advertising",              "تسويق وإعلان",                    AccountType.Expense, false),
        (VehicleRunningExpenses, "Vehicle running expenses",                "مصاريف تشغيل المركبات",           AccountType.Expense, false),
        (TrainingAndDevelopment, "Training and development",                 "تدريب وتطوير",                    AccountType.Expense, false),
        (RecruitmentExpenses,  "Recruitment expenses",                      "مصاريف التوظيف",                   AccountType.Expense, false),
        (SoftwareSubscriptions, "Software subscriptions",                   "اشتراكات برمجيات",                 AccountType.Expense, false),
        (ProfessionalFeesLegal, "Professional fees - legal",                "أتعاب مهنية - قانونية",            AccountType.Expense, false),
        (ProfessionalFeesAudit, "Professional fees - audit and accounting", "أتعاب مهنية - تدقيق ومحاسبة",     AccountType.Expense, false),
        (BankCharges,          "Bank charges",                              "رسوم بنكية",                       AccountType.Expense, false),
        (TravelAndEntertainment, "Travel and entertainment",                "سفر وضيافة",                       AccountType.Expense, false),
        (DonationsAndCsr,      "Donations and CSR",                        "تبرعات ومسؤولية مجتمعية",         AccountType.Expense, false),
        (LicenceAndGovernmentFees, "Licence and government fees",           "رسوم التراخيص والجهات الحكومية",   AccountType.Expense, false),
        (SubscriptionsAndMemberships, "Subscriptions and memberships",      "اشتراكات وعضويات",                 AccountType.Expense, false),
        (InterestExpense,      "Interest expense",                          "مصروف الفوائد",                   AccountType.Expense, false),

        (DepreciationExpense,  "Depreciation expense",                      "مصروف الإهلاك",                    AccountType.Expense, false),
        (AmortisationExpense,  "Amortisation expense",                      "مصروف الإطفاء",                    AccountType.Expense, false),
        (BadDebtExpense,       "Bad debt expense",                          "مصروف ديون معدومة",                AccountType.Expense, false),
        (MiscellaneousExpenses, "Miscellaneous expenses",                   "مصروفات متنوعة",                  AccountType.Expense, false),
        (LossOnDisposal,       "Loss on disposal of fixed assets",          "خسائر استبعاد أصول ثابتة",          AccountType.Expense, false),
    };

    /// <summary>
    /// The ordered list of account codes this template seeds. Surfaced so other
    /// modules need not hardcode the set.
    /// </summary>
    public static IReadOnlyList<string> AllCodes() =>
        Accounts.Select(a => a.Code).ToList();

    /// <summary>
    /// The template's accounts as code+name pairs, for UI surfacing.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name)> AllAccounts() =>
        Accounts.Select(a => (a.Code, a.NameEn)).ToList();

    /// <summary>
    /// Populate an entity's chart of accounts with the UAE-aware set, then seed the
    /// charge-code catalogue and the setting defaults.
    /// </summary>
    public static void SeedInto(BooksFile books, string entityId) =>
        SeedInto(books, entityId, TaxSetup.Uae);

    /// <summary>Jurisdiction-aware seeding: the tax setup is passed on to the
    /// charge-code catalogue, not hard-coded.</summary>
    public static void SeedInto(BooksFile books, string entityId, TaxSetup tax)
    {
        // Iterates the catalogue in declaration order, so AddAccount receives accounts in the same
        // order that AllCodes and AllAccounts return them.
        foreach (var a in Accounts)
        {
            // Bank accounts feed the cash flow statement.
            var isCashBank = a.Code == BankOperating || a.Code == BankDeposits;
            // IsClearing comes straight from the catalogue flag, which is true only for 1800 and
            // 2500, and IsBank is true only for 1100 and 1150. For example, 1190 is an Asset entry
            // with Eliminates false, so it is created with IsClearing false and IsBank false.
            books.AddAccount(new Account(entityId, a.Code, a.NameEn, a.NameAr, a.Type,
                IsClearing: a.Eliminates, IsBank: isCashBank));
        }

        // Runs only after the loop has added every catalogue account for this entity. The tax
        // setup passed here is TaxSetup.Uae when the two-argument overload is used.
        ChargeCodes.SeedInto(books, entityId, tax);
        // Setting defaults are seeded last, after both the accounts and the charge codes for the
        // entity.
        books.SeedSettingDefaults(entityId);
    }
}
