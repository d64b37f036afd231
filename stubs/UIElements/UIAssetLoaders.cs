// Part of the UI Toolkit stand-in (UnityEngine.UIElements): teaches Resources.Load to read .uxml files as
// VisualTreeAsset and .uss files as StyleSheet, when the stand-ins' assembly loads.
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    internal static class UIAssetLoaders
    {
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Register()
        {
            Resources.AddLoader(".uxml", typeof(VisualTreeAsset), VisualTreeAsset.FromFile);
            Resources.AddLoader(".uss", typeof(StyleSheet), StyleSheet.FromFile);
        }
#pragma warning restore CA2255
    }
}
