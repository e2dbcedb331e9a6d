/*
 * Covers reading an article (how its content is transformed, links, scrolling, and not-found,
 * server-error and offline cases), the article of the day and its cache file, saving and its limit
 * of three without premium, and the history list. Each test builds its own Phone, and several
 * write files into phone.Documents to set up a state, then restart the app or open an article.
 * When a step stops the server, a finally block starts it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Xamarin.Essentials;
using Xunit;

namespace Renvedor.Tests
{
    /// <summary>Reading an article, the article of the day, saved articles, history.</summary>
    public class ReadingTests
    {
        [Fact]
        public void an_article_shows_transformed_follows_links_and_reports_not_found_error_and_offline()
        {
            using var phone = new Phone();
            var screen = phone.OpenBySearch("knee", "Knee Pain");
            // The article's image is shown inline as a data URI, a contents button is present, and
            // no edit links or up arrows remain.
            Assert.Contains("[image data:image/png;base64]", screen);
            Assert.Contains("[contents solid]", screen);
            Assert.DoesNotContain("edit", screen);
            Assert.DoesNotContain("↑", screen);

            phone.Link("knee study");
            Assert.Contains("https://www.external-journal.example/knee-study", Launcher.Opened);

            // The page follows scrolling once WebViewUtility has waited (about six seconds) for the document.
            for (var y = 400; phone.Screen.Render().Contains("[heart") && y < 600; y += 2)
            {
                Thread.Sleep(100);
                phone.Do("scroll " + y);
            }
            // Scrolling down far enough hides the header buttons, and scrolling back up to 300
            // shows them again.
            Assert.DoesNotContain("[heart", phone.Screen.Render());
            phone.Do("scroll 300");
            Assert.Contains("[heart", phone.Screen.Render());

            phone.Link("structures around it");
            // This article has no contents button, unlike Knee Pain.
            Assert.DoesNotContain("[contents", phone.WaitFor("| Knee Anatomy"));
            phone.Link("patellar tendon");
            Assert.Contains("Not Found", phone.WaitFor("Article not found."), StringComparison.OrdinalIgnoreCase);
            phone.Do("back");
            phone.WaitFor("| Knee Anatomy");

            // Stopping the server turns the next link into an error page; the finally block
            // restarts it even if the wait fails.
            Services.StopServer();
            try
            {
                phone.Link("knee pain");
                phone.WaitFor("| Error: ");
            }
            finally
            {
                Services.StartServer();
            }
            phone.Do("back");
            phone.WaitFor("| Knee Anatomy");
            // Offline, a link shows the connection message instead of an error page.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Link("knee pain");
            phone.WaitFor("Check your internet connection and try again.");
        }

        [Fact]
        public void article_of_the_day_opens_todays_article_from_a_cached_list()
        {
            // The test reads the same list the app uses and picks the entry whose date, in
            // dd/MM/yyyy form, is today; First throws if no entry matches.
            var days = JsonDocument.Parse(new HttpClient().GetStringAsync(Services.Url + "/app-api/article-of-the-day.json").Result);
            var today = days.RootElement.EnumerateArray().First(d => d.GetProperty("date").GetString() == DateTime.Now.ToString("dd/MM/yyyy"));
            using var phone = new Phone();
            phone.Do("tab More");
            phone.Do("tap Article of the day");
            phone.WaitFor("| " + today.GetProperty("title").GetString());
            var cache = Path.Combine(phone.Documents, "ArticleOfDayCache.json");
            // The list the app fetched is cached in the documents folder and holds today's URL.
            Assert.Contains(today.GetProperty("url").GetString(), File.ReadAllText(cache));

            phone.Do("back");
            // Offline, the cached list is not enough, because the article still has to be fetched.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Do("tap Article of the day");
            phone.WaitFor("Check your internet connection and try again.");
            phone.Do("back");

            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // A cache that expires far in the future but holds no entries leaves no article for
            // today, so the app reports this and stays on the More page.
            File.WriteAllText(cache, "{\"ExpiryTime\":\"2099-01-01T00:00:00\",\"CachedItem\":[]}");
            phone.Do("tap Article of the day");
            phone.WaitFor("Unable to determine the article of the day");
            phone.Do("answer OK");
            Assert.Contains("Article of the day", phone.WaitFor("Terms of use"));
        }

        [Fact]
        public void saving_is_limited_to_three_without_premium_and_saved_articles_are_listed_searched_deleted_and_read_offline()
        {
            using var phone = new Phone();
            // A second heart tap removes the save, which leaves the Saved list empty.
            phone.OpenBySearch("knee", "Knee Pain");
            phone.Do("tap heart");
            phone.WaitFor("[heart solid]");
            phone.Do("tab Saved");
            phone.WaitFor("Knee Pain");
            phone.Do("tab Search");
            phone.Do("tap heart");
            phone.WaitFor("[heart regular]");
            phone.Do("tab Saved");
            phone.WaitFor("You haven't saved any articles yet.");

            foreach (var (term, title) in new[] { ("knee", "Knee Pain"), ("knee", "Knee Anatomy"), ("hip", "Hip Osteoarthritis"), ("back", "Low Back Pain") })
            {
                // The first back leaves the Saved tab, and later ones leave the article that was
                // just saved.
                phone.Do("back");
                phone.OpenBySearch(term, title);
                phone.Do("tap heart");
            }
            // The fourth save is refused with an upgrade prompt, which leads to the premium page.
            phone.WaitFor("Upgrade to save more than three articles.");
            phone.Do("answer Find out more");
            phone.WaitFor("== Premium ==");

            phone.Do("tab Saved");
            var saved = phone.WaitFor("Hip Osteoarthritis");
            // Saved rows are newest first (Hip Osteoarthritis, then Knee Anatomy, then Knee Pain),
            // and the refused fourth article is absent.
            Assert.True(saved.IndexOf("Hip Osteoarthritis") < saved.IndexOf("Knee Anatomy") && saved.IndexOf("Knee Anatomy") < saved.IndexOf("Knee Pain"));
            Assert.DoesNotContain("Low Back Pain", saved);
            // Typing filters the list, and an empty term brings every row back.
            phone.Do("type knee");
            Thread.Sleep(1000);
            Assert.DoesNotContain("Hip Osteoarthritis", phone.Screen.Render());
            phone.Do("type ");
            phone.WaitFor("Hip Osteoarthritis");

            phone.Do("swipe Delete");
            phone.WaitFor("Delete saved article?");
            phone.Do("answer Yes");
            Thread.Sleep(500);
            Assert.DoesNotContain("Hip Osteoarthritis", phone.Screen.Render());

            // A stale local copy is replaced when the article is opened online, shown by the
            // header block in the rewritten file.
            File.WriteAllText(Path.Combine(phone.Documents, "fav-Knee_Pain"), "<p>stale copy</p>");
            phone.Do("tap Knee Pain");
            phone.WaitFor("| Knee Pain");
            Thread.Sleep(500);
            Assert.Contains("block-article-header", File.ReadAllText(Path.Combine(phone.Documents, "fav-Knee_Pain")));

            phone.Do("back");
            Connectivity.NetworkAccess = NetworkAccess.None;
            // Offline, a saved article still opens from its local copy.
            phone.Do("tap Knee Anatomy");
            phone.WaitFor("| Knee Anatomy");
        }

        [Fact]
        public void saved_articles_past_three_are_read_only_without_premium()
        {
            using var phone = new Phone();
            // Four favourites are written straight to the app's saved-list file, and the restart
            // makes the app read them.
            var favourites = new[] { "Back", "Hip", "Knee", "Shoulder" }.Select(t => new { title = t, id = Services.Url + "/" + t });
            File.WriteAllText(Path.Combine(phone.Documents, "favs2"), JsonSerializer.Serialize(favourites));
            phone.Restart();
            phone.Do("tab Saved");
            var screen = phone.WaitFor("Upgrade to access more than three of your saved articles.");
            // Only three rows get a delete marker, and tapping the fourth does nothing but leave
            // the Saved list on screen.
            Assert.Equal(3, screen.Split("swipe: Delete").Length - 1);
            phone.Do("tap Shoulder");
            Thread.Sleep(500);
            Assert.Contains("== Saved ==", phone.Screen.Render());
        }

        [Fact]
        public void history_lists_views_newest_first_across_starts_searches_deletes_and_opens()
        {
            using var phone = new Phone();
            phone.OpenBySearch("knee", "Knee Pain");
            phone.Link("structures around it");
            phone.WaitFor("| Knee Anatomy");
            // History survives a restart and lists the newest view first.
            phone.Restart();
            phone.Do("tab History");
            var screen = phone.WaitFor("Knee Pain");
            Assert.True(screen.IndexOf("Knee Anatomy") < screen.IndexOf("Knee Pain"));
            // Dates are shown in short date form in the current culture, taken from UTC time.
            Assert.Contains(DateTime.UtcNow.ToString("d"), screen);

            phone.Do("type pain");
            Thread.Sleep(1000);
            Assert.DoesNotContain("Knee Anatomy", phone.Screen.Render());
            phone.Do("type ");
            screen = phone.WaitFor("Knee Anatomy");
            Assert.True(screen.IndexOf("Knee Anatomy") < screen.IndexOf("Knee Pain"));
            phone.Do("type zzz");
            // A term that matches nothing shows its own message, and clearing the term restores
            // the list.
            phone.WaitFor("No viewed articles match the search term you entered.");
            phone.Do("type ");
            phone.WaitFor("Knee Pain");

            phone.Do("swipe Delete");
            phone.Do("answer Yes");
            Thread.Sleep(500);
            Assert.DoesNotContain("Knee Anatomy", phone.Screen.Render());

            phone.Do("tap Knee Pain");
            phone.WaitFor("| Knee Pain");
            Thread.Sleep(500);
            // After Knee Anatomy is deleted, reopening Knee Pain leaves one line in the history
            // file, so a repeat view adds no second entry.
            Assert.Single(File.ReadAllText(Path.Combine(phone.Documents, "history")).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
