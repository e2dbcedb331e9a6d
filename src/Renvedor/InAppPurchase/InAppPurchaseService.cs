/*
 * Wraps the platform billing plugin for the single monthly premium subscription. Every store call
 * goes through ExecuteBillingOperation, which turns away virtual devices, connects, runs the
 * operation, and disconnects after any connection attempt, turning exceptions into PurchaseResult
 * errors. HasPremiumSubscription answers from a state cached in Application.Current.Properties
 * while it is under 28 days old. Otherwise it queries the store, caches the answer and raises
 * SubscriptionEvents. A completed purchase, or one that fails because it is already owned, marks
 * the user subscribed the same way.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Renvedor.Eventing;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.InAppBilling;
using Renvedor.Core.Analytics;

namespace Renvedor.InAppPurchase
{
    public class InAppPurchaseService
    {
        public async Task<string> GetPremiumSubscriptionMonthlyDisplayPrice()
        {
            // The formatted price travels in PurchaseResult.Message so the shared wrapper can be
            // reused. Any outcome other than Successful becomes "???".
            var result = await ExecuteBillingOperation("GetSubscriptionPrice", async (billing) =>
            {
                var productId = GetProductId();
                var product = (await billing.GetProductInfoAsync(ItemType.Subscription, productId)).FirstOrDefault();
                if (product == null)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Error,
                        Message = "Unable to find subscription details."
                    };
                }

                var symbol = GetCurrencySymbol(product.CurrencyCode);
                // Store prices are in micros: 4990000 micros becomes 4.99, shown as "£4.99" for
                // GBP. The number is formatted with the current culture.
                var price = Math.Round((decimal)product.MicrosPrice / (decimal)1000000, 2);
                return new PurchaseResult
                {
                    Result = PurchaseResultOutcome.Successful,
                    Message = $"{symbol}{price}"
                };
            });

            if (result.Result != PurchaseResultOutcome.Successful)
            {
                return "???";
            }

            return result.Message;
        }

        public async Task<PurchaseResult> SubscribeToPremium()
        {
            return await ExecuteBillingOperation("Subscribe", async (billing) =>
            {
                InAppBillingPurchase purchase = null;
                try
                {
                    purchase = await billing.PurchaseAsync(GetProductId(), ItemType.Subscription);
                }
                catch (InAppBillingPurchaseException ex) when (ex.PurchaseError == PurchaseError.AlreadyOwned)
                {
                    // A store reply that the subscription is already owned is treated as a success
                    // and cached.
                    return await MarkAsSubscribed();
                }
                // A null purchase is reported as Unsuccessful rather than Error.
                if (purchase == null)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Unsuccessful,
                        Message = "Unable to purchase at this time. Try again later."
                    };
                }

                if (purchase.State == PurchaseState.Failed)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Unsuccessful,
                        Message = "Purchase failed. Check your account settings and try again later."
                    };
                }

                if (purchase.State == PurchaseState.Canceled)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Unsuccessful,
                        Message = "Purchase was cancelled. Check your account settings and try again later."
                    };
                }

                // Purchases that are still pending are not recorded, so the cached state stays as
                // it was until a later store check.
                if (purchase.State == PurchaseState.Purchasing || purchase.State == PurchaseState.PaymentPending || purchase.State == PurchaseState.Pending || purchase.State == PurchaseState.Deferred)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Unsuccessful,
                        Message = "Purchase is in progress. Features will be available when completed."
                    };
                }

                if (purchase.State == PurchaseState.Unknown)
                {
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Unsuccessful,
                        Message = "Purchase state is unknown. Check your account and try to restore the product or subscribe later."
                    };
                }

                // Only on Android is the purchase acknowledged through the plugin before it is
                // marked as subscribed.
                if (Device.RuntimePlatform == Device.Android)
                {
                    await billing.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                }

                // successful, don't need to check again for a while
                return await MarkAsSubscribed();
            });
        }
        
        /// <summary>
        /// Passing false for useCache forces a store query. With true, a valid cached state answers
        /// without contacting the store and without setting a Message.
        /// </summary>
        public async Task<PurchaseResult> HasPremiumSubscription(bool useCache = true)
        {
            if (useCache)
            {
                var cachedSubscribeState = SubscribeState.Get();
                if (cachedSubscribeState != null)
                {
                    return new PurchaseResult
                    {
                        Result = cachedSubscribeState.IsSubscribed ? PurchaseResultOutcome.Successful : PurchaseResultOutcome.Unsuccessful
                    };
                }
            }

            var result = await ExecuteBillingOperation("CheckSubscription", async (billing) =>
            {
                var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
                var productId = GetProductId();
                // Only purchases of this product count. A null list from the plugin stays null
                // through the ?. calls and ends as Unsuccessful.
                purchases = purchases?.Where(p => p.ProductId == productId);

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // On iOS only transactions from the last 40 days count. One dated 41 days ago
                    // is ignored, so that user reads as not subscribed.
                    var fortyDaysAgo = DateTime.UtcNow.AddDays(-40);
                    purchases = purchases?.Where(p => p.TransactionDateUtc > fortyDaysAgo);
                }

                // The newest transaction decides: Purchased or Restored means subscribed, and any
                // other state means not.
                var purchase = purchases?.OrderByDescending(p => p.TransactionDateUtc).FirstOrDefault();

                if (purchase != null)
                {
                    if (purchase.State == PurchaseState.Purchased || purchase.State == PurchaseState.Restored)
                    {
                        return new PurchaseResult
                        {
                            Result = PurchaseResultOutcome.Successful
                        };
                    }
                }

                return new PurchaseResult
                {
                    Result = PurchaseResultOutcome.Unsuccessful
                };
            }, true);

            // An Error is returned without caching or raising events, so the cache is not updated.
            if (result.Result == PurchaseResultOutcome.Error)
            {
                return result;
            }

            var isSubscribed = result.Result == PurchaseResultOutcome.Successful;
            // Both outcomes are cached and announced. Properties are then saved, so the cache
            // outlives an app restart.
            SubscribeState.Set(isSubscribed);
            SubscriptionEvents.OnSubscriptionChanged(isSubscribed);
            await Xamarin.Forms.Application.Current.SavePropertiesAsync();

            return result;
        }

        private async Task<PurchaseResult> ExecuteBillingOperation(string operationDescriptor, Func<IInAppBilling, Task<PurchaseResult>> operation, bool ignoreNoConnection = false)
        {
            // Emulators never reach the store; they get Error, which PromoContentProvider treats
            // as no promo.
            if (DeviceInfo.DeviceType == DeviceType.Virtual)
            {
                return new PurchaseResult
                {
                    Result = PurchaseResultOutcome.Error,
                    Message = "Virtual device"
                };
            }

            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    // With ignoreNoConnection set, Message stays null, so callers get no text to
                    // show.
                    var message = ignoreNoConnection ? null : "Not connected. Check your connection and try again.";
                    return new PurchaseResult
                    {
                        Result = PurchaseResultOutcome.Error,
                        Message = message
                    };
                }

                return await operation.Invoke(billing);
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Store purchase errors are not logged. UserCancelled lets callers tell a user's
                // cancellation apart from other errors. An AlreadyOwned error from PurchaseAsync
                // is handled inside SubscribeToPremium before it gets here.
                return new PurchaseResult
                {
                    Result = PurchaseResultOutcome.Error,
                    UserCancelled = purchaseEx.PurchaseError == PurchaseError.UserCancelled,
                    Message = $"{purchaseEx.PurchaseError} : {purchaseEx.Message}"
                };
            }
            catch (Exception ex)
            {
                var diagnosticService = DependencyService.Get<IDiagnosticService>();
                var message = ex.Message;
                // Timeouts get a message meant for the user and are not logged. Other exceptions
                // are logged with the operation name.
                if (ex is TaskCanceledException)
                {
                    message = "Timeout communicating with the store. Check your internet connection and try again.";
                }
                else
                {
                    diagnosticService.TrackError(ex, new()
                    {
                        { "Message", "Billing operation failed" },
                        { "operationDescriptor", operationDescriptor },
                    });
                }

                return new PurchaseResult
                {
                    Result = PurchaseResultOutcome.Error,
                    Message = $"Error: {message}"
                };
            }
            finally
            {
                // Runs after success, failure and the not-connected return alike.
                await billing.DisconnectAsync();
            }
        }

        private string GetProductId()
        {
            // The two product ids differ only in letter case. The iOS one is chosen on iOS and the
            // other on every other platform.
            var android = "full_access_monthly_auto_renewal";
            var ios = "Full_Access_Monthly_Auto_Renewal";
            return DeviceInfo.Platform == DevicePlatform.iOS ? ios : android;
        }

        private string GetCurrencySymbol(string currencyCode)
        {
            if (currencyCode == "GBP")
            {
                return "£";
            }
            if (currencyCode == "USD")
            {
                return "$";
            }
            if (currencyCode == "EUR")
            {
                return "€";
            }
            // Unknown codes are shown as the code plus a space, for example "AUD 4.99".
            return currencyCode + " ";
        }

        /// <summary>
        /// Caches subscribed and saves Properties before raising the event, so handlers run after
        /// the state has been stored.
        /// </summary>
        internal static async Task<PurchaseResult> MarkAsSubscribed()
        {
            SubscribeState.Set(true);
            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            SubscriptionEvents.OnSubscriptionChanged(true);

            return new PurchaseResult
            {
                Result = PurchaseResultOutcome.Successful
            };
        }

        /// <summary>
        /// The cached subscription answer, stored as JSON text in the Application properties
        /// together with the time it was written.
        /// </summary>
        private class SubscribeState
        {
            private const string _stateKey = "SubscribeState";

            public bool IsSubscribed { get; set; }
            public DateTime? LastChecked { get; set; }

            private bool IsValid()
            {
                // Valid for 28 days: a state checked 27 days ago is used, and one checked 29 days
                // ago is not.
                return LastChecked.HasValue && LastChecked.Value > DateTime.UtcNow.AddDays(-28);
            }

            public static SubscribeState Get()
            {
                var properties = Application.Current.Properties;
                if (!properties.ContainsKey(_stateKey))
                {
                    return null;
                }

                try
                {
                    var state = JsonSerializer.Deserialize<SubscribeState>((string)properties[_stateKey]);
                    // An expired state is thrown into the same catch as a parse failure, so both
                    // remove the key and return null, which forces a store check.
                    if (state != null && !state.IsValid())
                    {
                        throw new Exception("Invalid state.");
                    }
                    return state;
                }
                catch
                {
                    properties.Remove(_stateKey);
                }
                return null;
            }

            public static void Set(bool isSubscribed)
            {
                var state = new SubscribeState
                {
                    IsSubscribed = isSubscribed,
                    LastChecked = DateTime.UtcNow
                };
                // Stored as a string because Get reads it back with a string cast.
                Application.Current.Properties[_stateKey] = JsonSerializer.Serialize(state);
            }
        }
    }
}
