/// <summary>
/// Ground under a position, for footsteps. None is no ground; Unknown cannot be classified and plays nothing.
/// </summary>
public enum GroundSurfaceType
{
    None,
    Unknown,
    Dirt,
}
