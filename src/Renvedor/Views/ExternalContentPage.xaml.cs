/*
 * Shows one of several remote content pages, chosen by the ContentType query parameter, inside a
 * WebView. On appearing, it looks up cached HTML keyed by content type and theme. On a miss it
 * checks connectivity, downloads JSON, takes its rendered HTML, wraps it in a themed document
 * shell and caches both the HTML and the page title in a static dictionary. Failures show an alert
 * and navigate back. Tapped links starting with "http" open outside the app instead of in the
 * WebView.
 */
using Microsoft.AppCenter.Crashes;
using Renvedor.Services;
using Renvedor.Themes;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    [QueryProperty(nameof(ContentType), "ContentType")]
    public partial class ExternalContentPage : ContentPage
    {
        /// <summary>
        /// Static, so entries outlive each page instance and are shared by all of them. It holds
        /// themed HTML under the cache key and titles under ContentType + "_Title".
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> cache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Set by Shell from the "ContentType" query parameter; GetHtml recognises "Terms",
        /// "Privacy" and "Faqs".
        /// </summary>
        public string ContentType { get; set; }

        public ExternalContentPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            var isDarkTheme = ThemeHelper.IsDarkThemeEnabled();
            // Concatenating null adds nothing, so "Terms" gives the key "Terms" in light theme and
            // "Terms_Dark" in dark theme. The themes are cached separately because the wrapped
            // HTML differs.
            string cacheKey = ContentType + (isDarkTheme ? "_Dark" : null);

            if (!cache.TryGetValue(cacheKey, out string html))
            {
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await HandleFailure("Offline", "Internet access is required.");

                    return;
                }

                html = await GetHtml(isDarkTheme);
            }
            else
            {
                // There is one title per content type, not per theme, stored alongside the HTML on
                // the fetch that filled the cache.
                Title = cache[ContentType + "_Title"];
            }

            // Null here means the fetch failed, with the alert and back navigation already done,
            // or the content type was not one GetHtml recognises.
            if (string.IsNullOrEmpty(html))
            {
                return;
            }

            // TryAdd leaves existing entries untouched, so on a cache hit these calls change
            // nothing.
            cache.TryAdd(cacheKey, html);
            cache.TryAdd(ContentType + "_Title", Title);

            var baseUrlAccessor = DependencyService.Get<IBaseUrlAccessor>();

            // The base URL lets the relative stylesheet link inserted by TransformContent resolve.
            WebView.Source = new HtmlWebViewSource { BaseUrl = baseUrlAccessor.Get(), Html = html };

            WebView.IsVisible = true;
            ActivityIndicator.IsVisible = false;
        }

        private async Task<string> GetHtml(bool isDarkTheme)
        {
            string html = null;

            if (ContentType == "Terms")
            {
                html = await GetContentFromApi(Core.Constants.PortalPagesUrl + "/22759");

                Title = "Terms of use";
            }
            else if (ContentType == "Privacy")
            {
                html = await GetContentFromApi(Core.Constants.PortalPagesUrl + "/22762");

                Title = "Privacy policy";
            }
            else if (ContentType == "Faqs")
            {
                html = await GetContentFromApi(Core.Constants.PortalPagesUrl + "/21081");

                Title = "FAQs";
            }

            return html == null ? null : TransformContent(html, isDarkTheme);
        }

        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // URLs not starting with "http" are left to load inside the WebView; only http and
            // https links are diverted.
            if (!e.Url.StartsWith("http"))
            {
                return;
            }

            // Cancelling first keeps the WebView on the current content whether or not the
            // external launch succeeds.
            e.Cancel = true;

            try
            {
                if (await Launcher.TryOpenAsync(e.Url))
                {
                    return;
                }
            }
            catch
            {
            }

            // Reached when the launcher reports it could not open the URL or throws.
            await Application.Current.MainPage.DisplayAlert("Error", "Unable to open external link.", "OK");
        }

        private string TransformContent(string html, bool isDarkTheme)
        {
            // Wraps the fragment in a full document with a fixed, non-zoomable mobile viewport; in
            // light theme the body class is empty.
            return "<html><head><meta name=\"viewport\" content=\"initial-scale=1, maximum-scale=1, user-scalable=no, width=device-width, viewport-fit=cover\">"
                + "<link rel=\"stylesheet\" href=\"css/external.css\"></head>"
                + $"<body class=\"{(isDarkTheme ? "theme-dark" : null)}\">{html}</body></html>";
        }

        private async Task<string> GetContentFromApi(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    var responseString = await client.DownloadStringTaskAsync(new Uri(url));

                    var wrapper = System.Text.Json.JsonSerializer.Deserialize<ContentResponseWrapper>(responseString);

                    // Only the "rendered" string inside the JSON's "content" object is used.
                    return wrapper.Content.Rendered;
                }
            }
            catch (Exception e)
            {
                // Transient errors go unreported, but the user still sees the alert and is sent
                // back.
                if (!Core.Exceptions.HttpClientExceptionHandler.IsTransient(e))
                {
                    DependencyService.Get<Core.Analytics.IDiagnosticService>().TrackError(e, new System.Collections.Generic.Dictionary<string, string>
                    {
                        {"Message","Failed to get external content"},
                        {"ContentType",ContentType}
                    });
                }

                await HandleFailure("Error", "Error getting content, try again later.");

                return null;
            }
        }

        private async Task HandleFailure(string title, string message)
        {
            await DisplayAlert(title, message, "OK");
            // ".." goes back to the previous Shell page once the alert is dismissed.
            await Shell.Current.GoToAsync("..");
        }

        /// <summary>
        /// Minimal models for the JSON response; other fields are ignored by the deserializer.
        /// </summary>
        private class ContentResponseWrapper
        {
            [JsonPropertyName("content")]
            public ContentResponse Content { get; set; }
        }

        private class ContentResponse
        {
            [JsonPropertyName("rendered")]
            public string Rendered { get; set; }
        }
    }
}
