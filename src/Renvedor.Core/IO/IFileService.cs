/*
 * File operations by name: read, read legacy, delete, write and append string contents.
 */
namespace Renvedor.Core
{
    public interface IFileService
    {
        string ReadFile(string fileName);
        string ReadLegacyFile(string fileName);
        void DeleteFile(string fileName);
        void WriteFile(string fileName, string contents);
        void AppendToFile(string fileName, string contents);
    }
}
