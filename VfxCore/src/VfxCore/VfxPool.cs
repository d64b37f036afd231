/*
 * Keeps a capped set of reusable effect objects per pool and hands out generation-checked handles
 * to them. TryAcquire asks VfxPoolPolicy.Decide whether to take a free slot, create one, take over
 * the oldest live one or give up, then stamps the slot with a new generation, start time and
 * length. Release returns the slot to the free stack, and IsCurrent, Get and Replace reject any
 * handle whose slot was since released or re-acquired. PrewarmOne creates slots ahead of time, one
 * per call, up to the prewarm target.
 */
using System;
using System.Collections.Generic;

namespace VfxCore
{
    /// <summary>
    /// Aliases reuse the three base values, so Decide treats High, Critical and Primary as
    /// Essential and Low, Decorative and Background as Cosmetic.
    /// </summary>
    public enum VfxPriority : byte { Essential, Normal, Cosmetic, High = Essential, Low = Cosmetic,
        Critical = Essential, Primary = Essential, Decorative = Cosmetic, Background = Cosmetic }
    // Created is a new slot; Reused and ReplacedWithoutDestroying take a live effect's slot.
    public enum VfxPoolAction : byte { Reuse, Grow, Steal, Skip, Created = Grow, Reused = Steal, ReplacedWithoutDestroying = Steal }

    public struct VfxPoolRequest
    {
        public float Now;
        public float LengthSeconds;
        public VfxPriority Priority;
    }

    public struct VfxPoolResult<T> where T : class
    {
        public bool Acquired;
        public VfxPoolAction Action;
        public T Item;
        public VfxHandle Handle;
    }

    public static class VfxPoolPolicy
    {
        /// <summary>
        /// Compared with the oldest slot's age divided by its length, so 0.5 means that effect is
        /// halfway through.
        /// </summary>
        public const float STEAL_AGE = 0.5f;
        public const int SOFT_RENDERER_BUDGET = 600;
        public const float FAR_DISTANCE = 8f;

        /// <summary>
        /// Example at cap with no free slot: Normal with oldestAge 0.6 steals and with 0.4 skips;
        /// Essential steals at any age; Cosmetic never steals.
        /// </summary>
        public static VfxPoolAction Decide(int free, int total, int cap, VfxPriority priority, float oldestAge)
        {
            if (free > 0) return VfxPoolAction.Reuse;
            if (total < cap) return VfxPoolAction.Grow;
            switch (priority)
            {
                case VfxPriority.Essential: return VfxPoolAction.Steal;
                case VfxPriority.Normal:
                    return oldestAge >= STEAL_AGE ? VfxPoolAction.Steal : VfxPoolAction.Skip;
                default: return VfxPoolAction.Skip;
            }
        }

        /// <summary>
        /// Skips only Normal requests, and only once 600 or more renderers are active and
        /// distanceToLocal is beyond 8 units.
        /// </summary>
        public static bool SkipForBudget(VfxPriority priority, int activeRenderers, float distanceToLocal)
        {
            return priority == VfxPriority.Normal
                && activeRenderers >= SOFT_RENDERER_BUDGET
                && distanceToLocal > FAR_DISTANCE;
        }

        public static bool IsGrowthLogPoint(int total)
        {
            return total >= 4 && (total & (total - 1)) == 0;
        }
    }

    public sealed class VfxPoolCore<T> where T : class
    {
        readonly Func<T> create;
        readonly List<Slot> slots;
        readonly Stack<int> free;

        public int PoolId { get; }
        public int Cap { get; }
        public int PrewarmTarget { get; }
        public VfxPriority Priority { get; }
        public int Creations { get; private set; }
        public int ActiveCount { get; private set; }
        public int Total => slots.Count;

        public VfxPoolCore(int poolId, Func<T> create, int prewarm, int cap, VfxPriority priority)
        {
            PoolId = poolId;
            this.create = create;
            // Cap is at least 1 and the prewarm target is clamped into 0..Cap, so prewarm 10 with
            // cap 4 creates only 4 slots.
            Cap = Math.Max(1, cap);
            PrewarmTarget = Math.Min(Math.Max(0, prewarm), Cap);
            Priority = priority;
            slots = new List<Slot>(Math.Min(Cap, 64));
            free = new Stack<int>(Math.Min(Cap, 64));
        }

