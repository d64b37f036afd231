/*
 * Drives per-frame, physics-step, late-frame and throttled callbacks for objects that register
 * through its public methods, from a single MonoBehaviour that persists across scene loads. Each
 * callback kind has its own list and a queue of pending removals. Unregistering only queues the
 * object, and the next pass of that kind drops it, so callbacks can unregister themselves or
 * others mid-iteration without corrupting the loop. Registering again before that pass cancels the
 * queued removal. Slow ticks run from Update on an accumulated timer rather than every frame.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

public class TickManager : MonoBehaviour
{
    // Singleton instance
    private static TickManager _instance;
    public static TickManager Instance
    {
        get
        {
            // Unity overloads == here, so a destroyed instance also counts as missing and gets
            // replaced. AddComponent runs Awake before returning, so Awake has already claimed
            // _instance and marked the object persistent by the time the next lines run.
            if (_instance == null)
            {
                GameObject go = new GameObject("TickManager");
                _instance = go.AddComponent<TickManager>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    [Header("Performance Monitoring")]
    [Tooltip("Enable performance tracking (adds small overhead)")]
    public bool enableProfiling = false;

    // Lists for different tickable types
    private List<ITickable> tickables = new List<ITickable>();
    private List<IFixedTickable> fixedTickables = new List<IFixedTickable>();
    private List<ILateTickable> lateTickables = new List<ILateTickable>();
    // Membership sets for O(1) duplicate checks (lists kept for cheap iteration)
    private readonly HashSet<ITickable> tickableSet = new HashSet<ITickable>();
    private readonly HashSet<ILateTickable> lateTickableSet = new HashSet<ILateTickable>();
    private List<ISlowTickable> slowTickables = new List<ISlowTickable>();

    // Pending removals
    private HashSet<ITickable> tickablesToRemove = new HashSet<ITickable>();
    private HashSet<IFixedTickable> fixedTickablesToRemove = new HashSet<IFixedTickable>();
    private HashSet<ILateTickable> lateTickablesToRemove = new HashSet<ILateTickable>();
    private HashSet<ISlowTickable> slowTickablesToRemove = new HashSet<ISlowTickable>();

    [Header("Slow Tick Configuration")]
    [Tooltip("How many times per second slow ticks execute (default: 2 = every 0.5s)")]
    public int slowTicksPerSecond = 2;
    /// <summary>
    /// The 0.5 default matches the default rate of 2 per second. Awake recomputes it once, so
    /// changing slowTicksPerSecond after Awake has no effect.
    /// </summary>
    private float slowTickInterval = 0.5f;
    /// <summary>
    /// Holds the time accumulated toward the next slow pass, carried over between frames.
    /// </summary>
    private float slowTickTimer = 0f;

    [Header("Debug Info")]
    public int activeTickables = 0;
    public int activeFixedTickables = 0;
    public int activeLateTickables = 0;
    public int activeSlowTickables = 0;

    private void Awake()
    {
        // Singleton setup
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            // A second manager destroys its whole GameObject. The return skips the interval setup,
            // since this copy will never tick.
            Destroy(gameObject);
            return;
        }

        // Calculate slow tick interval from configured rate.
        slowTickInterval = 1f / slowTicksPerSecond;
    }

    // Centralized "is this tickable gone?" check. Unity overloads == so a
    // destroyed UnityEngine.Object compares equal to null; this covers both
    // plain C# tickables (null) and Unity-backed ones (destroyed).
    private static bool Gone(object tickable)
    {
        return tickable == null || (tickable is Object o && o == null);
    }

    // Queued for removal from inside a callback?
    private static bool Removed<T>(T tickable, HashSet<T> toRemove) where T : class
    {
        // The Count check skips hashing in the common case where nothing is queued.
        return Gone(tickable) || (toRemove.Count != 0 && toRemove.Contains(tickable));
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;

        // Update regular tickables (backwards iteration for safe removal)
        for (int i = tickables.Count - 1; i >= 0; i--)
        {
            // A callback may shrink the list, for example by calling ClearAll. This skips indices
            // that now lie past the end instead of throwing.
            if (i >= tickables.Count) continue;

            ITickable tickable = tickables[i];
            // Entries removed here are also dropped from tickableSet so they can be registered
            // again later. New entries are appended and the loop runs from the end, so the most
            // recently registered tickable ticks first.
            if (Removed(tickable, tickablesToRemove))
            {
                tickables.RemoveAt(i);
                tickableSet.Remove(tickable);
                continue;
            }

            // A disabled component is skipped but stays registered, and it resumes ticking once it
            // is enabled again.
            if (tickable is UnityEngine.Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;

            if (enableProfiling)
            {
                tickable.OnTick(deltaTime);
            }
            else
            {
                tickable.OnTick(deltaTime);
            }
        }
        // Entries queued during the pass, including ones already visited, are dropped here before
        // the queue is emptied.
        if (tickablesToRemove.Count != 0) tickables.RemoveAll(t => tickablesToRemove.Contains(t));
        tickableSet.ExceptWith(tickablesToRemove);
        tickablesToRemove.Clear();

        // Update slow tickables at slower interval
        slowTickTimer += deltaTime;
        if (slowTickTimer >= slowTickInterval)
        {
            // Subtracting rather than zeroing keeps the overshoot. With an interval of 0.5, a
            // timer of 0.52 fires and leaves 0.02 toward the next pass. Only one pass runs per
            // frame, so a 1.2 s frame leaves 0.7 and the next frame fires again.
            slowTickTimer -= slowTickInterval;

            for (int i = slowTickables.Count - 1; i >= 0; i--)
            {
                if (i >= slowTickables.Count) continue;

                ISlowTickable slowTickable = slowTickables[i];
                if (Removed(slowTickable, slowTickablesToRemove))
                {
                    slowTickables.RemoveAt(i);
                    continue;
                }

                if (slowTickable is UnityEngine.Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;

                if (enableProfiling)
                {
                    // Each callback receives the nominal interval, not the exact time elapsed
                    // since the last slow pass.
                    slowTickable.OnSlowTick(slowTickInterval);
                }
                else
                {
                    slowTickable.OnSlowTick(slowTickInterval);
                }
            }
            // Slow removals are only applied when a slow pass runs. Until then the queue persists,
            // and RegisterSlowTickable can still cancel them.
            if (slowTickablesToRemove.Count != 0) slowTickables.RemoveAll(t => slowTickablesToRemove.Contains(t));
            slowTickablesToRemove.Clear();
        }

        // Update counts
        activeTickables = tickables.Count;
        activeSlowTickables = slowTickables.Count;
    }

    private void FixedUpdate()
    {
        // Uses the fixed physics step, so every callback in this pass receives the same constant
        // value.
        float deltaTime = Time.fixedDeltaTime;

        // Update fixed tickables (backwards iteration for safe removal)
        for (int i = fixedTickables.Count - 1; i >= 0; i--)
        {
            if (i >= fixedTickables.Count) continue;

            IFixedTickable fixedTickable = fixedTickables[i];
            if (Removed(fixedTickable, fixedTickablesToRemove))
            {
                fixedTickables.RemoveAt(i);
                continue;
            }

            if (fixedTickable is UnityEngine.Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;

            if (enableProfiling)
            {
                fixedTickable.OnFixedTick(deltaTime);
            }
            else
            {
                fixedTickable.OnFixedTick(deltaTime);
            }
        }
        // This catches entries queued during the pass after their index had already been visited.
        if (fixedTickablesToRemove.Count != 0) fixedTickables.RemoveAll(t => fixedTickablesToRemove.Contains(t));
        fixedTickablesToRemove.Clear();

        // The debug count is refreshed here because fixed tickables are not counted in Update.
        activeFixedTickables = fixedTickables.Count;
    }

    private void LateUpdate()
    {
        float deltaTime = Time.deltaTime;

        // Update late tickables (backwards iteration for safe removal)
        for (int i = lateTickables.Count - 1; i >= 0; i--)
        {
            if (i >= lateTickables.Count) continue;

            ILateTickable lateTickable = lateTickables[i];
            if (Removed(lateTickable, lateTickablesToRemove))
            {
                lateTickables.RemoveAt(i);
                // Keeps lateTickableSet matching the list so the same object can be registered
                // again later.
                lateTickableSet.Remove(lateTickable);
                continue;
            }

            if (lateTickable is UnityEngine.Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;

            if (enableProfiling)
            {
                lateTickable.OnLateTick(deltaTime);
            }
            else
            {
                lateTickable.OnLateTick(deltaTime);
            }
        }
        if (lateTickablesToRemove.Count != 0) lateTickables.RemoveAll(t => lateTickablesToRemove.Contains(t));
        lateTickableSet.ExceptWith(lateTickablesToRemove);
        lateTickablesToRemove.Clear();

        activeLateTickables = lateTickables.Count;
    }

    private void OnDestroy()
    {
        // Only the active singleton clears the static reference. A destroyed duplicate leaves it
        // alone, so Instance keeps pointing at the surviving manager.
        if (_instance == this)
        {
            _instance = null;
        }

        // Clear all tickables
        ClearAll();
    }

    // Public API methods
    public void RegisterTickable(ITickable tickable)
    {
        // Registering again cancels a removal still queued, so a tickable switched off and on in one frame keeps ticking.
        tickablesToRemove.Remove(tickable);
        // HashSet.Add returns false for an object that is already present, which keeps the list
        // free of duplicates without a linear search.
        if (tickable != null && tickableSet.Add(tickable))
        {
            tickables.Add(tickable);
        }
    }

    public void UnregisterTickable(ITickable tickable)
    {
        if (tickable != null)
        {
            // The removal is deferred until the next Update pass, which deletes the object from
            // both the list and the set.
            tickablesToRemove.Add(tickable);
        }
    }

    public void RegisterFixedTickable(IFixedTickable fixedTickable)
    {
        fixedTickablesToRemove.Remove(fixedTickable);
        // Fixed tickables have no membership set, so this duplicate check scans the list linearly.
        if (fixedTickable != null && !fixedTickables.Contains(fixedTickable))
        {
            fixedTickables.Add(fixedTickable);
        }
    }

    public void UnregisterFixedTickable(IFixedTickable fixedTickable)
    {
        if (fixedTickable != null)
        {
            fixedTickablesToRemove.Add(fixedTickable);
        }
    }

    public void RegisterLateTickable(ILateTickable lateTickable)
    {
        lateTickablesToRemove.Remove(lateTickable);
        // Duplicate registration is rejected through lateTickableSet, the same way as for regular
        // tickables.
        if (lateTickable != null && lateTickableSet.Add(lateTickable))
        {
            lateTickables.Add(lateTickable);
        }
    }

    public void UnregisterLateTickable(ILateTickable lateTickable)
    {
        if (lateTickable != null)
        {
            lateTickablesToRemove.Add(lateTickable);
        }
    }

    public void RegisterSlowTickable(ISlowTickable slowTickable)
    {
        slowTickablesToRemove.Remove(slowTickable);
        // This is a linear duplicate check like the fixed case, because slow tickables have no
        // membership set.
        if (slowTickable != null && !slowTickables.Contains(slowTickable))
        {
            slowTickables.Add(slowTickable);
        }
    }

    public void UnregisterSlowTickable(ISlowTickable slowTickable)
    {
        if (slowTickable != null)
        {
            slowTickablesToRemove.Add(slowTickable);
        }
    }

    // Utility methods
    public void ClearAll()
    {
        // Each list is cleared together with its membership set and removal queue, so a later
        // registration starts from an empty state rather than being refused or cancelled.
        tickables.Clear();
        tickableSet.Clear();
        fixedTickables.Clear();
        lateTickables.Clear();
        lateTickableSet.Clear();
        slowTickables.Clear();
        tickablesToRemove.Clear();
        fixedTickablesToRemove.Clear();
        lateTickablesToRemove.Clear();
        slowTickablesToRemove.Clear();
    }

    public int GetTotalTickableCount()
    {
        // An object that implements several interfaces is counted once per list it is registered
        // in. Queued removals that have not yet been applied are still included in the total.
        return tickables.Count + fixedTickables.Count + lateTickables.Count + slowTickables.Count;
    }
}
