/*
 * Plain serializable data classes for minions: a seed before birth, a full record after, and a
 * book holding arrays of both with slot, bank and carry counters. Only the seed computes anything,
 * through two read-only properties.
 */
using UnityEngine;
using Mirror;

[System.Serializable]
public class MinionSeed
{
    public int uid;
    public string region;
    public int body;
    public int kills;
    public int salt;
    public string bornBy;
    public long bornAt;
    public bool red;
    public bool gold;

    /// <summary>
    /// Ready is false for both a null and an empty bornBy, so the seed counts as ready once bornBy
    /// holds any non-empty string.
    /// </summary>
    public bool Ready => !string.IsNullOrEmpty(bornBy);
    /// <summary>
    /// A gift needs a positive body and no region: body 3 with a null region is a gift, while body
    /// 0 never is.
    /// </summary>
    public bool Gift => body > 0 && string.IsNullOrEmpty(region);
}

[System.Serializable]
public class MinionRecord
{
    public int uid;
    public int body;
    public int colour;       // cosmetic tint id
    public int[] born;       // its born stats
    public int[] abilities;
    public long exp;
    public string name;
    public string bornBy;
    public long bornAt;
    public int trinket;      // 0 = none
    public bool fromPet;
    public long downUntil;
    public int treatStat;    // 0 = none
    public int treatLeft;
    public int treatGen;
    public long wokeUntil;
    public bool carried;
    public int[] stats;
    public int hits;

    public bool red;
    public bool gold;
    public int level = 1;
    /// <summary>
    /// Each new record starts at level 1 with its own four-slot trained array, all zeros.
    /// </summary>
    public int[] trained = new int[4];
}

[System.Serializable]
public class MinionBookData
{
    public int slots;
    public int bank;
    public MinionSeed[] seeds;
    public MinionRecord[] minions;
    public int[] outUids;
    public int[] outTrain;
    public int[] giftSeeds;
    public int carry;
    public int carryFree;
    public int carryMax;
    public int carryCost;
    public string[] services;
    public int slotsTailor = -1;      // -1 = unset
    public int ruleVersion;
}
