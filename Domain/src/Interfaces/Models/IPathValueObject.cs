/*
 * String-backed value object whose text form is its wrapped path.
 */
namespace Domain.Interfaces.Models;

public interface IPathValueObject : IValueObject<string>
{
    string ToString() => Value.ToString();
}
