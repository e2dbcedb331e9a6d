/*
 * Code-behind for the saved-articles page, keeping its view model in step with favourite and
 * subscription events raised elsewhere and with its own delete action. On appearing, it refreshes
 * the premium state and loads the favourites once. Search text is debounced before filtering. A
 * tap opens the latest stored copy of an article, and size changes switch the layout between
 * centred and filled.
 */
using System;
using Xamarin.Forms;
using System.Threading;
using Renvedor.Core;
using Xamarin.Forms.Xaml;
using Renvedor.Utilities;
using Renvedor.Eventing;
using System.Threading.Tasks;
using Renvedor.InAppPurchase;
using Renvedor.ViewModels;
using System.Collections.Generic;
using Renvedor.Core.Favourites;

namespace Renvedor.Views
{
    public partial class SavedArticlesPage
    {
        /// <summary>
        /// Replaced on every keystroke, and the previous source is cancelled, so only the most
        /// recent delayed search can still run.
        /// </summary>
        private CancellationTokenSource _searchBarTextChangedCancellationTokenSource = new CancellationTokenSource();
        private readonly SavedArticlesPageViewModel _viewModel;
        private readonly OrientationUtility _orientationUtility;
        private readonly InAppPurchaseService _inAppPurchaseService;

        public SavedArticlesPage()
        {
            InitializeComponent();

            _viewModel = new SavedArticlesPageViewModel();
            _inAppPurchaseService = new InAppPurchaseService();

            // These handlers update the view model when favourites or the subscription change on
            // other pages.
            FavouriteEvents.FavouriteAdded += FavouriteEvents_FavouriteAdded;
            FavouriteEvents.FavouriteRemoved += FavouriteEvents_FavouriteRemoved;
            SubscriptionEvents.SubscriptionChanged += SubscriptionEvents_SubscriptionChanged;

            BindingContext = _viewModel;

            // Callbacks handed to OrientationUtility, which is driven from OnSizeAllocated:
            // landscape centres the saved-articles wrap, portrait lets it fill the width.
            _orientationUtility = new OrientationUtility
            {
                OnLandscape = async () =>
                {
                    savedWrap.HorizontalOptions = LayoutOptions.Center;
                    // Awaiting an already completed task only lets the lambda be async; no
                    // asynchronous work happens here.
                    await Task.CompletedTask;
                },
                OnPortrait = async () =>
                {
                    savedWrap.HorizontalOptions = LayoutOptions.Fill;
                    await Task.CompletedTask;
                }
            };
        }

        private void SubscriptionEvents_SubscriptionChanged(SubscriptionChangedEventArgs e)
        {
            _viewModel.SetPremiumSubscriptionState(e.IsSubscribed);
        }

        private void FavouriteEvents_FavouriteRemoved(FavouriteEventArgs e)
        {
            _viewModel.DeleteFavourite(e.FavouriteArticle);
        }

        private void FavouriteEvents_FavouriteAdded(FavouriteEventArgs e)
        {
            _viewModel.AddFavourite(e.FavouriteArticle);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // checks if the user has a paid subscription and updates the value accordingly
            var purchaseResult = await _inAppPurchaseService.HasPremiumSubscription(true);
            _viewModel.SetPremiumSubscriptionState(purchaseResult.Result == PurchaseResultOutcome.Successful);

            // Favourites are fetched from the service only the first time. After that they are
            // kept current through the add and remove handlers and Delete_Clicked.
            if(_viewModel.Favourites == null)
            {
                _viewModel.SetFavourites(App.FavouriteService.Get());
            }
        }

        private void SearchBar_TextChanged(object sender, EventArgs args)
        {
            // provides throttling so that continuous typing will not run a search on every keystroke
            var oldToken = Interlocked.Exchange(ref _searchBarTextChangedCancellationTokenSource, new CancellationTokenSource());
            // Cancelling the old source ends its pending delay as cancelled, and
            // OnlyOnRanToCompletion then skips that continuation. For example, typing "abc" with
            // under 500 ms between keys runs a single search, for "abc".
            oldToken.Cancel();

            // The continuation runs on the captured synchronization context, so the Entry is read
            // and the view model updated on the UI thread. Each search is given the full favourite
            // list freshly read from the service.
            Task.Delay(TimeSpan.FromMilliseconds(500), _searchBarTextChangedCancellationTokenSource.Token)
                .ContinueWith(t =>
                {
                    var searchBar = (Entry)sender;
                    _viewModel.Search(searchBar.Text, App.FavouriteService.Get());
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void Delete_Clicked(object sender, EventArgs e)
        {
            var action = await DisplayActionSheet("Delete saved article?", "No", "Yes");

            // Only the "Yes" choice deletes. "No", or any other result such as dismissing the
            // sheet, does nothing.
            if(action == "Yes")
            {
                FavouriteArticle article = (FavouriteArticle)((MenuItem)sender).CommandParameter;

                // update the local database
                App.FavouriteService.Remove(article.Id);

                // update the view model
                _viewModel.DeleteFavourite(article);

                // Raising this event also reaches this page's own FavouriteRemoved handler, so
                // DeleteFavourite is called a second time for the same article.
                FavouriteEvents.OnFavouriteRemoved(article);
            }
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // get the article
            FavouriteArticleViewModel favouriteViewModel = (FavouriteArticleViewModel)BindingUtility.GetTapGestureCommandParameterFromView(sender);

            // read-only articles cannot be viewed
            if (favouriteViewModel.IsReadOnly)
            {
                return;
            }

            // get the favourite article
            FavouriteArticle article = favouriteViewModel.FavouriteArticle;

            // this article will get up-to-date data here
            var updatedArticle = App.FavouriteService.Get(article.Id);

            // The null-conditional check treats both a missing article and one without an Id as
            // not found.
            if(updatedArticle?.Id == null)
            {
                await DisplayAlert("Unexpected Error", "Saved article could not be found.", "OK");

                return;
            }

            // navigate to the article
            await NavigationUtility.NavigateToArticle(updatedArticle.Id);
        }

        /// <summary>
        /// Orientation handling runs before the base size allocation.
        /// </summary>
        protected override async void OnSizeAllocated(double width, double height)
        {
            await _orientationUtility.HandleSizeChange(width, height);
            base.OnSizeAllocated(width, height);
        }
    }
}
