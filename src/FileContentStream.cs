using System;
using System.IO;

namespace OnlineStorage;

/// <summary>
/// Информация о контенте файла
/// </summary>
public class FileContentStream
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public required Guid? Id { get; set; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public required string? Name { get; init; }

    /// <summary>
    /// Поток с данными файла
    /// </summary>
    public required Stream? Stream { get; init; }
}
