using System;

namespace OnlineStorage;

/// <summary>
/// Метаданные удалённого файла
/// </summary>
public class DeletedFileMetadata
{
    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public required string? Name { get; init; }

    /// <summary>
    /// MIME-тип (может отсутствовать)
    /// </summary>
    public required string? MimeType { get; init; }

    /// <summary>
    /// SHA256 хэш содержимого файла
    /// </summary>
    public required byte[] SHA256 { get; init; }

    /// <summary>
    /// Размер файла
    /// </summary>
    public required long Length { get; init; }

    /// <summary>
    /// Имя приложения
    /// </summary>
    public required string ApplicationName { get; init; }

    /// <summary>
    /// Автор (может отсутствовать)
    /// </summary>
    public required string? Creator { get; init; }

    /// <summary>
    /// Дата создания файла
    /// </summary>
    public required DateTime CreationTime { get; init; }

    /// <summary>
    /// Тот, кто удалил файл (может отсутствовать)
    /// </summary>
    public required string? Deleter { get; init; }

    /// <summary>
    /// Дата удаления файла (может отличаться от даты создания записи)
    /// </summary>
    public required DateTime DeletionTime { get; init; }
}
