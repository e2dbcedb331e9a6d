/*
 * Covers onboarding with cards from the server or built-in cards when offline, the search box and
 * its short-term, no-match and error cases, and body-area menus, including a retry after a failed
 * load. Server stops are undone in finally blocks.
 */
using System.Threading;
using Xamarin.Essentials;
using Xunit;

namespace Renvedor.Tests
{
    /// <summary>Start and onboarding, search, body areas.</summary>
    public class StartAndBrowseTests
    {
        [Fact]
        public void onboarding_shows_the_server_cards_and_the_tabs_follow_from_then_on()
        {
            // Three server cards are followed by the tabs, and after a restart the app goes
            // straight to the tabs.
            using var phone = new Phone(onboarded: false);
            phone.WaitFor("Read the wiki");
            phone.Do("tap Next");
            phone.WaitFor("Save for later");
            phone.Do("tap Next");
            phone.WaitFor("Go premium");
            phone.Do("tap Next");
            Assert.Contains("tabs: [Search] Saved History More", phone.WaitFor("tabs:"));

            phone.Restart();
            Assert.Contains("tabs: [Search]", phone.WaitFor("tabs:"));
        }

        [Fact]
        public void offline_onboarding_shows_the_built_in_cards()
        {
            Connectivity.NetworkAccess = NetworkAccess.None;
            using var phone = new Phone(onboarded: false);
            // Network access is set again after the Phone is built, so the restarted app starts
            // offline and shows the built-in welcome card.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Restart();
            phone.WaitFor("Welcome to Renvedor");
            phone.Do("tap Skip");
            phone.WaitFor("tabs:");
        }

        [Fact]
        public void search_lists_matches_clears_short_terms_and_reports_no_match_and_errors()
        {
            using var phone = new Phone();
            phone.Do("type knee");
            var screen = phone.WaitFor("Knee Pain");
            Assert.Contains("Knee Anatomy", screen);

            // A two-letter term clears the results while the entry keeps the typed text.
            phone.Do("type kn");
            Thread.Sleep(1000);
            Assert.DoesNotContain("Knee Pain", phone.WaitFor("entry: \"kn\""));

            phone.Do("type zebra");
            phone.WaitFor("No results matching 'zebra'");

            Services.StopServer();
            try
            {
                phone.Do("type hip");
                phone.WaitFor("Error: ");
            }
            finally
            {
                Services.StartServer();
            }

            phone.Do("type knee");
            phone.WaitFor("Knee Pain");
            phone.Do("tap Knee Pain");
            phone.WaitFor("| Knee Pain");
        }

        [Fact]
        public void body_area_opens_its_parts_then_articles_and_retries_a_failed_menu()
        {
            // The server is down before the first menu tap, so loading fails; Retry succeeds once
            // the server runs again.
            Services.StopServer();
            using var phone = new Phone();
            try
            {
                phone.Do("tap Knee");
                phone.WaitFor("Failed to load the menu");
            }
            finally
            {
                Services.StartServer();
            }
            phone.Do("tap Retry");
            var parts = phone.WaitFor("ligaments");
            Assert.Contains("conditions", parts);
            // Parts are listed by name without the area prefix.
            Assert.DoesNotContain("Knee-ligaments", parts);

            phone.Do("tap ligaments");
            phone.WaitFor("Anterior Cruciate Ligament");
            phone.Do("tap Anterior Cruciate Ligament");
            phone.WaitFor("| Anterior Cruciate Ligament");
        }
    }
}
