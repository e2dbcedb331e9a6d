/*
 * Maps an article-of-the-day JSON payload with date, title and url string fields.
 */
using System.Text.Json.Serialization;

namespace Renvedor.Core.Content.Payloads
{
    public class ArticleOfTheDayResponse
    {
        [JsonPropertyName("date")]
        public string Date { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
