using System;

namespace OnlineStorage;

/// <summary>
/// Информация о метаданных
/// </summary>
public class FileMetadata
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public required string? Name { get; init; }

    /// <summary>
    /// MIME-тип (может отсутствовать)
    /// </summary>
    public required string? MimeType { get; set; }

    /// <summary>
    /// SHA256 хэш содержимого файла
    /// </summary>
    public required byte[] SHA256 { get; init; }

    /// <summary>
    /// Размер файла
    /// </summary>
    public required long Length { get; init; }

    /// <summary>
    /// Имя приложения (партиция) в котором находится файл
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
}
