/*
 * Declares two contracts: one reads a named asset asynchronously as text, the other returns a
 * string.
 */
using System.Threading.Tasks;

namespace Renvedor.Services
{
    public interface IAssetAcquirer
    {
        Task<string> ReadAsset(string filename);
    }

    public interface IBaseUrlAccessor
    {
        string Get();
    }
}
