using System;
using UnityEngine;

/// <summary>
/// Data representation for lures, separating runtime data from UI presentation.
/// </summary>
[Serializable]
public class LureData
{
    /// <summary>
    /// Icon sprite for the lure (used to display lure in UI, not stored in DB)
    /// </summary>
    public Sprite icon;

    /// <summary>
    /// Display name of the lure
    /// </summary>
    public string name = "Lure";

    /// <summary>
    /// Number of lures in stack (stackable currency-like item)
    /// </summary>
    public int count = 1;

    /// <summary>
    /// Material ID from the material table that this lure represents.
    /// Used to get the correct sprite when loading from database.
    /// </summary>
    public int materialId = -1;
}
