/// <summary>
/// Ticked by TickManager a few times a second (slowTicksPerSecond); the argument is the slow
/// tick interval.
/// </summary>
public interface ISlowTickable
{
    void OnSlowTick(float deltaTime);
}
