/*
 * Implements the core services of an article-reading app. A file service resolves every file name
 * under one per-platform folder, and other services build on it: reading history kept as
 * tab-separated lines, favourites kept as a JSON list plus one content file per article, and a
 * cached list of daily articles fetched over HTTP. ContentAcquirer serves an article from saved
 * favourite content when offline. Otherwise it fetches the article from the wiki parse API and
 * turns failures into ArticleView error results, reporting only failures that
 * HttpClientExceptionHandler does not classify as transient. Small helpers name voices, clean
 * article ids, sort observable collections in place and decide whether article controls show
 * during scrolling.
 */
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Exceptions;
using Renvedor.Core.Favourites;
using Renvedor.Core.History;
using Renvedor.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Renvedor.Core
{
    /// <summary>
    /// Pairs an item with an expiry time so it can be stored as JSON; ArticleService compares
    /// ExpiryTime with DateTime.Now, so the value is local time.
    /// </summary>
    public class CachedPayload<T>
    {
        public DateTime ExpiryTime { get; set; }
        public T CachedItem { get; set; }
    }

}

namespace Renvedor.Core
{
    public static class Extensions
    {
        /// <summary>
        /// Sorts a copy, then moves each item into its sorted slot with Move instead of clearing
        /// and refilling, so the collection raises move notifications. Example: [c,a,b] sorts to
        /// [a,b,c]; i=0 moves a from 1 to 0 giving [a,c,b], i=1 moves b from 2 to 1 giving [a,b,c],
        /// and i=2 leaves c in place. Each step looks the item up with IndexOf, so the cost grows
        /// with the square of the count.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sortableList = new List<T>(collection);
            sortableList.Sort(comparison);

            for (int i = 0; i < sortableList.Count; i++)
            {
                collection.Move(collection.IndexOf(sortableList[i]), i);
            }
        }
    }
}

namespace Renvedor.Core
{
    /// <summary>
    /// Resolves every name under a single folder: LocalApplicationData on iOS and MyDocuments
    /// elsewhere. Nothing creates subfolders, so names are plain file names.
    /// </summary>
    public class FileService : IFileService
    {
        private readonly DevicePlatform devicePlatform;

        public FileService(DevicePlatform devicePlatform)
        {
            this.devicePlatform = devicePlatform;
        }

        public void WriteFile(string fileName, string contents)
        {
            File.WriteAllText(GetFilePath(fileName), contents, Encoding.UTF8);
        }

        public void AppendToFile(string fileName, string contents)
        {
            File.AppendAllText(GetFilePath(fileName), contents, Encoding.UTF8);
        }

