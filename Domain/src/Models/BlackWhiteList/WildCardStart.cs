/*
 * A wildcard entry for both lists that stores its text exactly as given.
 */
using Domain.Interfaces.BlackWhiteList;

namespace Domain.Models.BlackWhiteList;

public class WildCardStart : IBlackList, IWhiteList
{
    public WildCardStart(string wildCard)
    {
        // Null, empty or whitespace-only input throws ArgumentException; asterisks are not
        // removed.
        if (string.IsNullOrWhiteSpace(wildCard))
        {
            throw new ArgumentException("The provided wild card may not be empty");
        }

        Value = wildCard;
    }

    public string Value { get; private set; }
};
