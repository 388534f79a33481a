/*
 * Builds two fixed lookup tables from pipe-delimited string constants and answers questions about
 * them. One is a list of countries, each with a two-letter code, display name, currency code and a
 * boolean parsed from a fourth field; the other is a list of currency codes with names. The
 * country list is parsed once in the static constructor, sorted by name and indexed by code, while
 * the currency list is parsed by a static field initializer and kept in table order. Lookups trim
 * their input and ignore case, and every public method accepts null without throwing, returning
 * null, an empty string or false.
 */
namespace GardeLia.Kernel;

public static class Countries
{
    /// <summary>
    /// Used in two ways: IsUae compares against it without consulting Table, and
    /// EntityJurisdiction.CountryOf returns it when an entity has no country setting.
    /// </summary>
    public const string Uae = "AE";

    /// <summary>
    /// One row per line in the form code|name|currency|flag. The parser reads four fields by index,
    /// so every row must keep all three pipes even when the currency or flag is blank, as the
    /// Antarctica row does. Otherwise type initialization fails with an IndexOutOfRangeException on
    /// first use of the class, and a name containing a pipe would shift its fields. The flag is
    /// true only for the exact text A. The last row has no trailing newline, which the split
    /// tolerates, and codes must be unique ignoring case because ToDictionary rejects duplicates.
    /// </summary>
    private const string Table =
        "AD|Andorra|EUR|\n"+
        "AE|United Arab Emirates|AED|A\n"+
        "AF|Afghanistan|AFN|\n"+
        "AG|Antigua and Barbuda|XCD|\n"+
        "AI|Anguilla|XCD|\n"+
        "AL|Albania|ALL|\n"+
        "AM|Armenia|AMD|\n"+
        "AO|Angola|AOA|\n"+
        "AQ|Antarctica||\n"+
        "AR|Argentina|ARS|\n"+
        "AS|American Samoa|USD|\n"+
        "AT|Austria|EUR|\n"+
        "AU|Australia|AUD|\n"+
        "AW|Aruba|AWG|\n"+
        "AX|Åland Islands|EUR|\n"+
        "AZ|Azerbaijan|AZN|\n"+
        "BA|Bosnia and Herzegovina|BAM|\n"+
        "BB|Barbados|BBD|\n"+
        "BD|Bangladesh|BDT|\n"+
        "BE|Belgium|EUR|\n"+
        "BF|Burkina Faso|XOF|\n"+
        "BG|Bulgaria|EUR|\n"+
        "BH|Bahrain|BHD|A\n"+
        "BI|Burundi|BIF|\n"+
        "BJ|Benin|XOF|\n"+
        "BL|Saint Barthélemy|EUR|\n"+
        "BM|Bermuda|BMD|\n"+
        "BN|Brunei|BND|\n"+
        "BO|Bolivia|BOB|\n"+
        "BQ|Caribbean Netherlands|USD|\n"+
        "BR|Brazil|BRL|\n"+
        "BS|Bahamas|BSD|\n"+
        "BT|Bhutan|BTN|\n"+
        "BV|Bouvet Island|NOK|\n"+
        "BW|Botswana|BWP|\n"+
        "BY|Belarus|BYN|\n"+
        "BZ|Belize|BZD|\n"+
        "CA|Canada|CAD|\n"+
        "CC|Cocos (Keeling) Islands|AUD|\n"+
        "CD|Congo (Democratic Republic)|CDF|\n"+
        "CF|Central African Republic|XAF|\n"+
        "CG|Congo (Republic)|XAF|\n"+
        "CH|Switzerland|CHF|\n"+
        "CI|Côte d'Ivoire (Ivory Coast)|XOF|\n"+
        "CK|Cook Islands|NZD|\n"+
        "CL|Chile|CLP|\n"+
        "CM|Cameroon|XAF|\n"+
        "CN|China|CNY|\n"+
        "CO|Colombia|COP|\n"+
        "CR|Costa Rica|CRC|\n"+
        "CU|Cuba|CUP|\n"+
        "CV|Cabo Verde|CVE|\n"+
        "CW|Curaçao|XCG|\n"+
        "CX|Christmas Island|AUD|\n"+
        "CY|Cyprus|EUR|\n"+
        "CZ|Czechia|CZK|\n"+
        "DE|Germany|EUR|\n"+
        "DJ|Djibouti|DJF|A\n"+
        "DK|Denmark|DKK|\n"+
        "DM|Dominica|XCD|\n"+
        "DO|Dominican Republic|DOP|\n"+
        "DZ|Algeria|DZD|A\n"+
        "EC|Ecuador|USD|\n"+
        "EE|Estonia|EUR|\n"+
        "EG|Egypt|EGP|A\n"+
        "EH|Western Sahara|MAD|\n"+
        "ER|Eritrea|ERN|\n"+
        "ES|Spain|EUR|\n"+
        "ET|Ethiopia|ETB|\n"+
        "FI|Finland|EUR|\n"+
        "FJ|Fiji|FJD|\n"+
        "FK|Falkland Islands|FKP|\n"+
        "FM|Micronesia|USD|\n"+
        "FO|Faroe Islands|DKK|\n"+
        "FR|France|EUR|\n"+
        "GA|Gabon|XAF|\n"+
        "GB|United Kingdom|GBP|\n"+
        "GD|Grenada|XCD|\n"+
        "GE|Georgia|GEL|\n"+
        "GF|French Guiana|EUR|\n"+
        "GG|Guernsey|GBP|\n"+
        "GH|Ghana|GHS|\n"+
        "GI|Gibraltar|GIP|\n"+
        "GL|Greenland|DKK|\n"+
        "GM|Gambia|GMD|\n"+
        "GN|Guinea|GNF|\n"+
        "GP|Guadeloupe|EUR|\n"+
        "GQ|Equatorial Guinea|XAF|\n"+
        "GR|Greece|EUR|\n"+
        "GS|South Georgia and the South Sandwich Islands|GBP|\n"+
        "GT|Guatemala|GTQ|\n"+
        "GU|Guam|USD|\n"+
        "GW|Guinea-Bissau|XOF|\n"+
        "GY|Guyana|GYD|\n"+
        "HK|Hong Kong|HKD|\n"+
        "HM|Heard Island and McDonald Islands|AUD|\n"+
        "HN|Honduras|HNL|\n"+
        "HR|Croatia|EUR|\n"+
        "HT|Haiti|HTG|\n"+
        "HU|Hungary|HUF|\n"+
        "ID|Indonesia|IDR|\n"+
        "IE|Ireland|EUR|\n"+
        "IL|Israel|ILS|\n"+
        "IM|Isle of Man|GBP|\n"+
        "IN|India|INR|\n"+
        "IO|British Indian Ocean Territory|USD|\n"+
        "IQ|Iraq|IQD|A\n"+
        "IR|Iran|IRR|\n"+
        "IS|Iceland|ISK|\n"+
        "IT|Italy|EUR|\n"+
        "JE|Jersey|GBP|\n"+
        "JM|Jamaica|JMD|\n"+
        "JO|Jordan|JOD|A\n"+
        "JP|Japan|JPY|\n"+
        "KE|Kenya|KES|\n"+
        "KG|Kyrgyzstan|KGS|\n"+
        "KH|Cambodia|KHR|\n"+
        "KI|Kiribati|AUD|\n"+
        "KM|Comoros|KMF|A\n"+
        "KN|Saint Kitts and Nevis|XCD|\n"+
        "KP|North Korea|KPW|\n"+
        "KR|South Korea|KRW|\n"+
        "KW|Kuwait|KWD|A\n"+
        "KY|Cayman Islands|KYD|\n"+
        "KZ|Kazakhstan|KZT|\n"+
        "LA|Laos|LAK|\n"+
        "LB|Lebanon|LBP|A\n"+
        "LC|Saint Lucia|XCD|\n"+
        "LI|Liechtenstein|CHF|\n"+
        "LK|Sri Lanka|LKR|\n"+
        "LR|Liberia|LRD|\n"+
        "LS|Lesotho|LSL|\n"+
        "LT|Lithuania|EUR|\n"+
        "LU|Luxembourg|EUR|\n"+
        "LV|Latvia|EUR|\n"+
        "LY|Libya|LYD|A\n"+
        "MA|Morocco|MAD|A\n"+
        "MC|Monaco|EUR|\n"+
        "MD|Moldova|MDL|\n"+
        "ME|Montenegro|EUR|\n"+
        "MF|Saint Martin (French part)|EUR|\n"+
        "MG|Madagascar|MGA|\n"+
        "MH|Marshall Islands|USD|\n"+
        "MK|North Macedonia|MKD|\n"+
        "ML|Mali|XOF|\n"+
        "MM|Myanmar|MMK|\n"+
        "MN|Mongolia|MNT|\n"+
        "MO|Macao|MOP|\n"+
        "MP|Northern Mariana Islands|USD|\n"+
        "MQ|Martinique|EUR|\n"+
        "MR|Mauritania|MRU|A\n"+
        "MS|Montserrat|XCD|\n"+
        "MT|Malta|EUR|\n"+
        "MU|Mauritius|MUR|\n"+
        "MV|Maldives|MVR|\n"+
        "MW|Malawi|MWK|\n"+
        "MX|Mexico|MXN|\n"+
        "MY|Malaysia|MYR|\n"+
        "MZ|Mozambique|MZN|\n"+
        "NA|Namibia|NAD|\n"+
        "NC|New Caledonia|XPF|\n"+
        "NE|Niger|XOF|\n"+
        "NF|Norfolk Island|AUD|\n"+
        "NG|Nigeria|NGN|\n"+
        "NI|Nicaragua|NIO|\n"+
        "NL|Netherlands|EUR|\n"+
        "NO|Norway|NOK|\n"+
        "NP|Nepal|NPR|\n"+
        "NR|Nauru|AUD|\n"+
        "NU|Niue|NZD|\n"+
        "NZ|New Zealand|NZD|\n"+
        "OM|Oman|OMR|A\n"+
        "PA|Panama|PAB|\n"+
        "PE|Peru|PEN|\n"+
        "PF|French Polynesia|XPF|\n"+
        "PG|Papua New Guinea|PGK|\n"+
        "PH|Philippines|PHP|\n"+
        "PK|Pakistan|PKR|\n"+
        "PL|Poland|PLN|\n"+
        "PM|Saint Pierre and Miquelon|EUR|\n"+
        "PN|Pitcairn Islands|NZD|\n"+
        "PR|Puerto Rico|USD|\n"+
        "PS|Palestine|ILS|A\n"+
        "PT|Portugal|EUR|\n"+
        "PW|Palau|USD|\n"+
        "PY|Paraguay|PYG|\n"+
        "QA|Qatar|QAR|A\n"+
        "RE|Réunion|EUR|\n"+
        "RO|Romania|RON|\n"+
        "RS|Serbia|RSD|\n"+
        "RU|Russia|RUB|\n"+
        "RW|Rwanda|RWF|\n"+
        "SA|Saudi Arabia|SAR|A\n"+
        "SB|Solomon Islands|SBD|\n"+
        "SC|Seychelles|SCR|\n"+
        "SD|Sudan|SDG|A\n"+
        "SE|Sweden|SEK|\n"+
        "SG|Singapore|SGD|\n"+
        "SH|Saint Helena, Ascension and Tristan da Cunha|SHP|\n"+
        "SI|Slovenia|EUR|\n"+
        "SJ|Svalbard and Jan Mayen|NOK|\n"+
        "SK|Slovakia|EUR|\n"+
        "SL|Sierra Leone|SLE|\n"+
        "SM|San Marino|EUR|\n"+
        "SN|Senegal|XOF|\n"+
        "SO|Somalia|SOS|A\n"+
        "SR|Suriname|SRD|\n"+
        "SS|South Sudan|SSP|\n"+
        "ST|São Tomé and Príncipe|STN|\n"+
        "SV|El Salvador|USD|\n"+
        "SX|Sint Maarten (Dutch part)|XCG|\n"+
        "SY|Syria|SYP|A\n"+
        "SZ|Eswatini|SZL|\n"+
        "TC|Turks and Caicos Islands|USD|\n"+
        "TD|Chad|XAF|\n"+
        "TF|French Southern Territories|EUR|\n"+
        "TG|Togo|XOF|\n"+
        "TH|Thailand|THB|\n"+
        "TJ|Tajikistan|TJS|\n"+
        "TK|Tokelau|NZD|\n"+
        "TL|Timor-Leste|USD|\n"+
        "TM|Turkmenistan|TMT|\n"+
        "TN|Tunisia|TND|A\n"+
        "TO|Tonga|TOP|\n"+
        "TR|Türkiye (Turkey)|TRY|\n"+
        "TT|Trinidad and Tobago|TTD|\n"+
        "TV|Tuvalu|AUD|\n"+
        "TW|Taiwan|TWD|\n"+
        "TZ|Tanzania|TZS|\n"+
        "UA|Ukraine|UAH|\n"+
        "UG|Uganda|UGX|\n"+
        "UM|United States Minor Outlying Islands|USD|\n"+
        "US|United States|USD|\n"+
        "UY|Uruguay|UYU|\n"+
        "UZ|Uzbekistan|UZS|\n"+
        "VA|Vatican City|EUR|\n"+
        "VC|Saint Vincent and the Grenadines|XCD|\n"+
        "VE|Venezuela|VES|\n"+
        "VG|British Virgin Islands|USD|\n"+
        "VI|US Virgin Islands|USD|\n"+
        "VN|Vietnam|VND|\n"+
        "VU|Vanuatu|VUV|\n"+
        "WF|Wallis and Futuna|XPF|\n"+
        "WS|Samoa|WST|\n"+
        "YE|Yemen|YER|A\n"+
        "YT|Mayotte|EUR|\n"+
        "ZA|South Africa|ZAR|\n"+
        "ZM|Zambia|ZMW|\n"+
        "ZW|Zimbabwe|ZWG|";

