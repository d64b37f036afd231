using UnityEngine;

/// <summary>
/// The hero's own personal elemental hazards and status stacks, drawn by a VfxHazards for this
/// body. Added to the player when the first hazard or status arrives.
/// </summary>
public sealed class PersonalElementVisuals : MonoBehaviour
{
    private VfxHazards hazards;

    private VfxHazards Hazards => hazards ?? (hazards = new VfxHazards(transform));

    public int Ice => hazards?.Ice ?? 0;
    public int Poison => hazards?.Poison ?? 0;
    public int Blood => hazards?.Blood ?? 0;

    public void Receive(PersonalHazardView view)
    {
        Hazards.Receive(view);
    }

    /// <summary>
    /// Only the stacks are drawn; the slow and the healing reduction act through
    /// PlayerConditions.
    /// </summary>
    public void SetStatus(int ice, int poison, int blood, float slow, float healingReduction)
    {
        Hazards.SetStatus(ice, poison, blood);
    }

    public void Clear()
    {
        hazards?.Clear();
    }

    private void Update()
    {
        if (hazards != null && hazards.HasWork) hazards.Tick(Time.time);
    }

    private void OnDestroy()
    {
        hazards?.Clear();
    }
}
