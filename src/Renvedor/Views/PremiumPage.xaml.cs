/*
 * Shows whether the user has a premium subscription and lets them buy or restore one through an
 * in-app purchase service. Results are written into a view model bound to the page. Each time the
 * page appears, it checks the subscription, fills the intro text and sets the subscribed state. It
 * also reveals the store's subscription-management control for the current platform. IsBusy is
 * raised around the appearing check and the purchase so bound controls can reflect the wait.
 */
using Renvedor.InAppPurchase;
using Renvedor.ViewModels;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Views
{
    public partial class PremiumPage : ContentPage
    {
        private readonly InAppPurchaseService _inAppPurchaseService;
        private readonly PremiumPageViewModel _viewModel;

        public PremiumPage()
        {
            InitializeComponent();
            // The same instance serves as binding source and as the field the handlers update, so
            // SetSubscribed and IsBusy changes reach the bindings.
            BindingContext = _viewModel = new PremiumPageViewModel();
            _inAppPurchaseService = new InAppPurchaseService();
        }

        protected override async void OnAppearing()
        {
            // Cleared first so text from an earlier appearance is not shown while the check runs.
            IntroText.Text = string.Empty;
            _viewModel.IsBusy = true;
            base.OnAppearing();
            var hasPremiumResponse = await _inAppPurchaseService.HasPremiumSubscription(true);
            // Any outcome other than these three leaves the intro text empty and the subscribed
            // state unchanged.
            if (hasPremiumResponse.Result == PurchaseResultOutcome.Error)
            {
                IntroText.Text = "Unable to get subscription details at this time. Check your internet connection and try again later.";
                _viewModel.SetSubscribed(false);
            }
            else if (hasPremiumResponse.Result == PurchaseResultOutcome.Successful)
            {
                _viewModel.SetSubscribed(true);
            }
            else if (hasPremiumResponse.Result == PurchaseResultOutcome.Unsuccessful)
            {
                // The price is fetched only when the user is not subscribed, since it is needed
                // only for the upgrade offer.
                string monthlyPrice = await _inAppPurchaseService.GetPremiumSubscriptionMonthlyDisplayPrice();
                IntroText.Text = $"Upgrade to Premium with a monthly subscription of just {monthlyPrice} to remove promotional content and add unlimited saved articles that can be viewed without an internet connection.";
                _viewModel.SetSubscribed(false);
            }

            // On other platforms neither management control is made visible.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                ManageApple.IsVisible = true;
            }
            else if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                ManageGoogle.IsVisible = true;
            }
            _viewModel.IsBusy = false;
        }

        private async void Subscribe_Clicked(object sender, EventArgs e)
        {
            _viewModel.IsBusy = true;
            var purchaseResult = await _inAppPurchaseService.SubscribeToPremium();
            if (purchaseResult.Result != PurchaseResultOutcome.Successful)
            {
                // A user cancellation ends silently; other failures show the service's message.
                if (purchaseResult.UserCancelled == false)
                {
                    await DisplayAlert("Error", purchaseResult.Message, "OK");
                }
            }
            else
            {
                _viewModel.SetSubscribed(true);
            }
            _viewModel.IsBusy = false;
        }

        private async void Restore_Clicked(object sender, EventArgs e)
        {
            var purchaseResult = await _inAppPurchaseService.HasPremiumSubscription(false);
            if (purchaseResult.Result == PurchaseResultOutcome.Error)
            {
                // Falls back to a generic message when the service supplies none; any outcome
                // other than Error or Unsuccessful is treated as subscribed.
                string message = purchaseResult.Message ?? "An error occurred when checking your subscription. Try again later.";
                await DisplayAlert("Error", message, "OK");
            }
            else if (purchaseResult.Result == PurchaseResultOutcome.Unsuccessful)
            {
                await DisplayAlert("Not Subscribed", "No active subscription was found.", "OK");
            }
            else
            {
                _viewModel.SetSubscribed(true);
            }
        }
    }
}
