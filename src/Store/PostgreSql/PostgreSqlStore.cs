/*
 * Supplies the PostgreSQL connection and schema for the shared SQL store, which holds all the
 * queries.
 */
using System.Data.Common;
using Npgsql;

namespace OnlineStorage.Store.PostgreSql;

/// <summary>
/// The store on PostgreSQL.
/// </summary>
internal class PostgreSqlStore : DbOnlineStorageStore
{
    public PostgreSqlStore(string connectionString) : base(connectionString)
    {
    }

    /// <summary>
    /// Creates a new, unopened Npgsql connection on each call; the base class disposes it.
    /// </summary>
    protected override DbConnection CreateConnection() => new NpgsqlConnection(ConnectionString);

    /// <summary>
    /// IF NOT EXISTS makes reruns do nothing; the recycle bin's Id has no primary key, while
    /// tickets are keyed by FileId, one per file.
    /// </summary>
    protected override string SchemaSql => """
        CREATE TABLE IF NOT EXISTS OnlineStorageFiles (
            Id uuid PRIMARY KEY, Name text, FilePath text NOT NULL, MimeType text, SHA256 bytea, Length bigint NOT NULL,
            ApplicationName text, Creator text, CreationTime timestamp NOT NULL);
        CREATE TABLE IF NOT EXISTS OnlineStorageDeletedFiles (
            Id uuid NOT NULL, Name text, FilePath text NOT NULL, MimeType text, SHA256 bytea, Length bigint NOT NULL,
            ApplicationName text, Creator text, CreationTime timestamp NOT NULL, Deleter text, DeletionTime timestamp NOT NULL);
        CREATE TABLE IF NOT EXISTS OnlineStorageUploadTickets (
            FileId uuid PRIMARY KEY, FileName text, FilePath text NOT NULL, MimeType text, AllowAppend boolean NOT NULL,
            ApplicationName text, Creator text, CreationTime timestamp NOT NULL);
        """;
}
