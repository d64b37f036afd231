// Stand-in for UI Toolkit's UnityEngine.UIElements.IStyleValue<T>: a style value that holds a value or a keyword.
namespace UnityEngine.UIElements
{
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }
}
