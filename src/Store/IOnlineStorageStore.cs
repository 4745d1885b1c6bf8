/*
 * Persistence contract for file records, deleted-file records and upload tickets. Each read or
 * change takes a query object or entity plus a cancellation token. Lookups that may find nothing
 * return nullable entities, while listings return lists.
 */
namespace OnlineStorage.Store;

interface IOnlineStorageStore
{
    Task UpdateSchema(CancellationToken cancellationToken);
    /// <summary>
    /// Takes the file's actual storage path beside the entity, so the entity alone does not supply
    /// it here.
    /// </summary>
    Task InsertFile(FileEntity file, string actualFilePath, CancellationToken cancellationToken);
    Task UpdateFile(FileEntity file, CancellationToken cancellationToken);
    Task<FileEntity?> LoadFile(LoadFileQuery query, CancellationToken cancellationToken);
    Task InsertUploadTicket(UploadTicketEntity uploadTicket, CancellationToken cancellationToken);
    Task<UploadTicketEntity?> GetUploadTicket(GetUploadTicketQuery query, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the ticket as a nullable entity, so a single call can both remove a ticket and hand
    /// it back.
    /// </summary>
    Task<UploadTicketEntity?> DeleteUploadTicket(DeleteUploadTicketQuery query, CancellationToken cancellationToken);
    Task DeleteFile(DeleteFileQuery query, CancellationToken cancellationToken);
    /// <summary>
    /// Returns every matching entity as a list instead of a single record.
    /// </summary>
    Task<List<FileEntity>> FindDuplicates(FindDuplicatesQuery query, CancellationToken cancellationToken);
    Task<FileEntity?> LoadActiveFile(LoadActiveFileQuery query, CancellationToken cancellationToken);
    Task<DeletedFileEntity?> LoadDeletedFile(LoadDeletedFileQuery query, CancellationToken cancellationToken);
    Task<List<FileEntity>> GetFiles(GetFilesQuery query, CancellationToken cancellationToken);
    Task<List<DeletedFileEntity>> GetDeletedFiles(GetDeletedFilesQuery query, CancellationToken cancellationToken);
    /// <summary>
    /// RestoreDeletedFile answers with a bool, while PurgeDeletedFile returns its own result type.
    /// </summary>
    Task<bool> RestoreDeletedFile(RestoreDeletedFileQuery query, CancellationToken cancellationToken);
    Task<PurgeDeletedFileResult> PurgeDeletedFile(PurgeDeletedFileQuery query, CancellationToken cancellationToken);
    Task DeleteActiveFileMetadata(DeleteActiveFileMetadataQuery query, CancellationToken cancellationToken);
}
