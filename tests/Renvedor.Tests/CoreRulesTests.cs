/*
 * Runs the core services against an in-memory file store and a diagnostics sink that rethrows
 * every tracked error. Because of that sink, an error that a service catches and reports still
 * fails the test. xUnit builds a new instance of the class for each test, so each Fact starts with
 * empty files. The same files object can be shared by several services within one test, as the
 * offline-article test does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Core;
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Display;
using Renvedor.Core.Exceptions;
using Renvedor.Core.Favourites;
using Renvedor.Core.History;
using Renvedor.Core.Utilities;
using Xunit;

namespace Renvedor.Tests
{
    /// <summary>The rules of Renvedor.Core that the app rests on.</summary>
    public class CoreRulesTests
    {
        /// <summary>
        /// Holds the current files separately from the legacy store, so a test can put data in one
        /// and check for it in the other.
        /// </summary>
        private readonly MemoryFiles files = new MemoryFiles();
        private readonly Diagnostics diagnostics = new Diagnostics();

        /// <summary>
        /// 160 entries are added: A at the start time, then P1 to P159 one minute apart. Page 159
        /// has the latest time, so it must be first, and only 100 entries may remain.
        /// </summary>
        [Fact]
        public void History_is_newest_first_capped_cleaned_up_and_removed_by_visit_time()
        {
            var history = new HistoryService(files, diagnostics);
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            history.Add("https://www.medwiki.example/A", "Tab\there\nnewline", start);
            for (var i = 1; i < 160; i++) history.Add($"https://www.medwiki.example/P{i}", $"Page {i}", start.AddMinutes(i));

            var entries = history.Get().ToList();
            Assert.Equal(100, entries.Count);
            Assert.Equal("Page 159", entries[0].Title);
            // The stored file is checked as well as Get, so the test also fails if the file keeps
            // growing while reads are trimmed.
            Assert.Equal(101, files.Files["history"].Split('\n').Length);

            // Page 159 was added at start plus 159 minutes, so removing that visit time leaves
            // Page 158 as the newest.
            history.Remove(start.AddMinutes(159));
            Assert.Equal("Page 158", history.Get().First().Title);

            // A separate store keeps the title check apart from the capped history above. The test
            // expects the tab and newline to be dropped, with no spaces put in their place.
            var fresh = new HistoryService(new MemoryFiles(), diagnostics);
            fresh.Add("https://www.medwiki.example/A", "Tab\there\nnewline");
            Assert.Equal("Tabherenewline", fresh.Get().Single().Title);
        }

        /// <summary>
        /// Knee Pain is added first and then again with new content. Only one entry may remain for
        /// it, it must hold the later content, and the list must come back in title order rather
        /// than in order of adding.
        /// </summary>
        [Fact]
        public void Favourites_keep_one_entry_per_id_sorted_by_title_and_removal_deletes_the_content()
        {
            var favourites = new FavouriteService(files, diagnostics);
            favourites.Add("https://www.medwiki.example/Knee_Pain", "Knee Pain", "<p>knee</p>");
            favourites.Add("https://www.medwiki.example/Ankle", "Ankle", "<p>ankle</p>");
            favourites.Add("https://www.medwiki.example/Knee_Pain", "Knee Pain", "<p>knee 2</p>");

            Assert.Equal(new[] { "Ankle", "Knee Pain" }, favourites.Get().Select(f => f.Title));
            Assert.Equal("<p>knee 2</p>", favourites.GetContent("https://www.medwiki.example/Knee_Pain"));

            // Removing an entry must also remove its saved content, so GetContent returns null
            // afterwards.
            favourites.Remove("https://www.medwiki.example/Knee_Pain");
            Assert.Null(favourites.GetContent("https://www.medwiki.example/Knee_Pain"));
            Assert.Equal("Ankle", favourites.Get().Single().Title);
        }

        [Fact]
        public void Favourites_migrate_from_favs_and_from_the_legacy_folder()
        {
            // When a file is already named favs, building the service must read it, delete it and
            // write favs2 in its place.
            files.Files["favs"] = "[{\"title\":\"Hip\",\"id\":\"https://www.medwiki.example/Hip\"}]";
            Assert.Equal("Hip", new FavouriteService(files, diagnostics).Get().Single().Title);
            Assert.False(files.Files.ContainsKey("favs"));
            Assert.True(files.Files.ContainsKey("favs2"));

            // Here only the legacy store has data. The content is stored under fav-Back, and the
            // test expects GetContent to find it by the full id built from
            // Constants.WebsiteBaseUrl.
            var legacy = new MemoryFiles();
            legacy.Legacy["favs"] = "[{\"title\":\"Back\",\"id\":\"" + Constants.WebsiteBaseUrl + "Back\"}]";
            legacy.Legacy["fav-Back"] = "<p>old</p>";
            var migrated = new FavouriteService(legacy, diagnostics);
            Assert.Equal("Back", migrated.Get().Single().Title);
            Assert.Equal("<p>old</p>", migrated.GetContent(Constants.WebsiteBaseUrl + "Back"));
        }

        /// <summary>
        /// Both calls pass false as the second argument. A saved favourite comes back with its
        /// title and HTML and no error, while an unsaved article gives the Offline error with a
        /// message about the connection.
        /// </summary>
        [Fact]
        public async Task Offline_articles_come_from_saved_content_or_report_the_connection()
        {
            var favourites = new FavouriteService(files, diagnostics);
            favourites.Add(Constants.WebsiteBaseUrl + "Knee_Pain", "Knee Pain", "<p>saved knee</p>");
            var acquirer = new ContentAcquirer(favourites, diagnostics);

            var saved = await acquirer.GetArticle(Constants.WebsiteBaseUrl + "Knee_Pain", false);
            Assert.Equal(("Knee Pain", "<p>saved knee</p>", ArticleViewErrorType.None), (saved.Title, saved.Html, saved.Error));

            var missing = await acquirer.GetArticle(Constants.WebsiteBaseUrl + "Hip_Osteoarthritis", false);
            Assert.Equal(ArticleViewErrorType.Offline, missing.Error);
            Assert.Contains("internet connection", missing.Html);
        }

        [Fact]
        public async Task Transform_removes_editing_parts_rewrites_links_and_hides_iframes_offline()
        {
            // The input mixes every case at once: edit and backlink spans, the jump-to-nav div, a
            // site-relative link, an outside link, a File: link, a fragment link, a
            // protocol-relative iframe, an align attribute and an image on the site's own host.
            var html = "<span class=\"mw-editsection\">edit</span><span class=\"mw-cite-backlink\">^</span><div id=\"jump-to-nav\"></div>"
                + "<a href=\"/Knee_Pain\">knee</a><a href=\"https://other.example/x\">other</a><a href=\"/File:X.png\">file</a><a href=\"#Causes\">causes</a>"
                + "<iframe src=\"//video.example/v\"></iframe><p align=\"left\">text</p>"
                + $"<img src=\"//{new Uri(Constants.WebsiteBaseUrl).Authority}/images/knee.png\">";
            var transformer = new ContentTransformer(diagnostics);

            var online = await transformer.Transform(html);
            Assert.DoesNotContain("mw-editsection", online);
            Assert.DoesNotContain("mw-cite-backlink", online);
            Assert.DoesNotContain("jump-to-nav", online);
            Assert.DoesNotContain("align=", online);
            // Site-relative and outside links must both be wrapped in the navigate.html URL. The
            // File: link must lose its href, and the fragment link must stay as it is.
            Assert.Contains($"href=\"http://navigate.html?url={Constants.WebsiteBaseUrl}Knee_Pain\"", online);
            Assert.Contains("href=\"http://navigate.html?url=https://other.example/x\"", online);
            Assert.Contains("<a>file</a>", online);
            Assert.Contains("href=\"#Causes\"", online);
            // The protocol-relative iframe source must gain https. The image must be inlined as
            // base64 PNG data rather than left as a link.
            Assert.Contains("src=\"https://video.example/v\"", online);
            Assert.Contains("src=\"data:image/png;base64,", online);

            // With true, iframes must be hidden with display:none and a note about needing a
            // connection must be added.
            var offline = await transformer.Transform(html, true);
            Assert.Contains("style=\"display:none\"", offline);
            Assert.Contains("only available with an internet connection", offline);
        }

        /// <summary>
        /// A cancelled task, a Canceled message and a refused connection all count as transient. An
        /// unrelated message does not.
        /// </summary>
        [Fact]
        public void Transient_http_errors_are_told_apart()
        {
            Assert.True(HttpClientExceptionHandler.IsTransient(new TaskCanceledException()));
            Assert.True(HttpClientExceptionHandler.IsTransient(new Exception("Canceled")));
            Assert.True(HttpClientExceptionHandler.IsTransient(new Exception("Connection refused (127.0.0.1:1)")));
            Assert.False(HttpClientExceptionHandler.IsTransient(new Exception("Object reference not set")));
        }

        /// <summary>
        /// The first argument is 0 in each case. The last two cases pin a boundary: with 40 as the
        /// third argument, 80 gives Visible and 81 gives Hidden.
        /// </summary>
        [Fact]
        public void Article_controls_hide_past_the_title_and_show_when_scrolling_up()
        {
            Assert.Equal(VisibilityResult.NoChange, ScrollArticleControlsVisibilityHelper.ShouldDisplayArticleControls(0, 200, 0));
            Assert.Equal(VisibilityResult.Visible, ScrollArticleControlsVisibilityHelper.ShouldDisplayArticleControls(0, 300, -20));
            Assert.Equal(VisibilityResult.Visible, ScrollArticleControlsVisibilityHelper.ShouldDisplayArticleControls(0, 80, 40));
            Assert.Equal(VisibilityResult.Hidden, ScrollArticleControlsVisibilityHelper.ShouldDisplayArticleControls(0, 81, 40));
        }

        /// <summary>
        /// With true, each of the three iOS id forms must become a readable name, as en_gb becomes
        /// En GB. With false, the id must come back unchanged.
        /// </summary>
        [Fact]
        public void Voice_ids_become_names_on_iOS_only()
        {
            var speech = new SpeechUtils(diagnostics);
            Assert.Equal("Moira", speech.IdToVoice("com.apple.ttsbundle.Moira-compact", true));
            Assert.Equal("Bruce", speech.IdToVoice("com.apple.speech.voice.Bruce", true));
            Assert.Equal("En GB", speech.IdToVoice("com.apple.eloquence.en_gb", true));
            Assert.Equal("en-GB", speech.IdToVoice("en-GB", false));
        }

        /// <summary>
        /// AppendToFile on a missing file joins null with the contents, which in C# yields just the
        /// contents. DeleteFile and WriteFile touch only Files, so Legacy stays as the test set it.
        /// </summary>
        private sealed class MemoryFiles : IFileService
        {
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Legacy = new Dictionary<string, string>();
            public string ReadFile(string fileName) => Files.TryGetValue(fileName, out var c) ? c : null;
            public string ReadLegacyFile(string fileName) => Legacy.TryGetValue(fileName, out var c) ? c : null;
            public void DeleteFile(string fileName) => Files.Remove(fileName);
            public void WriteFile(string fileName, string contents) => Files[fileName] = contents;
            public void AppendToFile(string fileName, string contents) => Files[fileName] = ReadFile(fileName) + contents;
        }

        /// <summary>
        /// TrackError rethrows the reported exception, so the test fails at the point where the
        /// service reports it. Tracked events are ignored.
        /// </summary>
        private sealed class Diagnostics : IDiagnosticService
        {
            public void TrackError(Exception ex, Dictionary<string, string> properties) => throw ex;
            public void TrackEvent(string message, Dictionary<string, string> properties) { }
        }
    }
}
