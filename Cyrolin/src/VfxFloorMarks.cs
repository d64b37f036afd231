using System.Collections.Generic;
using UnityEngine;

// Marks on the floor under bodies: hit marks on monsters, drip trails of bleeding bodies and the remains of the dead. Marks go into a fixed ring of the most recent ones; the oldest is stopped to make room.
public sealed class VfxFloorMarks : ILateTickable
{
    /// <summary>
    /// Only 48 marks live at once; the 49th stops the oldest.
    /// </summary>
    public const int RING_SIZE = 48;
    /// <summary>
    /// Rolled once per passed gap; a failed roll still uses up the gap.
    /// </summary>
    public const float HIT_CHANCE = 0.35f;
    public const float TRAIL_MIN_MOVE = 0.1f;
    private const string TRAIL_ID = "floor_blood_trail";
    private const int GAP_TABLE_LIMIT = 256;

    // A monster wears its own mark; any other body the generic blood decal.
    private static string MarkId(Transform body)
    {
        EnemyStats monster = body.GetComponent<EnemyStats>();
        return monster != null ? VfxMonsterMarks.MarkFor(monster.MobID) : "floor_blood";
    }

    private static VfxFloorMarks instance;
    private int ringNext;
    private static VfxFloorMarks Instance
    {
        get
        {
            // Created and registered with the tick manager on first use, once.
            if (instance != null) return instance;
            instance = new VfxFloorMarks();
            TickManager.Instance.RegisterLateTickable(instance);
            return instance;
        }
    }

    // A hit on a body: once per the mark's gap, and then only by the hit chance.
    public static void Hit(Transform body)
    {
        if (body == null) return;
        Instance.HitInternal(body);
    }
    // One mark at the body's feet, right away.
    public static void Mark(Transform body)
    {
        if (body == null) return;
        Instance.Place(MarkId(body), VfxTarget.Get(body).Feet);
    }
    // A body's remains: the monster's own mark at the feet, or the generic body for anything else.
    public static void Death(Transform body)
    {
        if (body == null) return;
        EnemyStats monster = body.GetComponent<EnemyStats>();
        string id = monster != null ? VfxMonsterMarks.MarkFor(monster.MobID) : "fl_body";
        Instance.Place(id, VfxTarget.Get(body).Feet);
    }

    // The presence signal, both edges: arming the body's own drip, or winding down to none.
    public static void SetBleeding(Transform body, bool bleeding)
    {
        // Ending a bleed before anything has created the instance does nothing, rather than
        // creating one to remove nothing.
        if (body == null || (!bleeding && instance == null)) return;
        Instance.SetBleedingInternal(body, bleeding);
    }

    // A mark of the given effect at an exact place, into the ring.
    public static void PlaceAt(string id, Vector3 feet)
    {
        Instance.Place(id, feet);
    }

    // Every bleeding body whose trail gap has passed drops one mark, unless it has not moved far enough since the last one.
    public void OnLateTick(float deltaTime)
    {
        float now = Time.time;
        // Walks backwards so RemoveAt does not skip entries. Destroyed bodies compare equal to
        // null and are dropped here.
        for (int i = bleeders.Count - 1; i >= 0; i--)
        {
            Bleeder bleeder = bleeders[i];
            if (bleeder.Body == null) { bleeders.RemoveAt(i); continue; }
            if (now < bleeder.NextAt) continue;
            // The next time is set even when no mark drops, so a body standing still is checked
            // once per gap, not every tick.
            bleeder.NextAt = now + GapSeconds(TRAIL_ID);

            Vector3 feet = VfxTarget.Get(bleeder.Body).Feet;
            // With TRAIL_MIN_MOVE 0.1, a body that moved 0.1 units or less since its last drop
            // leaves no mark.
            if (Vector3.Distance(feet, bleeder.LastDrop) <= TRAIL_MIN_MOVE) continue;
            bleeder.LastDrop = feet;
            Place(TRAIL_ID, feet);
        }
    }
    private void HitInternal(Transform body)
    {
        float now = Time.time;
        int id = body.GetInstanceID();
        float due;
        // The gap is set before the chance roll, so at most one mark falls per gap.
        if (nextHitAt.TryGetValue(id, out due) && now < due) return;
        // The purge drops only ended gaps, so the table can stay above the limit while many gaps
        // are still running.
        if (nextHitAt.Count > GAP_TABLE_LIMIT) PurgeGaps(now);
        string artId = MarkId(body);
        nextHitAt[id] = now + GapSeconds(artId);

        if (Random.value >= HIT_CHANCE) return;
        Place(artId, VfxTarget.Get(body).Feet);
    }
    private void SetBleedingInternal(Transform body, bool bleeding)
    {
        for (int i = 0; i < bleeders.Count; i++)
        {
            // Bodies are matched by reference. Arming an already bleeding body keeps its existing
            // timer and adds no duplicate.
            if (bleeders[i].Body != body) continue;
            if (!bleeding) bleeders.RemoveAt(i);
            return;
        }
        if (!bleeding) return;
        // The first drop waits a full gap and needs the body to have moved from where it stood
        // when armed.
        bleeders.Add(new Bleeder { Body = body, LastDrop = VfxTarget.Get(body).Feet, NextAt = Time.time + GapSeconds(TRAIL_ID) });
    }
    // No mark where the feet stand inside a collider; the ring's oldest mark is stopped to make room.
    private void Place(string id, Vector3 feet)
    {
        // -1 means not yet looked up. If the layer does not exist the mask is 0 and the overlap
        // check is skipped.
        if (blockMask < 0) blockMask = LayerMask.GetMask("Coliders");
        if (blockMask != 0 && Physics2D.OverlapPoint(feet, blockMask) != null) return;

        // The slot being reused has its old mark stopped first; on the first pass round the ring
        // the slot holds a default handle.
        VfxPlayer.Instance.Stop(ring[ringNext], true);
        var spot = new VfxSpot { Position = new Vector2(feet.x, feet.y), Anchor = VfxAnchor.Ground, Row = -1 };
        ring[ringNext] = VfxPlayer.Instance.Play(id, spot);
        ringNext = (ringNext + 1) % RING_SIZE;
    }

    private static float GapSeconds(string id)
    {
        VfxDef def = VfxTable.Find(id);
        // A missing record gives a zero gap, which means no throttling. A TrailEveryMs of 400
        // gives 0.4 s.
        return def == null ? 0f : def.TrailEveryMs / 1000f;
    }

    // Once the table grows past its limit, every gap that has ended is dropped; the keys are collected first since the dictionary cannot change while it is walked.
    private void PurgeGaps(float now)
    {
        var finished = new List<int>(GAP_TABLE_LIMIT);
        foreach (KeyValuePair<int, float> gap in nextHitAt)
        {
            if (gap.Value <= now) finished.Add(gap.Key);
        }
        for (int i = 0; i < finished.Count; i++) nextHitAt.Remove(finished[i]);
    }

    private readonly VfxHandle[] ring = new VfxHandle[RING_SIZE];
    private readonly Dictionary<int, float> nextHitAt = new Dictionary<int, float>(64);
    private readonly List<Bleeder> bleeders = new List<Bleeder>(16);
    private int blockMask = -1;

    private sealed class Bleeder
    {
        public Transform Body;
        public Vector3 LastDrop;
        public float NextAt;
    }
}
