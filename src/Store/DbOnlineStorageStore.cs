/*
 * Keeps the storage's metadata in three tables (active files, the recycle bin and upload tickets)
 * and runs every store operation as parameterized SQL through Dapper. Each public method opens its
 * own connection from CreateConnection and disposes it before returning, so calls share nothing
 * but the connection string. Operations that need two statements go through InTransaction, so both
 * statements commit together or neither does; this covers moving a row between the active and
 * deleted tables and reading then removing a ticket. The other methods assume that the tables
 * SchemaSql creates already exist.
 */
using System.Data.Common;
using Dapper;

namespace OnlineStorage.Store;

/// <summary>
/// The store's logic in portable SQL with parameters; a provider gives only the connection it opens
/// and the schema it creates.
/// </summary>
internal abstract class DbOnlineStorageStore : IOnlineStorageStore
{
    /// <summary>
    /// Used on both sides of the INSERT ... SELECT statements that move rows, so a column added
    /// here is copied only if both file tables have it.
    /// </summary>
    private const string FileColumns = "Id, Name, FilePath, MimeType, SHA256, Length, ApplicationName, Creator, CreationTime";
    /// <summary>
    /// Appends the two recycle-bin columns; DeleteFile supplies their values after the FileColumns
    /// values, in this same order.
    /// </summary>
    private const string DeletedFileColumns = FileColumns + ", Deleter, DeletionTime";
    /// <summary>
    /// Listed in the same order as the VALUES of the INSERT in InsertUploadTicket.
    /// </summary>
    private const string TicketColumns = "FileId, FileName, FilePath, MimeType, AllowAppend, ApplicationName, Creator, CreationTime";

    protected DbOnlineStorageStore(string connectionString)
    {
        ConnectionString = connectionString;
    }

    /// <summary>
    /// Provider classes read it when they build a connection in CreateConnection.
    /// </summary>
    protected string ConnectionString { get; }

    /// <summary>
    /// Must return a new connection on each call, because every caller disposes the one it gets
    /// with await using.
    /// </summary>
    protected abstract DbConnection CreateConnection();

    /// <summary>
    /// Creates the tables that are missing, so that running it again is harmless.
    /// </summary>
    protected abstract string SchemaSql { get; }

    public async Task UpdateSchema(CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Dapper opens the closed connection for this command and closes it again afterwards;
        // SchemaSql may hold several statements, and they are sent as one batch.
        await connection.ExecuteAsync(Command(SchemaSql, null, null, cancellationToken));
    }

    public async Task InsertFile(FileEntity file, string actualFilePath, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // The row's FilePath comes from actualFilePath, not from file.FilePath; every other column
        // is copied from the entity.
        await connection.ExecuteAsync(Command(
            $"INSERT INTO OnlineStorageFiles ({FileColumns}) VALUES (@Id, @Name, @FilePath, @MimeType, @SHA256, @Length, @ApplicationName, @Creator, @CreationTime)",
            new
            {
                file.Id, file.Name, FilePath = actualFilePath, file.MimeType, file.SHA256, file.Length,
                file.ApplicationName, file.Creator, file.CreationTime
            },
            null, cancellationToken));
    }

    public async Task UpdateFile(FileEntity file, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Only Length and SHA256 change; the name, path and application keep the values that
        // InsertFile wrote.
        await connection.ExecuteAsync(Command(
            "UPDATE OnlineStorageFiles SET Length = @Length, SHA256 = @SHA256 WHERE Id = @Id",
            new { file.Id, file.Length, file.SHA256 }, null, cancellationToken));
    }

    public async Task<FileEntity?> LoadFile(LoadFileQuery query, CancellationToken cancellationToken)
    {
        // The static routes pass no application, so a null one matches any.
        await using var connection = CreateConnection();
        // QueryFirstOrDefault gives null when no row matches, for example an unknown id or a file
        // that is now only in the recycle bin.
        return await connection.QueryFirstOrDefaultAsync<FileEntity>(Command(
            $"SELECT {FileColumns} FROM OnlineStorageFiles WHERE Id = @FileId AND (@RequestedApplication IS NULL OR ApplicationName = @RequestedApplication)",
            new { query.FileId, query.RequestedApplication }, null, cancellationToken));
    }

