/*
 * Integer-backed value object whose text form is its wrapped integer.
 */
namespace Domain.Interfaces.Models;

public interface IIdValueObject : IValueObject<int>
{
    string ToString() => Value.ToString();
}
