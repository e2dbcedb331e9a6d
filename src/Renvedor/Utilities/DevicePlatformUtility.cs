/*
 * Maps the Xamarin.Essentials platform onto the app's own DevicePlatform enum: iOS maps to iOS and
 * every other platform maps to Android.
 */
using Renvedor.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using DevicePlatform = Renvedor.Core.DevicePlatform;

namespace Renvedor.Utilities
{
    public static class DevicePlatformUtility
    {
        public static DevicePlatform GetPlatform()
        {
            return DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS ? DevicePlatform.iOS : DevicePlatform.Android;
        }
    }
}
