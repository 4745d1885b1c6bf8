/*
 * Enumerations for file lifecycle state, database provider and authentication mode.
 */
namespace OnlineStorage;

public enum FileState
{
    Active = 0,
    RecycleBin = 1,
    NotFound = 2
}

public enum DataProviderName
{
    SqlServer = 0,
    PostgreSql = 1
}

public enum AuthenticationType
{
    Windows = 0,
    None = 1
}
