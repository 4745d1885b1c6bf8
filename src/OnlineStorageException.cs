/*
 * Exception type for storage errors. PathService throws it when a built file path reaches 260
 * characters.
 */
using System;

namespace OnlineStorage;

public class OnlineStorageException : ApplicationException
{
    public OnlineStorageException(string message) : base(message)
    {
    }

    public OnlineStorageException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
