// Stand-in for the engine's UnityEngine.Rendering.SortingGroup: draws an object's renderers together at one sorting place.
namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool sortAtRoot { get; set; }

        // Nothing is drawn here, so there is no sorting to bring up to date.
        public static void UpdateAllSortingGroups() { }
    }
}
