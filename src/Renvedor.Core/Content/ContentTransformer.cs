/*
 * Turns article HTML from the wiki into a self-contained page for display in the app. Transform
 * parses the markup and strips edit and navigation clutter. It downloads each image into an inline
 * data URI, using one HttpClient with a 10-second timeout. It then sends every link through the
 * navigate.html prefix, hides iframes or makes their addresses absolute, drops align attributes,
 * and prepends a viewport tag and stylesheet. An image that fails to download keeps its absolute
 * URL, and only non-transient failures reach the diagnostic service. ExtractSpeakableText works on
 * its own and reduces the same kind of HTML to plain text for speech.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvedor.Core.Exceptions;
using Renvedor.Core.Analytics;

namespace Renvedor.Core.Content
{
    public class ContentTransformer
    {
        /// <summary>
        /// Receives image-download errors from Transform that HttpClientExceptionHandler does not
        /// treat as transient.
        /// </summary>
        private IDiagnosticService diagnosticService;
        
        private static readonly string BaseUrl = Constants.WebsiteBaseUrl;

        // Protocol-relative addresses (//host/...) take the site's own scheme
        private static readonly string BaseUrlScheme = new Uri(BaseUrl).Scheme + ":";

        public ContentTransformer(IDiagnosticService diagnosticService)
        {
            this.diagnosticService = diagnosticService;
        }

        /// <summary>
        /// isOffline only changes how iframes are handled; images are still downloaded either way.
        /// </summary>
        public async Task<string> Transform(string html, bool isOffline = false)
        {
            IHtmlDocument document = await new HtmlParser().ParseDocumentAsync(html);

            // Find and remove elements
            foreach (var removableElement in document.QuerySelectorAll(".toctoggle, .mw-cite-backlink, .mw-editsection, #jump-to-nav"))
            {
                removableElement.Remove();
            }

            // Created once per call and shared by every image request, so the timeout applies to
            // each download separately.
            HttpClient httpClient = new HttpClient
            {
                // Add 10s time-out to allow image loading to fail
                Timeout = TimeSpan.FromSeconds(10)
            };

            using (httpClient)
            {
                // Convert images to data Uris
                foreach (var imgElement in document.QuerySelectorAll("img"))
                {
                    // Get the `src` attribute
                    string srcAttribute = imgElement.GetAttribute("src");

                    // Skip empty and inline images
                    if (!string.IsNullOrEmpty(srcAttribute) && !srcAttribute.Contains("data:image/"))
                    {
                        // Make relative urls absolute; protocol-relative ones take the site's scheme
                        if (srcAttribute.StartsWith("//"))
                        {
                            srcAttribute = BaseUrlScheme + srcAttribute;
                        }
                        else if (!srcAttribute.StartsWith("http"))
                        {
                            // Anything not starting with "http" is treated as relative, including
                            // "images/a.png" and "/images/a.png".
                            srcAttribute = BaseUrl + srcAttribute.TrimStart('/');
                        }

                        try
                        {
                            // A non-success status returns null, so the image falls back to its
                            // absolute URL and can still load when online.
                            srcAttribute = await ConvertImageToDataUrl(httpClient, srcAttribute) ?? srcAttribute;
                        }
                        catch (Exception ex)
                        {
                            // Transient network failures are dropped silently. In every failure
                            // case the src attribute still receives the absolute URL.
                            if (!HttpClientExceptionHandler.IsTransient(ex))
                            {
                                Dictionary<string, string> eventProperties = new Dictionary<string, string>
                                {
                                    { "Message", "ConvertImageToDataUrl failed" },
                                    { "srcAttribute", srcAttribute },
                                };

                                this.diagnosticService.TrackError(ex, eventProperties);
                            }
                        }

                        // Save srcAttribute to the `src` attribute
                        imgElement.SetAttribute("src", srcAttribute);
                        // Without srcset, the rendered image comes only from src, which is now the
                        // data URI or absolute URL.
                        imgElement.RemoveAttribute("srcset");
                    }
                }

                // Fix links
                await ProcessLinkTags(document);

                // Runs after link processing; iframe src attributes are not affected by the
                // navigate.html prefix.
                await ProcessIFrames(document, isOffline);

                // Remove align attributes
                foreach (var element in document.All)
                {
                    // Covers every element in the document, not only images or tables.
                    if (element.HasAttribute("align"))
                    {
                        element.RemoveAttribute("align");
                    }
                }

                // Placed at the start of body because the method returns only the body's inner
                // HTML, so nothing added to head would survive.
                document.Body
                    .Insert(AdjacentPosition.AfterBegin,
                        @"<meta name=""viewport"" content=""initial-scale=1, maximum-scale=1, user-scalable=no, width=device-width, viewport-fit=cover""><link rel=""stylesheet"" href=""css/article.css"">");

                // The html, head and body wrappers are discarded; callers get a fragment.
                return document.Body.InnerHtml;
            }
        }

        /// <summary>
        /// Parses the HTML and removes references, edit boxes, tables of contents, images and
        /// iframes. It adds a period to each heading, removes comment nodes, and returns the
        /// document's text on a single line.
        /// </summary>
        public async Task<string> ExtractSpeakableText(string html)
        {
            IHtmlDocument htmlDocument = await new HtmlParser().ParseDocumentAsync(html);
            var removableElements = htmlDocument.QuerySelectorAll(".reference, .editorbox, .toc, .mw-editsection, #References, .references, img, iframe");
            foreach (var removableElement in removableElements)
            {
                removableElement.Remove();
            }
            // Force punctuation at end of headings so synthesizer pauses before reading section content.
            var headings = htmlDocument.QuerySelectorAll("h1, h2, h3, h4");
            foreach (var heading in headings)
            {
                // A heading "Symptoms" reads as "Symptoms." so the sentence ends before the
                // section body.
                heading.Insert(AdjacentPosition.BeforeEnd, "<span>.</span>");
            }
            var comments = htmlDocument.Descendents<IComment>();
            foreach (IComment comment in comments)
            {
                comment.Remove();
            }
            // Line breaks become spaces, then any run of two or more whitespace characters becomes
            // one space. "Intro\r\n\r\n  Body" becomes "Intro Body". A single leading or trailing
            // space can remain.
            return Regex.Replace(htmlDocument.DocumentElement.Text().Replace("\r", " ").Replace("\n", " "), @"\s{2,}", " ");
        }

        /// <summary>
        /// Returns the converted image url as a data URI (inline image as Base 64 string)
        /// </summary>
        private async Task<string> ConvertImageToDataUrl(HttpClient client, string url)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            using HttpResponseMessage response = await client.SendAsync(request);

            // Returning null tells Transform to keep the URL instead of inlining an error page.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using Stream imageStream = await response.Content.ReadAsStreamAsync();
            using (MemoryStream ms = new MemoryStream())
            {
                // Buffers the whole image in memory before encoding it.
                imageStream.CopyTo(ms);
                byte[] imageBytes = ms.ToArray();

                // Any URL not ending in jpg or jpeg is labelled png, including one that ends in a
                // query string.
                var format = "png";
                // The check ignores case, so "photo.JPG" gets the jpeg type.
                if (url.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) || url.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    format = "jpeg";
                }

                // Produces, for example, "data:image/jpeg;base64," followed by the encoded bytes.
                return "data:image/" + format + ";base64," + Convert.ToBase64String(imageBytes);
            }
        }

        /// <summary>
        /// Remove File: links because they're broken.
        /// Add an `http://navigate.html?url=` prefix to all links.
        /// </summary>
        private async Task ProcessLinkTags(IHtmlDocument document)
        {
            // Processes every anchor, including those inside content kept by Transform.
            foreach (var linkElement in document.QuerySelectorAll("a"))
            {
                string href = linkElement.GetAttribute("href");

                // Anchors without href and in-page anchors such as "#cite_note-1" are left
                // untouched.
                if (!string.IsNullOrEmpty(href) && !href.StartsWith("#"))
                {
                    // File links not supported
                    if (href.IndexOf("File:", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        // The anchor text stays but it no longer navigates anywhere.
                        linkElement.RemoveAttribute("href");
                    }
                    else if (!href.StartsWith("http://navigate.html"))
                    {
                        // Make all links absolute; protocol-relative ones take the site's scheme, other schemes stay
                        if (href.StartsWith("//"))
                        {
                            href = BaseUrlScheme + href;
                        }
                        else if (!Regex.IsMatch(href, "^[a-zA-Z][a-zA-Z0-9+.-]*:"))
                        {
                            href = BaseUrl + href.TrimStart('/');
                        }

                        // Save href to the `href` attribute with navigate base Url
                        linkElement.SetAttribute("href", "http://navigate.html?url=" + href);
                    }
                }
            }

            // The method does no asynchronous work; this await only satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Apply url to I frames and hide them if offline
        /// </summary>
        private async Task ProcessIFrames(IHtmlDocument document, bool isOffline)
        {
            // Process IFrames
            foreach (var iframeElement in document.QuerySelectorAll("iframe"))
            {
                string src = iframeElement.GetAttribute("src");

                // Iframes without src are left alone even when offline.
                if (!string.IsNullOrEmpty(src))
                {
                    // Offline, the iframe stays in the document but is hidden, and a paragraph
                    // with the offline-content-msg class is inserted right after it.
                    if (isOffline)
                    {
                        var offlineMessageElem = document.CreateElement("p");
                        offlineMessageElem.SetAttribute("class", "offline-content-msg");
                        offlineMessageElem.InnerHtml = "Missing content only available with an internet connection.";
                        iframeElement.InsertAfter(offlineMessageElem);
                        iframeElement.SetAttribute("style", "display:none");
                    }
                    else if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        if (src.StartsWith("//"))
                        {
                            src = "https:" + src;
                        }
                        else
                        {
                            // A relative source such as "/embed/map" becomes BaseUrl +
                            // "embed/map".
                            src = BaseUrl + src.TrimStart('/');
                        }

                        // Only rewritten sources are written back; sources already starting with
                        // http or https stay as they were.
                        iframeElement.SetAttribute("src", src);
                    }
                }
            }

            await Task.CompletedTask;
        }
    }
}
