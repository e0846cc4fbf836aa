/*
 * A folder name entry that can go on the black list only.
 */
using Domain.Interfaces.BlackWhiteList;

namespace Domain.Models.BlackWhiteList;

public class FolderName : IBlackList
{
    public FolderName(string folderName)
    {
        // Null, empty or whitespace-only names throw ArgumentException; others are stored
        // untrimmed.
        if (string.IsNullOrWhiteSpace(folderName))
        {
            throw new ArgumentException("The provided folder name may not be empty");
        }

        Value = folderName;
    }

    public string Value { get; private set; }
};
