using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// the reliquary's chest rewards, each <c>RewardList(...)</c> builds a roll pool where shard-item boxes make up
/// almost every entry. golden pets get their own weighted slots, which fall back to shard boxes when a pet
/// may not be granted.
/// </summary>
public static class CrownReliquary
{
    public const int ITEM_ID    = 4130;
    public const int STAFF_TEST_ITEM_ID = 4131;

    // reward weights sum to 100.
    // [0] and [1] fill shard boxes, [2] is the slot count per golden pet in <see cref="GOLDEN_PET_IDS"/>.
    public static readonly int[] RELIQUARY_WEIGHTS = { 92, 6, 2 };
    public static readonly int[] SHARD_BOXES = { 4100, 4101, 4102 };

    public static readonly int[] GOLDEN_PET_IDS = { 544, 545, 546 };

    public static bool IsGoldenPet(int itemId)
    {
        return Array.IndexOf(GOLDEN_PET_IDS, itemId) >= 0;
    }

    public static bool GoldenPetListedFor(int itemId, bool owned)
    {
        return owned || !IsGoldenPet(itemId);
    }

    public static List<int> RewardList()
    {
        return RewardList(GOLDEN_PET_IDS, null);
    }

    public static List<int> EntriesFor(List<int> saved, bool minionsOn)
    {
        if (!minionsOn)
        {
            // The saved list is returned as it is, not copied.
            return saved;
        }
        // Every pet slot is withheld here, so the pool is all shard boxes.
        return RewardList(GOLDEN_PET_IDS, id => false);
    }

    /// <summary>
    /// Pets together take 2% of the pool whatever their count. With 3 pets: 98 * 3 = 294 shard
    /// boxes, plus 2 slots each = 6, giving 300 entries.
    /// </summary>
    public static List<int> RewardList(IList<int> goldenPetIds, Predicate<int> canGrantPet = null)
    {
        int petCount = goldenPetIds == null ? 0 : goldenPetIds.Count;
        int petWeight = Mathf.Max(1, petCount);
        int total = RELIQUARY_WEIGHTS[0] * petWeight + RELIQUARY_WEIGHTS[1] * petWeight;
        // With no pets their share goes to shard boxes, so the pool is still 100 entries.
        if (petCount == 0)
        {
            total += RELIQUARY_WEIGHTS[2];
        }

        List<int> rewards = new List<int>(100 * petWeight);
        int nextShard = 0;
        // Cycles through SHARD_BOXES in turn, and the counter carries on into withheld pet slots.
        int Shard() { return SHARD_BOXES[nextShard++ % SHARD_BOXES.Length]; }
        for (int i = 0; i < total; i++)
        {
            rewards.Add(Shard());
        }
        if (petCount == 0)
        {
            return rewards;
        }

        foreach (int pet in goldenPetIds)
        {
            bool canGrant = canGrantPet == null || canGrantPet(pet);
            for (int w = 0; w < RELIQUARY_WEIGHTS[2]; w++)
            {
                rewards.Add(canGrant ? pet : Shard());
            }
        }
        return rewards;
    }
}
