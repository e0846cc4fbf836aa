/*
 * Contract for an object exposing a single string Value.
 */
namespace Domain.Interfaces.BlackWhiteList;

public interface IBlackWhiteList
{
    string Value { get; }
}
