/*
 * Lists the two mobile platforms the app distinguishes: iOS and Android.
 */
namespace Renvedor.Core
{
    public enum DevicePlatform
    {
        iOS,
        Android,
    }
}
