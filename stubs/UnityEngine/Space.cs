// Stand-in for UnityEngine.Space: the frame a movement is given in.
namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }
}
