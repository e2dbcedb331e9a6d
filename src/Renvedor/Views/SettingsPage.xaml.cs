/*
 * Backs a settings screen that switches the dark theme and, for iOS users with a premium
 * subscription, lets them pick and preview a speech voice. The constructor creates a purchase
 * service and a settings object, builds a reader on those same settings, and listens for
 * subscription changes. Each time the page appears, it syncs the theme switch and hides the voice
 * section. On iOS it then shows that section only after a successful subscription check, fills the
 * voice list, and keeps the stored voice or falls back to the first entry.
 */
using System;
using System.Linq;
using Renvedor.Eventing;
using Renvedor.Features;
using Renvedor.InAppPurchase;
using Renvedor.Themes;
using Xamarin.Forms;

namespace Renvedor.Views
{
    public partial class SettingsPage : ContentPage
    {
        private readonly InAppPurchaseService _inAppPurchaseService;
        private readonly ArticleReaderSettings _articleReaderSettings;
        private readonly ArticleReader _articleReader;

        /// <summary>
        /// Set to true only after OnAppearing has assigned the switch, so the Toggled event raised
        /// by that assignment does not re-save the theme.
        /// </summary>
        private bool _initialized = false;
        
        public SettingsPage()
        {
            InitializeComponent();

            _inAppPurchaseService = new InAppPurchaseService();
            _articleReaderSettings = new ArticleReaderSettings();
            _articleReader = new ArticleReader(null, _articleReaderSettings);

            // Lets a later subscription change show or hide the voice section while this page
            // exists.
            SubscriptionEvents.SubscriptionChanged += SubscriptionEvents_SubscriptionChanged;
        }

        private void SubscriptionEvents_SubscriptionChanged(SubscriptionChangedEventArgs e)
        {
            VoiceSettings.IsVisible = e.IsSubscribed;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            DarkThemeSwitch.IsToggled = ThemeHelper.IsDarkThemeEnabled();
            _initialized = true;

            // Hidden by default on every appearance, so other platforms and unsubscribed users
            // never see the voice controls.
            VoiceSettings.IsVisible = false;

            if (Device.RuntimePlatform == "iOS")
            {
                var subscriptionResult = await _inAppPurchaseService.HasPremiumSubscription(true);
                if (subscriptionResult.Result == PurchaseResultOutcome.Successful)
                {
                    VoiceSettings.IsVisible = true;

                    // OnAppearing runs on every return to the page, so the list is cleared first
                    // to avoid duplicate voices.
                    Voices.Items.Clear();
                    var voiceNames = await _articleReaderSettings.GetVoices();
                    foreach (var voiceName in voiceNames)
                    {
                        Voices.Items.Add(voiceName);
                    }

                    var selectedVoice = _articleReaderSettings.GetCurrentVoice();
                    if (Voices.Items.Any(i => i == selectedVoice))
                    {
                        Voices.SelectedItem = selectedVoice;
                    }
                    else
                    {
                        // The stored voice is missing from the list, so the first voice is
                        // selected and saved, keeping the stored setting in step with the picker.
                        Voices.SelectedIndex = 0;
                        await _articleReaderSettings.SetVoice((string)Voices.SelectedItem);
                    }
                }
            }
        }

        private void DarkThemeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }

            ThemeHelper.Update(e.Value);
        }

        private async void Voices_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stops any preview that is playing so it does not continue after the voice changes.
            _articleReader.Stop();

            // SelectedItem can be null when nothing is selected, so nothing is saved then.
            if (null != Voices.SelectedItem)
            {
                var voiceName = (string)Voices.SelectedItem;
                await _articleReaderSettings.SetVoice(voiceName);
            }
        }

        private async void TestVoiceSettings_Clicked(object sender, EventArgs e)
        {
            // Taps are ignored while the reader is playing. Otherwise it loads a fixed sample
            // sentence and plays it through the reader, which shares this page's settings object.
            if (!_articleReader.IsPlaying)
            {
                _articleReader.SetSpeakableText("This is an example of what the voice will sound like when the app reads articles for you");
                await _articleReader.PlayPause();
            }
        }
    }
}
