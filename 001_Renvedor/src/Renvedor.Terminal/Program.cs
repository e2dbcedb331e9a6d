using System;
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
            TextScreen.Run(Start);
        }

        public static App Start()
        {
            Forms.Init();
            DependencyService.Register<IDiagnosticService, DiagnosticService>();
            DependencyService.Register<IBaseUrlAccessor, BaseUrlAccessor>();
            return new App();
        }
    }

    /// <summary>Where the web views find the app's own assets (css/...): beside this program.</summary>
    public class BaseUrlAccessor : IBaseUrlAccessor
    {
        public string Get() => new Uri(AppContext.BaseDirectory).AbsoluteUri;
    }
}
