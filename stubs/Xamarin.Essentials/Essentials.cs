// Stand-in for Xamarin.Essentials: the device as this machine has it. An Android phone, physical,
// with Internet unless RENVEDOR_NETWORK=None or a caller says otherwise; iOS when RENVEDOR_PLATFORM=iOS
// or a caller sets it. Launcher, Share and TextToSpeech record what they are given and report it as done.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public enum DevicePlatform { Android, iOS }
    public enum DeviceIdiom { Phone, Tablet }
    public enum DeviceType { Physical, Virtual }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess { get; set; } =
            Environment.GetEnvironmentVariable("RENVEDOR_NETWORK") == "None" ? NetworkAccess.None : NetworkAccess.Internet;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform { get; set; } =
            Environment.GetEnvironmentVariable("RENVEDOR_PLATFORM") == "iOS" ? DevicePlatform.iOS : DevicePlatform.Android;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        public static DeviceType DeviceType => DeviceType.Physical;
    }

    public static class Launcher
    {
        public static readonly List<string> Opened = new List<string>();

        public static Task<bool> TryOpenAsync(string uri)
        {
            lock (Opened) Opened.Add(uri);
            Console.Error.WriteLine($"[launcher] opened {uri}");
            return Task.FromResult(true);
        }
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        public static readonly List<ShareTextRequest> Requests = new List<ShareTextRequest>();

        public static Task RequestAsync(ShareTextRequest request)
        {
            lock (Requests) Requests.Add(request);
            Console.Error.WriteLine($"[share] {request.Uri}");
            return Task.CompletedTask;
        }
    }

    public class Locale
    {
        public string Id { get; set; }
        public string Language { get; set; }
        public string Name { get; set; }
    }

    public class SpeechOptions
    {
        public Locale Locale { get; set; }
    }

    public static class TextToSpeech
    {
        /// <summary>Each finished utterance: its text and the locale id it was spoken with.</summary>
        public static readonly List<(string Text, string LocaleId)> Spoken = new List<(string, string)>();

        public static Task<IEnumerable<Locale>> GetLocalesAsync()
        {
            var ios = DeviceInfo.Platform == DevicePlatform.iOS;
            return Task.FromResult<IEnumerable<Locale>>(new[]
            {
                new Locale { Language = "en-GB", Name = "Daniel", Id = ios ? "com.apple.ttsbundle.Daniel-compact" : "en-GB" },
                new Locale { Language = "en-US", Name = "Bruce", Id = ios ? "com.apple.speech.voice.Bruce" : "en-US" },
                new Locale { Language = "en-IE", Name = "Moira", Id = ios ? "com.apple.ttsbundle.Moira-compact" : "en-IE" },
                new Locale { Language = "fr-FR", Name = "Thomas", Id = ios ? "com.apple.ttsbundle.Thomas-compact" : "fr-FR" },
            });
        }

        /// <summary>Speaks for a moment per word; a cancelled utterance is not recorded.</summary>
        public static async Task SpeakAsync(string text, SpeechOptions options = null, CancellationToken cancelToken = default)
        {
            await Task.Delay(20 * Math.Max(1, text.Split(' ').Length), cancelToken);
            lock (Spoken) Spoken.Add((text, options?.Locale?.Id));
            Console.Error.WriteLine($"[speech] {options?.Locale?.Id ?? "default voice"}: {text}");
        }
    }
}