    public async Task InsertUploadTicket(UploadTicketEntity uploadTicket, CancellationToken cancellationToken)
    {
        // A new ticket for the same file replaces the old one; the file takes its creation time from it.
        await InTransaction(async (connection, transaction) =>
        {
            // Tickets are keyed by FileId, so the old row has to go before the insert; because
            // both run in one transaction, a failed insert leaves the previous ticket in place.
            await connection.ExecuteAsync(Command(
                "DELETE FROM OnlineStorageUploadTickets WHERE FileId = @FileId",
                new { uploadTicket.FileId }, transaction, cancellationToken));
            // CreationTime comes from the clock here, not from uploadTicket.CreationTime.
            return await connection.ExecuteAsync(Command(
                $"INSERT INTO OnlineStorageUploadTickets ({TicketColumns}) VALUES (@FileId, @FileName, @FilePath, @MimeType, @AllowAppend, @ApplicationName, @Creator, @CreationTime)",
                new
                {
                    uploadTicket.FileId, uploadTicket.FileName, uploadTicket.FilePath, uploadTicket.MimeType,
                    uploadTicket.AllowAppend, uploadTicket.ApplicationName, uploadTicket.Creator, CreationTime = DateTime.Now
                },
                transaction, cancellationToken));
        }, cancellationToken);
    }

    public async Task<UploadTicketEntity?> GetUploadTicket(GetUploadTicketQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Gives null when the file has no ticket; unlike DeleteUploadTicket, this does not check
        // the application.
        return await connection.QueryFirstOrDefaultAsync<UploadTicketEntity>(Command(
            $"SELECT {TicketColumns} FROM OnlineStorageUploadTickets WHERE FileId = @FileId",
            new { query.FileId }, null, cancellationToken));
    }

    public Task<UploadTicketEntity?> DeleteUploadTicket(DeleteUploadTicketQuery query, CancellationToken cancellationToken)
    {
        var parameters = new { query.FileId, query.ApplicationName };
        return InTransaction(async (connection, transaction) =>
        {
            // Read inside the transaction before the delete, so the caller gets the ticket it
            // removed, or null when nothing matched and nothing was deleted.
            var ticket = await connection.QueryFirstOrDefaultAsync<UploadTicketEntity>(Command(
                $"SELECT {TicketColumns} FROM OnlineStorageUploadTickets WHERE FileId = @FileId AND ApplicationName = @ApplicationName",
                parameters, transaction, cancellationToken));
            await connection.ExecuteAsync(Command(
                "DELETE FROM OnlineStorageUploadTickets WHERE FileId = @FileId AND ApplicationName = @ApplicationName",
                parameters, transaction, cancellationToken));
            return ticket;
        }, cancellationToken);
    }

    public async Task DeleteFile(DeleteFileQuery query, CancellationToken cancellationToken)
    {
        // The query's RequestedApplication is bound as @ApplicationName, so only a row belonging
        // to that application is moved.
        var parameters = new { query.FileId, ApplicationName = query.RequestedApplication, Deleter = query.RequestorName, DeletionTime = query.RequestTime };
        // The insert copies the active row into the recycle bin, adding the deleter and the time,
        // and then the delete removes the row; an id not found for the application moves nothing.
        await MoveRow(
            $"INSERT INTO OnlineStorageDeletedFiles ({DeletedFileColumns}) SELECT {FileColumns}, @Deleter, @DeletionTime FROM OnlineStorageFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            "DELETE FROM OnlineStorageFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            parameters, cancellationToken);
    }

    public async Task<List<FileEntity>> FindDuplicates(FindDuplicatesQuery query, CancellationToken cancellationToken)
    {
        // A record in the recycle bin still holds its content, so it counts as well.
        await using var connection = CreateConnection();
        // Length is compared along with the hash; UNION ALL keeps every matching row from both
        // tables, with no merging.
        var entities = await connection.QueryAsync<FileEntity>(Command(
            $"SELECT {FileColumns} FROM OnlineStorageFiles WHERE ApplicationName = @ApplicationName AND Length = @Length AND SHA256 = @SHA256 " +
            $"UNION ALL SELECT {FileColumns} FROM OnlineStorageDeletedFiles WHERE ApplicationName = @ApplicationName AND Length = @Length AND SHA256 = @SHA256",
            new { query.ApplicationName, query.Length, query.SHA256 }, null, cancellationToken));
        return entities.ToList();
    }

