/*
 * Three values; None comes first, so it is the enum's default.
 */
namespace Renvedor.Features
{
    public enum PromoType
    {
        None,
        Html,
        SubscribePrompt
    }
}
