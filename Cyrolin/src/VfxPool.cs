/*
 * Wraps a generic pool core for one effect definition. The core builds instances on demand and
 * decides, for each acquire, whether to create, reuse or refuse. Requests marked local are raised
 * to Critical priority, and pool growth is logged only at new high-water marks the policy selects.
 */
using System;
using UnityEngine;

// <summary>
// 一种 Def 一只池。
// </summary>
public sealed class VfxPool
{
    readonly VfxPoolCore<VfxInstance> _core;

    public readonly VfxDef Def;
    public int PoolId => _core.PoolId;
    public int ActiveCount => _core.ActiveCount;

    public VfxPool(int poolId, VfxDef def, Transform container)
    {
        Def = def;
        // A definition without a positive cap gets 8 instances.
        int cap = def.Cap > 0 ? def.Cap : 8;
        _core = new VfxPoolCore<VfxInstance>(poolId, () => new VfxInstance(def, container),
            def.Prewarm, cap, def.Priority);
    }

    public bool PrewarmOne() => _core.PrewarmOne();

    // ── 生成 ──

    public VfxPoolResult<VfxInstance> TryAcquire(float now, float lengthSeconds, bool local)
    {
        VfxPoolRequest req = new VfxPoolRequest { Now = now, LengthSeconds = lengthSeconds, Priority = local ? VfxPriority.Critical : Def.Priority };
        VfxPoolResult<VfxInstance> result = _core.TryAcquire(ref req);
        // 只在新的增长水位打日志
        if (result.Action == VfxPoolAction.Created && _core.Total > _lastLoggedTotal && VfxPoolPolicy.IsGrowthLogPoint(_core.Total))
        {
            _lastLoggedTotal = _core.Total;
            Debug.Log($"[INFO][VfxPool][TryAcquire] {Def.Id} grew to {_core.Total} of cap {_core.Cap}");
        }
        return result;
    }

    /// <summary>
    /// Highest total already logged; the Total &gt; _lastLoggedTotal check means the same total is
    /// never logged twice.
    /// </summary>
    int _lastLoggedTotal;

    public bool Release(VfxHandle handle) => _core.Release(handle);

    public VfxInstance Get(VfxHandle handle) => _core.Get(handle);
}
