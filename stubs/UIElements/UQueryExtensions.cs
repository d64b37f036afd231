// Stand-in for UI Toolkit's UnityEngine.UIElements.UQueryExtensions: Q and Query, which find elements under
// (and including) an element by type, name and classes.
namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            e.Query<T>(name, classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) =>
            e.Query<VisualElement>(name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) =>
            e.Query<VisualElement>(name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            var q = new UQueryBuilder<T>(e).Name(name);
            if (classes != null)
                foreach (var c in classes) q = q.Class(c);
            return q;
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e).Name(name).Class(className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e) => new UQueryBuilder<VisualElement>(e);
    }
}
