/*
 * Supplies the SQL Server connection and schema for the shared SQL store, which holds all the
 * queries.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace OnlineStorage.Store.SqlServer;

/// <summary>
/// The store on SQL Server.
/// </summary>
internal class SqlServerStore : DbOnlineStorageStore
{
    /// <summary>
    /// Passes the connection string to the base class, which keeps it for CreateConnection.
    /// </summary>
    public SqlServerStore(string connectionString) : base(connectionString)
    {
    }

    /// <summary>
    /// Creates a new, unopened SqlConnection on each call; the base class opens and disposes it.
    /// </summary>
    protected override DbConnection CreateConnection() => new SqlConnection(ConnectionString);

    /// <summary>
    /// Each table is created only when OBJECT_ID finds no user table of that name, so reruns do
    /// nothing. The 32-byte SHA-256 digest fits in varbinary(64), and names and paths are capped at
    /// 400 characters.
    /// </summary>
    protected override string SchemaSql => """
        IF OBJECT_ID(N'OnlineStorageFiles', N'U') IS NULL CREATE TABLE OnlineStorageFiles (
            Id uniqueidentifier PRIMARY KEY, Name nvarchar(400), FilePath nvarchar(400) NOT NULL, MimeType nvarchar(200), SHA256 varbinary(64), Length bigint NOT NULL,
            ApplicationName nvarchar(200), Creator nvarchar(200), CreationTime datetime2 NOT NULL);
        IF OBJECT_ID(N'OnlineStorageDeletedFiles', N'U') IS NULL CREATE TABLE OnlineStorageDeletedFiles (
            Id uniqueidentifier NOT NULL, Name nvarchar(400), FilePath nvarchar(400) NOT NULL, MimeType nvarchar(200), SHA256 varbinary(64), Length bigint NOT NULL,
            ApplicationName nvarchar(200), Creator nvarchar(200), CreationTime datetime2 NOT NULL, Deleter nvarchar(200), DeletionTime datetime2 NOT NULL);
        IF OBJECT_ID(N'OnlineStorageUploadTickets', N'U') IS NULL CREATE TABLE OnlineStorageUploadTickets (
            FileId uniqueidentifier PRIMARY KEY, FileName nvarchar(400), FilePath nvarchar(400) NOT NULL, MimeType nvarchar(200), AllowAppend bit NOT NULL,
            ApplicationName nvarchar(200), Creator nvarchar(200), CreationTime datetime2 NOT NULL);
        """;
}
