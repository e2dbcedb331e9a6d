namespace Renvedor.Core
{
    public static class Constants
    {
        public const string ApiBaseUrl = "https://www.medwiki.example/app-api";
        public const string WikiMediaBaseUrl = "https://www.medwiki.example/api.php";
        public const string WebsiteBaseUrl = "https://www.medwiki.example/";
    }
}
