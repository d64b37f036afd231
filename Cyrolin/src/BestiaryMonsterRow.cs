using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Per-monster Bestiary row: kill and death counters, the drops and
/// materials found so far, and the HighestStep that drives the progress bar.
/// </summary>
[Serializable]
public class BestiaryMonsterRow : ISerializationCallbackReceiver
{
    public int MobId;
    public int Kills;
    public int Deaths;
    /// <summary>
    /// Data written before version 3 lacks this field. It arrives null and EnsureFoundLists
    /// replaces it.
    /// </summary>
    [OptionalField(VersionAdded = 3)]
    public System.Collections.Generic.List<int> FoundItems = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Starts at -1, below the first step index of 0.
    /// </summary>
    public int HighestStep = -1;
    public long FirstKillUtc;
    [OptionalField(VersionAdded = 3)]
    public List<int> FoundMaterials = new List<int>();

    // Keeps FoundItems / FoundMaterials non-null after any
    // deserialization path.
    void ISerializationCallbackReceiver.OnBeforeSerialize() { }

    /// <summary>
    /// Unity's serializer calls this hook. The OnDeserialized method below covers .NET formatters,
    /// which skip field initializers and leave missing optional lists null.
    /// </summary>
    void ISerializationCallbackReceiver.OnAfterDeserialize() {
        EnsureFoundLists();
    }

    [System.Runtime.Serialization.OnDeserialized]
    private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
        EnsureFoundLists();
    }

    private void EnsureFoundLists() {
        if (FoundItems == null) FoundItems = new System.Collections.Generic.List<int>();
        if (FoundMaterials == null) FoundMaterials = new System.Collections.Generic.List<int>();
    }

}
