/*
 * Ranks the enemies and players around the local player and steps the current target through them.
 * ScanMonsters runs an enemy-layer box query into the shared MonsterHits buffer and keeps the hits
 * that pass the range, facing-cone and line-of-sight tests. It sorts them into the shared
 * MonsterPicks list with the comparer that TargetingSettings.Priority selects, and Candidates
 * copies that list out. Players applies PvP, guild, party, friend and level filters with the same
 * range, cone and sight tests, then sorts by distance. Cycle merges both lists through
 * BuildCycleOrder and hands a start index to StepTo, while _pressPick records the monster the last
 * press chose.
 */
using UnityEngine;
using System.Collections.Generic;

// Client-side auto-targeting: ranks the monsters and players around the local player.
public static class AutoTargeting
{
    /// <summary>
    /// Window for the OnlyAttackers filter in Players; the monster ranking uses its own 5-second
    /// window in HitRecently.
    /// </summary>
    public const float RecentAttackerSeconds = 30f;

    /// <summary>
    /// Indexed by TargetingSettings.PickArea and halved into a half-angle, so 90 allows 45 degrees
    /// either side of facing; 360 gives 180, which turns the cone test off because that test runs
    /// only below 180.
    /// </summary>
    static readonly float[] PickAreaDegrees = { 90f, 180f, 360f };

    // Indexed by PlayerAnimatorC.walking_dir.
    static readonly Vector2[] FacingVectors = { Vector2.down, Vector2.left, Vector2.right, Vector2.up };

    /// <summary>
    /// Not readonly because QueryMonsters replaces it with a larger array, and the grown size is
    /// kept for later scans.
    /// </summary>
    static Collider2D[] MonsterHits = new Collider2D[32];

    static readonly RaycastHit2D[] SightHits = new RaycastHit2D[16];

    /// <summary>
    /// Results of the last ScanMonsters call: the object, its stats, its distance, and whether it
    /// hit the player in the last five seconds; each scan clears and refills it.
    /// </summary>
    static readonly List<(GameObject go, EnemyStats stats, float dist, bool hit)> MonsterPicks = new List<(GameObject go, EnemyStats stats, float dist, bool hit)>(32);

    static readonly int EnemyMask = LayerMask.GetMask("Enemy");

    // Indexed by TargetingSettings.Priority: 0 nearest, 1 lowest HP, 2 highest level, 3 recent attackers first.
    static readonly System.Comparison<(GameObject go, EnemyStats stats, float dist, bool hit)>[] MonsterOrder =
    {
        new MonsterComparer(0).Compare,
        new MonsterComparer(1).Compare,
        new MonsterComparer(2).Compare,
        new MonsterComparer(3).Compare,
    };

    /// <summary>
    /// A default struct has useLayerMask false, which InSight reads as a sign that Init has not run
    /// yet.
    /// </summary>
    static ContactFilter2D _wallFilter;
    /// <summary>
    /// Set only when SetManualTarget accepts the pick; Cycle uses it to tell its own pick apart
    /// from a target chosen some other way.
    /// </summary>
    static GameObject _pressPick; // the monster the last cycle press selected

    public static void Init()
    {
        // Blockers come from the "Coliders" layer, triggers included.
        _wallFilter = new ContactFilter2D { useLayerMask = true, layerMask = LayerMask.GetMask("Coliders"), useTriggers = true };
    }

