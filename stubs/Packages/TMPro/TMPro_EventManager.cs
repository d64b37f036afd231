// Stand-in for TextMeshPro's TMPro.TMPro_EventManager: events raised by text objects.
namespace TMPro
{
    public static class TMPro_EventManager
    {
        // Raised with the text object each time a text regenerates its layout.
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }
}
