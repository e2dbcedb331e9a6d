/*
 * Outcome of a billing operation, with a message for the user and a flag for whether the user
 * cancelled.
 */
namespace Renvedor.InAppPurchase
{
    public class PurchaseResult
    {
        public PurchaseResultOutcome Result { get; set; }
        // if unsuccessful or error
        public bool UserCancelled { get; set; }
        public string Message { get; set; }
    }
}
