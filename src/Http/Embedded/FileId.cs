/*
 * Request-body model for the delete endpoint, carrying only the file's Guid.
 */
namespace OnlineStorage.Http.Embedded;

internal class FileId
{
   public Guid Id { get; set; }
}
