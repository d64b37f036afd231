// Stand-in for UI Toolkit's UnityEngine.UIElements.DropdownField: a labelled choice among strings; a press or
// submit opens the list of choices over the panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class DropdownField : BaseField<string>
    {
        public static readonly new string ussClassName = "unity-base-popup-field";

        List<string> choiceList = new List<string>();

        public DropdownField() : this(null) { }

        public DropdownField(string label) : base(label, new TextElement())
        {
            AddToClassList(ussClassName);
            AddToClassList("unity-popup-field");
            visualInput.AddToClassList(ussClassName + "__input");
            visualInput.AddToClassList(ussClassName + "__text");
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 0 && enabledInHierarchy) DropdownPopup.Open(this);
            });
        }

        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            SetValueWithoutNotify(defaultValue);
        }

        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            index = defaultIndex;
        }

        public List<string> choices
        {
            get => choiceList;
            set => choiceList = value ?? new List<string>();
        }

        public Func<string, string> formatSelectedValueCallback { get; set; }
        public Func<string, string> formatListItemCallback { get; set; }

        public int index
        {
            get => choiceList.IndexOf(value);
            set
            {
                if (value >= 0 && value < choiceList.Count) this.value = choiceList[value];
                else this.value = null;
            }
        }

        public string text => ((TextElement)visualInput).text;

        internal string ListItemText(string choice) => formatListItemCallback != null ? formatListItemCallback(choice) : choice;

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            ((TextElement)visualInput).text = formatSelectedValueCallback != null ? formatSelectedValueCallback(newValue) : newValue;
        }

        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            if (evt is NavigationSubmitEvent && enabledInHierarchy) DropdownPopup.Open(this);
        }
    }
}
