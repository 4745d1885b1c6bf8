/*
 * Returns the metadata of the file that a link request created.
 */
namespace OnlineStorage.Requests;

public class CreateFileLinkResponse
{
    public FileMetadata FileMetadata { get; init; }
}
