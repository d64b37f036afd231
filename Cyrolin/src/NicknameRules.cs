/*
 * Checks names at two levels of strictness. IsStoredName only bounds the length, while IsValid
 * enforces the pattern for a new name and then checks the reserved list.
 */
using UnityEngine;

public static class NicknameRules
{
    // The longest name accepted as a stored name.
    public const int StoredNameMaxLength = 25;

    /// <summary>
    /// Any non-empty string of 1 to 25 characters passes; its characters are not checked.
    /// </summary>
    public static bool IsStoredName(string name)
    {
        return !string.IsNullOrEmpty(name) && name.Length <= StoredNameMaxLength;
    }
    private static readonly string[] ReservedNames =
    {
        "admin",
        "gm",
        "mod",
        "cyrolin",
        "system"
    };
    /// <summary>
    /// Needs 3 to 12 characters, an ASCII letter first, then only letters or digits. "9lives" fails
    /// on its first character, and "Admin" passes the pattern but is reserved.
    /// </summary>
    public static bool IsValid(string name)
    {
        if (name == null || name.Length < 3 || name.Length > 12 || !IsLetter(name[0]))
        {
            return false;
        }
        for (int i = 1; i < name.Length; i++)
        {
            char character = name[i];
            if (!IsLetter(character) && (character < '0' || character > '9'))
            {
                return false;
            }
        }
        return !IsReserved(name);
    }
    public static bool IsReserved(string name)
    {
        foreach (string reserved in ReservedNames)
        {
            // Compares the whole name, ignoring case, so "GM" is reserved but "admin1" is not.
            if (string.Equals(name, reserved, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
    private static bool IsLetter(char character)
    {
        return (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z');
    }
}
