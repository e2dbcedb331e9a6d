/*
 * Sets up the app's Shell. It registers routes for pages opened outside the tab bar and creates
 * the purchase and analytics services. On Android it keeps a stack of visited top-level tabs, so
 * the hardware back button steps back through tabs before leaving the app. Each subscription
 * change is recorded as an analytics user property.
 */
using Renvedor.Core.Analytics;
using Renvedor.Eventing;
using Renvedor.InAppPurchase;
using Renvedor.Views;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Renvedor
{
    public partial class AppShell : Shell
    {
        private readonly InAppPurchaseService inAppPurchaseService;
        private readonly IAnalyticsService analyticsService;

        /// <summary>
        /// Holds tab indexes in visit order, pushed only on Android, with the current tab on top.
        /// </summary>
        private readonly Stack<int> tabStack = new Stack<int>();
        /// <summary>
        /// Maps each tab's Shell location string to its index in the current item's Items.
        /// </summary>
        private readonly Dictionary<string, int> tabPaths = new Dictionary<string, int>
        {
            { "//Search", 0 },
            { "//Saved", 1 },
            { "//History", 2 },
            { "//More", 3 }
        };

        public AppShell()
        {
            InitializeComponent();

            Routing.RegisterRoute("PremiumPage", typeof(PremiumPage));
            Routing.RegisterRoute("ArticlePage", typeof(ArticlePage));
            Routing.RegisterRoute("SavedArticlesPage", typeof(SavedArticlesPage));
            Routing.RegisterRoute("NavigationList", typeof(NavigationList));
            Routing.RegisterRoute("SettingsPage", typeof(SettingsPage));
            Routing.RegisterRoute("ExternalContentPage", typeof(ExternalContentPage));

#pragma warning disable CA1416 // Validate platform compatibility
            inAppPurchaseService = new InAppPurchaseService();
#pragma warning restore CA1416 // Validate platform compatibility
            // The calls that use this go through ?., so a null lookup result is tolerated.
            analyticsService = DependencyService.Get<IAnalyticsService>();

            SubscriptionEvents.SubscriptionChanged += SubscriptionEvents_SubscriptionChanged;
        }

        protected override void OnNavigated(ShellNavigatedEventArgs args)
        {
            // Track tabs for Android back button
            if (Device.RuntimePlatform == Device.Android && tabPaths.ContainsKey(args.Current.Location.OriginalString))
                tabStack.Push(tabPaths[args.Current.Location.OriginalString]);

            base.OnNavigated(args);
        }

        protected override bool OnBackButtonPressed()
        {
            // Intercept back button to switch tabs when there's only one page on the navigation stack
            if (Device.RuntimePlatform == Device.Android && Navigation.NavigationStack.Count == 1 && tabStack.Any())
            {
                // Discards the current tab, so the next pop gives the tab to go back to. Example:
                // visits to Search, Saved and History give [0,1,2]; back removes 2 and selects tab
                // 1, leaving [0].
                tabStack.Pop();
                if (tabStack.Any())
                {
                    CurrentItem.CurrentItem = CurrentItem.Items[tabStack.Pop()];
                    return true;
                }
            }

            // Reached when the stack held only the current tab (now emptied) or deeper pages are
            // open.
            return base.OnBackButtonPressed();
        }

        private void SubscriptionEvents_SubscriptionChanged(SubscriptionChangedEventArgs e)
        {
            HandleSubscriptionChanged(e.IsSubscribed);
        }

        void HandleSubscriptionChanged(bool isSubscribed)
        {
            if (isSubscribed)
                analyticsService?.SetUserProperty("premiumFeaturesEnabled", "true");
            else
                analyticsService?.SetUserProperty("premiumFeaturesEnabled", "false");
        }

    }
}
