// Stand-in for UnityEngine.AnimatorCullingMode: when an Animator keeps animating.
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }
}
