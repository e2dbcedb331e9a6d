/*
 * Static publish point for subscription state: OnSubscriptionChanged wraps the flag in
 * SubscriptionChangedEventArgs and raises SubscriptionChanged synchronously. InAppPurchaseService
 * calls it after each completed store check and after marking a purchase.
 */
using System;

namespace Renvedor.Eventing
{
    public static class SubscriptionEvents
    {
        public delegate void SubscriptionChangedEventHandler(SubscriptionChangedEventArgs e);

        public static event SubscriptionChangedEventHandler SubscriptionChanged;

        public static void OnSubscriptionChanged(bool isSubscribed)
        {
            SubscriptionChanged?.Invoke(new SubscriptionChangedEventArgs(isSubscribed));
        }
    }

    public class SubscriptionChangedEventArgs : EventArgs
    {
        public SubscriptionChangedEventArgs(bool isSubscribed)
        {
            this.IsSubscribed = isSubscribed;
        }

        public bool IsSubscribed { get; set; }
    }
}
