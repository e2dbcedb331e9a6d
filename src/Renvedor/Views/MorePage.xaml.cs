/*
 * Shows a premium banner whose visibility follows the subscription state, and routes menu taps to
 * other pages. The banner is checked again each time the page appears, and it is also updated
 * whenever a subscription-changed event fires. Appearance also passes the user id to an analytics
 * service when one is registered.
 */
using System;
using Renvedor.Eventing;
using Renvedor.InAppPurchase;
using Renvedor.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    public partial class MorePage : ContentPage
    {
        private InAppPurchaseService _inAppPurchaseService;

        public MorePage()
        {
            InitializeComponent();

            _inAppPurchaseService = new InAppPurchaseService();

            // Lets subscription changes raised between appearances update the banner without
            // waiting for the next OnAppearing check.
            SubscriptionEvents.SubscriptionChanged += SubscriptionEvents_SubscriptionChanged;
        }

        private void SubscriptionEvents_SubscriptionChanged(SubscriptionChangedEventArgs e)
        {
            this.PremiumBanner.IsVisible = e.IsSubscribed;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            var hasSubscictionTask = _inAppPurchaseService.HasPremiumSubscription(true);

            var response = await hasSubscictionTask;
            // Any outcome other than Successful hides the banner.
            var hasPremium = response.Result == PurchaseResultOutcome.Successful;
            PremiumBanner.IsVisible = hasPremium;

            var analyticsService = DependencyService.Get<Renvedor.Core.Analytics.IAnalyticsService>();
            // DependencyService.Get returns null when no implementation is registered, and then
            // the user id step is skipped.
            if (analyticsService != null)
            {
                var userId = await UserIdAccessor.UserId();
                analyticsService.SetUserId(userId);
            }
        }

        protected async void Tap_ArticleOfTheDay(object sender, EventArgs e)
        {
            await NavigationUtility.NavigateToArticleOfTheDay();
        }

        protected async void Tap_Settings(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("SettingsPage");
        }

        protected async void Tap_Premium(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("PremiumPage");
        }

        protected async void Tap_Terms(object sender, EventArgs e)
        {
            // Terms, Privacy and Faqs share the ExternalContentPage route and differ only in the
            // ContentType query value.
            await Shell.Current.GoToAsync("ExternalContentPage?ContentType=Terms");
        }

        protected async void Tap_Privacy(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("ExternalContentPage?ContentType=Privacy");
        }

        protected async void Tap_Faqs(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("ExternalContentPage?ContentType=Faqs");
        }
    }
}