    public async Task<FileEntity?> LoadActiveFile(LoadActiveFileQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Unlike LoadFile, this always filters on the application, so a null application matches
        // no row here.
        return await connection.QueryFirstOrDefaultAsync<FileEntity>(Command(
            $"SELECT {FileColumns} FROM OnlineStorageFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            new { query.FileId, query.ApplicationName }, null, cancellationToken));
    }

    public async Task<DeletedFileEntity?> LoadDeletedFile(LoadDeletedFileQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Returns the recycle-bin row together with its Deleter and DeletionTime, or null when the
        // file is not in the bin for that application.
        return await connection.QueryFirstOrDefaultAsync<DeletedFileEntity>(Command(
            $"SELECT {DeletedFileColumns} FROM OnlineStorageDeletedFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            new { query.FileId, query.ApplicationName }, null, cancellationToken));
    }

    public async Task<List<FileEntity>> GetFiles(GetFilesQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Ordering by CreationTime and then Id keeps the order stable when times are equal, so
        // pages neither repeat nor skip rows; for example, Skip 1 and Take 1 over three files
        // return the second oldest. OFFSET/FETCH needs this ORDER BY on SQL Server, and PostgreSQL
        // accepts the same syntax.
        var entities = await connection.QueryAsync<FileEntity>(Command(
            $"SELECT {FileColumns} FROM OnlineStorageFiles WHERE ApplicationName = @ApplicationName ORDER BY CreationTime, Id OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY",
            new { query.ApplicationName, query.Skip, query.Take }, null, cancellationToken));
        return entities.ToList();
    }

    public async Task<List<DeletedFileEntity>> GetDeletedFiles(GetDeletedFilesQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Pages the same way, ordered by deletion time and then Id.
        var entities = await connection.QueryAsync<DeletedFileEntity>(Command(
            $"SELECT {DeletedFileColumns} FROM OnlineStorageDeletedFiles WHERE ApplicationName = @ApplicationName ORDER BY DeletionTime, Id OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY",
            new { query.ApplicationName, query.Skip, query.Take }, null, cancellationToken));
        return entities.ToList();
    }

    public async Task<bool> RestoreDeletedFile(RestoreDeletedFileQuery query, CancellationToken cancellationToken)
    {
        // MoveRow returns the number of rows deleted from the recycle bin, so the result is true
        // only when a matching deleted row existed; a second restore of the same id finds nothing
        // and returns false. Deleter and DeletionTime are dropped in the copy.
        return await MoveRow(
            $"INSERT INTO OnlineStorageFiles ({FileColumns}) SELECT {FileColumns} FROM OnlineStorageDeletedFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            "DELETE FROM OnlineStorageDeletedFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            new { query.FileId, query.ApplicationName }, cancellationToken) > 0;
    }

    public Task<PurgeDeletedFileResult> PurgeDeletedFile(PurgeDeletedFileQuery query, CancellationToken cancellationToken)
    {
        var parameters = new { query.FileId, query.ApplicationName };
        return InTransaction(async (connection, transaction) =>
        {
            // The path is read before the row is deleted, so the caller still learns which
            // physical file the record pointed at; it is null when no row matched, and Purged is
            // false in that case.
            var filePath = await connection.QueryFirstOrDefaultAsync<string>(Command(
                "SELECT FilePath FROM OnlineStorageDeletedFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
                parameters, transaction, cancellationToken));
            var purged = await connection.ExecuteAsync(Command(
                "DELETE FROM OnlineStorageDeletedFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
                parameters, transaction, cancellationToken));
            return new PurgeDeletedFileResult { Purged = purged > 0, PhysicalFilePath = filePath };
        }, cancellationToken);
    }

    public async Task DeleteActiveFileMetadata(DeleteActiveFileMetadataQuery query, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Removes only the active row; no copy goes to the recycle bin.
        await connection.ExecuteAsync(Command(
            "DELETE FROM OnlineStorageFiles WHERE Id = @FileId AND ApplicationName = @ApplicationName",
            new { query.FileId, query.ApplicationName }, null, cancellationToken));
    }

    /// <summary>
    /// Bundles the SQL, its parameters, the optional transaction and the token into one Dapper
    /// command; a null parameters or transaction means none.
    /// </summary>
    private static CommandDefinition Command(string sql, object? parameters, DbTransaction? transaction, CancellationToken cancellationToken) =>
        new(sql, parameters, transaction, cancellationToken: cancellationToken);

    /// <summary>
    /// Copies a row into the other table and deletes it from its own, in one transaction; returns the rows deleted.
    /// </summary>
    private Task<int> MoveRow(string insertSql, string deleteSql, object parameters, CancellationToken cancellationToken) =>
        InTransaction(async (connection, transaction) =>
        {
            // The insert's row count is not checked, so MoveRow's result comes only from the
            // delete.
            await connection.ExecuteAsync(Command(insertSql, parameters, transaction, cancellationToken));
            // This count is what RestoreDeletedFile turns into its bool.
            return await connection.ExecuteAsync(Command(deleteSql, parameters, transaction, cancellationToken));
        }, cancellationToken);

    private async Task<T> InTransaction<T>(Func<DbConnection, DbTransaction, Task<T>> action, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        // Opened explicitly because a transaction can only begin on an open connection, and every
        // command in action must use this same connection and transaction.
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var result = await action(connection, transaction);
        // Commits only after action returns; if action throws, the transaction is disposed without
        // a commit and its statements are rolled back.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }
}
