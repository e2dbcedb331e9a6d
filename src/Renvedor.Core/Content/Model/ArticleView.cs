/*
 * Holds an article prepared for display: its title and HTML, or an error kind with optional detail
 * text.
 */
namespace Renvedor.Core.Content.Model
{
    public enum ArticleViewErrorType
    {
        None,
        Offline,
        NotFound,
        ErrorMessage,
        ErrorCode,
    }

    public class ArticleView
    {
        public string Title { get; set; }
        public string Html { get; set; }
        public ArticleViewErrorType Error { get; set; }
        public string ErrorDetail { get; set; }
    }
}
