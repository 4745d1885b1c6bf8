/*
 * Builds a storage path from the file id, name, partition and optional application.
 */
namespace OnlineStorage;

interface IPathService
{
    string BuildFilePath(Guid fileId, string fileName, string partition, string? application);
}
