/*
 * Moves pooled sprite projectiles from a source to a target and, on arrival, fires the flight's
 * callbacks and plays its impact effect through the owning VfxPlayer. Launch takes frames from the
 * caller or the library, acquires a Flight from a fixed-id pool and places it. Tick steps each
 * flight either by speed or by a fixed travel time, re-aiming at a live target every frame. Land
 * returns the flight to the pool, hides it and, for arrivals, hands off to Arrive. With no frames
 * or no pool slot, the flight resolves at once without moving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// <summary>
// 飞行物管线：池化的飞行精灵从起点飞向目标，落地时播放命中效果。
// </summary>
public sealed class VfxProjectile
{
    /// <summary>
    /// Negative so it never collides with VfxPlayer pool ids, which start at 0; Stop relies on this
    /// to route handles here.
    /// </summary>
    public const int POOL_ID = -2;
    const int PREWARM = 6;
    const int CAP = 64;
    const float DEFAULT_SPEED = 6f;
    const float DEFAULT_FRAME_MS = 80f;
    const float MISS_FADE_SECONDS = 0.1f;
    const float ARRIVE_DISTANCE = 0.02f;

    readonly VfxPlayer _owner;
    readonly VfxPoolCore<Flight> _pool;
    readonly List<Flight> _active = new List<Flight>(32);

    public VfxProjectile(VfxPlayer owner)
    {
        _owner = owner;
        _pool = new VfxPoolCore<Flight>(POOL_ID, CreateFlight, PREWARM, CAP, VfxPriority.High);
        // Fills the pool up front by calling PrewarmOne until it reports nothing left.
        while (_pool.PrewarmOne()) { }
    }

    // ── 生成 ──

    public VfxHandle Launch(VfxDef def, in VfxFlight flight)
    {
        Sprite[] frames = flight.Sprites;
        if (frames == null && !(def is null))
        {
            VfxLibrary.Preload(def.AtlasFamily);
            frames = VfxLibrary.FlightFrames(def, flight.FlightRow);
        }

        VfxPoolRequest req = new VfxPoolRequest { Now = Time.time, Priority = flight.Local ? VfxPriority.Critical : VfxPriority.High };
        VfxPoolResult<Flight> result = frames != null ? _pool.TryAcquire(ref req) : default(VfxPoolResult<Flight>);
        if (!result.Acquired)
        {
            // 没有帧或池满：直接落地
            Arrive(in flight, flight.ImpactAtFeet ? FallbackFeet(in flight) : Vector3.zero, false);
            return VfxHandle.None;
        }

        Flight item = result.Item;
        // The flight being reused is finished as an arrival first, so its callbacks and impact
        // still fire.
        if (result.Action == VfxPoolAction.Reused) Land(item, true);

        _active.Add(item);
        item.Data = flight;
        item.Handle = result.Handle;
        item.Frames = frames;
        // Library frames use the definition's frame time; caller-supplied sprites use the 80 ms
        // default.
        item.FrameMs = !(def is null) && flight.Sprites == null ? def.Ms : DEFAULT_FRAME_MS;
        item.Start = Time.time;
        item.From = flight.From != null ? VfxTarget.Get(flight.From) : null;
        item.To = flight.To != null ? VfxTarget.Get(flight.To) : null;
        item.Position = item.From != null ? item.From.Chest : new Vector3(flight.StartPoint.x, flight.StartPoint.y, 0f);
        item.LastEnd = item.To != null ? item.To.Chest : new Vector3(flight.EndPoint.x, flight.EndPoint.y, 0f);
        item.Renderer.sprite = frames[0];
        item.Body.gameObject.SetActive(true);
        Place(item, 1f);
        return result.Handle;
    }

    public void Cancel(VfxHandle handle)
    {
        Flight item = _pool.Get(handle);
        if (item != null) Land(item, false);
    }

    // ── 帧循环 ──

    public void Tick(float now, float deltaTime)
    {
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            Flight item = _active[i];
            Vector3 before = item.Position;
            // The pre-step position is passed because Step snaps Position onto the end point on
            // arrival, and the impact's facing needs the approach side.
            if (Step(item, now, deltaTime)) Land(item, true, before);
        }
    }

    /// <summary>推进一帧；到达终点返回 true</summary>
    bool Step(Flight item, float now, float deltaTime)
    {
        // A destroyed body counts as arrived, so the flight is released.
        if (item.Body == null) return true;

        // 活着的目标每帧重取落点
        if (item.To != null && item.To.IsAlive) item.LastEnd = item.To.Chest;
        if (item.From != null && !item.From.IsAlive) item.From = null;

        Vector3 toEnd = item.LastEnd - item.Position;
        float distance = toEnd.magnitude;
        float speed = item.Data.Speed > 0f ? item.Data.Speed : DEFAULT_SPEED;
        float elapsed = now - item.Start;
        bool timed = item.Data.TravelSeconds > 0f;
        float remaining = item.Data.TravelSeconds - elapsed;
        float stepLength = speed * deltaTime;

        // Timed flights arrive when travel time runs out; the others arrive within one step or
        // 0.02 units, which also keeps distance above zero for the division below.
        if (timed ? remaining <= 0f : distance <= Mathf.Max(stepLength, ARRIVE_DISTANCE))
        {
            item.Position = item.LastEnd;
            Place(item, 1f);
            return true;
        }

        if (timed)
        {
            float dt = Mathf.Min(deltaTime, elapsed);
            // Covers the share of the gap equal to this frame's share of the time left; e.g.
            // TravelSeconds 1, elapsed 0.5 and deltaTime 0.1 give remaining 0.5, moving 0.1/0.6,
            // about 17% of the gap.
            item.Position += toEnd * (dt / (remaining + dt));
        }
        else
        {
            item.Position += toEnd / distance * stepLength;
        }

        // 未命中的飞行物在最后一小段淡出
        float alpha = item.Data.Miss ? Mathf.Clamp01((timed ? remaining : distance / speed) / MISS_FADE_SECONDS) : 1f;
        Place(item, alpha);
        // e.g. elapsed 0.5 s with 80 ms frames gives 6, which wraps to 2 on a four-frame strip.
        int frame = (int)(elapsed * 1000f / item.FrameMs) % item.Frames.Length;
        item.Renderer.sprite = item.Frames[frame];
        return false;
    }

    void Place(Flight item, float alpha)
    {
        Vector3 dir = item.LastEnd - item.Position;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        item.Body.SetPositionAndRotation(item.Position, Quaternion.Euler(0f, 0f, angle));
        item.Renderer.color = new Color(1f, 1f, 1f, alpha);
    }

    void Land(Flight item, bool arrived, Vector3? approach = null)
    {
        // A cancel on a flight no longer in the active list does nothing; an arrival is still
        // processed.
        if (!_active.Remove(item) && !arrived) return;

        VfxFlight flight = item.Data;
        // The impact goes to a live target's feet, otherwise 0.3 below the last aimed point.
        Vector3 feet = item.To != null && item.To.IsAlive ? item.To.Feet : item.LastEnd - new Vector3(0f, 0.3f, 0f);
        Vector3 from = approach ?? item.Position;

        _pool.Release(item.Handle);
        if (item.Body != null) item.Body.gameObject.SetActive(false);
        item.Data = default(VfxFlight);
        item.Frames = null;
        if (item.Renderer != null) item.Renderer.sprite = null;

        // Cancel passes arrived as false, so neither callbacks nor impact run.
        if (arrived) Arrive(in flight, feet, true, from);
    }

    // ── 命中 ──

    void Arrive(in VfxFlight flight, Vector3 feet, bool flew, Vector3 from = default)
    {
        // Callbacks run for misses too; the impact is skipped for misses or when no impact id is
        // set.
        flight.OnArrive?.Invoke();
        flight.OnArriveToken?.Invoke(flight.ArriveToken);
        if (flight.Miss || string.IsNullOrEmpty(flight.ImpactId)) return;
        _owner.PlayImpact(flight.ImpactId, ImpactSpot(in flight, feet, flew, from));
    }

    /// <summary>目标已失效时取落点下方一点</summary>
    public static Vector3 FallbackFeet(in VfxFlight flight)
    {
        VfxTarget to = VfxTarget.Get(flight.To);
        return to != null ? to.Feet : new Vector3(flight.EndPoint.x, flight.EndPoint.y - 0.3f, 0f);
    }

    public static VfxSpot ImpactSpot(in VfxFlight flight, Vector3 feet, bool flew, Vector3 from)
    {
        if (!flew && !flight.ImpactAtFeet) feet = new Vector3(flight.EndPoint.x, flight.EndPoint.y, 0f);
        // With a target and no ImpactAtFeet, the impact follows the target's body; otherwise it
        // sits at feet in world space. FlipX is set when the projectile came from the right of
        // that point.
        bool anchored = flight.To != null && !flight.ImpactAtFeet;
        return new VfxSpot
        {
            Follow = anchored ? flight.To : null,
            Position = anchored ? Vector2.zero : (Vector2)feet,
            Anchor = anchored ? VfxAnchor.Body : VfxAnchor.World,
            Row = flight.ImpactRow,
            FlipX = (flew ? from.x : flight.StartPoint.x) > feet.x,
            Local = flight.Local,
        };
    }

    // ── 池 ──

    Flight CreateFlight()
    {
        GameObject go = new GameObject("flight");
        // Parented under the shared container and kept hidden until Launch activates it.
        go.transform.SetParent(_owner.Container, false);
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sortingLayerName = "AlwaysAbovePlayer";
        renderer.sortingOrder = 50;
        go.SetActive(false);
        return new Flight { Body = go.transform, Renderer = renderer };
    }

    private sealed class Flight
    {
        public Transform Body;
        public SpriteRenderer Renderer;
        public VfxFlight Data;
        public VfxHandle Handle;
        public VfxTarget From, To;
        public Sprite[] Frames;
        public float FrameMs;
        public float Start;
        public Vector3 Position, LastEnd;
    }
}
