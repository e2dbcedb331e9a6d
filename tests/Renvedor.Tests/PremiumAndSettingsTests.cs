/*
 * Drives the app through a Phone object with scripted taps, typing, back presses and restarts, and
 * checks the rendered screen, spoken text, share requests, opened links and files in the documents
 * folder. Subscribe is shared by several tests: it reports a product as bought, then goes through
 * Restore Purchase to reach the subscribed state. The tests change shared statics such as
 * TextToSpeech.Spoken, Connectivity.NetworkAccess, DeviceInfo.Platform and the Services server.
 * Every stop of that server is followed by a restart in a finally block, so later steps find it
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xunit;

namespace Renvedor.Tests
{
    /// <summary>Read aloud, share and QR code, premium, promos and newsletter, settings, external pages, the back button.</summary>
    public class PremiumAndSettingsTests
    {
        /// <summary>
        /// The product is reported as bought before the premium page is opened, so Restore Purchase
        /// can finish on the thank-you message the helper waits for; callers continue from that
        /// premium page.
        /// </summary>
        private static void Subscribe(Phone phone, string productId = "full_access_monthly_auto_renewal")
        {
            CrossInAppBilling.Current.ReportBought(productId);
            phone.Do("tab More");
            phone.Do("tap Premium upgrade");
            phone.WaitFor("<Restore Purchase>");
            phone.Do("tap Restore Purchase");
            phone.WaitFor("You're subscribed to Premium. Thanks for your support!");
        }

        /// <summary>
        /// Copies the spoken texts under the same lock that the tests take when they clear the
        /// list, so a count is never taken while the list is being changed.
        /// </summary>
        private static List<string> Spoken()
        {
            lock (TextToSpeech.Spoken) return TextToSpeech.Spoken.Select(s => s.Text).ToList();
        }

        [Fact]
        public void read_aloud_speaks_the_text_without_references_and_pauses_on_tap_and_on_leaving()
        {
            using var phone = new Phone();
            phone.OpenBySearch("knee", "Knee Pain");
            // Clearing after the article has opened leaves in the list only what this test's taps
            // cause.
            lock (TextToSpeech.Spoken) TextToSpeech.Spoken.Clear();
            phone.Do("tap play");
            phone.WaitFor("[pause solid]");
            phone.Do("tap pause");
            phone.WaitFor("[play solid]");
            var paused = Spoken().Count;
            // If speech were still running after the pause, the list would grow during this wait
            // and the count check would fail.
            Thread.Sleep(600);
            Assert.Equal(paused, Spoken().Count);

            // Paused and resumed at once, before the stopped sentence's end is handled: one voice goes on, and a pause stops it.
            phone.Do("tap play");
            phone.WaitFor("[pause solid]");
            // Both taps run inside a single call on the screen's loop, so nothing else queued on
            // that loop is handled between them.
            phone.Screen.Loop.Invoke(() => phone.Do("tap pause") + phone.Do("tap play"));
            phone.Do("tap pause");
            paused = Spoken().Count;
            Thread.Sleep(600);
            Assert.Equal(paused, Spoken().Count);

            phone.Do("tap play");
            // The wait gives the whole article time to be spoken, and the play icon coming back
            // shows that playback ended on its own.
            Thread.Sleep(6000);
            phone.WaitFor("[play solid]");
            var text = string.Join("", Spoken());
            Assert.Contains("Knee Pain.", text);
            Assert.Contains("Causes.", text);
            Assert.Contains("A careful history and examination find the source of the pain.", text);
            // The reference text and the numbered form of the heading must not be spoken; only the
            // plain heading "Causes." is expected.
            Assert.DoesNotContain("Smith J", text);
            Assert.DoesNotContain("1 Causes", text);

            phone.Do("tap play");
            phone.WaitFor("[pause solid]");
            // Leaving the article while it is playing must stop speech: after a short settle, the
            // count must not grow over the next 600 ms.
            phone.Do("back");
            Thread.Sleep(300);
            var left = Spoken().Count;
            Thread.Sleep(600);
            Assert.Equal(left, Spoken().Count);
        }

        [Fact]
        public void share_and_QR_code_need_premium()
        {
            using var phone = new Phone();
            var url = Services.Url + "/Knee_Pain";
            phone.OpenBySearch("knee", "Knee Pain");
            phone.Do("tap share");
            phone.WaitFor("Upgrade to share this article with others.");
            phone.Do("answer Not now");
            phone.Do("tap qr.png");
            phone.WaitFor("Upgrade to share this article with a QR code.");
            phone.Do("answer Not now");
            // Without premium, both prompts are dismissed and no share request for the article's
            // address is recorded.
            Assert.DoesNotContain(Share.Requests, r => r.Uri == url);

            Subscribe(phone);
            phone.Do("tab Search");
            phone.Do("tap share");
            // The share request is only checked for after a short wait.
            Thread.Sleep(300);
            Assert.Contains(Share.Requests, r => r.Uri == url);
            phone.Do("tap qr.png");
            // With premium the QR tap shows the code image and a scan hint, and tapping the image
            // closes it again.
            phone.WaitFor("image: PNG of");
            Assert.Contains("scan this code", phone.Screen.Render());
            phone.Do("tap PNG of");
            Thread.Sleep(300);
            Assert.DoesNotContain("scan this code", phone.Screen.Render());
        }

        [Fact]
        public void premium_page_offers_the_subscription_and_a_bought_one_lifts_the_limits()
        {
            using var phone = new Phone();
            phone.Do("tab More");
            phone.Do("tap Premium upgrade");
            // Before anything is bought, both Subscribe and Restore Purchase end in error dialogs.
            phone.WaitFor("monthly subscription of just ???");
            phone.Do("tap Subscribe to Premium");
            phone.WaitFor("Purchase failed.");
            phone.Do("answer OK");
            phone.Do("tap Restore Purchase");
            phone.WaitFor("No active subscription was found.");
            phone.Do("answer OK");

            CrossInAppBilling.Current.ReportBought("full_access_monthly_auto_renewal");
            phone.Do("tap Subscribe to Premium");
            phone.WaitFor("You're subscribed to Premium. Thanks for your support!");
            phone.Do("back");
            phone.WaitFor("You are subscribed to Premium.");
            // The subscription state is stored in a properties file beside the documents folder,
            // not inside it.
            Assert.Contains("SubscribeState", File.ReadAllText(Path.Combine(Path.GetDirectoryName(phone.Documents), ".local/share/Renvedor/properties.json")));

            // Four saves work here, where ReadingTests shows that the fourth save is refused
            // without premium.
            foreach (var (term, title) in new[] { ("knee", "Knee Pain"), ("knee", "Knee Anatomy"), ("hip", "Hip Osteoarthritis"), ("back", "Low Back Pain") })
            {
                phone.OpenBySearch(term, title);
                phone.Do("tap heart");
                phone.WaitFor("[heart solid]");
                phone.Do("back");
            }
            phone.Do("tab Saved");
            // Each saved row renders one "swipe: Delete" marker, so splitting on it gives one more
            // piece than there are rows: four rows give five pieces, so the count is four.
            Assert.Equal(4, phone.WaitFor("Low Back Pain").Split("swipe: Delete").Length - 1);
        }

        [Fact]
        public void promos_alternate_newsletter_and_html_after_twenty_views()
        {
            // A new address is posted to the subscribe endpoint first, so that typing it later
            // into the prompt gets the already-subscribed reply; the GUID keeps it unique on each
            // run.
            var taken = $"taken{Guid.NewGuid():N}@mail.example";
            new HttpClient().PostAsync(Services.Url + "/app-api/subscribe.php", new FormUrlEncodedContent(new Dictionary<string, string> { { "email", taken } })).Wait();
            using var phone = new Phone();
            phone.OpenBySearch("knee", "Knee Pain");
            // Each More-then-Search round brings the open article back into view once, so one call
            // adds ten views.
            void ViewTenTimes()
            {
                for (var i = 0; i < 10; i++)
                {
                    phone.Do("tab More");
                    phone.Do("tab Search");
                }
            }
            ViewTenTimes();
            // Ten views are not enough for a prompt; the newsletter prompt appears at twenty.
            Assert.DoesNotContain("Subscribe to Renvedor news.", phone.Screen.Render());
            ViewTenTimes();
            phone.WaitFor("Subscribe to Renvedor news.");
            phone.Do("type not-an-email");
            phone.Do("tap <Subscribe>");
            phone.WaitFor("Enter a valid email address.");
            phone.Do("answer OK");
            phone.Do("type " + taken);
            phone.Do("tap <Subscribe>");
            phone.WaitFor("is already subscribed.");
            phone.Do("answer OK");
            phone.Do("type " + Guid.NewGuid().ToString("N") + "@mail.example");
            phone.Do("tap <Subscribe>");
            phone.WaitFor("You've subscribed to Renvedor news.");
            phone.Do("answer Continue");

            // With the newsletter now subscribed, the promos at thirty, forty and fifty views are
            // all the portal promo, and each of its three links is tried in turn.
            ViewTenTimes();
            phone.WaitFor("Learn more with the learning portal");
            phone.Link("Close");
            Thread.Sleep(300);
            Assert.DoesNotContain("Learn more with the learning portal", phone.Screen.Render());
            ViewTenTimes();
            phone.WaitFor("Learn more with the learning portal");
            phone.Link("See the courses");
            Assert.Contains("https://members.learning-portal.example/courses", Launcher.Opened);
            ViewTenTimes();
            phone.WaitFor("Learn more with the learning portal");
            phone.Link("Go premium");
            phone.WaitFor("== Premium ==");
        }

        [Fact]
        public void not_now_closes_the_newsletter_prompt_and_subscribers_see_no_promo()
        {
            using var phone = new Phone();
            phone.OpenBySearch("knee", "Knee Pain");
            // Twenty rounds reach the point where the newsletter prompt appears.
            for (var i = 0; i < 20; i++)
            {
                phone.Do("tab More");
                phone.Do("tab Search");
            }
            phone.WaitFor("Subscribe to Renvedor news.");
            phone.Do("tap Not now");
            Thread.Sleep(300);
            Assert.DoesNotContain("Subscribe to Renvedor news.", phone.Screen.Render());

            Subscribe(phone);
            phone.Do("tab Search");
            // Thirty more rounds would pass several promo points, and the wait lets any promo
            // render before the screen is checked.
            for (var i = 0; i < 30; i++)
            {
                phone.Do("tab More");
                phone.Do("tab Search");
            }
            Thread.Sleep(500);
            var screen = phone.Screen.Render();
            Assert.DoesNotContain("Subscribe to Renvedor news.", screen);
            Assert.DoesNotContain("learning portal", screen);
        }

        [Fact]
        public void dark_mode_swaps_the_theme_and_outlives_a_restart()
        {
            using var phone = new Phone();
            phone.Do("tab More");
            phone.Do("tap Settings");
            phone.WaitFor("switch: off");
            phone.Do("toggle switch");
            phone.WaitFor("switch: on");
            // The setting must survive the restart, shown by the dark header image on the fresh
            // start.
            phone.Restart();
            phone.WaitFor("image: headerdark.png");
            phone.OpenBySearch("knee", "Knee Pain");
            Assert.Contains("qrdark.png", phone.Screen.Render());
            phone.Do("tap heart");
            Thread.Sleep(300);
            // A saved copy is written with the dark theme class on its body, so it follows the
            // theme in use when it was saved.
            Assert.StartsWith("<body class=\"theme-dark\">", File.ReadAllText(Path.Combine(phone.Documents, "fav-Knee_Pain")));
        }

        [Fact]
        public void on_iOS_with_premium_a_chosen_voice_reads()
        {
            using var phone = new Phone();
            // The platform is set before the restart so that the app starts again as iOS.
            DeviceInfo.Platform = DevicePlatform.iOS;
            phone.Restart();
            phone.Do("tab More");
            phone.Do("tap Settings");
            // Without premium the settings page has no voice picker.
            Assert.DoesNotContain("picker", phone.WaitFor("switch: off"));
            phone.Do("back");
            // Here the subscription is reported under a differently cased product id than the
            // helper's default.
            Subscribe(phone, "Full_Access_Monthly_Auto_Renewal");
            phone.Do("back");
            phone.Do("tap Settings");
            phone.WaitFor("picker: Default (Default | Bruce | Daniel | Moira)");
            phone.Do("pick picker Moira");
            lock (TextToSpeech.Spoken) TextToSpeech.Spoken.Clear();
            phone.Do("tap Test Voice");
            Thread.Sleep(1000);
            // Spoken entries pair the text with a voice id, so this checks both the sample
            // sentence and that the chosen voice read it.
            lock (TextToSpeech.Spoken) Assert.Contains(("This is an example of what the voice will sound like when the app reads articles for you.", "com.apple.ttsbundle.Moira-compact"), TextToSpeech.Spoken);
            phone.Restart();
            phone.Do("tab More");
            phone.Do("tap Settings");
            // After a restart the picker still shows the chosen voice, so the choice is stored.
            phone.WaitFor("picker: Moira");
        }

        [Fact]
        public void external_pages_show_the_portal_content_and_need_internet()
        {
            using var phone = new Phone();
            phone.Do("tab More");
            // Offline, opening an external page shows a notice and leaves the More list on screen.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Do("tap Privacy policy");
            phone.WaitFor("Internet access is required.");
            phone.Do("answer OK");
            phone.WaitFor("Terms of use");

            Connectivity.NetworkAccess = NetworkAccess.Internet;
            phone.Do("tap FAQs");
            Assert.Contains("== FAQs ==", phone.WaitFor("| Frequently asked questions"));
            phone.Link("the help pages");
            Assert.Contains("https://members.learning-portal.example/help", Launcher.Opened);
            phone.Do("back");

            // The second visit works offline, so the content fetched on the first visit is reused
            // without the network.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Do("tap FAQs");
            Assert.Contains("== FAQs ==", phone.WaitFor("| Frequently asked questions"));
            phone.Do("back");

            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // With the network up but the server stopped, the fetch fails and an error dialog is
            // shown instead.
            Services.StopServer();
            try
            {
                phone.Do("tap Terms of use");
                phone.WaitFor("Error getting content, try again later.");
                phone.Do("answer OK");
            }
            finally
            {
                Services.StartServer();
            }
            // After the server is back, the same page loads.
            phone.WaitFor("Privacy policy");
            phone.Do("tap Terms of use");
            Assert.Contains("== Terms of use ==", phone.WaitFor("do not replace a clinician"));
        }

        [Fact]
        public void android_back_returns_to_the_tab_shown_before()
        {
            using var phone = new Phone();
            phone.Do("tab Saved");
            phone.Do("tab History");
            // Back goes through the tabs in the order they were shown, History then Saved then
            // Search, instead of leaving the app.
            phone.Do("back");
            phone.WaitFor("[Saved]");
            phone.Do("back");
            phone.WaitFor("[Search]");
        }
    }
}
