// Stand-in for UI Toolkit's UnityEngine.UIElements.TimerState: the times (ms) handed to a scheduled callback.
namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }
}
