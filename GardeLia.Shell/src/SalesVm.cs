using System.Collections.ObjectModel;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.RealEstate;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeLia.Shell
{
    // One unapplied advance, flattened for display.
    public sealed class AdvanceRowVm : ObservableObject
    {
        /// <summary>
        /// Kept as text, already formatted for display; amounts here are not summed again.
        /// </summary>
        public required string Id { get; init; }
        public required string Customer { get; init; }

        public required string Received { get; init; }
        public required string Amount { get; init; }
        public required string Applied { get; init; }
        public required string Unapplied { get; init; }

        // Where the applied part went.
        public required string AppliedTo { get; init; }
    }

    // Customers as they are on the books, with what each owes. Derived from the
    // journal and never stored: a copy of the balance here would go stale the
    // instant the next cheque is posted.
    public sealed partial class SalesVm : ObservableObject
    {
        /// <summary>
        /// Must be assigned before the view binds to it; the initialiser only silences the nullable
        /// warning.
        /// </summary>
        public HistoryFilterVm History { get; set; } = null!;

        /// <summary>
        /// Cleared and refilled in place so the bound list keeps its collection instance.
        /// </summary>
        public ObservableCollection<AdvanceRowVm> AdvanceRows { get; } = new();
        [ObservableProperty]
        private string _advanceNote = "";

        // The advance tie, one line long: the unapplied total against the books.
        // "The applications tie" is a claim the person could not check; this names
        // both figures and whether they agree.
        [ObservableProperty]
        private string _advanceTieText = "";
        [ObservableProperty]
        private bool _advanceTies = true;

        // The two figures that ride this screen.
        [ObservableProperty]
        private string _totalInvoicedText = "";
        [ObservableProperty]
        private string _totalOutstandingText = "";

        // The outstanding-side note.
        [ObservableProperty]
        private string _outstandingNote = "";

        public ObservableCollection<MoneyRowVm> Rows { get; } = new();
        /// <summary>
        /// Never null by default: an empty array lets bindings and loops run with no rates.
        /// </summary>
        public IReadOnlyList<VatRateTotal> VatByRate { get; set; } = Array.Empty<VatRateTotal>();
    }
}
