/*
 * Provides search and body-part navigation data from the web APIs. Search sends a term to the wiki
 * search endpoint and maps result titles to site URLs. It reports failures through
 * SearchResponse.ErrorMessage instead of throwing. GetBodyParts reads a nested area, part and page
 * JSON file. Results are cached through ICacheProvider under one key for three days. On failure it
 * returns an empty dictionary. Unexpected, non-transient errors from both methods go to the
 * diagnostic service.
 */
using Renvedor.Core.Analytics;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Content.Payloads;
using Renvedor.Core.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace Renvedor.Core.Content
{
    public class SearchService
    {
        private readonly ICacheProvider cacheProvider;
        private IDiagnosticService diagnosticService;
        /// <summary>
        /// Holds the serialized BodyPartsCacheEntry; changing the key stops older cached entries
        /// from being read.
        /// </summary>
        private const string bodyPartCacheKey = "Cache.Search.BodyParts.v2";

        public SearchService(ICacheProvider cacheProvider, IDiagnosticService diagnosticService)
        {
            this.cacheProvider = cacheProvider;
            this.diagnosticService = diagnosticService;
        }
        
        /// <summary>
        /// limit and offset are passed straight through as srlimit and sroffset, for paging through
        /// results.
        /// </summary>
        public async Task<SearchResponse> Search(string term, int limit = 50, int offset = 0)
        {
            // Spaces become "+", so "knee pain" is sent as srsearch=knee+pain.
            term = HttpUtility.UrlEncode(term);
            string url = $"{Constants.WikiMediaBaseUrl}?action=query&list=search&srsearch={term}&srlimit={limit}&sroffset={offset}&format=json";
            using var message = new HttpRequestMessage(HttpMethod.Get, url);

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.SendAsync(message);
                    // The message is the status enum name, for example "NotFound" for 404.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new SearchResponse()
                        {
                            ErrorMessage = response.StatusCode.ToString()
                        };
                    }

                    // If the body has no "query" section, the next line throws a
                    // NullReferenceException. That is caught below and reported as the generic
                    // message.
                    var responseObject = JsonSerializer.Deserialize<MediaWikiQueryResult>(await response.Content.ReadAsStringAsync());

                    // Select is lazy, so the URLs are built when the caller enumerates Results. A
                    // title "Knee pain" maps to WebsiteBaseUrl + "Knee_pain".
                    var results = responseObject.Query.Results.Select(r => new NavigationListItem()
                    {
                        Title = r.Title,
                        Url = Constants.WebsiteBaseUrl + r.Title.Replace(" ", "_")
                    });

                    return new SearchResponse()
                    {
                        Results = results
                    };
                }
            }
            catch (HttpRequestException hre)
            {
                // Request failures return their message to the caller without being logged; this
                // catch comes before the general one.
                return new SearchResponse()
                {
                    ErrorMessage = hre.Message
                };
            }
            catch (Exception ex)
            {
                if (!HttpClientExceptionHandler.IsTransient(ex))
                {
                    Dictionary<string, string> eventProperties = new Dictionary<string, string>
                    {
                        { "Message", "Search failed" },
                        { "url", url }
                    };

                    diagnosticService.TrackError(ex, eventProperties);
                }

                // Every other exception gets this fixed message, whether or not it was logged.
                return new SearchResponse()
                {
                    ErrorMessage = "An unexpected error was reported."
                };
            }
        }

        /// <summary>
        /// Returns area name → part name → pages, read from the cache when a fresh entry exists and
        /// otherwise from the network.
        /// </summary>
        public async Task<Dictionary<string, Dictionary<string, List<NavigationListItem>>>> GetBodyParts()
        {
            try
            {
                // A cache read or deserialization error also falls into the catch below, returning
                // an empty result without a network request.
                Dictionary<string, Dictionary<string, List<NavigationListItem>>> cacheResults = GetCachedBodyParts();
                if (cacheResults != null)
                {
                    return cacheResults;
                }

                string url = $"{Constants.ApiBaseUrl}/body-cats-pages.json";

                var message = new HttpRequestMessage(HttpMethod.Get, url);

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.SendAsync(message);
                    // Throws HttpRequestException on a non-success status, which ends in an empty
                    // dictionary.
                    response.EnsureSuccessStatusCode();

                    // Expected shape: {"HIP": {"HIP-hips": {"Page title": {"url": "..."}}}}; a
                    // value that is not an object throws and is handled by the catch.
                    JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

                    Dictionary<string, Dictionary<string, List<NavigationListItem>>> parts = new Dictionary<string, Dictionary<string, List<NavigationListItem>>>();

                    foreach (JsonProperty area in document.RootElement.EnumerateObject())
                    {
                        // Duplicate area keys in the JSON are merged into one entry instead of
                        // throwing on Add.
                        if (!parts.ContainsKey(area.Name))
                        {
                            parts.Add(area.Name, new Dictionary<string, List<NavigationListItem>>());
                        }

                        foreach (JsonProperty part in area.Value.EnumerateObject())
                        {
                            var partName = part.Name;

                            // Drop the area prefix (`HIP-hips` => `hips`)
                            var partNameComponents = part.Name.Split('-');
                            // The part name is split on every dash, and the remaining pieces are
                            // rejoined below.
                            if (partNameComponents.Length > 1)
                            {
                                string prefix = partNameComponents[0];
                                // Under area "KNEE", "KNEE-front-side" becomes "front-side".
                                string suffix = string.Join("-", partNameComponents.Skip(1)).Trim();

                                // Only if the prefix is the area name
                                if (prefix.Trim() == area.Name)
                                {
                                    // The prefix comparison is case-sensitive, so "Hip-hips" under
                                    // area "HIP" keeps its full name.
                                    partName = suffix;
                                }
                            }

                            // Two part names that end up the same, such as "HIP-hips" and "hips",
                            // share one page list.
                            if (!parts[area.Name].ContainsKey(partName))
                            {
                                parts[area.Name].Add(partName, new List<NavigationListItem>());
                            }

                            foreach (JsonProperty page in part.Value.EnumerateObject())
                            {
                                string pageUrl = null;

                                // Url stays null if a page has no "url" property; if several are
                                // present, the last one wins.
                                foreach (JsonProperty property in page.Value.EnumerateObject())
                                {
                                    if (property.Name == "url")
                                    {
                                        pageUrl = property.Value.GetString();
                                    }
                                }

                                // The page title is the JSON property name, not a field inside it.
                                parts[area.Name][partName].Add(new NavigationListItem()
                                {
                                    Title = page.Name,
                                    Url = pageUrl
                                });
                            }
                        }
                    }

                    // An empty result is not cached, so the next call tries the network again.
                    if (parts.Count > 0)
                    {
                        await CacheBodyParts(parts);
                    }

                    return parts;
                }
            }
            catch (Exception ex)
            {
                if (!HttpClientExceptionHandler.IsTransient(ex))
                {
                    Dictionary<string, string> eventProperties = new Dictionary<string, string>
                    {
                        { "Message", "GetBodyParts: Unexpected error" }
                    };

                    diagnosticService.TrackError(ex, eventProperties);

                }

                // Failures are not cached, so a later call retries the request.
                return new Dictionary<string, Dictionary<string, List<NavigationListItem>>>();
            }
        }

        /// <summary>
        /// Returns null on a miss or when the entry is more than three days old, removing the
        /// expired entry.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<NavigationListItem>>> GetCachedBodyParts()
        {
            string entryString = cacheProvider.Get(bodyPartCacheKey);
            var cached = entryString == null ? null : JsonSerializer.Deserialize<BodyPartsCacheEntry>(entryString);
            if (cached is null)
                return null;

            // Expire after 3 days
            if (cached.Created < DateTime.UtcNow.AddDays(-3))
            {
                // An entry created four days ago is earlier than now minus three days, so it is
                // removed and the caller fetches again.
                cacheProvider.Remove(bodyPartCacheKey);
                return null;
            }

            return cached.Results;
        }

        private async Task CacheBodyParts(Dictionary<string, Dictionary<string, List<NavigationListItem>>> results)
        {
            var cached = new BodyPartsCacheEntry()
            {
                Created = DateTime.UtcNow,
                Results = results
            };

            // Uses the provider's default forcePersist of true.
            await cacheProvider.Set(bodyPartCacheKey, JsonSerializer.Serialize(cached));
        }

        /// <summary>
        /// Wraps the results with a UTC creation time, which GetCachedBodyParts checks for expiry.
        /// </summary>
        private class BodyPartsCacheEntry
        {
            public DateTime Created { get; set; }
            public Dictionary<string, Dictionary<string, List<NavigationListItem>>> Results { get; set; }
        }
    }
}
