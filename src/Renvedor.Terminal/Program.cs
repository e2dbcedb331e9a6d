using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Core.Analytics;
using Renvedor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Terminal;

namespace Renvedor.Terminal
{
    /// <summary>
    /// Starts the app as its platform project does: Forms, the services that the pages ask
    /// DependencyService for, then the app on this machine's host, the text screen.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Start is passed as a method, not called here; it builds the App only when
            // TextScreen.Run invokes it.
            TextScreen.Run(Start);
        }

        public static App Start()
        {
            // Forms is initialised and every service is registered before new App(), because pages
            // resolve services through DependencyService as they are built. ArticleReaderSettings,
            // for one, gets IDiagnosticService in its constructor.
            Forms.Init();
            DependencyService.Register<IDiagnosticService, DiagnosticService>();
            DependencyService.Register<IBaseUrlAccessor, BaseUrlAccessor>();
            DependencyService.Register<IAnalyticsService, AnalyticsService>();
            return new App();
        }
    }

    /// <summary>Where the web views find the app's own assets (css/...): beside this program.</summary>
    public class BaseUrlAccessor : IBaseUrlAccessor
    {
        public string Get() => new Uri(AppContext.BaseDirectory).AbsoluteUri;
    }

    /// <summary>Stand-in for the platform's analytics provider: writes each call to standard error.</summary>
    public class AnalyticsService : IAnalyticsService
    {
        public void LogEvent(string eventId) => Console.Error.WriteLine($"[analytics] {eventId}");
        public void LogEvent(string eventId, string paramName, string value) => Console.Error.WriteLine($"[analytics] {eventId} {paramName}={value}");
        public void LogEvent(string eventId, IDictionary<string, string> parameters) =>
            Console.Error.WriteLine($"[analytics] {eventId} {string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}"))}");
        public void SetUserId(string userId) => Console.Error.WriteLine($"[analytics] user id {userId}");
        public void SetUserProperty(string value, string name) => Console.Error.WriteLine($"[analytics] user property {value}={name}");
    }
}
