using UnityEngine;

/// <summary>
/// The Avengers world boss's two enemy marks: the plain mark and the Enraged mark,
/// registered with the map behaviour visuals and passed on to whoever draws them.
/// </summary>
public static class AvengersVisual
{
    /// <summary>The Avengers' MapBehaviourType.</summary>
    public const int AVENGER = 50;

    /// <summary>The Avengers' Enraged MapBehaviourType.</summary>
    public const int ENRAGED = 51;

    /// <summary>The ten seconds Enraged runs.</summary>
    public const float ENRAGE_SECONDS = 10f;

    /// <summary>
    /// Registers both marks once, before the first scene loads; each callback forwards the
    /// enemy and whether the mark is on.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Attach()
    {
        // Each callback reads its field when invoked, so effects assigned after registration still
        // run. A null field makes the call do nothing.
        NewMapBehaviourVisuals.Register(AVENGER, (GameObject enemy, bool on) =>
        {
            // Forwards the enemy and whether the mark is on.
            AvengerMarkEffect?.Invoke(enemy, on);
        });

        NewMapBehaviourVisuals.Register(ENRAGED, (GameObject enemy, bool on) =>
        {
            EnragedEffect?.Invoke(enemy, on);
        });
    }

    /// <summary>Invoked when the Avenger mark turns on or off.</summary>
    public static System.Action<GameObject, bool> AvengerMarkEffect;

    /// <summary>Invoked when the Enraged mark turns on or off.</summary>
    public static System.Action<GameObject, bool> EnragedEffect;
}
