/*
 * Keeps an entity's tax registration state in BooksFile settings, falling back on its TRN and
 * standard-rate tax entries when no flag is stored. RegisterFrom records the flag and start date
 * and adds an SR rate starting that day. CorrectFrom needs a stored start date and hands it and
 * the new one to MoveUnusedTaxRate.
 */
namespace GardeLia.Kernel;

public static class TaxRegistration
{
    public const string Key = "tax_registered";
    public const string FromKey = "tax_registered_from";

    public const string StandardCode = "SR";

    /// <summary>
    /// A stored flag always decides, and only the exact text yes counts as registered. Without a
    /// flag, a non-blank TRN or a positive SR rate on the given date implies registration.
    /// </summary>
    public static bool IsRegistered(BooksFile books, string entityId, DateOnly on)
    {
        var flag = books.GetSetting(entityId, Key);
        if (flag == null)
        {
            var entity = books.GetEntities().FirstOrDefault(e => e.Id == entityId);
            return !string.IsNullOrWhiteSpace(entity?.Trn)
                || books.GetTaxRate(entityId, StandardCode, on) is { RateBasisPoints: > 0 };
        }
        return flag == "yes";
    }

    public static void Record(BooksFile books, string entityId, bool registered) =>
        books.SetSetting(entityId, Key, registered ? "yes" : "no");

    public static DateOnly? RegisteredFrom(BooksFile books, string entityId) =>
        DateOnly.TryParseExact(books.GetSetting(entityId, FromKey), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when) ? when : null;

    /// <summary>
    /// The flag and start date are written before the duplicate check, so they are updated even
    /// when false is returned because an SR rate already starts on that date.
    /// </summary>
    public static bool RegisterFrom(BooksFile books, string entityId,
        DateOnly from, int standardRateBasisPoints)
    {
        Record(books, entityId, true);
        books.SetSetting(entityId, FromKey, from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        var rates = books.GetTaxRates(entityId);
        if (rates.Any(r => r.TaxCode == StandardCode && r.EffectiveFrom == from))
            return false;
        books.AddTaxRate(new TaxRate(entityId, StandardCode, from, standardRateBasisPoints));
        return true;
    }

    public static void CorrectFrom(BooksFile books, string entityId, DateOnly to)
    {
        var current = RegisteredFrom(books, entityId)
            ?? throw new InvalidOperationException("No registration date is recorded.");
        books.MoveUnusedTaxRate(entityId, StandardCode, current, to,
            (FromKey, to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
