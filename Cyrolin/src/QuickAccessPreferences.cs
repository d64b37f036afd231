/*
 * Keeps one account's quick-access menu as an ordered id array, whose first leftCount entries form
 * the left group and the rest the right, plus a button size, stored as JSON in PlayerPrefs under a
 * per-account key. Most reads call LoadAccount first, which asks the identity delegate for the
 * account and, when it differs from the loaded one, resets to defaults and reads that account's
 * saved entry. Edits go through Save, which clears the cached signature, bumps the static Version
 * and writes PlayerPrefs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Stores the account's quick-access menu entries as one ordered list
/// split into left and right groups.
/// </summary>
public sealed class QuickAccessPreferences
{
    public const int NormalSize = 1;
    public static readonly string[] Defaults =
        { "MyStats", "OpenBag", "Armory", "Quests", "Skills", "ChatBtn", "OpenPremiumShop", "GemStore", "MyGuild", "FriendsSection", "Mailbox", "Configurations" };
    private const int DefaultLeftCount = 5;
    private readonly System.Func<string> accountIdentity;
    private string account;
    private string signature;
    public static QuickAccessPreferences Current { get; private set; } = new QuickAccessPreferences(ReadAuthenticatedAccount);
    public static int Version { get; private set; }
    private string[] selected = (string[])Defaults.Clone();
    private int leftCount = DefaultLeftCount;
    private int size = NormalSize;
    /// <summary>
    /// size is stored as the in-memory size plus one, so a stored 0 marks an entry written without
    /// a size field, and LoadAccount then uses a left count of 5.
    /// </summary>
    [System.Serializable] private sealed class SavedSelection { public string[] ids; public int left; public int size; }
    public QuickAccessPreferences(System.Func<string> authenticatedAccount) => accountIdentity = authenticatedAccount;

    private static string ReadAuthenticatedAccount()
    {
        if (ObjectHelper.Current == null || !ObjectHelper.Current.gameObject.activeInHierarchy)
            return null;
        // The result is used only if the task has already finished by this point; a still-pending
        // task yields null, as if signed out.
        var task = FirebaseAuthService.ResumeSessionAsync();
        if (task.IsFaulted)
        {
            var unused = task.Exception;
            return null;
        }
        return task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
            ? task.Result?.UserId
            : null;
    }

    public static string AuthenticatedAccount()
        => Current != null && Current.accountIdentity != null
            ? Current.accountIdentity()
            : ReadAuthenticatedAccount();
    public static string PreferenceKey(string identity) => "ui.quick-access.account." + System.Uri.EscapeDataString(identity);

    void LoadAccount()
    {
        var loaded = accountIdentity();
        // Blank identities and the literal "Anonimo" both count as signed out, so nothing can be
        // saved for them.
        if (string.IsNullOrWhiteSpace(loaded) || loaded == "Anonimo")
            loaded = null;
        if (loaded == account)
            return;
        account = loaded;
        signature = null; ++Version;
        // Defaults are restored before the stored entry is read, so a missing key, null ids or
        // malformed JSON (caught below) all leave the defaults in place.
        selected = (string[])Defaults.Clone();
        leftCount = DefaultLeftCount;
        size = NormalSize;
        if (account == null || !PlayerPrefs.HasKey(PreferenceKey(account)))
            return;
        try
        {
            var saved = JsonUtility.FromJson<SavedSelection>(PlayerPrefs.GetString(PreferenceKey(account)));
            if (saved?.ids == null) return;
            var legacyLeft = saved.size == 0 ? DefaultLeftCount : saved.left;
            var legacySlots = Normalize(saved.ids.Take(legacyLeft));
            // Example: ids [A,B,C,B], left 2, size 3 gives a left group [A,B] and a right group
            // [C], since ids already on the left are dropped; leftCount becomes 2 and size 2.
            selected = legacySlots.Concat(Normalize(saved.ids.Skip(legacyLeft)).Except(legacySlots)).ToArray();
            leftCount = legacySlots.Length;
            size = saved.size >= 1 && saved.size <= 3 ? saved.size - 1 : NormalSize;
        }
        catch (System.ArgumentException)
        {
        }
    }
    /// <summary>
    /// Keeps ids that are in the menu and listed in GameMenuCatalog.Entries, dropping repeats after
    /// their first appearance.
    /// </summary>
    static string[] Normalize(IEnumerable<string> ids)
        => ids.Where(id => GameMenuCatalog.InMenu(id)
            && GameMenuCatalog.Entries.Any(entry => entry.Item1 == id))
            .Distinct()
            .ToArray();
    public bool CanSave { get { LoadAccount(); return account != null; } }
    /// <summary>
    /// Cached until a change clears it; defaults for a signed-in account give
    /// "True:1:5:MyStats|OpenBag|...".
    /// </summary>
    public string Signature { get { LoadAccount(); return signature ??= (account != null) + ":" + size + ":" + leftCount + ":" + string.Join("|", selected); } }
    public string[] Selected { get { LoadAccount(); return (string[])selected.Clone(); } }
    public int LeftCount { get { LoadAccount(); return leftCount; } }
    public int Size { get { LoadAccount(); return size; } }
    public string[] Group(bool left)
    {
        LoadAccount();
        return left ? selected.Take(leftCount).ToArray() : selected.Skip(leftCount).ToArray();
    }
    /// <summary>
    /// This method and LoadedInGroup, LoadedSize and LoadedAccount use the state as last loaded
    /// without calling LoadAccount, so they miss an account switch.
    /// </summary>
    public void CopyGroup(bool left, List<string> into)
    {
        var first = left ? 0 : leftCount;
        var end = left ? leftCount : selected.Length;
        for (var i = first; i < end; ++i)
            into.Add(selected[i]);
    }
    public bool LoadedInGroup(string id, bool left)
    {
        var first = left ? 0 : leftCount;
        var end = left ? leftCount : selected.Length;
        for (var i = first; i < end; ++i)
            if (selected[i] == id)
                return true;
        return false;
    }
    public int LoadedSize => size;
    public bool LoadedAccount => account != null;
    public bool SetSelection(IEnumerable<string> ids)
    {
        var normalized = Normalize(ids);
        // Up to the first five normalized ids go left; with three ids all go left and the right
        // group is empty.
        return Save(normalized, Mathf.Min(DefaultLeftCount, normalized.Length), Size);
    }
    private bool Save(string[] ids, int split, int buttonSize)
    {
        // Returns false and changes nothing when no account is signed in.
        if (!CanSave) return false;
        signature = null; ++Version;
        selected = ids;
        leftCount = split;
        size = buttonSize;
        PlayerPrefs.SetString(PreferenceKey(account),
            JsonUtility.ToJson(new SavedSelection { ids = selected, left = leftCount, size = size + 1 }));
        PlayerPrefs.Save();
        return true;
    }
    public void SetSize(int buttonSize) => Save(Selected, LeftCount, Mathf.Clamp(buttonSize, 0, 2));
    public void Reset() => Save((string[])Defaults.Clone(), DefaultLeftCount, NormalSize);
    public void Reload()
    {
        // Clearing account makes the next LoadAccount treat a signed-in identity as new and
        // re-read its entry.
        ++Version;
        account = null;
        signature = null;
        selected = (string[])Defaults.Clone();
        leftCount = DefaultLeftCount;
        size = NormalSize;
    }
    public void Toggle(string id)
    {
        var index = System.Array.IndexOf(Selected, id);
        // A selected id is toggled in its own group, which removes it; an unselected one goes left
        // while the left group holds fewer than five, otherwise right.
        ToggleInGroup(id, index < 0 ? LeftCount < DefaultLeftCount : index < LeftCount);
    }
    public void ToggleInGroup(string id, bool left)
    {
        if (Normalize(new[] { id }).Length == 0)
            return;
        var slots = Group(left).ToList();
        // Dropping id from the other group means toggling an id that sits there moves it here
        // rather than duplicating it.
        var other = Group(!left).Where(choice => choice != id).ToArray();
        if (!slots.Remove(id))
            slots.Add(id);
        // The left group always comes first in the saved array, so the split is the length of
        // whichever list lands on the left.
        if (left)
            Save(slots.Concat(other).ToArray(), slots.Count, Size);
        else
            Save(other.Concat(slots).ToArray(), other.Length, Size);
    }
    public void Move(string id, int direction) => MoveInGroup(id, direction, Selected);
    public void MoveInGroup(string id, int direction, System.Collections.Generic.IReadOnlyList<string> visible)
    {
        var current = Selected;
        var index = System.Array.IndexOf(current, id);
        if (index < 0 || !visible.Contains(id))
            return;
        var step = System.Math.Sign(direction);
        // Steps toward direction until the array ends or the target leaves the id's group,
        // swapping with the first visible entry; left [A,B,C] with visible [A,C] and C moved by -1
        // skips B and gives [C,B,A]. A zero direction moves nothing.
        for (var target = index + step; step != 0 && target >= 0 && target < current.Length && target < LeftCount == index < LeftCount; target += step)
            if (visible.Contains(current[target]))
            {
                (current[index], current[target]) = (current[target], current[index]);
                Save(current, LeftCount, Size);
                return;
            }
    }
}
