/*
 * Exception type that carries no message or inner exception.
 */
using System;

namespace Domain.Exceptions;
public class IncompatibleDatabaseVersionException : Exception
{
    public IncompatibleDatabaseVersionException()
    { }
}
