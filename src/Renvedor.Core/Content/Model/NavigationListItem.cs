/*
 * A title and URL pair used for search results and body-part page lists, and stored in the cache.
 */
using System.Text.Json.Serialization;

namespace Renvedor.Core.Content.Model
{
    public class NavigationListItem
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
