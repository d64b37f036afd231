// Stand-in for UnityEngine.RigidbodyType2D: how a 2D body moves.
namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic,
        Kinematic,
        Static
    }
}
