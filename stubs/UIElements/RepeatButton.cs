// Stand-in for UI Toolkit's UnityEngine.UIElements.RepeatButton: a button that acts on press (a scroller's arrows).
using System;

namespace UnityEngine.UIElements
{
    public class RepeatButton : TextElement
    {
        public RepeatButton() : this(null, 0, 0) { }

        public RepeatButton(Action clickEvent, long delay, long interval)
        {
            AddToClassList("unity-repeat-button");
            if (clickEvent != null) this.AddManipulator(new Clickable(clickEvent));
        }
    }
}
