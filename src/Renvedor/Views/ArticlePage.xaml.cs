/*
 * Shows one article in a web view on a Shell page, taking the article ID, an article-of-the-day
 * flag and a referrer from query properties. Each time the page appears it resolves the ID and
 * shows any promo that is due. It reloads the HTML only when the article, theme or connectivity
 * differ from the last load, or when the view model reports an error. After a load it hooks scroll
 * events, refreshes saved favourite content, records history and sets up the contents and QR
 * controls. The share and QR actions check for a premium subscription first.
 */
using Renvedor.Core.Controls.Events;
using Renvedor.Core.Analytics;
using Renvedor.Eventing;
using Renvedor.Exceptions;
using Renvedor.Features;
using Renvedor.InAppPurchase;
using Renvedor.Services;
using Renvedor.Themes;
using Renvedor.Utilities;
using Renvedor.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Views
{
    [QueryProperty("ArticleId", "ArticleId")]
    [QueryProperty("ShowArticleOfTheDay", "ShowArticleOfTheDay")]
    [QueryProperty("Referrer", "Referrer")]
    public partial class ArticlePage : ContentPage
    {
        /// <summary>
        /// Set from the Shell query, and replaced in OnAppearing when the article of the day is
        /// requested; the favourite event handlers compare against it.
        /// </summary>
        public string ArticleId { get; set; }

        /// <summary>
        /// Any non-empty value triggers the article-of-the-day lookup; the value itself is never
        /// read.
        /// </summary>
        public string ShowArticleOfTheDay { get; set; }

        /// <summary>
        /// Only the value "History" is checked, and it stops the page from adding a history entry
        /// for this visit.
        /// </summary>
        public string Referrer { get; set; }

        /// <summary>
        /// Run by Contents_Clicked. If the page is at the top and the element with id 'toc' is
        /// shown as a block, it hides it; otherwise it shows it and scrolls to the top over 1000
        /// ms. The scroll uses quadratic ease-in-out: at 500 ms of 1000, t2 becomes 1, takes the
        /// second branch and returns start + change/2, the halfway point.
        /// </summary>
        private const string _script = @"
            function animateScrollTo(to, duration) {
                var element = document.scrollingElement || document.documentElement;
                var start = element.scrollTop;
                var change = to - start;
                var startDate = +new Date();
  
                function easeInOutQuad(t, b, c, d) {
                    var t2 = t;
                    t2 /= d / 2;
                    if (t2 < 1) return (c / 2) * t2 * t2 + b;
                    t2 -= 1;
                    return (-c / 2) * (t2 * (t2 - 2) - 1) + b;
                }
  
                function animateScroll() {
                    var currentDate = +new Date();
                    var currentTime = currentDate - startDate;
                    element.scrollTop = parseInt(easeInOutQuad(currentTime, start, change, duration), 10);
                    if (currentTime < duration) {
                        requestAnimationFrame(animateScroll);
                    } else {
                        element.scrollTop = to;
                    }
                }
  
                animateScroll();
            }

            var elem = document.getElementById('toc');

	        if (window.scrollY === 0 && window.getComputedStyle(elem).display === 'block') {
		        elem.style.display = 'none';
	        }
            else {
	            elem.style.display = 'block';
                animateScrollTo(0, 1000);
            }
        ";

        private readonly IBaseUrlAccessor baseUrlAccessor;
        private readonly InAppPurchaseService inAppPurchaseService;
        private readonly ArticlePageViewModel viewModel;
        private readonly PromoContentProvider promoContentProvider;
        private readonly IAnalyticsService analyticsService;
        /// <summary>
        /// Records the inputs of the last reload so that reappearing with the same article, theme
        /// and connectivity skips reloading.
        /// </summary>
        private readonly PreviousLoadState previousLoadState;

        public ArticlePage()
        {
            previousLoadState = new PreviousLoadState();
            InitializeComponent();

            BindingContext = viewModel = new ArticlePageViewModel();
            // Starts busy so a loading state shows before OnAppearing finishes loading the
            // article.
            viewModel.SetBusy(true);

            inAppPurchaseService = new InAppPurchase.InAppPurchaseService();
            baseUrlAccessor = DependencyService.Get<IBaseUrlAccessor>();
            analyticsService = DependencyService.Get<IAnalyticsService>();
            promoContentProvider = new PromoContentProvider();

            // App-wide favourite events keep this page's button in step with changes made on other
            // pages.
            FavouriteEvents.FavouriteAdded += FavouriteEvents_FavouriteAdded;
            FavouriteEvents.FavouriteRemoved += FavouriteEvents_FavouriteRemoved;
        }

        private void FavouriteEvents_FavouriteRemoved(FavouriteEventArgs e)
        {
            // Only events for the article on display update the button.
            if (e?.FavouriteArticle.Id == ArticleId)
            {
                // The third argument is false here and true in the added handler; the load path
                // passes false for both flags.
                viewModel.UpdateFavouriteButton(ArticleId, true, false);
            }
        }

        private void FavouriteEvents_FavouriteAdded(FavouriteEventArgs e)
        {
            if (e?.FavouriteArticle.Id == ArticleId)
            {
                viewModel.UpdateFavouriteButton(ArticleId, true, true);
            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            var darkThemeEnabled = ThemeHelper.IsDarkThemeEnabled();
            // Only full Internet access counts as online; every other NetworkAccess value is
            // treated as offline below.
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;

            if (!string.IsNullOrEmpty(ShowArticleOfTheDay))
            {
                // Cached data is used when offline; an empty result means no ID could be found
                // either way.
                ArticleId = await App.ArticleService.GetArticleOfTheDayId(isOnline);

                if (string.IsNullOrEmpty(ArticleId))
                {
                    await DisplayAlert("Error", "Unable to determine the article of the day. Check your internet connection and try again.", "OK");
                    await Shell.Current.GoToAsync("..");
                    return;
                }

                // The article ID may be URL encoded when it's coming out of the cache (because we did it for the download originally). If it is, decode it.
                ArticleId = HttpUtility.UrlDecode(ArticleId);
            }

            // Reached when no ID came in the query and none was resolved; the load state is logged
            // for diagnosis before going back.
            if (string.IsNullOrEmpty(ArticleId))
            {
                DependencyService.Get<IDiagnosticService>().TrackEvent("Empty article ID", new Dictionary<string, string>
                {
                    { "ArticleId", ArticleId },
                    { "ShowArticleOfTheDay", ShowArticleOfTheDay },
                    { "previousLoadState.ArticleId", previousLoadState.ArticleId },
                    { "previousLoadState.DarkThemeEnabled", previousLoadState.DarkThemeEnabled.ToString() },
                    { "previousLoadState.Offline", previousLoadState.Offline.ToString() }
                });

                await DisplayAlert("Error", "Unable to continue, article ID is unknown. This error has been reported. Try again later.", "OK");
                await Shell.Current.GoToAsync("..");
                return;
            }

            // Clears any promo from an earlier appearance before deciding afresh, so the promo can
            // change even when the article is not reloaded.
            promoFrame.IsVisible = false;
            promoFrame.Content = null;

            var promoDisplayType = await promoContentProvider.GetNextPromoDisplayType(ArticleId);

            if (promoDisplayType != PromoType.None)
            {
                promoFrame.IsVisible = true;
                var promo = new Renvedor.Controls.PromoFrame(promoDisplayType.ToString(), ArticleId);
                promo.CloseRequested += (sender, e) =>
                {
                    promoFrame.IsVisible = false;
                    promoFrame.Content = null;
                };
                // The frame gets its content before Initialize runs, so the close handler and the
                // display are already in place.
                promoFrame.Content = promo;
                await promo.Initialize();
            }

            // Example: coming back from PremiumPage with the same article, theme and connection
            // returns here, while switching to the dark theme reloads.
            if (!viewModel.IsInErrorState() && previousLoadState.Matches(ArticleId, darkThemeEnabled, !isOnline))
            {
                return;
            }

            viewModel.Title = string.Empty;
            // The state is saved before loading; a failed load is caught next time by the
            // IsInErrorState check.
            previousLoadState.ArticleId = ArticleId;
            previousLoadState.DarkThemeEnabled = darkThemeEnabled;
            previousLoadState.Offline = !isOnline;

            analyticsService?.LogEvent("view_article", "id", ArticleId);

            viewModel.SetBusy(true);

            ButtonQRCode.Source = ThemeHelper.IsDarkThemeEnabled() ? "qrdark.png" : "qr.png";
            viewModel.UpdateFavouriteButton(ArticleId, false, false);

            var transformedContent = await viewModel.LoadArticle(ArticleId, isOnline);

            if (darkThemeEnabled)
            {
                // Wraps the content in a body with the theme-dark class so the page's CSS can
                // style it dark.
                transformedContent = $"<body class=\"theme-dark\">{ transformedContent }</body>";
            }

            try
            {
                webView.Source = new HtmlWebViewSource { BaseUrl = baseUrlAccessor.Get(), Html = transformedContent };
            }
            catch (System.Exception ex)
            {
                // On Android, allocation failures found in the message text are reported and shown
                // as a low-memory alert, and the method carries on. Any other exception is
                // rethrown.
                if (DeviceInfo.Platform == DevicePlatform.Android && ex.Message != null)
                {
                    if (ex.Message.Contains("Failed to allocate") || ex.Message.Contains("OutOfMemory"))
                    {
                        DependencyService.Get<IDiagnosticService>().TrackError(ex, new Dictionary<string, string> { { "ArticleId", ArticleId }, { "promoDisplayType", promoDisplayType.ToString() } });
                        await DisplayAlert("Low memory", "Error loading article. Clear some memory or restart your device and try again.", "OK");
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            // After the web view loads and a further 300 ms pass, the handler is removed and then
            // added again, so repeated reloads never leave it attached twice. Awaiting the
            // returned task waits only until the async lambda reaches its first await.
            var webViewScrollEventWireup = WebViewUtility.WaitUntilLoaded(webView).ContinueWith(async (Task<bool> loaded) =>
            {
                await Task.Delay(300);

                if (webView != null)
                {
                    webView.ScrollPositionUpdated -= WebView_ScrollPositionUpdated;
                    webView.ScrollPositionUpdated += WebView_ScrollPositionUpdated;
                }
            });

            // Offline loads are skipped, so saved favourite content is replaced only with content
            // fetched online.
            if (isOnline && App.FavouriteService.Get(ArticleId) != null)
            {
                // If the article is favourited, update the saved content for when we're offline
                App.FavouriteService.UpdateContent(ArticleId, transformedContent);
            }

            if (Referrer != "History")
            {
                // Title is cleared before each load, so an entry is added only when this load
                // produced a title.
                if (!string.IsNullOrEmpty(viewModel.Title))
                {
                    HistoryEvents.OnHistoryEntryAdded(App.HistoryService.Add(ArticleId, viewModel.Title));
                }
            }

            // A page with no "toc" id has nothing for the contents script to act on, so the button
            // is hidden. Null content leaves the button as it is.
            if (transformedContent != null && !transformedContent.Contains("\"toc\""))
            {
                ButtonContentList.IsVisible = false;
            }

            viewModel.SetBusy(false);
            // Hides the QR panel at once, with no animation, for each newly loaded article.
            await ToggleQRDisplay(false, true);
            await webViewScrollEventWireup;
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();

            await viewModel.HandleDisappearing();
        }

        protected async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // The view model decides how each link is handled; it returns an article ID only when
            // the link should open another article in the app.
            var articleId = await viewModel.HandleWebViewNavigating(e, this);

            if (!string.IsNullOrEmpty(articleId))
            {
                await NavigationUtility.NavigateToArticle(articleId);
            }
        }

        protected async void Contents_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Flattens the script to one line; this works because its statements end with
                // semicolons or braces and it has no line comments.
                var js = _script.Replace("\r", "").Replace("\n", "");
                await webView.EvaluateJavaScriptAsync(js);
            }
            catch (NullReferenceException)
            {
                // Scrolling to top can throw a NRE and the user may perceive that the app has crashed.
            }
        }

        protected async void Favourite_Clicked(object sender, EventArgs e)
        {
            // Favouriting needs no premium up front; the view model throws
            // PremiumRequiredException when a free user is over the saved-article limit.
            if (string.IsNullOrEmpty(ArticleId))
            {
                await DisplayAlert("Error", "Unable to save article, try again later.", "OK");
                return;
            }

            var premiumStatus = await inAppPurchaseService.HasPremiumSubscription();
            var hasPremium = premiumStatus.Result == PurchaseResultOutcome.Successful;

            try
            {
                viewModel.HandleFavouriteTap(webView, ArticleId, hasPremium);
            }
            catch (PremiumRequiredException)
            {
                await PromptForPremiumSubscription("Upgrade to save more than three articles.");
            }
        }

        protected async void Read_Clicked(object sender, EventArgs e)
        {
            await viewModel.HandleReadTap(webView);
        }

        protected async void Share_Clicked(object sender, EventArgs e)
        {
            // The premium check runs before the ID check, so a non-premium user is prompted even
            // if the ID is empty.
            if (await PreArticleControlActionHandled("Upgrade to share this article with others."))
            {
                return;
            }

            if (string.IsNullOrEmpty(ArticleId))
            {
                await DisplayAlert("Error", "Unable to share article, try again later.", "OK");
                return;
            }

            // The article ID itself is shared as the URI.
            await Share.RequestAsync(new ShareTextRequest { Uri = ArticleId });
        }

        protected async void QRCode_Clicked(object sender, EventArgs e)
        {
            if (await PreArticleControlActionHandled("Upgrade to share this article with a QR code."))
            {
                return;
            }

            // The slide animation starts before the QR code is built, and the code is built on a
            // thread-pool thread, so both run at once; the toggle is awaited last.
            var toggleTask = ToggleQRDisplay(!QRWrap.IsVisible);

            await Task.Run(() =>
            {
                viewModel.SetQRCode(ArticleId);
            });

            await toggleTask;
        }

        protected async void QRCodeImage_Clicked(object sender, EventArgs e)
        {
            await ToggleQRDisplay(false);
        }

        /// <summary>
        /// Shown, the panel sits at the height of ArticleControls; hidden, it moves up by its own
        /// height. Example: with controls 60 high and a panel 200 high, it slides between 60 and
        /// -140. IsVisible is set true before sliding in and false only after sliding out, so both
        /// slides can be seen.
        /// </summary>
        private async Task ToggleQRDisplay(bool visible, bool immediate = false)
        {
            var articleControlsHeight = ArticleControls.Height;
            var translateToY = visible ? articleControlsHeight : articleControlsHeight - QRWrap.Height;

            if (visible)
            {
                QRWrap.IsVisible = true;
            }

            await QRWrap.TranslateTo(0, translateToY, (uint)(immediate ? 0 : 250));

            if (!visible)
            {
                QRWrap.IsVisible = false;
            }
        }

        /// <summary>
        /// Returns true once the user has been prompted, telling the caller to stop; premium users
        /// get false and the action goes ahead.
        /// </summary>
        private async Task<bool> PreArticleControlActionHandled(string promptMessage)
        {
            var premiumStatus = await inAppPurchaseService.HasPremiumSubscription();
            var notPremium = (premiumStatus.Result != PurchaseResultOutcome.Successful);

            if (notPremium)
            {
                await PromptForPremiumSubscription(promptMessage);
                return true;
            }

            return false;
        }

        private async Task PromptForPremiumSubscription(string promptMessage)
        {
            // Navigates to PremiumPage only if "Find out more" is chosen; "Not now" just closes
            // the alert.
            var result = await DisplayAlert("Premium Required", promptMessage, "Find out more", "Not now");

            if (result)
            {
                await Shell.Current.GoToAsync("PremiumPage");
            }
        }

        private async void WebView_ScrollPositionUpdated(object sender, ScrollPositionUpdatedEventArgs e)
        {
            // The view model gets the QR panel and the controls so that it can move them as the
            // page scrolls.
            await viewModel.HandleWebViewScrollPositionUpdated(e, QRWrap, ArticleControls);
        }

        class PreviousLoadState
        {
            public string ArticleId { get; set; }

            public bool DarkThemeEnabled { get; set; }

            public bool Offline { get; set; }

            /// <summary>
            /// All three values must match; a fresh instance has a null ArticleId, so the first
            /// appearance never matches, because an empty ID has already returned earlier.
            /// </summary>
            public bool Matches(string articleId, bool darkThemeEnabled, bool offline)
            {
                return DarkThemeEnabled == darkThemeEnabled 
                    && Offline == offline
                    && articleId == ArticleId;
            }
        }
    }
}
