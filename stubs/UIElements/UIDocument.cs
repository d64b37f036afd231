// Stand-in for UI Toolkit's UnityEngine.UIElements.UIDocument: the component that shows a UXML tree on the
// panel of its PanelSettings. While enabled it has a root element holding a clone of visualTreeAsset;
// disabling removes that root from the panel.
namespace UnityEngine.UIElements
{
    public sealed class UIDocument : MonoBehaviour
    {
        PanelSettings settings;
        VisualTreeAsset source;
        float order;
        TemplateContainer root;
        RuntimePanel attachedPanel;
        [System.NonSerialized] bool live;

        public PanelSettings panelSettings
        {
            get => settings;
            set
            {
                if (settings == value) return;
                Detach();
                settings = value;
                if (live) Attach();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => source;
            set
            {
                source = value;
                if (live) Fill();
            }
        }

        public float sortingOrder
        {
            get => order;
            set
            {
                order = value;
                if (attachedPanel != null && root != null) attachedPanel.AddDocument(this, root);
            }
        }

        public VisualElement rootVisualElement => root;
        internal VisualElement rootElementIfAny => root;

        void OnEnable()
        {
            live = true;
            if (root == null)
            {
                root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                root.style.position = Position.Absolute;
                root.style.left = 0;
                root.style.top = 0;
                root.style.right = 0;
                root.style.bottom = 0;
            }
            Attach();
            Fill();
        }

        void OnDisable()
        {
            live = false;
            Detach();
            root = null;
        }

        void OnDestroy() => Detach();

        void Fill()
        {
            if (root == null) return;
            root.Clear();
            root.styleSheets.Clear();
            source?.CloneTree(root);
        }

        void Attach()
        {
            if (settings == null || root == null) return;
            attachedPanel = UIElementsRuntimeUtility.PanelFor(settings);
            attachedPanel.AddDocument(this, root);
        }

        void Detach()
        {
            if (attachedPanel == null) return;
            attachedPanel.RemoveDocument(this, root);
            attachedPanel = null;
        }
    }
}
