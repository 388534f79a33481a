using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>The arithmetic of a VAT-inclusive figure, named once so every caller divides the same
/// way.</summary>
public static class VatArithmetic
{
    /// <summary>The net of an amount and the VAT it was grossed up with: <c>gross × 10000 / (10000 +
    /// rate)</c>, half away from zero. A zero rate returns the figure unchanged.</summary>
    public static Fils NetOfGross(Fils gross, int rateBasisPoints)
        => rateBasisPoints == 0
            ? gross
            : new Fils((long)Math.Round((decimal)gross.Value * 10000 / (10000 + rateBasisPoints), MidpointRounding.AwayFromZero));

    /// <summary>The gross of a net amount: <c>net × (10000 + rate) / 10000</c>, half away from zero.</summary>
    public static Fils AddVat(Fils net, int rateBasisPoints)
        => new(net.Value + (long)Math.Round((decimal)(net.Value * rateBasisPoints) / 10000, MidpointRounding.AwayFromZero));

    /// <summary>The revenue a posting books, given the sheet's figure and its VAT status. A
    /// standard-rated figure is VAT-inclusive, so its revenue is the net at the standard rate; every
    /// other status books the figure itself.</summary>
    public static Fils NetOf(VatTreatment treatment, Fils figure, int standardRateBasisPoints)
        => treatment == VatTreatment.Standard ? NetOfGross(figure, standardRateBasisPoints) : figure;
}
