/*
 * Stores and reads an entity's country, region and city as per-entity settings in a BooksFile. The
 * country is normalised to upper case and falls back to the AE code when none is stored, and the
 * country-based checks delegate to Countries.
 */
namespace GardeLia.Kernel;

public static class EntityJurisdiction
{
    public const string CountryKey = "country";
    public const string RegionKey = "region";
    public const string CityKey = "city";

    public static string CountryOf(BooksFile books, string entityId)
    {
        var c = books.GetSetting(entityId, CountryKey);
        // Null or empty falls back to AE; any other value is trimmed and upper-cased, so a stored
        // " gb" reads as GB.
        return string.IsNullOrEmpty(c) ? Countries.Uae : c.Trim().ToUpperInvariant();
    }

    public static bool IsUae(BooksFile books, string entityId) =>
        Countries.IsUae(CountryOf(books, entityId));

    public static bool IsArabicSpeaking(BooksFile books, string entityId) =>
        Countries.IsArabicSpeaking(CountryOf(books, entityId));

    public static string? RegionOf(BooksFile books, string entityId) =>
        books.GetSetting(entityId, RegionKey);

    public static string? CityOf(BooksFile books, string entityId) =>
        books.GetSetting(entityId, CityKey);

    public static void Record(BooksFile books, string entityId, string country, string? region, string? city)
    {
        books.SetSetting(entityId, CountryKey, country.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(region)) books.SetSetting(entityId, RegionKey, region.Trim());
        if (!string.IsNullOrWhiteSpace(city)) books.SetSetting(entityId, CityKey, city.Trim());
    }

    /// <summary>
    /// Record keeps an existing region or city when the new value is blank, and Rewrite then
    /// removes them, so a blank value clears the stored one.
    /// </summary>
    public static void Rewrite(BooksFile books, string entityId, string country, string? region, string? city)
    {
        Record(books, entityId, country, region, city);
        if (string.IsNullOrWhiteSpace(region)) books.RemoveSetting(entityId, RegionKey);
        if (string.IsNullOrWhiteSpace(city)) books.RemoveSetting(entityId, CityKey);
    }
}
