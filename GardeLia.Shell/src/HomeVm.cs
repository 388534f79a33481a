using System.Linq;
using GardeLia.Kernel;
using GardeLia.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell
{
    public sealed partial class HomeVm : ObservableObject
    {
        // "" not null: CommunityToolkit preserves a field's initialiser, so a
        // required text property starts as a real (empty) string and the
        // nullable-annotation silencing of MemberNotNull stays honest.
        [ObservableProperty]
        private string _entityName = "";
        [ObservableProperty]
        private string _entityNameAr = "";
        [ObservableProperty]
        private string _periodLabel = "";

        [ObservableProperty]
        private string _cashText = "";

        [ObservableProperty]
        private string _receivablesText = "";

        [ObservableProperty]
        private string _dueToOwnersText = "";

        [ObservableProperty]
        private string _vatPayableText = "";

        // Switches between "VAT payable" and "VAT refundable". The text it
        // describes flips sign with the position, so the label must follow.
        [ObservableProperty]
        private string _vatPayableCaption = "";
        /// <summary>
        /// A count of items awaiting review; zero means nothing to look at.
        /// </summary>
        [ObservableProperty]
        private int _reviewCount;

        [ObservableProperty]
        private int _unreconciledCount;

        [ObservableProperty]
        private string _unreconciledDetail = "";

        /// <summary>
        /// Drives BalanceText below; a change here should also raise notification for BalanceText,
        /// since that property is computed and has no notifier of its own.
        /// </summary>
        [ObservableProperty]
        private bool _booksBalance;

        /// <summary>
        /// Number of leases behind on payment, as counted by whoever fills this model.
        /// </summary>
        [ObservableProperty]
        private int _leasesBehind;

        // The home tiles are kernel facts. A configured tile is appended after
        // them, never in their place: however the template is edited, the books
        // themselves cannot disappear off the front page.
        public List<HomeTileVm> CustomTiles { get; } = [];

        // ISO currency code. A money heading reads "Cash (SAR)" and never
        // quotes an amount without naming what it is in.
        public string Currency { get; set; } = "";

        // Folds a money tile's heading with the entity's single reporting currency.
        public string WithCurrency(string heading) =>
            Currency.Length == 0 ? heading : heading + " (" + Currency + ")";

        /// <summary>
        /// Steps are shown in list order; nothing here sorts or deduplicates them, so the builder
        /// decides the sequence a newcomer follows.
        /// </summary>
        public List<StartStep> StartSteps { get; } = [];

        /// <summary>
        /// True only while some step has Done exactly false; a step whose Done is null counts as
        /// neither done nor pending, so a list of all-null steps hides the checklist, as does an
        /// empty list.
        /// </summary>
        public bool ShowStartHere => StartSteps.Any(static s => s.Done == false);

        // The single most important number on the page, said out loud.
        public string BalanceText =>
            BooksBalance ? "Books balance" : "OUT OF BALANCE";
    }

    // One step on the "start here" checklist, telling the person where to go
    // first on a fresh set of books.
    // Done is a live truth about the books, not a memory of having clicked something.
    public sealed record StartStep(
        string Title,
        string Why,
        Section Target,
        string LinkText,
        bool? Done = null,
        MasterKind? Kind = null);
}
