/*
 * Metadata record for a deleted file: its id, name, storage path, MIME type, SHA-256 hash bytes
 * and length, the owning application, who created it and when, and who deleted it and when.
 */
namespace OnlineStorage.Store;
using System;

internal class DeletedFileEntity
{
    public Guid Id { get; init; }
    public string Name { get; init; }
    public string FilePath { get; init; }
    public string MimeType { get; init; }
    public byte[] SHA256 { get; init; }
    public long Length { get; init; }
    public string ApplicationName { get; init; }
    public string Creator { get; init; }
    public DateTime CreationTime { get; init; }
    public string Deleter { get; init; }
    public DateTime DeletionTime { get; init; }
}
