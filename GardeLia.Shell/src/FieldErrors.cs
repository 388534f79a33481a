namespace GardeLia.Shell;

/// <summary>The error a form field shows, and the standing sentence when there is none.</summary>
/// <remarks>
/// Only what is shown is short; the field's own label is left as it is.
/// </remarks>
public static class FieldErrors
{
    /// <summary>Longer than this and the line is reading, not a cue.</summary>
    public const int ShortLimit = 24;

    /// <summary>For when a field's label would not fit after "Check ".</summary>
    public const string Fallback = "Check this";

    /// <summary>"Supplier" becomes "Check the supplier", "Starts" becomes "Check the start date";
    /// a label whose cue would be longer than ShortLimit becomes "Check this".</summary>
    public static string Short(string fieldLabel)
    {
        string name = (fieldLabel ?? "").Trim();
        if (name.Length == 0) return Fallback;
        string article = name switch
        {
            "Starts" => "the start date",
            "Ends" => "the end date",
            "Renewal of" => "the renewal",
            _ => "the " + (name.Length > 1 && char.IsUpper(name[1]) ? name : char.ToLowerInvariant(name[0]) + name[1..]),
        };
        string cue = "Check " + article;
        // "Check " takes 6 characters, so a cue fits only when the article part is 18 or fewer.
        return cue.Length <= ShortLimit ? cue : Fallback;
    }
}
