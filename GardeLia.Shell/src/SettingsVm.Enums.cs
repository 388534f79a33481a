namespace GardeLia.Shell;

/// <summary>The settings page's groups.</summary>
public enum SettingsGroupKind { ReadOnly, DisplayFormats, Appearance, Backups, Security, StartUp, Company, FinancialYear }

/// <summary>The app's colour scheme: follow the system's, or a fixed light or dark one.</summary>
public enum ThemeChoice { System, Light, Dark }

/// <summary>
/// How amounts show their currency: by ISO code or by symbol.
/// </summary>
public enum CurrencyDisplay { IsoCode, Symbol }

/// <summary>
/// Iso is year-month-day order; the others are named by their order.
/// </summary>
public enum DateOrder { Iso, DayMonthYear, MonthDayYear }

public enum DecimalSeparator { Point, Comma }