        public bool PrewarmOne()
        {
            if (slots.Count >= PrewarmTarget) return false;
            AddSlot();
            return true;
        }

        public VfxPoolResult<T> TryAcquire(in VfxPoolRequest request)
        {
            int oldestIndex = -1;
            float oldestAge = 0f;
            // FindOldest runs only with no free slot and the pool at its cap, the one case where
            // Decide can choose Steal.
            if (free.Count == 0 && slots.Count >= Cap)
                oldestIndex = FindOldest(request.Now, out oldestAge);

            var action = VfxPoolPolicy.Decide(free.Count, slots.Count, Cap, request.Priority, oldestAge);
            var result = new VfxPoolResult<T> { Action = action };
            int index;
            switch (action)
            {
                case VfxPoolAction.Reuse: index = free.Pop(); break;
                // AddSlot pushes the new index onto the free stack, so it is popped straight away
                // to keep that stack to unused slots.
                case VfxPoolAction.Grow: index = AddSlot(); free.Pop(); break;
                case VfxPoolAction.Steal:
                    if (oldestIndex < 0) { result.Action = VfxPoolAction.Skip; return result; }
                    // ActiveCount drops here and rises again below, leaving it unchanged; the
                    // previous holder's handle goes stale through the generation bump.
                    index = oldestIndex; ActiveCount--; break;
                default: return result;
            }

            var slot = slots[index];
            slot.Generation++;
            slot.Active = true;
            slot.Start = request.Now;
            slot.Length = request.LengthSeconds;
            // Slot is a struct, so the changed copy must be written back into the list or the
            // change is lost.
            slots[index] = slot;
            ActiveCount++;
            result.Acquired = true;
            result.Item = slot.Item;
            result.Handle = new VfxHandle(PoolId, index, slot.Generation);
            return result;
        }

        public bool IsCurrent(VfxHandle handle)
        {
            if (!handle.IsValid || handle.Pool != PoolId || handle.Index < 0 || handle.Index >= slots.Count)
                return false;
            var slot = slots[handle.Index];
            return slot.Active && slot.Generation == handle.Generation;
        }

        public T Get(VfxHandle handle)
        {
            return IsCurrent(handle) ? slots[handle.Index].Item : null;
        }

        /// <summary>
        /// Only a current handle can release, so a second Release with the same handle returns
        /// false and cannot push the index twice.
        /// </summary>
        public bool Release(VfxHandle handle)
        {
            if (!IsCurrent(handle)) return false;
            var slot = slots[handle.Index];
            slot.Active = false;
            slots[handle.Index] = slot;
            ActiveCount--;
            free.Push(handle.Index);
            return true;
        }

        public void Replace(VfxHandle handle, T item)
        {
            if (!IsCurrent(handle)) return;
            var slot = slots[handle.Index];
            slot.Item = item;
            slots[handle.Index] = slot;
        }

        int AddSlot()
        {
            Creations++;
            slots.Add(new Slot { Item = create(), Generation = 0, Active = false });
            int index = slots.Count - 1;
            free.Push(index);
            return index;
        }

        int FindOldest(float now, out float age)
        {
            int index = -1;
            float oldest = float.MaxValue;
            age = 0f;
            for (int i = 0; i < slots.Count; i++)
            {
                if (!slots[i].Active || slots[i].Start >= oldest) continue;
                oldest = slots[i].Start; index = i;
            }
            // Age is a fraction of the oldest slot's length: started at 10, length 2, now 11.2
            // gives 0.6; a length of 0 or less leaves age 0, which Normal never steals.
            if (index >= 0 && slots[index].Length > 0f)
                age = (now - oldest) / slots[index].Length;
            return index;
        }

        struct Slot { public T Item; public int Generation; public bool Active; public float Start; public float Length; }
    }
}
