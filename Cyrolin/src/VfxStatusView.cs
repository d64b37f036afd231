/*
 * Keeps one body's looping status effects in step with its buffs and debuffs. Wanted turns the id
 * lists into a row per slot. Refresh compares that with what each slot plays and restarts only
 * slots that changed, while Clear stops all of them; both update the bleeding floor mark. State
 * persists between calls, so each Refresh needs the full current lists.
 */
using System.Collections.Generic;
using UnityEngine;

// One body's looping status effects: one VfxHandle per slot, started and
// stopped as the wanted set derived from its buffs and debuffs changes.
public sealed class VfxStatusView
{
    /// <summary>
    /// Slot constants index EffectIds, playing, wanted and handles, so their order must match
    /// EffectIds.
    /// </summary>
    public const int SLOT_COUNT = 11;
    public const int STUN = 0, SLEEP = 1, FROZEN = 2, SLOW = 3, MARK = 4,
        POISON = 5, BURN = 6, BLEED = 7, HOT = 8, SHIELD = 9, BUFF = 10;
    public const int OFF = -1;

    static readonly string[] EffectIds =
    {
        "st_stun", "st_sleep", "st_frozen", "st_slow", "st_marks",
        "st_poison", "st_burn", "st_bleed", "st_hot", "st_shield", "st_buff"
    };

    readonly Transform body;
    readonly bool isMonster;
    readonly VfxHandle[] handles = new VfxHandle[SLOT_COUNT];
    readonly int[] playing = new int[SLOT_COUNT]; // row playing per slot, OFF when none
    /// <summary>
    /// Scratch buffer that Refresh reuses on each call.
    /// </summary>
    readonly int[] wanted = new int[SLOT_COUNT];

    public VfxStatusView(Transform body, bool isMonster)
    {
        this.body = body;
        this.isMonster = isMonster;
        for (int i = 0; i < SLOT_COUNT; i++)
        {
            playing[i] = OFF;
        }
    }

    public static string EffectIdOf(int slot) => EffectIds[slot];

    // Maps buff and debuff ids to the row each slot wants, OFF when none.
    public static void Wanted(IList<int> buffs, IList<int> debuffs, bool monster, int[] result)
    {
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = OFF;
        }
        if (debuffs != null)
        {
            for (int i = 0; i < debuffs.Count; i++)
            {
                MarkDebuff(debuffs[i], result);
            }
        }
        if (buffs == null)
        {
            return;
        }
        for (int i = 0; i < buffs.Count; i++)
        {
            int buff = buffs[i];
            if (buff == 10 || buff == 13)
            {
                result[SHIELD] = 0;
            }
            else if (!monster)
            {
                result[BUFF] = 0; // monsters show no buff glow
            }
        }
    }

    // A slot whose wanted row changed stops its old effect and starts the new one.
    public void Refresh(IList<int> buffs, IList<int> debuffs)
    {
        // Does nothing when the body is null, including a destroyed Unity object.
        if (body == null)
        {
            return;
        }
        Wanted(buffs, debuffs, isMonster, wanted);
        for (int i = 0; i < SLOT_COUNT; i++)
        {
            // An unchanged row keeps its running effect uninterrupted.
            if (wanted[i] == playing[i])
            {
                continue;
            }
            if (playing[i] != OFF)
            {
                VfxPlayer.Instance.Stop(handles[i], true);
            }
            handles[i] = VfxHandle.None;
            playing[i] = wanted[i];
            if (wanted[i] != OFF)
            {
                handles[i] = Start(i, wanted[i]);
            }
        }
        // Bleeding floor marks follow the bleed slot.
        VfxFloorMarks.SetBleeding(body, wanted[BLEED] != OFF);
    }

    /// <summary>
    /// Resets every slot to OFF, so a later Refresh restarts each wanted effect.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < SLOT_COUNT; i++)
        {
            if (playing[i] != OFF)
            {
                VfxPlayer.Instance.Stop(handles[i], true);
            }
            handles[i] = VfxHandle.None;
            playing[i] = OFF;
        }
        if (body != null)
        {
            VfxFloorMarks.SetBleeding(body, false);
        }
    }

    /// <summary>
    /// The row chooses which row of the slot's effect plays on the body.
    /// </summary>
    VfxHandle Start(int slot, int row)
    {
        VfxSpot spot = new()
        {
            Follow = body, Anchor = VfxAnchor.Body, Row = row
        };
        return VfxPlayer.Instance.Play(EffectIds[slot], spot);
    }

    // Named debuffs drive their own slot; any other debuff may add a mark row.
    static void MarkDebuff(int debuff, int[] result)
    {
        // Listed ids switch on row 0 of their slot; any other id may add a mark row.
        switch (debuff)
        {
            case 1: result[STUN] = 0; return;
            case 6: result[SLEEP] = 0; return;
            case 13: result[FROZEN] = 0; return;
            case 2: result[SLOW] = 0; return;
            case 9010:
            case 9011:
            case 9012:
                result[POISON] = 0;
                return;
            case 9013:
            case 9020:
                result[BURN] = 0;
                return;
            case 9014:
            case 9030:
                result[BLEED] = 0;
                return;
            case 9015:
            case 9040:
                result[HOT] = 0;
                return;
            default:
                LowestMark(debuff, result);
                return;
        }
    }

    // Of several marks, the lowest row wins.
    static void LowestMark(int debuff, int[] result)
    {
        // For example, debuffs 7 and 5 map to rows 2 and 0, so the mark shows row 0 in either
        // order. Ids with no row change nothing.
        int row = MarkRow(debuff);
        if (row == OFF)
        {
            return;
        }
        if (result[MARK] == OFF || row < result[MARK])
        {
            result[MARK] = row;
        }
    }

    static int MarkRow(int debuff)
    {
        switch (debuff)
        {
            case 5: return 0;
            case 10: return 1;
            case 7: return 2;
            case 8:
            case 12: return 3;
            case 9:
            case 11:
            case 14:
            case 15:
            case 16: return 4;
            default: return OFF;
        }
    }
}
