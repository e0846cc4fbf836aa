/*
 * Guid-backed value object whose text form is its wrapped Guid.
 */
using System;

namespace Domain.Interfaces.Models;

public interface IIdentifierValueObject : IValueObject<Guid>
{
    string ToString() => Value.ToString();
}
