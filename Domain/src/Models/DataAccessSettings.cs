/*
 * Immutable data access settings: type, connection string, and an optional password defaulting to
 * null.
 */
using Domain.Types;

namespace Domain.Models;

public record DataAccessSettings(
    DataAccessType DataAccessType,
    string ConnectionString,
    string? Password = null);