    /// <summary>
    /// Every parsed country, sorted by Name with ordinal comparison, so non-ASCII letters sort
    /// after all ASCII ones. For example, Côte d'Ivoire lands after Czechia because ô has a higher
    /// code than any ASCII letter, and Åland Islands comes last, after Zimbabwe. The wrapper is
    /// read-only and its backing list is never exposed.
    /// </summary>
    public static readonly IReadOnlyList<Country> All;

    /// <summary>
    /// Index from code to country for Find, built from All so it holds the same Country instances;
    /// OrdinalIgnoreCase makes ae and AE reach the same entry.
    /// </summary>
    private static readonly Dictionary<string, Country> ByCode;

    /// <summary>
    /// Runs once, before first use of the class, and static field initializers such as Currencies
    /// run before this body. Any malformed row leaves the whole type unusable, because a failed
    /// static constructor is not retried and later accesses throw TypeInitializationException.
    /// </summary>
    static Countries()
    {
        var list = new List<Country>();
        // Blank lines are dropped and each line is trimmed at its ends before being cut on pipes.
        // Fields are used as they are, so any padding around a pipe would stay inside the code or
        // name.
        list.AddRange(Table.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('|'))
            .Select(f => new Country(f[0], f[1], f[2], f[3] == "A"))
            .OrderBy(c => c.Name, StringComparer.Ordinal));
        // Wraps the local list, which nothing else references, so All cannot change after this
        // point.
        All = new System.Collections.ObjectModel.ReadOnlyCollection<Country>(list);
        // Keyed on the code text exactly as parsed from the table.
        ByCode = All.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves either a code or a full country name, trying codes first through the dictionary and
    /// then names by a linear scan over All, both ignoring case. For example, " de " and "germany"
    /// both return the Germany entry. "Turkey" returns null, because the stored name is "Türkiye
    /// (Turkey)" and only whole names match.
    /// </summary>
    public static Country? Find(string? codeOrName)
    {
        // Null and whitespace-only input both collapse to empty here and return null without
        // searching.
        var t = (codeOrName ?? "").Trim();
        if (t.Length == 0) return null;
        // Checked before names, so input is read as a code whenever it matches one.
        if (ByCode.TryGetValue(t, out var found)) return found;
        // Accents and parenthesised parts are part of the comparison, so the input must spell the
        // full stored name.
        return All.FirstOrDefault(c => string.Equals(c.Name, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A known code or name gives the stored name, an unknown value is echoed back untrimmed, and
    /// null gives an empty string. For example, NameOf("gb") is "United Kingdom" and NameOf("XX")
    /// is "XX".
    /// </summary>
    public static string NameOf(string? code) =>
        Find(code)?.Name ?? code ?? "";

    /// <summary>
    /// Compares the trimmed input with AE directly rather than going through Find, so it accepts "
    /// ae " but not the name United Arab Emirates; null gives false.
    /// </summary>
    public static bool IsUae(string? code) =>
        string.Equals(code?.Trim(), Uae, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Goes through Find, so either a code or a full name works, and unknown or null input gives
    /// false. It is true only for rows whose fourth field is A.
    /// </summary>
    public static bool IsArabicSpeaking(string? code) => Find(code)?.ArabLeague == true;

    /// <summary>
    /// Currency code and name, one pair per line as code|name, and each row needs a pipe because
    /// the second field is read by index. Nothing ties this list to the currency column of Table,
    /// and IsCurrency consults only this list.
    /// </summary>
    private const string CurrencyTable =
        "AED|UAE dirham\n"+"AFN|Afghan afghani\n"+"ALL|Albanian lek\n"+"AMD|Armenian dram\n"+"AOA|Angolan kwanza\n"+
        "ARS|Argentine peso\n"+"AUD|Australian dollar\n"+"AWG|Aruban florin\n"+"AZN|Azerbaijani manat\n"+"BAM|Convertible mark\n"+
        "BBD|Barbados dollar\n"+"BDT|Bangladeshi taka\n"+"BHD|Bahraini dinar\n"+"BIF|Burundian franc\n"+"BMD|Bermudian dollar\n"+
        "BND|Brunei dollar\n"+"BOB|Bolivian boliviano\n"+"BRL|Brazilian real\n"+"BSD|Bahamian dollar\n"+"BTN|Bhutanese ngultrum\n"+
        "BWP|Botswana pula\n"+"BYN|Belarusian ruble\n"+"BZD|Belize dollar\n"+"CAD|Canadian dollar\n"+"CDF|Congolese franc\n"+
        "CHF|Swiss franc\n"+"CLP|Chilean peso\n"+"CNY|Chinese yuan\n"+"COP|Colombian peso\n"+"CRC|Costa Rican colon\n"+
        "CUP|Cuban peso\n"+"CVE|Cape Verdean escudo\n"+"CZK|Czech koruna\n"+"DJF|Djiboutian franc\n"+"DKK|Danish krone\n"+
        "DOP|Dominican peso\n"+"DZD|Algerian dinar\n"+"EGP|Egyptian pound\n"+"ERN|Eritrean nakfa\n"+"ETB|Ethiopian birr\n"+
        "EUR|Euro\n"+"FJD|Fiji dollar\n"+"FKP|Falkland Islands pound\n"+"GBP|Pound sterling\n"+"GEL|Georgian lari\n"+
        "GHS|Ghanaian cedi\n"+"GIP|Gibraltar pound\n"+"GMD|Gambian dalasi\n"+"GNF|Guinean franc\n"+"GTQ|Guatemalan quetzal\n"+
        "GYD|Guyanese dollar\n"+"HKD|Hong Kong dollar\n"+"HNL|Honduran lempira\n"+"HTG|Haitian gourde\n"+"HUF|Hungarian forint\n"+
        "IDR|Indonesian rupiah\n"+"ILS|Israeli new shekel\n"+"INR|Indian rupee\n"+"IQD|Iraqi dinar\n"+"IRR|Iranian rial\n"+
        "ISK|Icelandic krona\n"+"JMD|Jamaican dollar\n"+"JOD|Jordanian dinar\n"+"JPY|Japanese yen\n"+"KES|Kenyan shilling\n"+
        "KGS|Kyrgyzstani som\n"+"KHR|Cambodian riel\n"+"KMF|Comorian franc\n"+"KPW|North Korean won\n"+"KRW|South Korean won\n"+
        "KWD|Kuwaiti dinar\n"+"KYD|Cayman Islands dollar\n"+"KZT|Kazakhstani tenge\n"+"LAK|Lao kip\n"+"LBP|Lebanese pound\n"+
        "LKR|Sri Lankan rupee\n"+"LRD|Liberian dollar\n"+"LSL|Lesotho loti\n"+"LYD|Libyan dinar\n"+"MAD|Moroccan dirham\n"+
        "MDL|Moldovan leu\n"+"MGA|Malagasy ariary\n"+"MKD|Macedonian denar\n"+"MMK|Myanmar kyat\n"+"MNT|Mongolian tugrik\n"+
        "MOP|Macanese pataca\n"+"MRU|Mauritanian ouguiya\n"+"MUR|Mauritian rupee\n"+"MVR|Maldivian rufiyaa\n"+"MWK|Malawian kwacha\n"+
        "MXN|Mexican peso\n"+"MYR|Malaysian ringgit\n"+"MZN|Mozambican metical\n"+"NAD|Namibian dollar\n"+"NGN|Nigerian naira\n"+
        "NIO|Nicaraguan cordoba\n"+"NOK|Norwegian krone\n"+"NPR|Nepalese rupee\n"+"NZD|New Zealand dollar\n"+"OMR|Omani rial\n"+
        "PAB|Panamanian balboa\n"+"PEN|Peruvian sol\n"+"PGK|Papua New Guinean kina\n"+"PHP|Philippine peso\n"+"PKR|Pakistani rupee\n"+
        "PLN|Polish zloty\n"+"PYG|Paraguayan guarani\n"+"QAR|Qatari riyal\n"+"RON|Romanian leu\n"+"RSD|Serbian dinar\n"+
        "RUB|Russian ruble\n"+"RWF|Rwandan franc\n"+"SAR|Saudi riyal\n"+"SBD|Solomon Islands dollar\n"+"SCR|Seychellois rupee\n"+
        "SDG|Sudanese pound\n"+"SEK|Swedish krona\n"+"SGD|Singapore dollar\n"+"SHP|Saint Helena pound\n"+"SLE|Sierra Leonean leone\n"+
        "SOS|Somali shilling\n"+"SRD|Surinamese dollar\n"+"SSP|South Sudanese pound\n"+"STN|Sao Tome and Principe dobra\n"+
        "SYP|Syrian pound\n"+"SZL|Swazi lilangeni\n"+"THB|Thai baht\n"+"TJS|Tajikistani somoni\n"+"TMT|Turkmenistan manat\n"+
        "TND|Tunisian dinar\n"+"TOP|Tongan pa'anga\n"+"TRY|Turkish lira\n"+"TTD|Trinidad and Tobago dollar\n"+
        "TWD|New Taiwan dollar\n"+"TZS|Tanzanian shilling\n"+"UAH|Ukrainian hryvnia\n"+"UGX|Ugandan shilling\n"+"USD|US dollar\n"+
        "UYU|Uruguayan peso\n"+"UZS|Uzbekistani som\n"+"VES|Venezuelan bolivar\n"+"VND|Vietnamese dong\n"+"VUV|Vanuatu vatu\n"+
        "WST|Samoan tala\n"+"XAF|Central African CFA franc\n"+"XCD|East Caribbean dollar\n"+"XCG|Caribbean guilder\n"+
        "XOF|West African CFA franc\n"+"XPF|CFP franc\n"+"YER|Yemeni rial\n"+"ZAR|South African rand\n"+"ZMW|Zambian kwacha\n"+
        "ZWG|Zimbabwe gold";

    /// <summary>
    /// Parsed by a static field initializer, which runs before the static constructor. Unlike All,
    /// it keeps the order of CurrencyTable, and no lookup in this class reads the Name part.
    /// </summary>
    public static readonly IReadOnlyList<(string Iso, string Name)> Currencies =
        new System.Collections.ObjectModel.ReadOnlyCollection<(string, string)>(
            CurrencyTable.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split('|'))
                .Select(f => (f[0], f[1])).ToList());

    /// <summary>
    /// Linear scan over Currencies comparing the trimmed code while ignoring case, so "eur " is
    /// true. Null and an empty string are false, which is how the blank currency in the Antarctica
    /// row would test.
    /// </summary>
    public static bool IsCurrency(string? code) => Currencies.Any(c => string.Equals(c.Iso, code?.Trim(), StringComparison.OrdinalIgnoreCase));
}
