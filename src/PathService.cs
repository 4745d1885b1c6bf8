using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using Microsoft.Extensions.Options;

namespace OnlineStorage;

internal class PathService : IPathService
{
    private readonly IReadOnlyDictionary<string, PartitionConfiguration> _partitionMap;
    private readonly string _fileStoragePath;
    private readonly string _defaultApplication;

    public PathService(IOptions<OnlineStorageConfiguration> configuration)
    {
        // Without a configured root, files go to the relative folder "OnlineStorage", resolved
        // against the process working directory.
        _fileStoragePath = configuration.Value?.FilesStoragePath ?? "OnlineStorage";
        // Duplicate partition names differing only in case make this throw at construction, and a
        // null Name also fails here.
        _partitionMap = (configuration.Value?.Partitions ?? [])
            .ToImmutableDictionary(x => x.Name!, StringComparer.OrdinalIgnoreCase);
        _defaultApplication = configuration.Value?.ApplicationName ?? "Root";
    }

    public string BuildFilePath(Guid fileId, string fileName, string? partition, string? application)
    {
        string filePath;
        // A partition takes precedence over the application name, and its folder is not passed
        // through GuardApplicationName.
        if (partition != null)
        {
            if(_partitionMap.GetValueOrDefault(partition) is not {} partitionConfiguration)
            {
                throw new ArgumentException($"Неизвестное имя раздела '{partition}'", nameof(partition));
            }

            // An absolute partition path is used as is; otherwise it is nested under the storage
            // root.
            filePath = Path.IsPathFullyQualified(partitionConfiguration.Path!)
                ? partitionConfiguration.Path!
                : Path.Combine(_fileStoragePath!, partitionConfiguration.Path!);
        }
        else
        {
            // Trimming and the checks keep the application name a single folder name below the
            // storage root, so it cannot add path separators or climb out.
            var applicationName = GuardApplicationName(application ?? _defaultApplication);
            filePath = Path.Combine(_fileStoragePath!, applicationName);
        }
        
        // Use the first hex byte for the first directory name (up to 256 dirs)
        // And the second hex byte for the second directory name (up to 256 subdirs)
        var fileIdHex = fileId.ToString("D");
        // The first two and next two hex characters of the id give two directory levels, so for id
        // "ab12cd34-..." the file lands in ab/12/ab12cd34-...
        var directory1 = fileIdHex.Substring(0, 2);
        var directory2 = fileIdHex.Substring(2, 2);
        filePath = Path.Combine(filePath, directory1);
        filePath = Path.Combine(filePath, directory2);
        var fileNamePath = Path.Combine(filePath, fileIdHex);
        // Only the extension of the client's file name is kept; the stored name is always the id,
        // so two files with the same name cannot collide.
        if (Path.GetExtension(fileName).Length > 0) {
            fileNamePath = Path.ChangeExtension(fileNamePath, Path.GetExtension(fileName));
        }

        // The full path must stay under 260 characters, the classic Windows MAX_PATH.
        if (fileNamePath.Length >= 260) {
            throw new OnlineStorageException($"Слишком длинное имя файла '{fileName}'.");
        }
        
        return fileNamePath;
    }

    private static string GuardApplicationName(string applicationName)
    {
        if (applicationName == null)
        {
            throw new ArgumentNullException(nameof(applicationName));
        }
            
        applicationName = applicationName.Trim();
        if (applicationName.Length == 0)
        {
            throw new ArgumentException("ApplicationName не может быть пустым", nameof(applicationName));
        }
            
        // The parent folder marker is no invalid character, yet it would climb above the storage root.
        if (applicationName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || applicationName == "..")
        {
            throw new ArgumentException("ApplicationName содержит недопустимые символы", nameof(applicationName));
        }

        return applicationName;
    }
}
