/*
 * Generic contract wrapping one value of type T, read through Value.
 */
namespace Domain.Interfaces.Models;

public interface IValueObject<T>
{
    T Value { get; }
}
