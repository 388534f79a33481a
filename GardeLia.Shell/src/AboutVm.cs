using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;

namespace GardeLia.Shell;

/// <summary>
/// About and Licence: everything the client is owed in one place.
/// </summary>
public sealed partial class AboutVm : ObservableObject
{
    public string Product        => "GardeLia";
    /// <summary>
    /// ToString(3) gives major.minor.build; "0.0.0" is shown when the assembly carries no version.
    /// </summary>
    public string Version        => typeof(AboutVm).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public string Publisher      => "Example Publisher - F.Z.E";
    public string LicenceNo      => "Licence No. 56033";
    public string Jurisdiction   => "United Arab Emirates";
    public string Website        => "app-vendor.example";

    [ObservableProperty] private EntitlementView _entitlement = EntitlementView.FreeTier;
    /// <summary>
    /// The generated SchemaVersion property starts at 18 until a caller sets it.
    /// </summary>
    [ObservableProperty] private int _schemaVersion = 18;

    /// <summary>The paid route, when there is one; null otherwise.</summary>
    public Action? OnBuy { get; init; }
    public Action? OnRestore { get; init; }
    public string? Price { get; init; }

    /// <summary>
    /// Why the last attempt to buy or restore did not buy or restore, in the
    /// user's own words; empty while nothing has failed.
    /// </summary>
    public string? LicenceMessage { get; init; }

    /// <summary>True while a buy or a restore is waiting on the store.</summary>
    public bool LicenceBusy { get; init; }

    /// <summary>The buy button's face, with the price beside it once there is
    /// one.</summary>
    public string? BuyLabel => Price is null ? "Buy GardeLia Real Estate" : $"Buy GardeLia Real Estate · {Price}";

    /// <summary>
    /// The honest statement of when GardeLia talks to anything: it does not,
    /// on its own, ever. Shown verbatim.
    /// </summary>
    public IReadOnlyList<string> NetworkTouchpoints =>
        TouchpointsOverride ?? NetworkTouchpointsOn(OperatingSystem.IsMacOS());

    /// <summary>A test seam only: used verbatim when set, so Mac wording can be
    /// asserted from a Windows test host.</summary>
    public IReadOnlyList<string>? TouchpointsOverride { get; set; }

    /// <summary>
    /// The store line names the store of the platform it runs on: the Microsoft
    /// Store on Windows, the Mac App Store on a Mac.
    /// </summary>
    internal static IReadOnlyList<string> NetworkTouchpointsOn(bool mac) => new[]
    {
        mac ? "Mac App Store purchases and app updates, performed by macOS itself."
            : "Microsoft Store licensing and app updates, performed by Windows itself."
    };

    public string LaterTouchpoints =>
        "Reading a tenancy contract needs no connection: the models that read it come with the app. " +
        "One later feature will add a connection, used only when you use it: sending an e-invoice to your service provider.";

    /// <summary>
    /// The notices are named per platform, the same as the store line above:
    /// on a Mac, Avalonia is added as its UI library, MIT licensed.
    /// </summary>
    public IReadOnlyList<string> Notices => NoticesOn(OperatingSystem.IsMacOS());

    /// <summary>
    /// Order is fixed: the core libraries, then Avalonia only on a Mac, then the fonts last, so the
    /// font line always ends the list.
    /// </summary>
    internal static IReadOnlyList<string> NoticesOn(bool mac)
    {
        var notices = new List<string>
        {
            "QuestPDF: Community licence (free below USD 1m annual revenue)",
            "ClosedXML, DocumentFormat.OpenXml: MIT",
            "SQLitePCLRaw with SQLCipher: Apache-2.0 / BSD",
            "CommunityToolkit.Mvvm: MIT",
        };
        notices.AddRange(mac
            ? new[] { "Avalonia: MIT" }
            : Array.Empty<string>());
        notices.Add("Besley, Archivo, IBM Plex Mono, Noto Naskh Arabic: SIL Open Font Licence");
        return notices;
    }
}
