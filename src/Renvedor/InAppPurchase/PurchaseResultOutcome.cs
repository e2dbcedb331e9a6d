namespace Renvedor.InAppPurchase
{
    /// <summary>
    /// Indicates whether the purchase was successful or not.
    /// </summary>
    public enum PurchaseResultOutcome
    {
        /// <summary>
        /// The purchase was (apparently) successful.
        /// </summary>
        Successful = 0,

        /// <summary>
        /// The purchase was (apparently) unsuccessful.
        /// </summary>
        Unsuccessful = 1,

        /// <summary>
        /// An error occurred during processing.
        /// </summary>
        Error = 2,
    }
}
