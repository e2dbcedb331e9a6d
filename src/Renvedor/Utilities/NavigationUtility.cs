/*
 * Builds Shell route strings for the article page and navigates to them.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;

namespace Renvedor.Utilities
{
    public static class NavigationUtility
    {
        public static async Task NavigateToArticle(string articleId, string referrer = null)
        {
            // Encoding lets spaces survive in the query, so "a b" with referrer "home" gives
            // ArticlePage?ArticleId=a+b&Referrer=home.
            articleId = HttpUtility.UrlEncode(articleId);
            string referrerUrl = referrer == null ? null : "&Referrer=" + referrer;
            await Shell.Current.GoToAsync($"ArticlePage?ArticleId={articleId}{referrerUrl}");
        }

        public static async Task NavigateToArticleOfTheDay()
        {
            await Shell.Current.GoToAsync("ArticlePage?ShowArticleOfTheDay=True");
        }
    }
}
