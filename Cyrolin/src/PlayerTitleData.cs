using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Tracks player's unlocked titles and currently equipped title.
/// </summary>
[Serializable]
public class PlayerTitleData
{
    /// <summary>
    /// Set of title IDs that the player has unlocked.
    /// </summary>
    public HashSet<int> ownedTitleIds = new();
    
    /// <summary>
    /// Timestamp when each title was unlocked (for recency sorting).
    /// Key = titleId, Value = unlock timestamp.
    /// </summary>
    public Dictionary<int, DateTime> unlockedTimestamps = new();
    
    /// <summary>
    /// Currently equipped title (0 = none).
    /// </summary>
    public int equippedTitleId;
    
    /// <summary>
    /// Check if player has unlocked a specific title.
    /// </summary>
    public bool HasTitle(int titleId)
    {
        return ownedTitleIds.Contains(titleId);
    }
    
    /// <summary>
    /// Unlock a title for the player.
    /// </summary>
    public void AddTitle(int titleId, DateTime? unlockTime = null)
    {
        // A repeat unlock is a no-op, so the first unlock time is kept and a later call never
        // overwrites it.
        if (!ownedTitleIds.Contains(titleId))
        {
            ownedTitleIds.Add(titleId);
            // With no time given, the unlock is stamped in UTC, which is what GetRecentlyUnlocked
            // sorts on.
            unlockedTimestamps[titleId] = unlockTime ?? DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Remove a title from the player.
    /// </summary>
    public void RemoveTitle(int titleId)
    {
        ownedTitleIds.Remove(titleId);
        unlockedTimestamps.Remove(titleId);
        // Removing the equipped title also unequips it (0 means none), so the equipped id never
        // points at an unowned title.
        if (equippedTitleId == titleId)
        {
            equippedTitleId = 0;
        }
    }
    
    /// <summary>
    /// Get all unlocked titles by category.
    /// </summary>
    public List<int> GetOwnedByCategory(TitleCategory category)
    {
        return ownedTitleIds
            .Where(id => 
            {
                // Owned ids with no definition are skipped rather than failing the query.
                var title = TitleDefinitions.GetTitle(id);
                return title != null && title.category == category;
            })
            .ToList();
    }
    
    /// <summary>
    /// Get progress for a specific category (unlocked / total collectible).
    /// </summary>
    /// <param name="category">The category to check progress for</param>
    /// <returns>Tuple of (unlocked, total) counts</returns>
    public (int unlocked, int total) GetCategoryProgress(TitleCategory category)
    {
        var allCategoryTitles = TitleDefinitions.GetByCategory(category)
            .Where(t => t.IsCollectible())
            .ToList();
        
        int total = allCategoryTitles.Count;
        // Owned titles outside this category's collectible set are not counted, so unlocked never
        // exceeds total.
        int unlocked = allCategoryTitles.Count(t => ownedTitleIds.Contains(t.id));
        
        return (unlocked, total);
    }
    
    /// <summary>
    /// Get total progress across all collectible titles.
    /// Titles that are neither visible nor hint-visible count only once unlocked.
    /// </summary>
    /// <returns>Tuple of (unlocked, total) counts</returns>
    public (int unlocked, int total) GetCollectibleProgress()
    {
        // Hidden titles join the total only once owned, so unlocking one raises both counts by 1
        // and the total grows over time.
        var allCollectibleTitles = TitleDefinitions.All.Values
            .Where(t => t.IsCollectible())
            .Where(t => t.visibility == TitleVisibility.AlwaysVisible || 
                       t.visibility == TitleVisibility.HintVisible || 
                       ownedTitleIds.Contains(t.id)) // others only once unlocked
            .ToList();
        
        int total = allCollectibleTitles.Count;
        int unlocked = allCollectibleTitles.Count(t => ownedTitleIds.Contains(t.id));
        
        return (unlocked, total);
    }
    
    /// <summary>
    /// Get progress for a specific category including ALL titles (not just collectible).
    /// </summary>
    /// <param name="category">The category to check progress for</param>
    /// <returns>Tuple of (unlocked, total) counts</returns>
    public (int unlocked, int total) GetAllCategoryProgress(TitleCategory category)
    {
        // Get ALL titles in the category (no filtering)
        var allCategoryTitles = TitleDefinitions.GetByCategory(category).ToList();
        
        int total = allCategoryTitles.Count;
        // Unlike GetCategoryProgress, non-collectible titles count here too.
        int unlocked = allCategoryTitles.Count(t => ownedTitleIds.Contains(t.id));
        
        return (unlocked, total);
    }
    
    /// <summary>
    /// Get recently unlocked titles (sorted by unlock time, most recent first).
    /// </summary>
    public List<int> GetRecentlyUnlocked(int count = 10)
    {
        // Only titles that have a timestamp appear; a count of zero or less yields an empty list.
        return unlockedTimestamps
            .OrderByDescending(kvp => kvp.Value)
            .Take(count)
            .Select(kvp => kvp.Key)
            .ToList();
    }
    
    /// <summary>
    /// Get unlock time for a specific title.
    /// </summary>
    public DateTime? GetUnlockTime(int titleId)
    {
        if (unlockedTimestamps.TryGetValue(titleId, out var time))
            return time;
        return null;
    }
    
    /// <summary>
    /// Clear all unlocked titles.
    /// </summary>
    public void Clear()
    {
        ownedTitleIds.Clear();
        unlockedTimestamps.Clear();
        equippedTitleId = 0;
    }
}
