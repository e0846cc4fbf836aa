/*
 * Guid-backed item identifier that also converts implicitly to the Guid's string form.
 */
using System;
using Domain.Interfaces.Models;

namespace Domain.Models;

public record ItemIdentifier(System.Guid Value) : IIdentifierValueObject
{
    /// <summary>
    /// Each access makes a new random Guid, so repeated reads give different identifiers.
    /// </summary>
    public static ItemIdentifier New { get => new(Guid.NewGuid()); }
    
    public override string ToString() => Value.ToString();

    /// <summary>
    /// Reads Value directly, so converting a null identifier throws.
    /// </summary>
    public static implicit operator string(ItemIdentifier itemIdentifier) => itemIdentifier.Value.ToString();
}
