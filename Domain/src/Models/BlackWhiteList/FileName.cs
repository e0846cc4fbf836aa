/*
 * A file name entry that can go on both the black list and the white list.
 */
using Domain.Interfaces.BlackWhiteList;

namespace Domain.Models.BlackWhiteList;

public class FileName : IBlackList, IWhiteList
{
    public FileName(string fileName)
    {
        // Null, empty or whitespace-only names throw ArgumentException; others are stored
        // untrimmed.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("The provided file name may not be empty");
        }

        Value = fileName;
    }

    public string Value { get; private set; }
};
