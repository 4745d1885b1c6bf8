/*
 * Holds settings for online file storage: data provider, connection, file path, caching, anonymous
 * access, file size limit and startup schema updates.
 */
using Microsoft.Extensions.Options;

namespace OnlineStorage;

public class OnlineStorageConfigration
{
    private long _maxFileSizeLimit;
    public DataProviderName DataProvider { get; set; }
    public string ConnectionString { get; set; }
    public string FilesStoragePath { get; set; }
    public string ApplicationName { get; set; }
    public bool UseCache { get; set; }
    public bool AllowAnonimous { get; set; }
    public long MaxFileSizeLimit
    {
        // Any zero or negative stored value, including the unset default 0, reads back as 10240;
        // for example, setting -5 returns 10240.
        get => _maxFileSizeLimit > 0 ? _maxFileSizeLimit : 10240;
        set => _maxFileSizeLimit = value;
    }

    public bool UpdateDatabaseSchemaOnStartup { get; set; }
}