    // Line of sight from the player to the target: any collider on the ray that is not an enemy, a player or a decoy blocks it.
    public static bool InSight(Vector2 origin, Vector2 toTarget, float dist)
    {
        // Lazy setup, so InSight works even if Init was never called.
        if (!_wallFilter.useLayerMask) Init();
        int count = Physics2D.Raycast(origin, toTarget, _wallFilter, SightHits, dist);
        for (int i = 0; i < count; i++)
        {
            Collider2D hit = SightHits[i].collider;
            // Enemies, players and decoys on the ray are passed through, and the first other
            // collider ends the test; with no hits at all the target counts as visible.
            bool mobile = hit.CompareTag("Enemy") || hit.CompareTag("Player") || hit.CompareTag("decoy");
            if (!mobile) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns a unit direction, taken from the first source that applies: current velocity, the
    /// animator's WalkFacing, the animator's walking_dir, and down when there is no animator.
    /// </summary>
    public static Vector2 Facing(GameObject player)
    {
        // the actual last step wins while moving
        var rb = player.GetComponent<Rigidbody2D>();
        // A squared speed of 0.01 is a speed of 0.1 units per second; slower movement counts as
        // standing still.
        if (rb != null && rb.linearVelocity.sqrMagnitude > 0.01f) return rb.linearVelocity.normalized;
        var anim = player.GetComponent<PlayerAnimatorC>();
        if (anim == null) return Vector2.down;
        if (anim.WalkFacing != Vector2.zero)
            return anim.WalkFacing;
        return FacingVectors[(int)anim.walking_dir];
    }

    // Enemy colliders inside the box, sorted by z; the buffer doubles until the query no longer fills it.
    static int QueryMonsters(Vector2 origin, Vector2 area)
    {
        // Triggers are included exactly when the global Physics2D setting includes them.
        var filter = new ContactFilter2D { useLayerMask = true, layerMask = EnemyMask, useTriggers = Physics2D.queriesHitTriggers };
        int count;
        // A full buffer may mean hits were cut off, so the array doubles and the query reruns: 32
        // hits in 32 slots grow it to 64, and 40 hits then end the loop.
        while ((count = Physics2D.OverlapBox(origin, area, 0f, filter, MonsterHits)) == MonsterHits.Length)
            System.Array.Resize(ref MonsterHits, MonsterHits.Length * 2);
        // Insertion sort by ascending z; colliders with equal z keep the query's order.
        for (int i = 1; i < count; i++)
        {
            Collider2D current = MonsterHits[i];
            float z = current.transform.position.z;
            int j = i;
            for (; j > 0 && MonsterHits[j - 1].transform.position.z > z; j--)
                MonsterHits[j] = MonsterHits[j - 1];
            MonsterHits[j] = current;
        }
        return count;
    }

    /// <summary>
    /// Linear search, so an enemy with several colliders is listed only once.
    /// </summary>
    static bool ContainsMonster(GameObject go)
    {
        for (int i = 0; i < MonsterPicks.Count; i++) if (MonsterPicks[i].go == go) return true;
        return false;
    }

    /// <summary>
    /// Null stats count as not a totem.
    /// </summary>
    public static bool IsTownTotem(EnemyStats stats) => stats != null && (stats.MobID == 310 || stats.MobID == 311);

    /// <summary>
    /// True when go is in the controller's attacker list with a hit less than 5 seconds ago; a null
    /// controller gives false.
    /// </summary>
    static bool HitRecently(PlayerTargetController controller, GameObject go, float now)
    {
        if (controller == null) return false;
        foreach (PlayerTargetController.Attacker attacker in controller.RecentAttackers)
            if (attacker.Who == go && now - attacker.LastHit < 5f) return true;
        return false;
    }

    static void ScanMonsters(GameObject player)
    {
        MonsterPicks.Clear();
        var origin = (Vector2)player.transform.position;
        float range = TargetingSettings.PickRangeUnits;
        float halfAngle = PickAreaDegrees[TargetingSettings.PickArea] * 0.5f;
        Vector2 front = Facing(player);
        int priority = TargetingSettings.Priority;
        // Only the orderings that weigh recent hits need the attacker list.
        PlayerTargetController controller = priority == 0 || priority == 3 ? player.GetComponent<PlayerTargetController>() : null;
        float now = Time.time;
        // The box has a side of twice the range around the player; the circular range test follows
        // for each hit.
        int count = QueryMonsters(origin, new Vector2(range * 2f, range * 2f));
        for (int i = 0; i < count; i++)
        {
            Collider2D hit = MonsterHits[i];
            if (!hit.CompareTag("Enemy")) continue;
            var stats = hit.GetComponent<EnemyStats>();
            // Dead monsters, town banners and MobID 311 are dropped; a totem with MobID 310 still
            // passes and is sorted last by the comparer.
            if (stats == null || stats.CurrentHP <= 0 || stats.IsTownBanner || stats.MobID == 311) continue;
            Vector2 to = (Vector2)hit.transform.position - origin;
            float dist = to.magnitude;
            if (dist > range) continue;
            // A monster on the player's own spot has no direction, so it skips the cone test.
            if (halfAngle < 180 && dist > 0.0001f && Vector2.Angle(front, to) > halfAngle) continue;
            // Line of sight is checked only when PickBehindObstacles is off.
            if (!TargetingSettings.PickBehindObstacles && !InSight(origin, to, dist)) continue;
            if (ContainsMonster(hit.gameObject)) continue;
            MonsterPicks.Add((hit.gameObject, stats, dist, HitRecently(controller, hit.gameObject, now)));
        }
        // Clears the used slots so the shared buffer holds no collider references between scans.
        System.Array.Clear(MonsterHits, 0, count);
        // List.Sort is not stable, so picks that the comparer scores as equal may come out in any
        // order.
        MonsterPicks.Sort(MonsterOrder[priority]);
    }

    /// <summary>
    /// Returns a new list, so callers can keep it after the next scan overwrites MonsterPicks.
    /// </summary>
    public static System.Collections.Generic.List<GameObject> Candidates(GameObject player)
    {
        ScanMonsters(player);
        var gos = new System.Collections.Generic.List<GameObject>(MonsterPicks.Count);
        foreach (var c in MonsterPicks) gos.Add(c.go);
        return gos;
    }

    // Each press steps one place further along the current ranking.
    public static GameObject Pick(GameObject player, GameObject current = null)
    {
        var candidates = Candidates(player);
        if (candidates.Count == 0) return null;

        // Stays -1 when current is null or no longer ranked, so the first candidate is returned.
        int idx = -1;
        if (current != null)
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i] == current) { idx = i; break; }
        // Wraps around: with 3 candidates and current at index 2, (2 + 1) % 3 gives 0.
        return candidates[(idx + 1) % candidates.Count];
    }

