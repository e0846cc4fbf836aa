/*
 * Exception type for failures in the data access layer, with the standard constructors.
 */
using System;

namespace Domain.Exceptions;
public class DataAccessException : Exception
{
    public DataAccessException()
    { }

    public DataAccessException(string? message) : base(message)
    { }

    public DataAccessException(string? message, Exception? innerException) : base(message, innerException)
    { }
}
