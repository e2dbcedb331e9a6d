/*
 * Manages the voice choice for article reading, kept in Application.Current.Properties under one
 * key. GetVoices turns the device's English text-to-speech locales into voice names through
 * SpeechUtils, sorts them and puts "Default" first. SetVoice stores a choice, writing null for
 * "Default", and GetCurrentVoice reads it back with "Default" as the fallback. GetLocaleFromVoice
 * maps a saved name back to a locale with the same conversion, so names written and names matched
 * come from one mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Renvedor.Core.Utilities;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Features
{
    public class ArticleReaderSettings
    {
        private const string ArticleReaderVoice = "ArticleReaderVoice";
        private const string DefaultVoiceName = "Default";
        private readonly IDiagnosticService diagnosticService;

        public ArticleReaderSettings()
        {
            diagnosticService = DependencyService.Get<IDiagnosticService>();
        }

        public async Task<IEnumerable<string>> GetVoices()
        {
            var locales = await this.GetLocalesSafe();
            // Keeps only locales whose Language starts with "en-" in any case, so "en-GB" passes
            // but a bare "en" does not.
            var enLocales = locales.Where(l => l.Language.StartsWith("en-", StringComparison.OrdinalIgnoreCase));

            var voices = new List<string>();

            var isIOS = DeviceInfo.Platform == DevicePlatform.iOS;
            var speechUtils = new SpeechUtils(diagnosticService);
            foreach (var locale in enLocales)
            {
                var voice = speechUtils.IdToVoice(locale.Id, isIOS);
                // Locales for which SpeechUtils gives a null or empty name are left out.
                if (!string.IsNullOrEmpty(voice))
                {
                    voices.Add(voice);
                }
            }

            voices = voices.OrderBy(v => v).ToList();
            // "Default" is inserted after sorting, so it stays at the top whatever the other names
            // are.
            voices.Insert(0, DefaultVoiceName);

            return voices;
        }

        public string GetCurrentVoice()
        {
            if (Application.Current.Properties.ContainsKey(ArticleReaderVoice))
            {
                // A key that holds null, as SetVoice writes for "Default", also reads back as
                // "Default".
                return (string)Application.Current.Properties[ArticleReaderVoice] ?? DefaultVoiceName;
            }

            return DefaultVoiceName;
        }

        public async Task SetVoice(string voice)
        {
            if (voice == DefaultVoiceName)
            {
                voice = null;
            }

            Application.Current.Properties[ArticleReaderVoice] = voice;
            // Saved at once, so the choice outlives an app restart.
            await Application.Current.SavePropertiesAsync();
        }

        public async Task<Locale> GetLocaleFromVoice(string voice)
        {
            var locales = await this.GetLocalesSafe();
            var isIOS = DeviceInfo.Platform == DevicePlatform.iOS;
            var speechUtils = new SpeechUtils(diagnosticService);
            // Returns null when no locale's voice name equals the argument, and also when the
            // locales could not be loaded.
            return locales.FirstOrDefault(l => speechUtils.IdToVoice(l.Id, isIOS) == voice);
        }

        /// <summary>
        /// On failure the error is logged together with the current voice and an empty list is
        /// returned, so callers see no voices instead of an exception.
        /// </summary>
        private async Task<IEnumerable<Locale>> GetLocalesSafe()
        {
            try
            {
                return await TextToSpeech.GetLocalesAsync();
            }
            catch (Exception ex)
            {
                this.diagnosticService.TrackError(ex, new()
                {
                    { "Message", "Error during TextToSpeech.GetLocalesAsync." },
                    { "Voice", GetCurrentVoice() },
                });
            }

            return Enumerable.Empty<Locale>();
        }
    }
}
