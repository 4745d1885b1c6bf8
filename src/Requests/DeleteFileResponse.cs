/*
 * Empty reply to a DeleteFileRequest; it carries no data.
 */
namespace OnlineStorage.Requests;

public class DeleteFileResponse
{
}
