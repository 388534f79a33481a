using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ClosedXML.Excel;
using System.Runtime.CompilerServices;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;
using System.Security.Cryptography;

namespace GardeLia.Shell;

// The shell gate's helpers: driving the window, reading its controls and faking its seams.
internal static partial class Gate
{
    /// <summary>The text of the block the shown border holds, or empty when it holds none.</summary>


    /// <summary>Fires a button the way a click does, then lets the dispatcher settle.</summary>
    internal static void Fire(ButtonBase b)
    {
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Settle();
    }

    private sealed record ListingFeature(
        int No, string Opens, string NoAction, params (Section Where, string State, string[] Does)[] Where);





    internal static void SettleIdle() =>
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

    /// <summary>A contract source that answers every path with the same scanned contract,
    /// stamped with that path.</summary>
    internal sealed class FixedContract(ScannedContract doc) : IContractSource
    {
        /// <summary>
        /// Each read returns a copy of the one contract with SourceFile set to the asked path; the
        /// shared instance itself is never changed.
        /// </summary>
        public ScannedContract Read(string path) => doc with { SourceFile = path };
    }

    /// <summary>The wrap a column was declared with — read off the declared style.</summary>
    internal static System.Windows.TextWrapping Wrapping(System.Windows.Controls.DataGridColumn c) =>
        c is System.Windows.Controls.DataGridTextColumn { ElementStyle: { } style }
            && style.Setters.OfType<System.Windows.Setter>()
                .FirstOrDefault(s => s.Property == System.Windows.Controls.TextBlock.TextWrappingProperty)
                ?.Value is System.Windows.TextWrapping w
            ? w
            : System.Windows.TextWrapping.NoWrap;





    /// <summary>
    /// Matches only backups of the demo book; files for other books in the folder are ignored.
    /// </summary>








    private sealed class BlockedSettingsVm : SettingsVm
    {
        public override IReadOnlyList<SettingsGroup> Groups() =>
            [new("Display formats", "blocked", "a deliberately blocked group, for the gate's control arm",
                SettingsGroupKind.DisplayFormats)];
    }

    private sealed class GateStore : IStoreLicence
    {
        public StoreOutcome OnPurchase = StoreOutcome.Owned;
        public bool Reachable = true;
        public HashSet<string> Owned = new(StringComparer.Ordinal);
        public int Reads;

        public string StoreName => "Gate Store";
        public Task<IReadOnlySet<string>> ReadGrantsAsync()
        {
            // Reads counts every grant query, whether or not the store was reachable, so a test
            // can assert how often the app asked.
            Reads++;
            // When the store is unreachable the grants come back as null rather than an empty set,
            // so callers see "could not ask" apart from "owns nothing"; a copy of Owned is handed
            // out so later purchases do not change a set already returned.
            return Task.FromResult<IReadOnlySet<string>>(Reachable ? new HashSet<string>(Owned, StringComparer.Ordinal) : null!);
        }
        public Task<(StoreOutcome, string?)> PurchaseAsync()
        {
            // Only a successful purchase grants "caps.remove"; any other outcome leaves Owned
            // untouched, so a later restore still reports Nothing.
            if (OnPurchase == StoreOutcome.Owned) Owned.Add("caps.remove");
            return Task.FromResult((OnPurchase, (string?)null));
        }
        public Task<(StoreOutcome, string?)> RestoreAsync() =>
            Task.FromResult((Owned.Count > 0 ? StoreOutcome.Owned : StoreOutcome.NotOwned, (string?)null));
        public Task<string?> DisplayPriceAsync() => Task.FromResult<string?>("USD 269.00");
    }
}
