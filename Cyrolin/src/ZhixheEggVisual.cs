/*
 * Hides an enemy's sprite and shows an egg effect that follows its body through three growth rows
 * over a ten-second hatch countdown. SetHatch records hatch times by network id in a static table
 * that every instance shares. Start and SetHatch derive each egg's birth time from that table.
 * LateUpdate maps age to a row and restarts the effect only when the row changes.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// Stone2-08 蝎喉甲虫蛋：boss 不可见，蛋体按孵化倒计时生长。
public sealed class ZhixheEggVisual : MonoBehaviour
{
    private const string Egg = "bx_zhixhe_egg";
    private const int GrowthRows = 3;

    private EnemyAnimator animator;
    private int row = -1;
    private VfxHandle fx;
    private float born;
    static readonly Dictionary<uint, float> hatchTimes = new Dictionary<uint, float>();
    static readonly List<uint> expired = new List<uint>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Attach()
    {
        hatchTimes.Clear();
        NewMapBehaviourVisuals.Register(64, Toggle);
    }

    public static void ClearHatchTimes()
    {
        hatchTimes.Clear();
    }

    public static void SetHatch(uint egg, float secondsLeft)
    {
        // Hatch times already in the past are pruned first, collected into expired because a
        // Dictionary cannot be changed while it is being enumerated.
        float now = Time.time;
        foreach (KeyValuePair<uint, float> e in hatchTimes)
        {
            if (e.Value < now) expired.Add(e.Key);
        }
        foreach (uint id in expired) hatchTimes.Remove(id);
        expired.Clear();
        hatchTimes[egg] = now + secondsLeft;
        NetworkIdentity identity;
        ZhixheEggVisual visual;
        // An egg already spawned on this client is updated at once, while one spawned later reads
        // its birth time in Start.
        if (NetworkClient.spawned.TryGetValue(egg, out identity) && identity != null
            && identity.TryGetComponent(out visual))
            visual.born = BornFor(egg, now);
    }

    public static float BornFor(uint egg, float now)
    {
        return hatchTimes.TryGetValue(egg, out float hatchAt) ? Born(hatchAt) : now;
    }

    public static float Born(float hatchAt)
    {
        // Birth is ten seconds before hatching, so a hatch time of 25 gives 15.
        return hatchAt - 10f;
    }

    static void Toggle(GameObject enemy, bool on)
    {
        if (enemy == null) return;
        var old = enemy.GetComponent<ZhixheEggVisual>();
        if (on && old == null) enemy.AddComponent<ZhixheEggVisual>();
        else if (!on && old != null) Destroy(old);
    }

    public static int GrowthRow(float age)
    {
        // Over ten seconds, age 4 gives floor(1.2) = 1, and age 12 gives 3, which clamps to row 2.
        return Mathf.Clamp(Mathf.FloorToInt(age * GrowthRows / 10f), 0, GrowthRows - 1);
    }

    void Start()
    {
        animator = GetComponent<EnemyAnimator>();
        born = TryGetComponent<NetworkIdentity>(out NetworkIdentity identity)
            ? BornFor(identity.netId, Time.time) : Time.time;
    }

    void LateUpdate()
    {
        if (animator != null && animator.spriteRenderer != null && animator.spriteRenderer.enabled)
            animator.spriteRenderer.enabled = false;
        int want = GrowthRow(Time.time - born);
        // Row starts at -1, so the first LateUpdate always plays the effect.
        if (want == row) return;
        row = want;
        VfxPlayer.Instance.Stop(fx, true);
        fx = VfxPlayer.Instance.Play(Egg, new VfxSpot
        {
            Follow = transform,
            Anchor = VfxAnchor.Body,
            Row = row
        });
    }

    void OnDestroy()
    {
        VfxPlayer.Instance.Stop(fx, true);
        if (animator != null && animator.spriteRenderer != null)
            animator.spriteRenderer.enabled = true;
    }
}
