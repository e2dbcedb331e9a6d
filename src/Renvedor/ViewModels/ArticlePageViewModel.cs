/*
 * Backs the article page. It fetches an article through ContentAcquirer and turns its HTML into
 * page content with ContentTransformer. It also handles favouriting, reading aloud, QR code
 * generation and sliding the article controls in and out while scrolling. The page passes its
 * controls (WebView, Grid, ContentView, Page) into each call, so the view model holds none of
 * them. Favouriting and reading both take the HTML back out of the WebView, so they do nothing
 * unless its Source is an HtmlWebViewSource. The reader is given UpdatePlayPauseButton as a
 * callback, and the view model also calls it after each play, pause or disappearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Exceptions;
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Favourites;
using Renvedor.Eventing;
using Renvedor.Features;
using QRCoder;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.ViewModels
{
    public class ArticlePageViewModel : BaseViewModel
    {
        private readonly ArticleReader _articleReader;
        private readonly ContentTransformer _contentTransformer;
        private readonly ContentAcquirer _contentAcquirer;
        private string _articleId;
        private string _favouriteButtonFontFamily;
        private ImageSource _qrCodeSource;
        private bool _qrCodeLoading;
        /// <summary>
        /// Re-entrancy guard for the scroll handler: it is false while a controls animation is
        /// being awaited, so scroll events that arrive meanwhile are dropped.
        /// </summary>
        private bool handleWebViewScrollEvents = true;
        /// <summary>
        /// Starts as the glyph that UpdatePlayPauseButton shows when nothing is playing.
        /// </summary>
        private string _readButtonText = "\uF04B";

        public ArticlePageViewModel()
        {
            var diag = DependencyService.Get<IDiagnosticService>();
            _articleReader = new ArticleReader(UpdatePlayPauseButton);
            _contentTransformer = new ContentTransformer(diag);
            _contentAcquirer = new ContentAcquirer(App.FavouriteService, diag);
        }

        public void SetBusy(bool isBusy)
        {
            IsBusy = isBusy;
        }

        public async Task HandleDisappearing()
        {
            // The button is refreshed only when TryPausePlayback returns true.
            var paused = await _articleReader.TryPausePlayback();
            if (paused) UpdatePlayPauseButton();
        }

        public bool IsInErrorState()
        {
            // The error state is recognised only by Title being exactly "Error", and favouriting
            // is refused in that state.
            return Title == "Error";
        }

        public async Task<string> LoadArticle(string articleId, bool isOnline)
        {
            // The id is stored before the fetch so that error tracking in HandleWebViewNavigating
            // can report which article a failing link came from.
            _articleId = articleId;
            var article = await _contentAcquirer.GetArticle(articleId, isOnline);
            Title = article.Title;
            // The transformer receives the inverse of isOnline, and Title has already been set
            // from the fetched article.
            return await _contentTransformer.Transform(article.Html, !isOnline);
        }

        /// <summary>
        /// Catches navigations to navigate.html, cancels them and pulls the target URL out of the
        /// query string. External targets are opened with the system launcher and null is returned.
        /// Only targets containing Constants.WikiSite are returned to the caller. Any other URL is
        /// left alone and yields null.
        /// </summary>
        public async Task<string> HandleWebViewNavigating(WebNavigatingEventArgs args, Page page)
        {
            if (args.Url == null || !args.Url.Contains("navigate.html"))
            {
                return null;
            }

            args.Cancel = true;
            var segments = args.Url.Split('?').Skip(1).ToArray();
            var query = string.Join("?", segments);
            var parameters = query.Split('=').ToList();
            parameters.RemoveRange(0, 1);
            var targetUrl = string.Join("=", parameters);

            if (!targetUrl.Contains(Core.Constants.WikiSite))
            {
                try
                {
                    // A false result and an exception both fall through to the error alert. An
                    // exception is first tracked with the article id and the target URL.
                    if (await Launcher.TryOpenAsync(targetUrl))
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IDiagnosticService>().TrackError(ex, new Dictionary<string, string>
                    {
                        { "ArticleId", _articleId },
                        { "URL", targetUrl },
                    });
                }

                await page.DisplayAlert("Error", "Unable to open external link.", "OK");
                return null;
            }

            return targetUrl;
        }

        /// <summary>
        /// Slides the article controls vertically. They are forced visible while the QR panel shows
        /// or the reader plays. Otherwise ScrollArticleControlsVisibilityHelper decides from the
        /// scroll position, and any result other than Visible or Hidden leaves the controls where
        /// they are.
        /// </summary>
        public async Task HandleWebViewScrollPositionUpdated(Core.Controls.Events.ScrollPositionUpdatedEventArgs scrollPosition, Grid qrWrap, ContentView articleControls)
        {
            if (!handleWebViewScrollEvents || IsBusy)
            {
                return;
            }

            handleWebViewScrollEvents = false;

            var visibilityResult = qrWrap.IsVisible || _articleReader.IsPlaying
                ? Core.Display.VisibilityResult.Visible
                : Core.Display.ScrollArticleControlsVisibilityHelper.ShouldDisplayArticleControls(scrollPosition.X, scrollPosition.Y, scrollPosition.OffsetY);

            if (visibilityResult == Core.Display.VisibilityResult.Visible)
            {
                // The controls animate back only while they are still shifted up.
                if (articleControls.TranslationY < 0)
                {
                    await articleControls.TranslateTo(0, 0);
                }
            }
            else if (visibilityResult == Core.Display.VisibilityResult.Hidden)
            {
                // Hidden means translated up by the full height: a Height of 60 gives a
                // TranslationY of -60, and the check skips the animation if the controls are
                // already there.
                var h = 0 - articleControls.Height;

                if (articleControls.TranslationY > h)
                {
                    await articleControls.TranslateTo(0, h);
                }
            }

            // This must run after the awaited slide so that later scroll events are handled again.
            handleWebViewScrollEvents = true;
        }

        public string FavouriteButtonFontFamily
        {
            get { return _favouriteButtonFontFamily; }
            set
            {
                _favouriteButtonFontFamily = value;
                OnPropertyChanged(nameof(FavouriteButtonFontFamily));
            }
        }

        /// <summary>
        /// Toggles the favourite for articleId and raises the matching FavouriteEvents. An existing
        /// favourite is removed; otherwise a new one is added from the WebView's current HTML. A
        /// free user already at App.FavouriteCountMaxFree gets a PremiumRequiredException, which
        /// the caller must handle. Removal is never limited.
        /// </summary>
        public void HandleFavouriteTap(WebView webView, string articleId, bool hasPremiumSubscription)
        {
            if (webView == null || !(webView.Source is HtmlWebViewSource))
            {
                return;
            }

            if (IsInErrorState())
            {
                return;
            }

            var fav = App.FavouriteService.Get(articleId);
            if (fav == null)
            {
                if (!hasPremiumSubscription && App.FavouriteCount >= App.FavouriteCountMaxFree)
                {
                    throw new PremiumRequiredException();
                }

                var articleHtml = ((HtmlWebViewSource)webView.Source).Html;
                fav = App.FavouriteService.Add(articleId, Title, articleHtml);

                // Add may return null, and in that case no event is raised.
                if (fav != null)
                {
                    FavouriteEvents.OnFavouriteAdded(fav);
                }
            }
            else
            {
                App.FavouriteService.Remove(articleId);
                FavouriteEvents.OnFavouriteRemoved(fav);
            }
        }

        /// <summary>
        /// With useOverride the caller supplies the state; otherwise it is read from
        /// FavouriteService. Only the font family changes, and the solid family means favoured.
        /// </summary>
        public void UpdateFavouriteButton(string articleId, bool useOverride = false, bool favouriteOverride = false)
        {
            var isFavoured = useOverride ? favouriteOverride : App.FavouriteService.Get(articleId) != null;
            FavouriteButtonFontFamily = isFavoured ? "FontAwesomeSolid" : "FontAwesomeRegular";
        }

        public string ReadButtonText
        {
            get { return _readButtonText; }
            set
            {
                _readButtonText = value;
                OnPropertyChanged(nameof(ReadButtonText));
            }
        }

        private void UpdatePlayPauseButton()
        {
            // Shows one glyph while the reader is playing and the other glyph otherwise.
            ReadButtonText = _articleReader.IsPlaying ? "\uF04C" : "\uF04B";
        }

        /// <summary>
        /// Pauses if the reader is playing. Otherwise, including after a pause, it re-extracts
        /// speakable text from the WebView's current HTML, hands it to the reader and calls
        /// PlayPause.
        /// </summary>
        public async Task HandleReadTap(WebView webView)
        {
            if (webView == null || !(webView.Source is HtmlWebViewSource))
            {
                return;
            }

            if (_articleReader.IsPlaying)
            {
                await _articleReader.PlayPause();
                UpdatePlayPauseButton();
            }
            else
            {
                var articleHtml = ((HtmlWebViewSource)webView.Source).Html;
                var speakableText = await _contentTransformer.ExtractSpeakableText(articleHtml);
                _articleReader.SetSpeakableText(speakableText);
                await _articleReader.PlayPause();
                UpdatePlayPauseButton();
            }
        }

        public ImageSource QRCodeSource
        {
            get { return _qrCodeSource; }
            set
            {
                _qrCodeSource = value;
                OnPropertyChanged(nameof(QRCodeSource));
            }
        }

        public bool QRCodeLoading
        {
            get { return _qrCodeLoading; }
            set
            {
                _qrCodeLoading = value;
                OnPropertyChanged(nameof(QRCodeLoading));
            }
        }

        /// <summary>
        /// Builds a PNG QR code for url with QRCoder at error-correction level L, 20 pixels per
        /// module, with a quiet zone. A null or empty url clears the image instead.
        /// </summary>
        public void SetQRCode(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                QRCodeLoading = false;
                QRCodeSource = null;
                return;
            }

            QRCodeLoading = true;
            var qrGenerator = new QRCodeGenerator();
            var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.L);
            var qrCode = new PngByteQRCode(qrCodeData);
            var qrCodeBytes = qrCode.GetGraphic(20, true);

            // The factory makes a fresh MemoryStream over the same bytes on every call, so the
            // image can be read more than once.
            QRCodeSource = ImageSource.FromStream(() => { return new MemoryStream(qrCodeBytes); });
            QRCodeLoading = false;
        }
    }
}
