using System.Threading.Tasks;

namespace Renvedor.Core
{
    /// <summary>
    /// Get is synchronous while Set and Remove return tasks; forcePersist defaults to true, so
    /// omitting it requests persistence on every change.
    /// </summary>
    public interface ICacheProvider
    {
        /// <summary>
        /// Gets string data from the cache
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <returns>Value if exists, null if not exists</returns>
        string Get(string key);

        /// <summary>
        /// Sets string data to the cache
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <param name="value">value</param>
        Task Set(string key, string value, bool forcePersist = true);

        /// <summary>
        /// Remove an item from cache
        /// </summary>
        /// <param name="key">Cache key</param>
        Task Remove(string key, bool forcePersist = true);
    }
}
