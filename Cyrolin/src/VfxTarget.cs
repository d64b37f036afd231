using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A body effects attach to: its sprite renderers, where its feet and chest are, and the
/// sorting group effect parts join to sort with it. One instance per body, kept while the body
/// lives.
/// </summary>
public sealed class VfxTarget
{
    private static readonly Dictionary<Transform, VfxTarget> byOwner = new Dictionary<Transform, VfxTarget>();
    private static readonly List<Transform> gone = new List<Transform>();

    public readonly Transform Owner;
    public readonly Transform Group;
    public readonly SpriteRenderer[] Renderers;
    /// <summary>Each renderer's own alpha while a fade is on, 0 when none is remembered.</summary>
    public readonly float[] BaseAlpha;
    /// <summary>Set for monsters, which track their hit flash themselves.</summary>
    public readonly EnemyAnimator Monster;

    private VfxTarget(Transform owner)
    {
        Owner = owner;
        Renderers = owner.GetComponentsInChildren<SpriteRenderer>(true);
        BaseAlpha = new float[Renderers.Length];
        Monster = owner.GetComponent<EnemyAnimator>();
        SortingGroup group = owner.GetComponentInChildren<SortingGroup>(true);
        Group = group != null ? group.transform : owner;
    }

    /// <summary>Null for a null owner.</summary>
    public static VfxTarget Get(Transform owner)
    {
        if (owner == null) return null;
        if (byOwner.TryGetValue(owner, out VfxTarget known)) return known;
        // Bodies destroyed since the last new one are forgotten here.
        gone.Clear();
        foreach (Transform key in byOwner.Keys)
            if (key == null) gone.Add(key);
        foreach (Transform key in gone) byOwner.Remove(key);
        VfxTarget target = new VfxTarget(owner);
        byOwner[owner] = target;
        return target;
    }

    public bool IsAlive => Owner != null;

    /// <summary>The line the body stands on, below the first renderer's pivot.</summary>
    public Vector3 Feet
    {
        get
        {
            if (Owner == null) return Vector3.zero;
            return Renderers.Length > 0 && Renderers[0] != null ? PlayerTag.FeetLine(Renderers[0].transform) : Owner.position;
        }
    }

    /// <summary>Halfway from the feet to the top of the first renderer.</summary>
    public Vector3 Chest
    {
        get
        {
            Vector3 feet = Feet;
            float top = Renderers.Length > 0 && Renderers[0] != null && Renderers[0].sprite != null
                ? Mathf.Max(Renderers[0].bounds.max.y, feet.y) : feet.y + 0.8f;
            return new Vector3(feet.x, (feet.y + top) * 0.5f, feet.z);
        }
    }
}
