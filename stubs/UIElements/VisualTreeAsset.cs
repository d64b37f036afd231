// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualTreeAsset: a UXML document; CloneTree and Instantiate
// build its elements.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        internal string uxml;
        internal string folder;
        List<StyleSheet> sheets;

        // Stand-in helper: the asset of a .uxml file (used by Resources.Load<VisualTreeAsset> and UXML templates).
        public static VisualTreeAsset FromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var asset = FromText(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        // Stand-in helper: the asset of UXML text; folder is where its templates and style sheets are found.
        public static VisualTreeAsset FromText(string uxml, string folder = null)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.uxml = uxml;
            asset.folder = folder;
            return asset;
        }

        // The style sheets the document names in its <Style> tags.
        public IEnumerable<StyleSheet> stylesheets => sheets ??= UxmlReader.StyleSheets(this);

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target) => CloneTree(target, out _, out _);

        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            firstElementIndex = target.childCount;
            UxmlReader.Fill(this, target);
            elementAddedCount = target.childCount - firstElementIndex;
        }
    }
}
