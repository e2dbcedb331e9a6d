using System;

namespace Renvedor.Core
{
    public static class Constants
    {
        // RENVEDOR_SERVER (say http://127.0.0.1:5080) replaces the scheme and host of every service.
        private static readonly string Server = Environment.GetEnvironmentVariable("RENVEDOR_SERVER")?.TrimEnd('/');

        public static readonly string ApiBaseUrl = On("https://www.medwiki.example/app-api");
        public static readonly string WikiMediaBaseUrl = On("https://www.medwiki.example/api.php");
        public static readonly string WebsiteBaseUrl = On("https://www.medwiki.example/");
        public static readonly string BackendApiBaseUrl = On("https://www.app-backend.example/app-api");
        public static readonly string PortalPagesUrl = On("https://members.learning-portal.example/wp-json/wp/v2/pages");
        public static readonly string WikiSite = Server == null ? "medwiki.example" : new Uri(Server).Authority;

        private static string On(string url) => Server == null ? url : Server + new Uri(url).AbsolutePath;
    }
}