    /// <summary>
    /// Moves the manual target one step along the merged monster and player order, and restarts at
    /// the front when the current target is not in it.
    /// </summary>
    public static void Cycle(GameObject player, GameObject current)
    {
        var controller = player.GetComponent<PlayerTargetController>();
        // Without a target controller nothing can be selected.
        if (controller == null) return;
        var monsters = Candidates(player);
        var players = Players(player);
        var origin = (Vector2)player.transform.position;
        var order = BuildCycleOrder(origin, monsters, players);
        if (order.Count == 0) return;
        // The best-ranked monster under the current priority.
        GameObject head = monsters.Count > 0 ? monsters[0] : null;
        // An enemy target that this code did not pick is abandoned when the best-ranked monster is
        // nearer, and the cycle restarts at the front instead of stepping past it.
        if (current != null && current != _pressPick && current.CompareTag("Enemy")
            && head != null && head != current && Nearer(origin, head, current))
        {
            StepTo(order, current, controller, 0, false);
            return;
        }
        int i = -1;
        for (int k = 0; k < order.Count; k++)
            if (order[k].go == current) { i = k; break; }
        // current is null or has fallen out of range or out of the filters, so the cycle starts
        // from the front without wrapping.
        if (i < 0)
        {
            StepTo(order, current, controller, 0, false);
            return;
        }
        // Next entry after current; past the end it wraps to the front once.
        StepTo(order, current, controller, i + 1, true);
    }

    // Monsters and players interleaved by distance, or as TargetingSettings.Mixed prefers.
    static System.Collections.Generic.List<(GameObject go, bool isPlayer)> BuildCycleOrder(Vector2 origin, System.Collections.Generic.List<GameObject> monsters, System.Collections.Generic.List<GameObject> players)
    {
        // Merge step: each input keeps its own order and only the two heads are compared, so the
        // monster priority order survives between players.
        var ordered = new System.Collections.Generic.List<(GameObject go, bool isPlayer)>(monsters.Count + players.Count);
        int m = 0, p = 0;
        while (m < monsters.Count && p < players.Count)
        {
            float dm = Vector2.Distance(monsters[m].transform.position, origin);
            float dp = Vector2.Distance(players[p].transform.position, origin);
            // Default example: a monster head at 3 units and a player head at 2 puts the player
            // first; equal distances also go to the player.
            if (MonsterWins(dm, dp)) ordered.Add((monsters[m++], false));
            else ordered.Add((players[p++], true));
        }
        while (m < monsters.Count) ordered.Add((monsters[m++], false));
        while (p < players.Count) ordered.Add((players[p++], true));
        return ordered;
    }

    static void PressPick(PlayerTargetController controller, GameObject monster)
    {
        // _pressPick changes only when the controller accepts the target.
        if (controller.SetManualTarget(monster)) _pressPick = monster;
    }

    /// <summary>
    /// Compares squared distances; a tie does not count as nearer.
    /// </summary>
    static bool Nearer(Vector2 origin, GameObject a, GameObject b) => ((Vector2)a.transform.position - origin).sqrMagnitude < ((Vector2)b.transform.position - origin).sqrMagnitude;

    /// <summary>
    /// Offers every eligible player to the server at once; returns false without a request when
    /// none are eligible or the controller is missing, and otherwise returns the request's own
    /// result.
    /// </summary>
    public static bool RequestPlayer(GameObject player, System.Action<GameObject> reply)
    {
        var candidates = Players(player);
        var controller = player.GetComponent<PlayerTargetController>();
        return candidates.Count > 0 && controller != null && controller.RequestCombatTargetSelection(candidates.ToArray(), reply, false);
    }

