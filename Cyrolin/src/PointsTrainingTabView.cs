using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// Context isolée pour le sous-onglet Points. Ne contient QUE les dépendances propres aux Points (spend model,
/// save/discard, provider de cache).
/// </summary>
public sealed class PointsSubViewContext
{
    public readonly PointsSpendModel Model;
    public readonly Func<PlayerStatsCache> CacheProvider;
    public readonly Action OnSaveRequested;         // appelé par le bouton "Save" du sous-onglet Points
    public readonly Action OnDiscardRequested;      // appelé par le bouton "Discard" du sous-onglet Points

    public PointsSubViewContext(PointsSpendModel model, Func<PlayerStatsCache> cacheProvider, Action onSaveRequested, Action onDiscardRequested)
    {
        Model = model;
        CacheProvider = cacheProvider;
        OnSaveRequested = onSaveRequested;
        OnDiscardRequested = onDiscardRequested;
    }
}

/// <summary>
/// Conteneur unique de l'onglet Points+Training sous le TabBar. Gère la visibilité des deux sous-onglets.
/// </summary>
public sealed class PointsTrainingTabView
{
    public PointsSubView Points { get; } = new PointsSubView();
    public TrainingSubView Training { get; } = new TrainingSubView();

    public void Bind(VisualElement root, PointsSubViewContext context, PlayerStatsBreakdownView breakdown)
    {
        Points.Bind(root, context);
        Training.Bind(root, breakdown);
        // Both sub-views are shown together rather than toggled. Q returns null when no element
        // has this name, so the root must contain both names or this line throws.
        root.Q<VisualElement>("ps-points-subview").style.display = DisplayStyle.Flex;
        root.Q<VisualElement>("ps-training-subview").style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Only the Points sub-view is updated here. Training keeps its last state until RefreshBoth is
    /// called.
    /// </summary>
    public void Refresh(PlayerStatsCache cache) => Points.Refresh(cache);
    public void RefreshBoth(PlayerStatsCache cache) { Points.Refresh(cache); Training.Refresh(cache); }

    /// <summary>
    /// Clears the Points selection only. Visibility and Training are left untouched.
    /// </summary>
    public void ResetToPoints() => Points.ResetSelection();
}
