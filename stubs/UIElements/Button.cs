// Stand-in for UI Toolkit's UnityEngine.UIElements.Button: a text element that raises clicked when pressed
// (through its Clickable) or submitted.
using System;

namespace UnityEngine.UIElements
{
    public class Button : TextElement
    {
        public static readonly new string ussClassName = "unity-button";

        Clickable clickableValue;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => clickableValue;
            set
            {
                if (clickableValue != null && clickableValue.target == this) this.RemoveManipulator(clickableValue);
                clickableValue = value;
                if (clickableValue != null) this.AddManipulator(clickableValue);
            }
        }

        public event Action clicked
        {
            add
            {
                if (clickableValue == null) clickable = new Clickable(value);
                else clickableValue.clicked += value;
            }
            remove
            {
                if (clickableValue != null) clickableValue.clicked -= value;
            }
        }

        /// <summary>
        /// In this stub iconImage is only stored and nothing displays it, unlike Unity's Button,
        /// which shows the image as an icon.
        /// </summary>
        public Background iconImage { get; set; }

        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            if (evt is NavigationSubmitEvent && enabledInHierarchy) clickableValue?.SimulateSingleClick(evt);
        }
    }
}
