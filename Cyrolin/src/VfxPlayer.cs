/*
 * Plays pooled visual effects by id and owns the shared container, the per-definition pools, and
 * the projectile and number subsystems. Every Play variant passes its work to PlayAt. PlayAt
 * resolves the definition and may drop a distant effect when the renderer budget is full.
 * Otherwise it takes an instance from that definition's pool and records it in the active list.
 * Each late tick advances active instances and releases those whose Tick returns false, then steps
 * projectiles, numbers and a throttled prewarm queue fed by atlas-family load events. A running
 * renderer count is adjusted at every begin, segment change and release, so the budget check never
 * has to scan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VfxPlayer : ILateTickable
{
    /// <summary>
    /// Upper bound on PrewarmOne calls per late tick, so a newly loaded family spreads instance
    /// creation over several frames.
    /// </summary>
    const int PREWARM_PER_FRAME = 2;

    /// <summary>
    /// Created lazily on first access; that first access also builds the container object,
    /// subscribes to library events and registers for late ticks.
    /// </summary>
    public static VfxPlayer Instance => _instance ?? (_instance = new VfxPlayer());
    static VfxPlayer _instance;

    public Transform Container => _container;

    public VfxSlots Slots { get; }
    public VfxProjectile Projectiles { get; }
    public VfxNumbers Numbers { get; }

    public Transform LocalPlayer { get; set; }

    readonly Transform _container;
    readonly Dictionary<string, VfxDef> _defs = new Dictionary<string, VfxDef>(256);
    readonly Dictionary<string, VfxPool> _pools = new Dictionary<string, VfxPool>(128);
    /// <summary>
    /// PoolFor assigns each pool the id _poolList.Count, so a handle's Pool field indexes this list
    /// directly.
    /// </summary>
    readonly List<VfxPool> _poolList = new List<VfxPool>(128);   // poolId → pool

    /// <summary>
    /// Kept by swap-removal; each instance's ActiveIndex mirrors its slot here so Release finds it
    /// without searching.
    /// </summary>
    readonly List<VfxInstance> _active = new List<VfxInstance>(128);

    readonly Queue<VfxPool> _prewarmQueue = new Queue<VfxPool>();
    /// <summary>
    /// Ids already warned about, so an unknown id is logged once rather than on every call.
    /// </summary>
    readonly HashSet<string> _unknown = new HashSet<string>();

    /// <summary>
    /// Sum of RendererCount over active instances, read by the distance budget check.
    /// </summary>
    int _activeRenderers;

    VfxPlayer()
    {
        GameObject go = new GameObject("VfxPlayer");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _container = go.transform;

        // Later table entries with the same Id overwrite earlier ones.
        foreach (VfxDef d in VfxTable.ALL) _defs[d.Id] = d;

        Slots = new VfxSlots(_container);
        Projectiles = new VfxProjectile(this);
        Numbers = new VfxNumbers(this);

        VfxLibrary.FamilyLoaded += OnFamilyLoaded;
        VfxLibrary.LightMaterialLoaded += OnLightMaterialLoaded;

        TickManager.Instance.RegisterLateTickable(this);
    }

    // ── 生成（高层）──

    public VfxHandle Play(string id, in VfxSpot spot, float holdSeconds = -1f)
        => PlayAt(id, spot, holdSeconds, 0f);

    /// <summary>
    /// The mask can change how many renderers the instance reports, so the running total is reduced
    /// before SetSegments and re-added after it.
    /// </summary>
    public VfxHandle PlaySegments(string id, in VfxSpot spot, ushort mask, float holdSeconds = -1f)
    {
        VfxHandle h = PlayAt(id, spot, holdSeconds, 0f);
        VfxInstance inst = InstanceOf(h);
        if (inst != null)
        {
            _activeRenderers -= inst.RendererCount;
            inst.SetSegments(mask);
            _activeRenderers += inst.RendererCount;
        }
        return h;
    }

    /// <summary>
    /// Starts playback at the impact frame's time; e.g. ImpactFrame 3 with Ms 80 begins 240 ms in.
    /// </summary>
    public VfxHandle PlayImpact(string id, in VfxSpot spot)
        => _defs.TryGetValue(id, out VfxDef d) ? PlayAt(id, spot, -1f, d.ImpactFrame * d.Ms) : VfxHandle.None;

    /// <summary>从指定帧起播</summary>
    public VfxHandle PlayFrom(string id, in VfxSpot spot, int frame)
        => _defs.TryGetValue(id ?? string.Empty, out VfxDef d) ? PlayAt(id, spot, -1f, frame * d.Ms) : VfxHandle.None;

    /// <summary>指定起播毫秒</summary>
    public VfxHandle PlayFromMs(string id, in VfxSpot spot, float startMs, float holdSeconds)
        => PlayAt(id, spot, holdSeconds, startMs);

    public void Stop(VfxHandle handle, bool immediate = false)
    {
        // Projectile handles carry the fixed negative pool id and are routed to the flight
        // pipeline, since InstanceOf would reject them.
        if (handle.Pool == VfxProjectile.POOL_ID) { Projectiles.Cancel(handle); return; }
        VfxInstance inst = InstanceOf(handle);
        if (inst == null) return;
        // A non-immediate stop leaves the instance in the active list; TickActive removes it once
        // its Tick returns false.
        if (immediate) Release(inst); else inst.Stop(Time.time, false);
    }

    public bool IsActive(VfxHandle handle) => InstanceOf(handle)?.Active ?? false;

    public void StopAll(Transform owner)
    {
        if (owner == null) return;
        // Runs backwards because ReleaseAt moves the last element into the freed slot, and that
        // element has then already been checked.
        for (int i = _active.Count - 1; i >= 0; i--)
            if (_active[i].Follow == owner) ReleaseAt(i);
    }

    public void SetTint(VfxHandle handle, Color tint)
    {
        VfxInstance inst = InstanceOf(handle);
        if (inst != null) inst.Tint = tint;
    }

    public void KeepBodyAlpha(VfxHandle handle) => InstanceOf(handle)?.KeepBodyAlpha();

    public VfxHandle Fly(string id, in VfxFlight flight)
    {
        _defs.TryGetValue(id ?? string.Empty, out VfxDef d);
        return Projectiles.Launch(d, in flight);
    }

    public bool TryGetDef(string id, out VfxDef def) => _defs.TryGetValue(id ?? string.Empty, out def);

    void OnLightMaterialLoaded()
    {
        for (int i = 0; i < _active.Count; i++)
            if (_active[i] != null) _active[i].ApplyLightMaterial();
    }

    // ── 帧循环 ──

    public void OnLateTick(float deltaTime)
    {
        float now = Time.time;
        // Instances tick before projectiles, so an impact spawned by a projectile arriving this
        // frame gets its first Tick next frame.
        TickActive(now);
        Projectiles.Tick(now, deltaTime);
        Numbers.Tick(now);
        StepPrewarm();
    }

    void TickActive(float now)
    {
        for (int i = _active.Count - 1; i >= 0; i--)
            if (!_active[i].Tick(now)) ReleaseAt(i);
    }

    // ── 内部 ──

    VfxHandle PlayAt(string id, in VfxSpot spot, float holdSeconds, float startOffsetMs)
    {
        if (!_defs.TryGetValue(id ?? string.Empty, out VfxDef def))
        {
            if (_unknown.Add(id ?? string.Empty)) Debug.LogWarning($"[WARNING][VfxPlayer][Play] unknown effect id '{id}'");
            return VfxHandle.None;
        }

        VfxLibrary.Preload(def.AtlasFamily);

        // Local effects are never dropped here; the others may be when they are far from the local
        // player while many renderers are active.
        if (!spot.Local && IsFarAndBudgetFull(def, in spot))
            return VfxHandle.None;

        VfxPool pool = PoolFor(def);
        // Length is 0 for looping effects and for held effects given no explicit hold time;
        // otherwise it is the one-shot length converted from milliseconds to seconds.
        float length = def.Loop || (def.HasHold && holdSeconds < 0f) ? 0f : VfxClock.OneShotLengthMs(def) / 1000f;
        VfxPoolResult<VfxInstance> result = pool.TryAcquire(Time.time, length, spot.Local);
        if (!result.Acquired) return VfxHandle.None;

        VfxInstance inst = result.Item;
        // A reused instance already holds its slot in _active, so only its old renderer
        // contribution is removed; the Begin below re-adds the new count.
        if (result.Action == VfxPoolAction.Reused)
        {
            // 被复用的槽已在列表里占着位置，直接覆写
            _activeRenderers -= inst.RendererCount;
        }
        else
        {
            inst.ActiveIndex = _active.Count;
            _active.Add(inst);
        }

        inst.Handle = result.Handle;
        inst.Pool = pool;

        VfxSpot s = spot;
        // Fills in the tracked main camera unless the caller supplied one or opted out of default
        // culling.
        if (s.CullCamera == null && !s.SkipDefaultCameraCull) s.CullCamera = ResolveCullCamera();
        inst.Begin(s, Time.time, holdSeconds, startOffsetMs);
        _activeRenderers += inst.RendererCount;
        return result.Handle;
    }

    internal static Camera ResolveCullCamera()
        => ObjectHelper.Current != null ? ObjectHelper.Current.GetTrackedMainCamera() : Camera.main;

    bool IsFarAndBudgetFull(VfxDef def, in VfxSpot spot)
    {
        // Nothing is skipped without a known local player; distance is measured in 2D from the
        // follow target if set, else from the spot position.
        if (LocalPlayer == null) return false;
        float dist = Vector2.Distance(spot.Follow != null ? (Vector2)spot.Follow.position : spot.Position, LocalPlayer.position);
        return VfxPoolPolicy.SkipForBudget(def.Priority, _activeRenderers, dist);
    }

    VfxPool PoolFor(VfxDef def)
    {
        if (_pools.TryGetValue(def.Id, out VfxPool p)) return p;

        p = new VfxPool(_poolList.Count, def, _container);
        _pools[def.Id] = p;
        _poolList.Add(p);
        return p;
    }

    VfxInstance InstanceOf(VfxHandle handle)
        => handle.IsValid && handle.Pool >= 0 && handle.Pool < _poolList.Count ? _poolList[handle.Pool].Get(handle) : null;

    void Release(VfxInstance inst)
    {
        int i = inst.ActiveIndex;
        // Proceeds only if the stored index still points at this instance, so an already released
        // instance is ignored.
        if (i >= 0 && i < _active.Count && ReferenceEquals(_active[i], inst)) ReleaseAt(i);
    }

    void ReleaseAt(int index)
    {
        VfxInstance inst = _active[index];
        int last = _active.Count - 1;
        // Swap-with-last removal. When index is the last slot, the instance is assigned onto
        // itself and then removed. Setting ActiveIndex to -1 after the moved item's index still
        // leaves it at -1.
        _active[index] = _active[last];
        _active[index].ActiveIndex = index;
        _active.RemoveAt(last);
        inst.ActiveIndex = -1;
        _activeRenderers -= inst.RendererCount;
        inst.End();
        inst.Pool.Release(inst.Handle);
    }

    void OnFamilyLoaded(string family)
    {
        Slots.Prewarm();
        foreach (VfxDef d in _defs.Values)
            if (d.AtlasFamily == family && d.Prewarm > 0) _prewarmQueue.Enqueue(PoolFor(d));
    }

    void StepPrewarm()
    {
        for (int n = 0; n < PREWARM_PER_FRAME && _prewarmQueue.Count > 0; n++)
        {
            // A pool stays at the head while PrewarmOne reports more to create; the call that
            // returns false still counts toward the per-frame limit.
            if (!_prewarmQueue.Peek().PrewarmOne()) _prewarmQueue.Dequeue();
        }
    }
}
