/*
 * A wildcard entry for both lists that keeps the text after its leading asterisks.
 */
using Domain.Interfaces.BlackWhiteList;

namespace Domain.Models.BlackWhiteList;

public class WildCardEnd : IBlackList, IWhiteList
{
    public WildCardEnd(string wildCard)
    {
        if (string.IsNullOrWhiteSpace(wildCard))
        {
            throw new ArgumentException("The provided wild card may not be empty");
        }

        // Every leading '*' is stripped, so "*.tmp" is stored as ".tmp".
        Value = wildCard.TrimStart('*');
    }

    public string Value { get; private set; }
};
