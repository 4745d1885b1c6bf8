/*
 * Names an upload ticket to delete, by file id and application name.
 */
namespace OnlineStorage.Store;

internal class DeleteUploadTicketQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; } = string.Empty;
}
