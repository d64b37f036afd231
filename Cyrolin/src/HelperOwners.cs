using System.Collections.Generic;

/// <summary>
/// Releases only the exact helper registration owned by a detached root. When a newer sibling has
/// already claimed the same root, detaching the superseded element must leave that claim intact.
/// </summary>
public static class HelperOwners
{
	public static void Release<TKey, TValue>(Dictionary<TKey, TValue> owners, TKey owner, TValue controller)
		where TKey : class
		where TValue : class
	{
		// Removes the entry only when it still holds this exact controller instance. A null owner
		// or a missing key changes nothing.
		if (owner != null && owners.TryGetValue(owner, out TValue current) && ReferenceEquals(current, controller))
			owners.Remove(owner);
	}
}
