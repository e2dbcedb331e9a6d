/*
 * Shows a search page where text typed into the entry is searched only after a 500 ms pause with
 * no further edits. Each keystroke cancels the previous pending delay through the shared
 * cancellation source field, so only the last edit in a burst reaches PerformSearch. That method
 * either asks the view model to search and logs an analytics event, or clears the results. Taps on
 * results open an article, and taps on category tiles go to a Shell route. The page also swaps its
 * header image when the theme changes and switches between portrait and landscape grids whenever a
 * size is allocated.
 */
using Xamarin.Forms;
using Renvedor.ViewModels;
using System;
using Renvedor.Eventing;
using Renvedor.Themes;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Utilities;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Analytics;
using System.Collections.Generic;
using System.Linq;

namespace Renvedor.Views
{
    public partial class SearchPage : ContentPage
    {
        private readonly IAnalyticsService analyticsService;
        SearchPageViewModel _viewModel;
        OrientationUtility _orientationUtility;
        /// <summary>
        /// Replaced on every text change, so any delay started earlier belongs to a source that has
        /// already been cancelled.
        /// </summary>
        CancellationTokenSource _searchBarTextChangedCancellationTokenSource;
        public SearchPage()
        {
            _searchBarTextChangedCancellationTokenSource = new CancellationTokenSource();
            analyticsService = DependencyService.Get<IAnalyticsService>();
            InitializeComponent();
            BindingContext = _viewModel = new SearchPageViewModel();
            _orientationUtility = new OrientationUtility
            {
                OnLandscape = async () =>
                {
                    bodyImageGrid.IsVisible = false;
                    bodyImageGridLandscape.IsVisible = true;
                    resultsWrap.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    await Task.CompletedTask;
                },
                OnPortrait = async () =>
                {
                    bodyImageGrid.IsVisible = true;
                    bodyImageGridLandscape.IsVisible = false;
                    resultsWrap.HorizontalOptions = LayoutOptions.Fill;
                    await Task.CompletedTask;
                }
            };

            // Registers for later theme switches, and the next line applies the image for the
            // theme that is active now.
            ThemeEvents.ThemeChanged += ThemeEvents_ThemeChanged;
            SetImage(ThemeHelper.IsDarkThemeEnabled());
        }

        private void ThemeEvents_ThemeChanged(ThemeChangedEventArgs e)
        {
            SetImage(e.DarkThemeEnabled);
        }

        private void SetImage(bool darkThemeEnabled)
        {
            headerImage.Source = new FileImageSource
            {
                File = darkThemeEnabled
                    ? "headerdark.png"
                    : "header.png"
            };
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Padding the page by the iOS safe-area insets keeps its content clear of the areas
            // those insets cover.
            var insets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
            Padding = insets;
        }

        async void SearchListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is NavigationListItem navigationListItem && navigationListItem.Url != null)
            {
                await NavigationUtility.NavigateToArticle(navigationListItem.Url);
            }
        }

        private void SearchBar_TextChanged(object sender, EventArgs args)
        {
            // The exchange installs a fresh source and returns the old one, which is then
            // cancelled to stop the previous pending search.
            var cancelSource = Interlocked.Exchange(ref _searchBarTextChangedCancellationTokenSource, new CancellationTokenSource());
            cancelSource.Cancel();

            // A cancelled delay is not RanToCompletion, so its continuation is skipped. The
            // continuation runs on the synchronization context captured here, which lets it read
            // the Entry's Text there.
            Task.Delay(TimeSpan.FromMilliseconds(500), _searchBarTextChangedCancellationTokenSource.Token)
                .ContinueWith(async (task) =>
                {
                    var searchBar = (Entry)sender;
                    await PerformSearch(searchBar.Text);
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async Task PerformSearch(string searchText)
        {
            // For example, "ab" (length 2) clears the results, while "abc" runs a search.
            if (searchText.Length > 2)
            {
                await _viewModel.Search(searchText);
                analyticsService?.LogEvent("article_search", new Dictionary<string, string>
                {
                    {"term", searchText},
                    {"resultCount", (_viewModel.Results?.Count() ?? 0).ToString()}
                });
            }
            else
            {
                _viewModel.Clear();
            }
        }

        async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // With a tap parameter X, this builds the route "NavigationList?Category=X".
            await Shell.Current.GoToAsync(string.Format("{0}?{1}={2}", "NavigationList", nameof(NavigationList.Category), ((TappedEventArgs)e).Parameter));
        }

        protected override async void OnSizeAllocated(double width, double height)
        {
            // The orientation layout is updated before the base size handling runs.
            await _orientationUtility.HandleSizeChange(width, height);
            base.OnSizeAllocated(width, height);
        }

        async void ListItemSelected(object sender, EventArgs e)
        {
            // The tap command parameter is cast to a NavigationListItem. A null item or a null Url
            // leads to no navigation.
            var navigationListItem = (NavigationListItem)BindingUtility.GetTapGestureCommandParameterFromView(sender);

            if (navigationListItem?.Url != null)
            {
                await NavigationUtility.NavigateToArticle(navigationListItem.Url);
            }
        }
    }
}
