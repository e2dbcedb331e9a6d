/*
 * Maps a wiki parse response, which holds either an error object with a code or a parse object
 * with a title and HTML. The read-only shortcuts use null propagation, so a missing section yields
 * null rather than throwing. ErrorMessage returns the error code itself.
 */
using System.Text.Json.Serialization;

namespace Renvedor.Core.Content.Payloads
{
    public class ArticleResponse
    {
        public string ErrorMessage => this.Error?.Code;
        public string Title => this.Parse?.Title;
        public string Html => this.Parse?.Text?.Html;

        [JsonPropertyName("error")]
        public ArticleErrorObject Error { get; set; }

        [JsonPropertyName("parse")]
        public ArticleParseObject Parse { get; set; }
    }

    public class ArticleErrorObject
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }
    }

    public class ArticleParseObject
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("text")]
        public ArticleTextObject Text { get; set; }
    }

    public class ArticleTextObject
    {
        /// <summary>
        /// The HTML arrives under the literal JSON key "*".
        /// </summary>
        [JsonPropertyName("*")]
        public string Html { get; set; }
    }
}
