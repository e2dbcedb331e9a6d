namespace Renvedor.Core.Content.Model
{
    /// <summary>
    /// An Article of the Day.
    /// </summary>
    public class ArticleOfTheDay
    {
        /// <summary>
        /// A day month string representing which day an article was selected e.g. `02-29`
        /// </summary>
        public string DayMonth { get; set; }

        /// <summary>
        /// Title of the Article of the Day.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// URL of the Article of the Day.
        /// </summary>
        public string Url { get; set; }
    }
}