    // Eligible players in range, nearest first.
    public static System.Collections.Generic.List<GameObject> Players(GameObject player)
    {
        var ordered = new System.Collections.Generic.List<GameObject>();
        var general = player.GetComponent<PlayerGeneral>();
        var pvp = player.GetComponent<PlayerPVPDamage>();
        // The list stays empty unless both PvP components exist, auto player targeting is on and
        // PvP is enabled for the local player.
        if (general == null || pvp == null || !TargetingSettings.AutoPlayers || !pvp.isPVPenabled) return ordered;
        string mode = general.ObjectHelper.PVPmodeOn;
        // Only these two modes target players at all.
        if (mode != "HuntMode" && mode != "PKMode") return ordered;
        var account = general.PlayerAccountInfo;
        var guild = player.GetComponent<PlayerGuild>();
        var friends = player.GetComponent<PlayerFriendsController>();
        var targets = player.GetComponent<PlayerTargetController>();
        var stats = player.GetComponent<PlayerStats>();
        var origin = (Vector2)player.transform.position;
        float radius = TargetingSettings.PickRangeUnits;
        float angle = PickAreaDegrees[TargetingSettings.PickArea] * 0.5f;
        Vector2 front = Facing(player);
        var hits = new System.Collections.Generic.List<(GameObject go, float dist)>();
        var pickArea = new Vector2(radius * 2f, radius * 2f);
        // The box side is twice the radius; the circular test comes later for each player.
        foreach (var col in Physics2D.OverlapBoxAll(origin, pickArea, 0f, LayerMask.GetMask("Player")))
        {
            var go = col.gameObject;
            if (go == player || !col.CompareTag("Player")) continue;
            // A player with several colliders is counted once.
            if (hits.Exists(p => p.go == go)) continue;
            var otherPvp = go.GetComponent<PlayerPVPDamage>();
            var acc = go.GetComponent<PlayerAccountInfo>();
            var otherStats = go.GetComponent<PlayerStats>();
            var death = go.GetComponent<PlayerDeath>();
            if (otherPvp == null || acc == null || otherStats == null || !otherPvp.isPVPenabled || otherStats.CurrentHP <= 0) continue;
            if (death != null && death.isPlayerDead) continue;
            // Arena rules replace the mode rules only when both players are in the arena.
            bool arena = pvp.isInArena && otherPvp.isInArena;
            if (arena)
            {
                // Without a local account there are no arena targets.
                if (account == null || !account.IsArenaEnemyOf(acc)) continue;
            }
            else if (mode == "HuntMode" && !acc.isPlayerPK && (!acc.PKflaggedNow || TargetingSettings.BluePicks != 0)) continue;
            var otherGuild = go.GetComponent<PlayerGuild>();
            // A guild ID of 0 is excluded, so two guildless players are not treated as guildmates.
            if (TargetingSettings.NeverGuild && guild != null && otherGuild != null && guild.PlayerGuildID != 0 && guild.PlayerGuildID == otherGuild.PlayerGuildID) continue;
            // With a known ally, only the ally guild is skipped; without one, every player in a
            // different positive guild is skipped.
            if (TargetingSettings.NeverAllies && guild != null && otherGuild != null && otherGuild.PlayerGuildID > 0
                && (guild.AllyKnown ? guild.AllyGuildID == otherGuild.PlayerGuildID : otherGuild.PlayerGuildID != guild.PlayerGuildID)) continue;
            var pge = go.GetComponent<PlayerGeneral>();
            // An empty own party ID never matches, so partyless players are not skipped here.
            if (TargetingSettings.NeverParty && pge != null && !string.IsNullOrEmpty(general._partyID) && pge._partyID == general._partyID) continue;
            if (TargetingSettings.NeverFriends && friends != null && IsFriend(friends, acc.PlayerNickname)) continue;
            // In PKMode outside the arena, players with PvpColour 0 are skipped when NeverWhite is
            // set.
            if (TargetingSettings.NeverWhite && mode == "PKMode" && !arena && otherPvp.PvpColour == 0) continue;
            // Keeps only players who hit the local player within RecentAttackerSeconds; with no
            // target controller, everyone is skipped.
            if (TargetingSettings.OnlyAttackers && (targets == null || !targets.RecentAttackers.Exists(a => a.Who == go && Time.time - a.LastHit <= RecentAttackerSeconds))) continue;
            int levelGap = TargetingSettings.LevelGapLevels;
            // Skips players at least levelGap levels below the local player: a gap of 10 at level
            // 50 skips level 40 but keeps 41, and higher-level players are never skipped by this
            // check.
            if (levelGap > 0 && stats != null && stats.PlayerLevel - otherStats.PlayerLevel >= levelGap) continue;
            Vector2 to = (Vector2)go.transform.position - origin;
            float dist = to.magnitude;
            if (dist > radius) continue;
            if (angle < 180 && dist > 0.0001f && Vector2.Angle(front, to) > angle) continue;
            if (!TargetingSettings.PickBehindObstacles && !InSight(origin, to, dist)) continue;
            hits.Add((go, dist));
        }
        hits.Sort((a, b) => a.dist.CompareTo(b.dist));
        foreach (var h in hits) ordered.Add(h.go);
        return ordered;
    }

