/*
 * Maps the search JSON shape {"query":{"search":[{"title":...}]}} that SearchService.Search reads.
 * Any other fields are ignored.
 */
using System.Text.Json.Serialization;

namespace Renvedor.Core.Content.Model
{
    public class MediaWikiQueryResult
    {
        [JsonPropertyName("query")]
        public MediaWikiSearchResults Query { get; set; }
    }

    public class MediaWikiSearchResults
    {
        [JsonPropertyName("search")]
        public MediaWikiSearchResult[] Results { get; set; }
    }

    public class MediaWikiSearchResult
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }
    }
}
