/*
 * Keeps one persistent user id string in the application property store. Reading it creates a
 * random GUID if none exists, and a supplied id is accepted only while none is stored.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Renvedor.Utilities
{
    public static class UserIdAccessor
    {
        private const string key = "UserId";

        public static async Task<string> UserId()
        {
            if (!Application.Current.Properties.ContainsKey(key))
            {
                await Set(Guid.NewGuid());
            }
            // Returns null if the stored value is not a string.
            return Application.Current.Properties[key] as string;
        }

        public static async Task SetUserId(Guid guid)
        {
            if (Application.Current.Properties.ContainsKey(key))
            {
                // The user already has an id, so keep it.
                return;
            }
            await Set(guid);
        }

        private static async Task Set(Guid guid)
        {
            Application.Current.Properties[key] = guid.ToString();
            // Saved at once so the id survives an app restart.
            await Application.Current.SavePropertiesAsync();
        }
    }
}
