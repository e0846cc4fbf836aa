/*
 * Exception type for failures while migrating application data, with the standard three
 * constructors.
 */
using System;

namespace Domain.Exceptions;
public class AppMigrationException : Exception
{
    public AppMigrationException()
    { }

    public AppMigrationException(string? message) : base(message)
    { }

    public AppMigrationException(string? message, Exception? innerException) : base(message, innerException)
    { }
}
