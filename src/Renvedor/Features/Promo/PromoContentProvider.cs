/*
 * Decides whether to show a promotion when an article is opened, keeping its counters in
 * Application.Current.Properties. A subscribed user, or one whose subscription check ends in
 * Error, sees nothing. For everyone else each call counts a view. When the earlier count is 20,
 * 30, 40 and so on, it tries to download promo HTML for the article, and falls back to a subscribe
 * prompt for users not marked as subscribed. Callers fetch the HTML itself through GetPromoHtml.
 */
using System;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.InAppPurchase;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Features
{
    public class PromoContentProvider
    {
        private readonly PromoContentAcquirer promoContentAcquirer;
        private readonly InAppPurchaseService inAppPurchaseService;

        private const string PromoArticleViewCountKey = "Promo.ArticleViewCount";
        private const string PromoSubscribedKey = "Promo.Subscribed";
        private const string PromoReturnTrueKey = "Promo.ReturnTrue";

        public PromoContentProvider(PromoContentAcquirer promoContentAcquirer = null, InAppPurchaseService inAppPurchaseService = null)
        {
            this.promoContentAcquirer = promoContentAcquirer ?? new PromoContentAcquirer(DependencyService.Get<IDiagnosticService>());
            this.inAppPurchaseService = inAppPurchaseService ?? new InAppPurchaseService();
        }

        public async Task<PromoType> GetNextPromoDisplayType(string articleId)
        {
            var subscriptionResult = await this.inAppPurchaseService.HasPremiumSubscription();
            // Error counts like a subscription, so a failed check never triggers a promo.
            if (subscriptionResult.Result == Renvedor.InAppPurchase.PurchaseResultOutcome.Successful || subscriptionResult.Result == Renvedor.InAppPurchase.PurchaseResultOutcome.Error)
            {
                // don't show promo
                return PromoType.None;
            }

            var properties = Application.Current.Properties;
            // The count read is the total before this view: the first call reads 0 and stores 1.
            var viewCount = properties.ContainsKey(PromoArticleViewCountKey) ? (int)properties[PromoArticleViewCountKey] : 0;

            properties[PromoArticleViewCountKey] = viewCount + 1;

            // Counts of 20, 30 and 40 qualify; 19 and 25 do not. This makes the 21st, 31st and
            // 41st views the candidates.
            if (viewCount >= 20 && viewCount % 10 == 0)
            {
                // show promo every 10 views after 20 articles viewed
                var userHasSubscribed = properties.ContainsKey(PromoSubscribedKey);
                if (!string.IsNullOrEmpty(articleId) &&
                        Connectivity.NetworkAccess == NetworkAccess.Internet &&
                        (GetAlternatingBooleanValue() || userHasSubscribed))
                {
                    // download promo and show it
                    var html = await this.promoContentAcquirer.GetPromoHtml(articleId);
                    if (!string.IsNullOrEmpty(html))
                    {
                        return PromoType.Html;
                    }
                }

                // not able to download a promo, show subscribe prompt instead
                if (!userHasSubscribed)
                {
                    return PromoType.SubscribePrompt;
                }
            }

            return PromoType.None;
        }

        public async Task<string> GetPromoHtml(string articleId)
        {
            return await this.promoContentAcquirer.GetPromoHtml(articleId);
        }


        /// <summary>
        /// After this call, every qualifying view tries the promo HTML and never falls back to the
        /// subscribe prompt.
        /// </summary>
        public void UserHasSubscribed()
        {
            var properties = Application.Current.Properties;
            properties[PromoSubscribedKey] = true;
        }

        /// <summary>
        /// Flips a stored flag on each call. When the flag is absent it sets it and returns false;
        /// when it is present it removes it and returns true. Results therefore go false, true,
        /// false and so on.
        /// </summary>
        private bool GetAlternatingBooleanValue()
        {
            var properties = Application.Current.Properties;
            if (properties.ContainsKey(PromoReturnTrueKey))
            {
                properties.Remove(PromoReturnTrueKey);
                return true;
            }
            properties[PromoReturnTrueKey] = true;
            return false;
        }
    }
}
