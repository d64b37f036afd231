// Stand-in for UI Toolkit's UnityEngine.UIElements.BaseField<T>: a labelled control holding a value; a new
// value sends ChangeEvent<T> while the control is in a panel.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        internal static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";

        TValueType valueStore;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { isPart = true, pickingMode = PickingMode.Ignore };
            labelElement.AddToClassList(labelUssClassName);
            if (label != null) this.label = label;
            if (visualInput != null)
            {
                visualInput.isPart = true;
                visualInput.AddToClassList(inputUssClassName);
                hierarchy.Add(visualInput);
            }
            this.visualInput = visualInput;
        }

        internal VisualElement visualInput { get; }
        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                // Here a null or empty label still inserts the label element, and nothing ever
                // removes it. Unity's BaseField takes the label element out when the label is
                // empty.
                labelElement.text = value;
                if (labelElement.parent != this) hierarchy.Insert(0, labelElement);
            }
        }

        protected TValueType rawValue
        {
            get => valueStore;
            set => valueStore = value;
        }

        public virtual TValueType value
        {
            get => valueStore;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(valueStore, value)) return;
                if (panel == null)
                {
                    SetValueWithoutNotify(value);
                    return;
                }
                using var evt = ChangeEvent<TValueType>.GetPooled(valueStore, value);
                evt.target = this;
                SetValueWithoutNotify(value);
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            valueStore = newValue;
            MarkDirtyRepaint();
        }
    }
}
