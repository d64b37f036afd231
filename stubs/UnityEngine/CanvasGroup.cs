// Stand-in for UnityEngine.CanvasGroup: alpha and interaction flags for a UGUI subtree; a data holder.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }
}
