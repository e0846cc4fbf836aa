/*
 * Exception type for vector store failures, with the standard three constructors.
 */
using System;

namespace Domain.Exceptions;
public class VectorStoreException : Exception
{
    public VectorStoreException()
    { }

    public VectorStoreException(string? message) : base(message)
    { }

    public VectorStoreException(string? message, Exception? innerException) : base(message, innerException)
    { }
}