        /// <summary>
        /// Looks in a "files" subfolder of MyDocuments, a location that exists only off iOS.
        /// Returns null when there is no legacy path or when the directory or file is missing, so
        /// callers can chain it after ReadFile with ??.
        /// </summary>
        public string ReadLegacyFile(string fileName)
        {
            var legacyPath = GetLegacyFilePath(fileName);
            if (string.IsNullOrEmpty(legacyPath))
            {
                return null;
            }

            try
            {
                return File.ReadAllText(legacyPath, Encoding.UTF8);
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only a missing file yields null. A missing directory throws DirectoryNotFoundException,
        /// which is not a FileNotFoundException, so it reaches the caller, unlike in
        /// ReadLegacyFile.
        /// </summary>
        public string ReadFile(string fileName)
        {
            var path = GetFilePath(fileName);
            try
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        private string GetFilePath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(
                devicePlatform == DevicePlatform.iOS
                ? Environment.SpecialFolder.LocalApplicationData
                : Environment.SpecialFolder.MyDocuments), fileName);
        }

        /// <summary>
        /// Returns null on iOS, which ReadLegacyFile treats as "no legacy copy".
        /// </summary>
        private string GetLegacyFilePath(string fileName)
        {
            if (devicePlatform == DevicePlatform.iOS)
            {
                return null;
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "files", fileName);
        }

        /// <summary>
        /// The existence check makes deleting an absent file a no-op, so callers such as
        /// FavouriteService.Remove can delete without checking first.
        /// </summary>
        public void DeleteFile(string fileName)
        {
            var path = GetFilePath(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}

namespace Renvedor.Core.Utilities
{
    public class SpeechUtils
    {
        private readonly IDiagnosticService diagnosticService;

        public SpeechUtils(IDiagnosticService diagnosticService)
        {
            this.diagnosticService = diagnosticService;
        }

        /// <summary>
        /// Makes iOS voice IDs readable; IDs from other platforms are returned unchanged.
        /// </summary>
        /// <example>com.apple.ttsbundle.Moira-compact => Moira</example>
        /// <example>com.apple.speech.voice.Bruce => Bruce</example>
        public string IdToVoice(string id, bool iosPlatform)
        {
            if (!iosPlatform)
            {
                return id;
            }

            // Keeps the text after the last dot, cuts it at the first hyphen and turns underscores
            // into spaces. Example: "com.apple.ttsbundle.Moira-compact" becomes "Moira-compact",
            // then "Moira", whose last word has 5 letters, so ToTitleCase returns "Moira". A
            // two-letter last word is upper-cased first: "x.voice_ab" becomes "voice ab", then
            // "voice AB", and ToTitleCase keeps the all-capitals word, giving "Voice AB".
            try
            {
                var itemsSplitByStop = id.Split('.');
                var itemAfterLastSplit = itemsSplitByStop[^1];
                var fromUnderScoresToSpaces = itemAfterLastSplit.Split('-')[0].Replace("_", " ");
                var fromUnderScoresToSpaceSplit = fromUnderScoresToSpaces.Split(' ');

                // then set last one to upper case
                if (fromUnderScoresToSpaceSplit.Last().Length == 2)
                {
                    List<string> results = new List<string>();
                    results.AddRange(fromUnderScoresToSpaceSplit.Take(
                        fromUnderScoresToSpaceSplit.Length - 1));
                    results.Add(fromUnderScoresToSpaceSplit.Last().ToUpperInvariant());

                    fromUnderScoresToSpaces = string.Join(" ", results);
                }

                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(fromUnderScoresToSpaces);
            }
            catch (Exception e)
            {
                diagnosticService.TrackError(e, new Dictionary<string, string>()
                {
                    { "Message", "Failed to convert ID to voice" },
                    { "id", id },
                    { "iosPlatform", iosPlatform.ToString() }
                });
                return id;
            }
        }
    }
}

namespace Renvedor.Core.Utilities
{
    public static class StringUtils
    {
        /// <summary>
        /// FavouriteService builds "fav-" file names from the result. The regex deletes each of the
        /// characters | \ ? * &lt; " : &gt; + [ ] / after the domain is stripped. Two different
        /// article ids can therefore map to the same file.
        /// </summary>
        public static string ArticleUrlToId(string articleId)
        {
            return Regex.Replace(StripDomainFromArticleUrl(articleId), @"[\|\\\?\*<\"":>\+\[\]\/]", string.Empty);
        }

        /// <summary>
        /// Replace removes both base strings wherever they occur, not only at the start. A null id
        /// throws.
        /// </summary>
        public static string StripDomainFromArticleUrl(string id)
        {
            return id.Replace("https://medwiki.example/", string.Empty).Replace(Constants.WebsiteBaseUrl, string.Empty);
        }
    }
}

namespace Renvedor.Core.History
{
    public class HistoryEntry
    {
        public string ArticleId { get; set; }
        public string Title { get; set; }
        public DateTime VisitTime { get; set; }
    }

    /// <summary>
    /// Stores visits in the "history" file as one line per visit, in the form id TAB title TAB UTC
    /// ticks, with the newest appended last. Get reads that file and returns the entries newest
    /// first.
    /// </summary>
    public class HistoryService
    {
        /// <summary>
        /// When the file reaches 150 lines, it is cut back to the newest 100 entries, which is also
        /// the most Get returns.
        /// </summary>
        private const int CleanUpThreshold = 150;
        private const int MaxEntriesToReturn = 100;
        private const string HistoryFileName = "history";

        private readonly IFileService fileService;
        private readonly IDiagnosticService diagnosticService;

        public HistoryService(IFileService fileService, IDiagnosticService diagnosticService)
        {
            this.fileService = fileService;
            this.diagnosticService = diagnosticService;
        }

        /// <summary>
        /// Tabs and newlines are removed from the id and title so they cannot break the three-field
        /// line format. A missing time defaults to UtcNow. The stored ticks are read back as UTC
        /// whatever the Kind of the value passed in.
        /// </summary>
        public HistoryEntry Add(
            string articleId,
            string title,
            DateTime? visitTime = null)
        {
            var articleIdClean = StripUnsupportedCharacters(articleId);
            var titleClean = StripUnsupportedCharacters(title);

            var item = string.Format(
                "{0}\t{1}\t{2}\n",
                articleIdClean,
                titleClean,
                (visitTime ?? DateTime.UtcNow).Ticks);

            fileService.AppendToFile(HistoryFileName, item);
            // Parses the line just written, so the returned entry matches what a later Get yields.
            // The trailing "\n" is accepted by long.TryParse as trailing white space.
            return LineToHistoryEntry(item);
        }

        /// <summary>
        /// Removes every entry whose VisitTime has the same ticks, then rebuilds the file. Get
        /// returns newest first, so Reverse restores oldest-first order before the entries are
        /// re-appended. Only the at most 100 entries Get returns are kept.
        /// </summary>
        public void Remove(DateTime visitTime)
        {
            var keepEntries = Get().Where(e => e.VisitTime != visitTime).Reverse().ToList();
            fileService.WriteFile(HistoryFileName, string.Empty);
            foreach (var entry in keepEntries)
            {
                Add(entry.ArticleId, entry.Title, entry.VisitTime);
            }
        }

        public IEnumerable<HistoryEntry> Get()
        {
            var fileContents = fileService.ReadFile(HistoryFileName);
            if (fileContents == null)
            {
                return Enumerable.Empty<HistoryEntry>();
            }

            // The file ends with "\n", so the last element is empty; LineToHistoryEntry drops it
            // because it has fewer than three fields.
            var historyEntryLines = fileContents.Split("\n");
            if (!historyEntryLines.Any())
            {
                return Enumerable.Empty<HistoryEntry>();
            }

            // CleanUp may rewrite the file and swap in a shorter array before any line is parsed.
            CleanUp(ref historyEntryLines);
            var historyEntries = new List<HistoryEntry>();
            foreach (var line in historyEntryLines)
            {
                var entry = LineToHistoryEntry(line);
                if (entry != null)
                {
                    historyEntries.Add(entry);
                }
            }

            // Reversal turns file order (oldest first) into newest first, so Take keeps the 100
            // most recent visits.
            historyEntries.Reverse();
            return historyEntries.Take(MaxEntriesToReturn);
        }

        /// <summary>
        /// Returns null when the line does not have exactly three tab-separated fields or the ticks
        /// do not parse as a long. It also returns null when the ticks fall outside the DateTime
        /// range, a case that is reported to diagnostics.
        /// </summary>
        private HistoryEntry LineToHistoryEntry(string line)
        {
            var splitLine = line.Split('\t');
            if (splitLine.Length != 3)
            {
                return null;
            }

            var entry = new HistoryEntry
            {
                ArticleId = splitLine[0],
                Title = splitLine[1]
            };

            if (!long.TryParse(splitLine[2], out var ticks))
            {
                return null;
            }

            try
            {
                entry.VisitTime = new DateTime(ticks, DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                diagnosticService.TrackError(ex, new Dictionary<string, string>()
                {
                    { "Message", "Error converting ticks to DateTime." },
                    { "Line", line },
                    { "TicksString", splitLine[2] }
                });
                return null;
            }

            return entry;
        }

        /// <summary>
        /// Example: 150 lines (149 entries plus the empty last line) skip 150-100-1=49, keeping 101
        /// lines, that is 100 entries and the empty line. At 149 lines nothing changes.
        /// </summary>
        private void CleanUp(ref string[] lines)
        {
            if (lines.Length < CleanUpThreshold)
            {
                return;
            }

            // Remove everything before the newest N entries. The -1 is because there is an
            // extra line from the \n at the end of each entry.
            var updatedLines = lines.Skip(lines.Length - MaxEntriesToReturn - 1).ToArray();
            // Joining with '\n' keeps the empty last element, so the rewritten file still ends
            // with a newline and the next Add starts a fresh line.
            fileService.WriteFile(HistoryFileName, string.Join('\n', updatedLines));
            lines = updatedLines;
        }

        /// <summary>
        /// Throws on null, so Add needs a non-null id and title.
        /// </summary>
        private string StripUnsupportedCharacters(string value)
        {
            return value.Replace("\n", string.Empty).Replace("\t", string.Empty);
        }
    }
}

namespace Renvedor.Core.Favourites
{
    /// <summary>
    /// Serialized with the lower-case JSON names "title" and "id" that the stored favourites list
    /// uses.
    /// </summary>
    public class FavouriteArticle
    {
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// Keeps the favourites list as JSON in "favs2", sorted by title. Each article's saved content
    /// goes in its own "fav-" file named from the cleaned id. The list stores the raw article id,
    /// while file names use the ArticleUrlToId form, so every method converts the id before
    /// touching content.
    /// </summary>
    public class FavouriteService
    {
        const string favouritesFileName = "favs2";

        private readonly IFileService fileService;
        private readonly IDiagnosticService diagnosticService;
        private readonly IAnalyticsService analyticsService;

        public FavouriteService(
            IFileService fileService,
            IDiagnosticService diagnosticService,
            IAnalyticsService analyticsService = null)
        {
            this.fileService = fileService;
            this.diagnosticService = diagnosticService;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// Writes the content before touching the list, so re-adding an existing favourite
        /// refreshes its content and returns the existing entry without writing the list or
        /// logging. A FileNotFoundException from the write returns null and leaves the list
        /// unchanged.
        /// </summary>
        public FavouriteArticle Add(string articleId, string title, string content)
        {
            var favouriteId = StringUtils.ArticleUrlToId(articleId);
            try
            {
                fileService.WriteFile($"fav-{favouriteId}", content);
            }
            catch (FileNotFoundException)
            {
                return null;
            }

            var favourites = ReadFavourites();
            var added = favourites.FirstOrDefault(f => f.Id == articleId);
            if (added != null)
            {
                return added;
            }

            added = new FavouriteArticle()
            {
                Id = articleId,
                Title = title
            };

            var items = favourites.Concat(new[] { added });
            WriteFavourites(items);

            analyticsService?.LogEvent("article_fav_add", "id", articleId);
            return added;
        }

        /// <summary>
        /// The content file is deleted even when the id is not in the list. Null is returned only
        /// in that case, after the deletion.
        /// </summary>
        public FavouriteArticle Remove(string articleId)
        {
            var favouriteId = StringUtils.ArticleUrlToId(articleId);
            fileService.DeleteFile($"fav-{favouriteId}");

            var favourites = ReadFavourites();
            var existing = favourites.FirstOrDefault(f => f.Id == articleId);
            if (existing == null)
            {
                return null;
            }

            var keepFavourites = favourites.Where(f => f.Id != articleId).ToList();
            WriteFavourites(keepFavourites);
            analyticsService?.LogEvent("article_fav_remove", "id", articleId);

            return existing;
        }

        public IEnumerable<FavouriteArticle> Get()
        {
            return ReadFavourites();
        }

        public FavouriteArticle Get(string articleId)
        {
            return Get().FirstOrDefault(f => f.Id == articleId);
        }

        /// <summary>
        /// Returns null when neither the current folder nor the legacy folder holds the file.
        /// </summary>
        public string GetContent(string articleId)
        {
            var favouriteId = StringUtils.ArticleUrlToId(articleId);
            var fileName = $"fav-{favouriteId}";

            // Fallback to legacy location
            return fileService.ReadFile(fileName) ?? fileService.ReadLegacyFile(fileName);
        }

        /// <summary>
        /// Overwrites the content file without checking that the article is a favourite.
        /// </summary>
        public void UpdateContent(string articleId, string content)
        {
            var favouriteId = StringUtils.ArticleUrlToId(articleId);
            fileService.WriteFile($"fav-{favouriteId}", content);
        }

        /// <summary>
        /// An empty or missing "favs2" triggers a one-time migration. The list is read from "favs"
        /// in the current folder, then from the legacy folder, and copied into "favs2" and "favs1".
        /// After that the current "favs" is deleted, so the next read takes "favs2" directly.
        /// </summary>
        private IEnumerable<FavouriteArticle> ReadFavourites()
        {
            var fileContent = fileService.ReadFile(favouritesFileName);
            if (string.IsNullOrEmpty(fileContent))
            {
                fileContent = fileService.ReadFile("favs");

                if (string.IsNullOrEmpty(fileContent))
                {
                    fileContent = fileService.ReadLegacyFile("favs");
                }

                if (string.IsNullOrEmpty(fileContent))
                {
                    return Enumerable.Empty<FavouriteArticle>();
                }

                fileService.WriteFile(favouritesFileName, fileContent);
                fileService.WriteFile("favs1", fileContent);
                fileService.DeleteFile("favs");
            }

            // Malformed JSON is reported with the file contents and treated as an empty list.
            try
            {
                return JsonSerializer.Deserialize<IEnumerable<FavouriteArticle>>(fileContent);
            }
            catch (Exception e)
            {
                diagnosticService.TrackError(e, new Dictionary<string, string>()
                {
                    { "Message", "Failed to deserialize favourites" },
                    { "fileContents", fileContent }
                });
                return Enumerable.Empty<FavouriteArticle>();
            }
        }

        /// <summary>
        /// Sorting by title before saving means Get, which returns the file as stored, lists
        /// favourites in title order.
        /// </summary>
        private void WriteFavourites(IEnumerable<FavouriteArticle> favourites)
        {
            var content = JsonSerializer.Serialize(favourites.OrderBy(f => f.Title).ToList());
            fileService.WriteFile(favouritesFileName, content);
        }
    }
}

namespace Renvedor.Core.Exceptions
{
    /// <summary>
    /// Decides whether a failure is transient by matching lower-cased exception messages, so it
    /// depends on the wording each platform's network stack uses.
    /// </summary>
    public static class HttpClientExceptionHandler
    {
        private static readonly string[] _transientErrorSubstrings =
        {
            "403 (forbidden)", "appears to be offline", "broken pipe", "connection closed",
            "connection refused", "connection reset", "connection timed out",
            "could not connect to the server", "data connection is not currently allowed",
            "enetunreach", "failed to connect to", "failure in ssl library, usually a protocol error",
            "network connection was lost", "network is unreachable", "no address associated with hostname",
            "only_end_entity", "request timed out", "socket closed", "socket is closed",
            "software caused connection abort", "ssl error has occurred", "ssl handshake aborted",
            "trust anchor for certification path not found", "unable to resolve host",
            "unexpected end of stream"
        };

        /// <summary>
        /// TaskCanceledException derives from OperationCanceledException, so the first check covers
        /// timeouts and cancellations. Only the exception's own message is tested, not inner
        /// exceptions. Example: "Connection reset by peer" lower-cases to a string containing
        /// "connection reset", so it returns true. EnsureSuccessStatusCode's message for status 403
        /// contains "403 (forbidden)" and also counts.
        /// </summary>
        public static bool IsTransient(Exception ex)
        {
            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return true;
            }

            if (ex.Message == null)
            {
                return false;
            }

            string msg = ex.Message.ToLowerInvariant();
            if (msg.Equals("canceled"))
            {
                return true;
            }

            return _transientErrorSubstrings.Any(e => msg.Contains(e));
        }
    }
}

namespace Renvedor.Core.Exceptions
{
    public class NewsletterSubscribeException : Exception
    {
        public NewsletterSubscribeException(string message) : base(message)
        {
        }
    }
}

namespace Renvedor.Core.Display
{
    /// <summary>
    /// The checks run in a fixed order. First an ignored event, then upward scrolling, then the
    /// position near the top.
    /// </summary>
    public static class ScrollArticleControlsVisibilityHelper
    {
        ///<returns>
        /// NoChange: do nothing
        /// Visible: visible
        /// Hidden: hidden
        ///</returns>
        public static VisibilityResult ShouldDisplayArticleControls(int x, int y, int yOffset)
        {
            if (ShouldIgnoreScrollEvent(y, yOffset))
            {
                return VisibilityResult.NoChange;
            }

            // A negative offset means the position moved back toward the top, and the controls
            // show at any depth.
            if (yOffset < 0)
            {
                return VisibilityResult.Visible;
            }

            // An arbitrary number that is large enough to ensure the user has gone away
            // from the title area.
            if (y < 81)
            {
                return VisibilityResult.Visible;
            }

            return VisibilityResult.Hidden;
        }

        private static bool ShouldIgnoreScrollEvent(int y, int yOffset)
        {
            //This ignores scroll events that return a zero offset
            return y > 0 && yOffset == 0;
        }
    }
}

namespace Renvedor.Core.Controls.Events
{
    /// <summary>
    /// Carries one scroll event's position; the yOffset argument is exposed as OffsetY.
    /// </summary>
    public class ScrollPositionUpdatedEventArgs
    {
        public ScrollPositionUpdatedEventArgs(int x, int y, int yOffset)
        {
            X = x;
            Y = y;
            OffsetY = yOffset;
        }

        public int X { get; set; }

        public int Y { get; set; }

        public int OffsetY { get; set; }
    }
}

namespace Renvedor.Core.Content
{
    /// <summary>
    /// Supplies today's featured article from a list fetched from the API and cached in
    /// "ArticleOfDayCache.json". The cache lasts 28 days, or 1 day when the list is empty.
    /// </summary>
    public class ArticleService
    {
        private const string cacheFileName = "ArticleOfDayCache.json";
        private readonly IFileService fileService;
        private readonly IDiagnosticService diagnosticService;

        public ArticleService(IFileService fileService, IDiagnosticService diagnosticService)
        {
            this.fileService = fileService;
            this.diagnosticService = diagnosticService;
        }

        /// <summary>
        /// Today's local date is formatted as "dd/MM", for example 5 March as "05/03", and matched
        /// against each DayMonth. The result is null when no entry matches.
        /// </summary>
        public async Task<string> GetArticleOfTheDayId(bool isOnline = true)
        {
            var articles = await GetArticles(isOnline);
            var now = DateTime.Now.ToString("dd/MM", CultureInfo.InvariantCulture);
            return articles.FirstOrDefault(a => a.DayMonth == now)?.Url;
        }

        /// <summary>
        /// An unexpired cache, or any readable cache while offline, is returned without a request.
        /// Offline with no usable cache yields an empty array and writes nothing. A failed request
        /// falls back to the cache even if it has expired; failing that, it caches an empty list.
        /// </summary>
        private async Task<ArticleOfTheDay[]> GetArticles(bool isOnline)
        {
            // No point making an API request if there's no Internet connection

            var existingFileContent = fileService.ReadFile(cacheFileName);
            CachedPayload<ArticleOfTheDay[]> cache = null;
            if (!string.IsNullOrEmpty(existingFileContent))
            {
                try
                {
                    cache = JsonSerializer.Deserialize<CachedPayload<ArticleOfTheDay[]>>(existingFileContent);
                    // A body of "null" leaves cache null, and the dereference then throws; that
                    // exception is caught and reported below, and the code goes on as if there
                    // were no cache.
                    if (cache.ExpiryTime > DateTime.Now || !isOnline)
                    {
                        return cache.CachedItem;
                    }
                }
                catch (Exception ex)
                {
                    diagnosticService.TrackError(ex, new Dictionary<string, string>()
                    {
                        { "Message", "Failed to deserialize cache file" },
                        { "cacheFileName", cacheFileName },
                        { "isOnline", isOnline.ToString() }
                    });
                }
            }

            if (!isOnline)
            {
                // Cannot get a new response from the API in offline mode
                return Array.Empty<ArticleOfTheDay>();
            }

            var url = $"{Constants.ApiBaseUrl}/article-of-the-day.json";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                using (var client = new HttpClient())
                {
                    try
                    {
                        var result = await client.SendAsync(message);
                        // A non-success status throws HttpRequestException into the catch below
                        // instead of being parsed.
                        result.EnsureSuccessStatusCode();
                        var content = await result.Content.ReadAsStringAsync();

                        if (string.IsNullOrEmpty(content))
                        {
                            // An empty body is cached as an empty list, which UpdateCache keeps
                            // for only 1 day so a fresh fetch is tried sooner.
                            return UpdateCache(Array.Empty<Payloads.ArticleOfTheDayResponse>());
                        }

                        return UpdateCache(JsonSerializer.Deserialize<Payloads.ArticleOfTheDayResponse[]>(content));
                    }
                    catch (Exception e)
                    {
                        if (!HttpClientExceptionHandler.IsTransient(e))
                        {
                            diagnosticService.TrackError(e, new Dictionary<string, string>()
                            {
                                { "Message", "Failed to get article of the day" },
                                { "isOnline", isOnline.ToString() }
                            });
                        }
                        // Transient failures go unreported, but every failure takes this fallback.
                        // Without a cache, the empty list written by UpdateCache stops further
                        // requests for a day.
                        return cache?.CachedItem ?? UpdateCache(Array.Empty<Payloads.ArticleOfTheDayResponse>());
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the cache file each time it is called and returns the converted items.
        /// </summary>
        private ArticleOfTheDay[] UpdateCache(Payloads.ArticleOfTheDayResponse[] articles)
        {
            var expiryTime = DateTime.Now.AddDays(28);
            if (articles == null || !articles.Any())
            {
                expiryTime = DateTime.Now.AddDays(1);
            }

            var cachedPayload = new CachedPayload<ArticleOfTheDay[]>()
            {
                ExpiryTime = expiryTime,
                CachedItem = articles.Select(Convert).ToArray()
            };
            fileService.WriteFile(cacheFileName, JsonSerializer.Serialize(cachedPayload));
            return cachedPayload.CachedItem;
        }

        /// <summary>
        /// DayMonth is the first five characters of Date, so Date must begin with day and month in
        /// "dd/MM" form to match today. A Date shorter than five characters throws.
        /// </summary>
        private ArticleOfTheDay Convert(Payloads.ArticleOfTheDayResponse item)
        {
            return new ArticleOfTheDay()
            {
                Title = item.Title,
                Url = item.Url,
                DayMonth = item.Date[..5]
            };
        }
    }
}

namespace Renvedor.Core.Content
{
    /// <summary>
    /// Both dependencies are optional. Without a FavouriteService offline reads always fail, and
    /// without a diagnostic service errors go unreported.
    /// </summary>
    public class ContentAcquirer
    {
        private readonly FavouriteService favouriteService;
        private readonly IDiagnosticService diagnosticService;

        public ContentAcquirer(FavouriteService favouriteService = null, IDiagnosticService diagnosticService = null)
        {
            this.favouriteService = favouriteService;
            this.diagnosticService = diagnosticService;
        }

        /// <summary>
        /// Saved content is used only when offline and the id is a favourite with non-empty
        /// content. Online, the API is always queried, even for favourites. An API ErrorMessage of
        /// "missingtitle" becomes NotFound, and any other ErrorMessage becomes ErrorMessage.
        /// </summary>
        public async Task<ArticleView> GetArticle(string id, bool isOnline)
        {
            if (favouriteService != null)
            {
                var favourite = favouriteService.Get(id);
                if (!isOnline && favourite != null)
                {
                    var localContent = favouriteService.GetContent(id);

                    if (!string.IsNullOrEmpty(localContent))
                    {
                        return new ArticleView() { Title = favourite.Title, Html = localContent };
                    }
                }
            }

            if (!isOnline)
            {
                return new ArticleView() { Title = "Error", Error = ArticleViewErrorType.Offline, Html = "<p>Check your internet connection and try again.</p>" };
            }

            var response = await GetArticleFromApi(id);

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                if (response.ErrorMessage == "missingtitle")
                {
                    var html = "<p>Article not found.</p>";
                    // When the id contains Constants.WikiSite, a link carrying the id is added
                    // beneath the not-found message.
                    if (id.IndexOf(Constants.WikiSite) > -1)
                    {
                        html += "<p><a href=\"http://navigate.html?url=" + id + "\">" + id + "</a></p>";
                    }

                    return new ArticleView()
                    {
                        Title = "Not Found",
                        Html = html,
                        Error = ArticleViewErrorType.NotFound
                    };
                }
                else
                {
                    return new ArticleView()
                    {
                        Title = "Error",
                        Html = "<p>Error: " + response.ErrorMessage + "</p>",
                        Error = ArticleViewErrorType.ErrorMessage,
                        ErrorDetail = response.ErrorMessage
                    };
                }
            }

            // The failures GetArticleFromApi builds itself set Error.Code and leave ErrorMessage
            // empty, so they end up here. They get a header with an empty title and an ErrorCode
            // result whose ErrorDetail holds the code.
            var fullContent = "<div class=\"block-article-header\"><h1>" + response.Title + "</h1></div>" + response.Html;
            var errorType = !string.IsNullOrEmpty(response.Error?.Code) ? ArticleViewErrorType.ErrorCode : ArticleViewErrorType.None;
            return new ArticleView() { Title = response.Title, Html = fullContent, Error = errorType, ErrorDetail = response.Error?.Code };
        }

        /// <summary>
        /// The domain is stripped and the rest escaped before it is passed as the page parameter of
        /// a parse request. Failures during the request come back as an ArticleResponse whose
        /// Error.Code holds a status name, an exception message or a user-facing hint. For example,
        /// status 404 gives the code "NotFound".
        /// </summary>
        private async Task<Payloads.ArticleResponse> GetArticleFromApi(string id)
        {
            id = StringUtils.StripDomainFromArticleUrl(id);
            id = Uri.EscapeDataString(id);
            var url = $"{Constants.WikiMediaBaseUrl}/?action=parse&format=json&page={id}";

            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            using (var client = new HttpClient())
            {
                try
                {
                    var result = await client.SendAsync(message);
                    if (!result.IsSuccessStatusCode)
                    {
                        return new Payloads.ArticleResponse()
                        {
                            Error = new Payloads.ArticleErrorObject()
                            {
                                Code = result.StatusCode.ToString()
                            }
                        };
                    }

                    var stringResponse = await result.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<Payloads.ArticleResponse>(stringResponse);
                }
                catch (HttpRequestException e)
                {
                    return new Payloads.ArticleResponse()
                    {
                        Error = new Payloads.ArticleErrorObject()
                        {
                            Code = e.Message
                        }
                    };
                }
                catch (Exception e)
                {
                    if (!HttpClientExceptionHandler.IsTransient(e))
                    {
                        diagnosticService?.TrackError(e, new Dictionary<string, string>()
                        {
                            { "Message", "Failed to get article" },
                            { "id", id }
                        });
                        return new Payloads.ArticleResponse()
                        {
                            Error = new Payloads.ArticleErrorObject()
                            {
                                Code = "An unexpected error has been reported for investigation, please try again later.",
                            }
                        };
                    }
                    else
                    {
                        return new Payloads.ArticleResponse()
                        {
                            Error = new Payloads.ArticleErrorObject()
                            {
                                Code = "Check your internet connection or try again later.",
                            }
                        };
                    }
                }
            }
        }
    }
}
