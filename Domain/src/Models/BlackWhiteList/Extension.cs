/*
 * A file extension entry that can go on both the black list and the white list.
 */
using Domain.Interfaces.BlackWhiteList;

namespace Domain.Models.BlackWhiteList;

public class Extension : IBlackList, IWhiteList
{
    public Extension(string extension)
    {
        // Null, empty or whitespace-only input throws ArgumentException; other input is stored
        // exactly as given.
        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new ArgumentException("The provided extension may not be empty");
        }

        Value = extension;
    }

    public string Value { get; private set; }
};
