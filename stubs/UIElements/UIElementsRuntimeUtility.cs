// Stand-in for UI Toolkit's internal UnityEngine.UIElements.UIElementsRuntimeUtility: keeps the runtime panels
// (raising onCreatePanel / onWillDestroyPanel) and, once a frame after LateUpdate, runs the scheduled items,
// lays the panels out (sending GeometryChangedEvent) and calls generateVisualContent of elements to repaint.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static class UIElementsRuntimeUtility
    {
        public static event Action<IPanel> onCreatePanel;
        public static event Action<IPanel> onWillDestroyPanel;

        internal static readonly List<RuntimePanel> panels = new List<RuntimePanel>();
        internal static readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();

        static UIElementsRuntimeUtility()
        {
            StandIn.Loop.PostLateUpdate += Update;
        }

        internal static long NowMs() => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal static RuntimePanel PanelFor(PanelSettings settings)
        {
            var panel = panels.Find(p => p.panelSettings == settings);
            if (panel != null) return panel;
            panel = new RuntimePanel(settings);
            panels.Add(panel);
            onCreatePanel?.Invoke(panel);
            return panel;
        }

        internal static void DestroyPanel(RuntimePanel panel)
        {
            if (!panels.Contains(panel)) return;
            onWillDestroyPanel?.Invoke(panel);
            panels.Remove(panel);
            panel.visualTree.SetPanel(null);
        }

        // Visible panels, lowest sorting order first.
        internal static IEnumerable<RuntimePanel> SortedPanels() =>
            panels.Where(p => p.panelSettings != null).OrderBy(p => p.panelSettings.sortingOrder).ToList();

        internal static void Update()
        {
            long now = NowMs();
            foreach (var item in scheduled.ToArray()) item.Tick(now);
            foreach (var panel in panels.ToArray()) UpdatePanel(panel);
        }

        internal static void UpdatePanel(RuntimePanel panel)
        {
            for (int pass = 0; pass < 5; pass++)
            {
                int before = StyleSheetRules.version;
                if (!LayoutEngine.Run(panel) && before == StyleSheetRules.version) break;
            }
            Repaint(panel.visualTree);
        }

        static void Repaint(VisualElement e)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.repaintPending)
            {
                e.repaintPending = false;
                if (e.generateVisualContent != null)
                {
                    try { e.generateVisualContent(new MeshGenerationContext(e)); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            foreach (var child in e.hierarchy.Children()) Repaint(child);
        }
    }
}
