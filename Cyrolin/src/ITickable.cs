/// <summary>
/// Ticked by TickManager every frame while registered.
/// </summary>
public interface ITickable
{
    void OnTick(float deltaTime);
}
