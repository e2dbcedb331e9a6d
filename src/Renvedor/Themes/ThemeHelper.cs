/*
 * Chooses and installs the app's merged resource dictionaries: a dark or default colour set, plus
 * a phone or wide-device layout set. The dark choice is kept as a flag in the application property
 * store. Update records a choice and then reapplies it. Apply can also run on its own, and it
 * takes the operating system's theme when no choice is stored.
 */
using Renvedor.Eventing;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Renvedor.Themes
{
    public static class ThemeHelper
    {
        private const string propertyKey = "DarkTheme";

        public static void Update(bool darkThemeEnabled)
        {
            Application.Current.Properties[propertyKey] = darkThemeEnabled;
            Apply();
        }

        public static void Apply()
        {
            if (!Application.Current.Properties.ContainsKey(propertyKey))
            {
                // With no stored choice, it follows the system, so a device in dark mode stores
                // true here.
                Application.Current.Properties[propertyKey] = Application.Current.RequestedTheme == OSAppTheme.Dark;
            }

            ICollection<ResourceDictionary> mergedDictionaries = Application.Current.Resources.MergedDictionaries ?? new List<ResourceDictionary>();
            if (mergedDictionaries != null)
            {
                // Clearing first means repeated calls replace the two theme dictionaries instead
                // of stacking them.
                mergedDictionaries.Clear();
            }

            bool darkTheme = IsDarkThemeEnabled();
            if (darkTheme)
            {
                mergedDictionaries.Add(new DarkTheme());
            }
            else
            {
                mergedDictionaries.Add(new DefaultTheme());
            }

            if (Xamarin.Essentials.DeviceInfo.Idiom == Xamarin.Essentials.DeviceIdiom.Phone)
            {
                mergedDictionaries.Add(new NarrowDeviceTheme());
            }
            else
            {
                mergedDictionaries.Add(new WideDeviceTheme());
            }

            // Listeners get the flag only after the new dictionaries are in place.
            ThemeEvents.OnThemeChanged(darkTheme);
        }

        public static bool IsDarkThemeEnabled()
        {
            return Application.Current.Properties.ContainsKey(propertyKey) &&
                (bool)Application.Current.Properties[propertyKey];
        }

        public static void Apply(Entry entry)
        {
            if (Application.Current.Resources.Count == 0)
            {
                return;
            }
            string platform = Device.RuntimePlatform;
            // Resource keys carry the platform name, so on Android this reads EntryText_Android.
            entry.TextColor = (Color)Application.Current.Resources[$"EntryText_{platform}"];
            entry.BackgroundColor = (Color)Application.Current.Resources[$"EntryBackground_{platform}"];
            entry.PlaceholderColor = (Color)Application.Current.Resources[$"EntryPlaceholder_{platform}"];
        }
    }
}