    static bool IsFriend(PlayerFriendsController friends, string nick)
    {
        // An empty nickname never counts as a friend.
        if (string.IsNullOrEmpty(nick)) return false;
        foreach (string friend in friends.OnlineFriends) if (friend == nick) return true;
        foreach (string friend in friends.OfflineFriends) if (friend == nick) return true;
        return false;
    }

    // TargetingSettings.Mixed: 1 monsters first, 2 players first, otherwise the nearer one.
    public static bool MonsterWins(float monsterDist, float playerDist)
    {
        // Under the default, ties go to the player because the test is strict.
        switch (TargetingSettings.Mixed)
        {
            case 1: return true;
            case 2: return false;
            default: return monsterDist < playerDist;
        }
    }

    // A monster is pressed directly; a run of players is offered to the server, falling back to the next entry when nothing is selected.
    static void StepTo(System.Collections.Generic.List<(GameObject go, bool isPlayer)> order, GameObject current, PlayerTargetController controller, int start, bool allowWrap)
    {
        // Past the end, it wraps once to index 0 with wrapping turned off, which bounds the
        // recursion.
        if (start >= order.Count) { if (allowWrap) StepTo(order, current, controller, 0, false); return; }
        if (!order[start].isPlayer)
        {
            GameObject go = order[start].go;
            // A press on the current target is skipped.
            if (go != current) PressPick(controller, go);
            return;
        }
        var rotation = new System.Collections.Generic.List<GameObject>();
        int next = start;
        while (next < order.Count && order[next].isPlayer) rotation.Add(order[next++].go);
        System.Action fallback = () => { if (next < order.Count) { GameObject go = order[next].go; if (go != current) PressPick(controller, go); } else if (allowWrap) StepTo(order, current, controller, 0, false); };
        // When the request is accepted the reply arrives later and a null selection runs fallback;
        // a refused request runs fallback at once.
        if (controller.RequestCombatTargetSelection(rotation.ToArray(), delegate (GameObject selected)
        {
            // Players go through SetManualCombatTarget, so _pressPick is not updated for them.
            if (selected != null) { if (selected != current) controller.SetManualCombatTarget(selected); }
            else fallback();
        }, false)) return;
        fallback();
    }

    /// <summary>
    /// Orders MonsterPicks entries; MonsterOrder holds one instance for each priority value.
    /// </summary>
    sealed class MonsterComparer
    {
        readonly int priority;
        public MonsterComparer(int priority) => this.priority = priority;

        /// <summary>
        /// Every priority falls back to distance once its own keys tie; a.stats and b.stats are
        /// never null here because ScanMonsters drops null stats. With priority 0 at equal
        /// distance, monsters that did not hit recently come first.
        /// </summary>
        public int Compare((GameObject go, EnemyStats stats, float dist, bool hit) a, (GameObject go, EnemyStats stats, float dist, bool hit) b)
        {
            // Town totems always go last.
            bool aTotem = IsTownTotem(a.stats);
            bool bTotem = IsTownTotem(b.stats);
            if (aTotem != bTotem) return aTotem ? 1 : -1;
            if (priority == 1 && a.stats.CurrentHP != b.stats.CurrentHP) return a.stats.CurrentHP.CompareTo(b.stats.CurrentHP);
            if (priority == 2)
            {
                if (a.stats.Level != b.stats.Level) return b.stats.Level.CompareTo(a.stats.Level);
                if (a.stats.MaxHP != b.stats.MaxHP) return b.stats.MaxHP.CompareTo(a.stats.MaxHP);
            }
            if (priority == 3 && a.hit != b.hit) return a.hit ? -1 : 1;
            int byDist = a.dist.CompareTo(b.dist);
            if (byDist != 0) return byDist;
            if (priority == 0 && a.hit != b.hit) return a.hit ? 1 : -1;
            return 0;
        }
    }
}
