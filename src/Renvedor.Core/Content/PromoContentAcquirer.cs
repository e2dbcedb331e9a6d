/*
 * Fetches promotional HTML for one article from the app API and rewrites its dialog links to local
 * pages. GetPromoHtml returns the full document HTML, or null on any failure. If reading or
 * transforming the body fails, that is always logged with the article id. Request failures are
 * logged with the URL only when they are not transient; a non-success status returns null without
 * logging.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Renvedor.Core.Analytics;
using Renvedor.Core.Exceptions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renvedor.Core.Content
{
    public class PromoContentAcquirer
    {
        private IDiagnosticService diagnosticService;

        public PromoContentAcquirer(IDiagnosticService diagnosticService)
        {
            this.diagnosticService = diagnosticService;
        }

        public async Task<string> GetPromoHtml(string articleId)
        {
            // Load from API
            var url = $"{Constants.ApiBaseUrl}/promo.php?articleUrl={Uri.EscapeDataString(articleId)}";
            // Declared with using var, so the request is disposed when the method returns, on
            // every path.
            using var message = new HttpRequestMessage(HttpMethod.Get, url);

            try
            {
                // A new client is created and disposed for each promo request.
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.SendAsync(message);
                    // A non-success status skips both catch blocks and reaches the final null.
                    if (response.IsSuccessStatusCode)
                    {
                        // Catching here means read or transform errors are logged once with the
                        // ArticleId and never reach the outer handler.
                        try
                        {
                            // Load and add "close.html" link
                            var html = await response.Content.ReadAsStringAsync();
                            return await Transform(html);
                        }
                        catch (Exception ex)
                        {
                            Dictionary<string, string> eventProperties = new Dictionary<string, string>
                            {
                                { "Message", "Promo HTML: Error during read/transform" },
                                { "ArticleId", articleId }
                            };

                            diagnosticService.TrackError(ex, eventProperties);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Transient network errors return null silently.
                if (!HttpClientExceptionHandler.IsTransient(ex))
                {
                    Dictionary<string, string> eventProperties = new Dictionary<string, string>
                    {
                        { "Message", "Promo HTML: Unexpected error" },
                        { "Url", url }
                    };

                    diagnosticService.TrackError(ex, eventProperties);
                }
            }

            // Reached on a non-success status or after any caught exception.
            return null;
        }

        /// <summary>
        /// Parses the promo markup and rewrites its close and more-info links.
        /// </summary>
        private async Task<string> Transform(string html)
        {
            var document = await new HtmlParser().ParseDocumentAsync(html);

            // Matches any element with this class, whatever its tag.
            foreach (var linkElement in document.QuerySelectorAll(".app-dialog-close"))
            {
                // Save close URL to the `href` attribute
                linkElement.SetAttribute("href", "close.html");
            }

            foreach (var linkElement in document.QuerySelectorAll(".promo-more-info"))
            {
                // Only an exact "#premium" href is rewritten; other more-info targets stay as they
                // are.
                if (linkElement.GetAttribute("href") == "#premium")
                {
                    linkElement.SetAttribute("href", "premium.html");
                }
            }

            // Returns the whole html element with head, unlike ContentTransformer, which returns
            // only the body's contents.
            return document.DocumentElement.OuterHtml;
        }
    }
}
