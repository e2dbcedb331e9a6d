// Stand-in for Plugin.InAppBilling: the store. It answers unpaid: it has no products, no purchases,
// and a purchase does not go through. Only a test's own call to ReportBought (undone by Forget) makes it report a
// subscription as bought; no start, setting or environment variable can.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, Subscription }
    public enum PurchaseState { Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, PaymentPending, Pending, Unknown }
    public enum PurchaseError { GeneralError, UserCancelled, AlreadyOwned, ItemUnavailable }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string CurrencyCode { get; set; }
        public long MicrosPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public PurchaseState State { get; set; }
        public string PurchaseToken { get; set; }
        public DateTime TransactionDateUtc { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString())
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType);
        Task<bool> AcknowledgePurchaseAsync(string purchaseToken);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    }

    public class UnpaidStore : IInAppBilling
    {
        private readonly List<InAppBillingPurchase> bought = new List<InAppBillingPurchase>();

        /// <summary>For tests only: the store reports this product as bought from now on.</summary>
        public void ReportBought(string productId)
        {
            bought.Add(new InAppBillingPurchase { ProductId = productId, State = PurchaseState.Purchased, PurchaseToken = Guid.NewGuid().ToString(), TransactionDateUtc = DateTime.UtcNow });
        }

        /// <summary>For tests only: the store forgets what ReportBought said.</summary>
        public void Forget() => bought.Clear();

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(Enumerable.Empty<InAppBillingProduct>());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            if (bought.Any(p => p.ProductId == productId))
            {
                throw new InAppBillingPurchaseException(PurchaseError.AlreadyOwned);
            }
            // Unlike the real plugin, no store flow runs: the result has state Failed and no
            // purchase token, and it is not recorded, so GetPurchasesAsync still leaves it out.
            return Task.FromResult(new InAppBillingPurchase { ProductId = productId, State = PurchaseState.Failed, TransactionDateUtc = DateTime.UtcNow });
        }

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken) => Task.FromResult(true);

        /// <summary>
        /// The item type is ignored: products given to ReportBought come back for both kinds,
        /// whereas a real store lists subscriptions and one-time purchases apart.
        /// </summary>
        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult<IEnumerable<InAppBillingPurchase>>(bought.ToList());
    }

    public static class CrossInAppBilling
    {
        public static UnpaidStore Current { get; } = new UnpaidStore();
    }
}
