/// <summary>
/// Ticked by TickManager on each fixed step while registered.
/// </summary>
public interface IFixedTickable
{
    void OnFixedTick(float fixedDeltaTime);
}
