/*
 * Keeps string values in the Xamarin.Forms application properties dictionary behind
 * ICacheProvider. Set and Remove save the dictionary to storage unless forcePersist is false.
 */
using System.Threading.Tasks;
using Renvedor.Core;
using Xamarin.Forms;

namespace Renvedor.Utilities
{
    public class ApplicationPropertiesCacheProvider : ICacheProvider
    {
        public string Get(string key)
        {
            // A missing key returns null instead of throwing, and a stored value that is not a
            // string makes the cast fail.
            if (!Application.Current.Properties.ContainsKey(key))
            {
                return null;
            }
            return (string)Application.Current.Properties[key];
        }

        public async Task Remove(string key, bool forcePersist = true)
        {
            Application.Current.Properties.Remove(key);

            // With forcePersist false, the change stays in memory until some later
            // SavePropertiesAsync.
            if (forcePersist)
            {
                await Application.Current.SavePropertiesAsync();
            }
        }

        public async Task Set(string key, string value, bool forcePersist = true)
        {
            Application.Current.Properties[key] = value;
            if (forcePersist)
            {
                await Application.Current.SavePropertiesAsync();
            }
        }
    }
}
