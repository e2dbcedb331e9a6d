using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Terminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvedor.Tests
{
    /// <summary>The web services' stand-in, started in this process on a free loopback port before anything reads Constants.</summary>
    public static class Services
    {
        public static string Url { get; private set; }
        private static WebApplication server;

        /// <summary>
        /// A module initializer runs before any test code, so RENVEDOR_SERVER is set before
        /// Constants is read.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the server can bind
            // that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Environment.SetEnvironmentVariable("RENVEDOR_SERVER", Url);
            StartServer();
        }

        public static void StartServer()
        {
            // The Url stays fixed, so a stopped server can be started again at the same address
            // the app already uses.
            server = Server.Program.Create("--urls", Url, "--Logging:LogLevel:Default", "Warning");
            server.StartAsync().Wait();
        }

        public static void StopServer() => server.StopAsync().Wait();
    }

    /// <summary>A phone with the app installed afresh (its own HOME), started by the head's own start-up code.</summary>
    public sealed class Phone : IDisposable
    {
        public Phone(bool onboarded = true)
        {
            // Each phone gets its own temporary HOME, so documents and saved properties start
            // empty.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("renvedor-").FullName);
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            DeviceInfo.Platform = DevicePlatform.Android;
            CrossInAppBilling.Current.Forget();
            Start();
            if (onboarded)
            {
                // Onboarding shows Skip first, and "tabs:" marks the main page once it is passed.
                WaitFor("<Skip>");
                Do("tap Skip");
                WaitFor("tabs:");
            }
        }

        public TextScreen Screen { get; private set; }

        public string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public string Do(string command) => Screen.Do(command);

        public string WaitFor(string text, int seconds = 15) => Screen.WaitFor(text, seconds);

        public void Restart()
        {
            Screen.Stop();
            Start();
        }

        /// <summary>Each start is a new process on a phone: the app's static events start empty.</summary>
        private void Start()
        {
            // Static delegate fields in Renvedor.Eventing are cleared so that handlers from an
            // earlier start don't fire again.
            foreach (var type in typeof(Renvedor.App).Assembly.GetTypes().Where(t => t.Namespace == "Renvedor.Eventing"))
            {
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    field.SetValue(null, null);
                }
            }
            Screen = new TextScreen(Terminal.Program.Start);
        }

        /// <summary>Opens an article by searching for its title and tapping it; waits until it shows.</summary>
        public string OpenBySearch(string term, string title)
        {
            Do("tab Search");
            Do("type " + term);
            WaitFor(title);
            Do("tap " + title);
            return WaitFor("| " + title);
        }

        /// <summary>Follows the web view's link that stands after the text.</summary>
        public string Link(string text)
        {
            // The web view marks each link as "[L<n>]" after its text. The number is what the
            // "link" command takes.
            var number = System.Text.RegularExpressions.Regex.Match(Screen.Render(), System.Text.RegularExpressions.Regex.Escape(text) + @" \[L(\d+)\]").Groups[1].Value;
            return Do("link " + number);
        }

        public void Dispose()
        {
            Screen.Stop();
            // Any exception the UI loop recorded as unhandled fails the test on dispose.
            Assert.Empty(Screen.Loop.Unhandled);
        }
    }
}
