using GardeLia.Kernel;

namespace GardeLia.Statutory;

/// <summary>One VAT201 box: taxable amount and the VAT on it (fils).</summary>
public sealed record Vat201Box(string Id, string Label, Fils Amount, Fils Vat);
