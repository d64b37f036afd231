/*
 * Maps each nonzero behaviour value to handlers that show or hide its visuals on an enemy. Changed
 * turns off the handlers for the old value and then turns on those for the new one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Generic handlers launched when an enemy NewMapBehaviour changes.</summary>
public static class NewMapBehaviourVisuals
{
    private static readonly Dictionary<int, Action<GameObject, bool>> _handlers =
        new Dictionary<int, Action<GameObject, bool>>();

    public static void Register(int value, Action<GameObject, bool> handler)
    {
        if (value == 0 || handler == null)
        {
            return;
        }
        Action<GameObject, bool> current;
        _handlers.TryGetValue(value, out current);
        // Delegate.Combine adds to any existing handler, so several handlers can share one value.
        // Registering the same handler twice makes it run twice.
        _handlers[value] = (Action<GameObject, bool>)Delegate.Combine(current, handler);
    }

    public static void Changed(GameObject enemy, int previous, int current)
    {
        // An unchanged value triggers neither call, so the same value is never switched off and on
        // again.
        if (previous == current)
        {
            return;
        }
        Play(enemy, previous, on: false);
        Play(enemy, current, on: true);
    }

    private static void Play(GameObject enemy, int value, bool on)
    {
        if (value == 0 || enemy == null)
        {
            return;
        }
        Action<GameObject, bool> handler;
        if (!_handlers.TryGetValue(value, out handler))
        {
            return;
        }
        // An exception stops the remaining handlers in the combined delegate for that value. It is
        // logged instead of thrown, so the on call in Changed still runs after an off call fails.
        try
        {
            handler(enemy, on);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[WARNING][NewMapBehaviourVisuals][Play] value={value} on={on}: {exception}");
        }
    }
}
