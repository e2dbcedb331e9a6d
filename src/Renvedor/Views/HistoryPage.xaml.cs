/*
 * Shows the reading history list, keeps it current as entries are added, and lets the user filter,
 * delete or open entries. The page creates its view model and binds it as the BindingContext. A
 * static history event forwards each new entry to the view model, and the list loads only on first
 * appearance. Search-bar typing is debounced before the view model searches the history service's
 * entries, and size changes switch the list between centered and full-width layout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Eventing;
using Renvedor.Utilities;
using Renvedor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryPage : ContentPage
    {
        readonly HistoryPageViewModel _viewModel;
        readonly OrientationUtility _orientationUtility;

        /// <summary>
        /// Holds the source for the pending search delay; each keystroke replaces and cancels it,
        /// so a search runs only after a 500 ms pause.
        /// </summary>
        CancellationTokenSource _searchBarTextChangedCancellationTokenSource = new CancellationTokenSource();

        public HistoryPage()
        {
            InitializeComponent();

            _viewModel = new HistoryPageViewModel();
            HistoryEvents.HistoryEntryAdded += HistoryEvents_HistoryEntryAdded;

            BindingContext = _viewModel;

            // Landscape centers the history wrap and portrait stretches it to fill; both callbacks
            // are synchronous and await a completed task only to fit the async callback shape.
            _orientationUtility = new OrientationUtility
            {
                OnLandscape = async () =>
                {
                    historyWrap.HorizontalOptions = LayoutOptions.Center;
                    await Task.CompletedTask;
                },
                OnPortrait = async () =>
                {
                    historyWrap.HorizontalOptions = LayoutOptions.Fill;
                    await Task.CompletedTask;
                }
            };
        }

        void HistoryEvents_HistoryEntryAdded(HistoryEntryAddedEventArgs e) => _viewModel.HandleHistoryEntryAdded(e.HistoryEntry);

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A non-null list means history was already loaded, so returning to the page keeps the
            // existing list instead of reloading it.
            if (_viewModel.HistoryEntries == null)
                _viewModel.PopulateHistory();
        }

        void SearchBar_TextChanged(object sender, EventArgs args)
        {
            // Exchange installs a fresh source and cancels the previous one in one step; typing
            // "ab" quickly cancels the delay started for "a".
            Interlocked.Exchange(ref _searchBarTextChangedCancellationTokenSource, new CancellationTokenSource()).Cancel();

            // OnlyOnRanToCompletion drops cancelled delays, and the continuation runs on the
            // synchronization context captured here, so the view model is updated from the UI
            // thread.
            Task.Delay(TimeSpan.FromMilliseconds(500), _searchBarTextChangedCancellationTokenSource.Token)
                .ContinueWith(task =>
                {
                    var searchBar = (Entry)sender;

                    _viewModel.Search(searchBar.Text, App.HistoryService.Get());
                },
                 CancellationToken.None,
                 TaskContinuationOptions.OnlyOnRanToCompletion,
                 TaskScheduler.FromCurrentSynchronizationContext());
        }

        async void Delete_Clicked(object sender, EventArgs e)
        {
            // The action sheet returns the tapped button's text, and only "Yes" deletes the entry.
            if (await DisplayActionSheet("Delete this article from your history?", "No", "Yes") == "Yes")
            {
                var historyEntry = (Core.History.HistoryEntry)((MenuItem)sender).CommandParameter;
                _viewModel.Delete(historyEntry);
            }
        }

        async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            var historyEntry = (Core.History.HistoryEntry)BindingUtility.GetTapGestureCommandParameterFromView(sender);

            await NavigationUtility.NavigateToArticle(historyEntry.ArticleId, "History");
        }

        protected override async void OnSizeAllocated(double width, double height)
        {
            await _orientationUtility.HandleSizeChange(width, height);
            base.OnSizeAllocated(width, height);
        }
    }
}
