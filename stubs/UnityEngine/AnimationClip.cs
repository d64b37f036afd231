// Stand-in for UnityEngine.AnimationClip: an animation, known by name and length.
namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }

        public bool legacy { get; set; }
    }
}
