/// <summary>
/// Ticked by TickManager after the frame's updates while registered.
/// </summary>
public interface ILateTickable
{
    void OnLateTick(float deltaTime);
}
