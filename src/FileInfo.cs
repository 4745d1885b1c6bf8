using System;

namespace OnlineStorage;

/// <summary>
/// Информация о файле
/// </summary>
public class FileInfo
{
    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public required Guid FileId { get; init; }

    /// <summary>
    /// Состояние файла
    /// </summary>
    /// <remarks>
    /// Если записи файла не существует физически, то вернётся состояние <see cref="FileState.NotFound"/>
    /// </remarks>
    public required FileState State { get; init; }

    /// <summary>
    /// Данные файла (при значении <see cref="State"/> = <see cref="FileState.Active"/>
    /// </summary>
    public FileMetadata? Metadata { get; init; }

    /// <summary>
    /// Данные файла (при значении <see cref="State"/> = <see cref="FileState.RecycleBin"/>
    /// </summary>
    public DeletedFileMetadata? DeletedMetadata { get; init; }

    /// <summary>
    /// Существует ли файл на диске
    /// </summary>
    public bool PhysicalFileExists { get; init; }
}
