/*
 * Returns the metadata of the file that an upload stored.
 */
namespace OnlineStorage.Requests;

public class UploadFileResponse
{
    public FileMetadata FileMetadata { get; init; }
}
