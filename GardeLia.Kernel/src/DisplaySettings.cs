namespace GardeLia.Kernel;

/// <summary>Keys and default values of the display settings.</summary>
public static class DisplaySettings
{
    public const string DateFormat = "date_format";
    public const string DateFormatDefault = "yyyy-MM-dd";

    /// <summary>
    /// Each pair is a setting key followed by its default value.
    /// </summary>
    public static readonly (string, string)[] Defaults = [(DateFormat, DateFormatDefault)];
}
