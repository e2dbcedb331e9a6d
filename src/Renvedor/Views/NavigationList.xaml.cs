/*
 * Shell page that lists either the subcategories of one body-part category or the items of one
 * subcategory, chosen by the Category and SubCategory query values. OnAppearing picks the mode,
 * reads the body-part map from SearchService and puts the resulting items on the view model. A tap
 * either reopens this same page one level deeper or opens an article. While the page is shown,
 * theme events keep the circle image matched to dark mode, and size changes switch the layout
 * between horizontal and vertical stacking.
 */
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.Content.Model;
using Renvedor.Eventing;
using Renvedor.Themes;
using Renvedor.Utilities;
using Renvedor.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    [QueryProperty(nameof(Category), "Category")]
    [QueryProperty(nameof(SubCategory), "SubCategory")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationList : ContentPage
    {
        private readonly NavigationListViewModel _viewModel;
        private readonly SearchService _searchService;
        private readonly IDiagnosticService _diagnosticService;
        private readonly OrientationUtility _orientationUtility;

        /// <summary>
        /// Filled from the "Category" query value by Shell navigation; when both this and
        /// SubCategory are empty, OnAppearing loads nothing.
        /// </summary>
        public string Category { get; set; }
        public string SubCategory { get; set; }

        public NavigationList()
        {
            InitializeComponent();

            _diagnosticService = DependencyService.Get<IDiagnosticService>();
            _searchService = new SearchService(new ApplicationPropertiesCacheProvider(), _diagnosticService);

            // IsBusy starts true so the page shows as loading until OnAppearing finishes its
            // lookup and clears it.
            _viewModel = new NavigationListViewModel { IsBusy = true };
            BindingContext = _viewModel;

            _orientationUtility = new OrientationUtility
            {
                OnLandscape = async () =>
                {
                    NavListLayout.Orientation = StackOrientation.Horizontal;
                    categoryImageFrame.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    categoryLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;

                    await Task.CompletedTask;
                },
                OnPortrait = async () =>
                {
                    NavListLayout.Orientation = StackOrientation.Vertical;
                    categoryImageFrame.HorizontalOptions = LayoutOptions.Fill;
                    categoryLayout.HorizontalOptions = LayoutOptions.Fill;

                    await Task.CompletedTask;
                }
            };
        }

        private void ThemeEvents_ThemeChanged(ThemeChangedEventArgs e)
        {
            SetImageCircleSource(e.DarkThemeEnabled);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            SetImageCircleSource(ThemeHelper.IsDarkThemeEnabled());
            // Subscribed on each appearance and removed in OnDisappearing, so theme changes only
            // update the image while the page is visible.
            ThemeEvents.ThemeChanged += ThemeEvents_ThemeChanged;

            // SubCategory is checked first, so when both values are set the page shows the
            // subcategory items and hides the category image.
            if (!string.IsNullOrEmpty(SubCategory))
            {
                categoryImageFrame.IsVisible = false;
                _viewModel.Title = SubCategory;

                _viewModel.Results = await GetSubCategory(Category, SubCategory);
            }
            else if (!string.IsNullOrEmpty(Category))
            {
                // The image file name is the category without spaces, in lower case; for example
                // "Upper Arm" gives "bodypart_upperarm".
                categoryImage.Source = new FileImageSource { File = $"bodypart_{Category.Replace(" ", string.Empty).ToLower()}" };
                _viewModel.Title = Category;

                _viewModel.Results = await GetCategory(Category);
            }

            // Also reached when neither query value is set, in which case Results keeps whatever
            // it held before.
            _viewModel.IsBusy = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ThemeEvents.ThemeChanged -= ThemeEvents_ThemeChanged;
        }

        private void SetImageCircleSource(bool darkThemeEnabled)
        {
            categoryImageCircle.Source = new FileImageSource { File = darkThemeEnabled ? "circle_dark.png" : "circle.png" };
        }

        private async Task<IEnumerable<NavigationListItem>> GetCategory(string categoryName)
        {
            var bodyParts = await _searchService.GetBodyParts();
            // An unknown category yields null rather than an empty list, and the caller stores
            // that null in Results.
            if (!bodyParts.ContainsKey(categoryName))
            {
                return null;
            }

            // Each subcategory key becomes an item whose Url carries both names; for example
            // category "Knee" with key "Pain" gives "CATEGORY#Knee#Pain", which
            // TapGestureRecognizer_Tapped splits again.
            return bodyParts[categoryName].Select(s => new NavigationListItem { Title = s.Key, Url = $"CATEGORY#{categoryName}#{s.Key}" }).ToList();
        }

        private async Task<IEnumerable<NavigationListItem>> GetSubCategory(string categoryName, string subCategoryName)
        {
            var bodyParts = await _searchService.GetBodyParts();
            if (!bodyParts.ContainsKey(categoryName))
            {
                return null;
            }
            var subCategories = bodyParts[categoryName];

            if (!subCategories.ContainsKey(subCategoryName))
            {
                return null;
            }
            // The subcategory's stored items are returned as they are, with no new items built,
            // unlike GetCategory.
            return subCategories[subCategoryName];
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            var article = (NavigationListItem)sender.GetTapGestureCommandParameterFromView();
            if (article.Url.StartsWith("CATEGORY#"))
            {
                // Parts are the marker, the category and an optional subcategory: "CATEGORY#Knee"
                // reopens the category level, while "CATEGORY#Knee#Pain" opens the subcategory
                // list.
                var split = article.Url.Split('#');
                var categoryName = split[1];

                if (split.Length < 3)
                {
                    await Shell.Current.GoToAsync($"NavigationList?Category={categoryName}");
                }
                else
                {
                    await Shell.Current.GoToAsync($"NavigationList?Category={categoryName}&SubCategory={split[2]}");
                }

                return;
            }

            // Any Url without the CATEGORY# marker is treated as an article address.
            await NavigationUtility.NavigateToArticle(article.Url, null);
        }

        protected override async void OnSizeAllocated(double width, double height)
        {
            // The orientation handler runs before the base layout call, so the new stacking
            // direction is already set when layout proceeds.
            await _orientationUtility.HandleSizeChange(width, height);
            base.OnSizeAllocated(width, height);
        }

        private void Retry_Clicked(object sender, EventArgs e)
        {
            // Retry reruns the whole appearance logic: the theme refresh, the subscription and the
            // lookup.
            OnAppearing();
        }
    }
}
