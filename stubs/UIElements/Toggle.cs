// Stand-in for UI Toolkit's UnityEngine.UIElements.Toggle: a checkbox; a click or submit flips its value.
namespace UnityEngine.UIElements
{
    public class Toggle : BaseField<bool>
    {
        public static readonly new string ussClassName = "unity-toggle";
        public static readonly new string inputUssClassName = ussClassName + "__input";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public static readonly string textUssClassName = ussClassName + "__text";

        Label textLabel;

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            var checkmark = new VisualElement { isPart = true, pickingMode = PickingMode.Ignore };
            checkmark.AddToClassList(checkmarkUssClassName);
            visualInput.hierarchy.Add(checkmark);
            this.AddManipulator(new Clickable(() => value = !value));
        }

        // The text beside the checkmark (the label is before it).
        public string text
        {
            get => textLabel?.text;
            set
            {
                if (textLabel == null)
                {
                    textLabel = new Label { isPart = true, pickingMode = PickingMode.Ignore };
                    textLabel.AddToClassList(textUssClassName);
                    visualInput.hierarchy.Add(textLabel);
                }
                textLabel.text = value;
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
            visualInput.EnableInClassList("unity-toggle__input--checked", newValue);
        }

        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            if (evt is NavigationSubmitEvent && enabledInHierarchy) value = !value;
        }
    }
}
