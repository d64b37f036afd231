/*
 * Gives each titles UIDocument its own copy of the panel settings, configured for phone density.
 * It then keeps the titles screen positioned inside the safe area. Initialize replaces the
 * document's settings with the copy and attaches one Layout per screen. Layout recomputes the
 * screen's rectangle when geometry changes, when styles resolve, every 100 ms, and whenever
 * ApplySafeArea supplies an explicit safe area. Update skips the work when the viewport, safe area
 * and scale are unchanged.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public static class TitlesDesktopPresentation
{
    static readonly ConditionalWeakTable<VisualElement,Layout> Layouts=new();
    static readonly ConditionalWeakTable<UIDocument,PanelSettings> Owned=new();
    public static PanelSettings Initialize(VisualElement root,UIDocument document)
    {
        PanelSettings settings=document.panelSettings;
        // A new copy is made when the document has none yet, or when its panelSettings no longer
        // points to the copy made before.
        if(!Owned.TryGetValue(document,out PanelSettings phone) || phone!=settings)
        {
            phone=ItemsUiHost.CreateSettings(settings);phone.name="TitlesPanelSettings";
            ItemsUiHost.ConfigurePhonePanel(phone,ItemsUiHost.PhoneDensity());
            Owned.Remove(document);Owned.Add(document,phone);document.panelSettings=settings=phone;
        }

        // ConditionalWeakTable holds the layout only while the screen is alive, which keeps
        // repeated initialization idempotent and permits the screen to be rebuilt.
        Layouts.GetValue(root.parent,screen=>new Layout(screen,settings));
        return settings;
    }
    public static bool ApplySafeArea(VisualElement screen,Rect safe,Vector2 viewport)
    {
        // The caller must pass the element Initialize keyed, which is root.parent; with any other
        // element this returns false and changes nothing.
        if(!Layouts.TryGetValue(screen,out Layout layout))return false;
        layout.SetSafeArea(safe,viewport);return true;
    }

    sealed class Layout
    {
        readonly VisualElement screen,document;readonly PanelSettings settings;
        Rect? captureSafe;Vector2 captureViewport,lastViewport;Rect lastSafe;float lastScale;bool hasLayout;
        public Layout(VisualElement screen,PanelSettings settings)
        {
            this.screen=screen;document=screen.parent;this.settings=settings;screen.AddToClassList("titles-desktop");
            document.RegisterCallback<GeometryChangedEvent>(_=>Refresh());
            screen.RegisterCallback<CustomStyleResolvedEvent>(_=>Refresh());
            screen.schedule.Execute(Refresh).Every(100);Refresh();
        }
        public void SetSafeArea(Rect safe,Vector2 viewport)
        {
            // A safe area given while rendering to a texture is kept, because Refresh cannot read
            // one from Screen in that case.
            if(settings.targetTexture!=null){captureSafe=safe;captureViewport=viewport;}
            Update(safe,viewport);
        }
        void Refresh()
        {
            RenderTexture texture=settings.targetTexture;
            Vector2 viewport=texture!=null?new(texture.width,texture.height):new(Screen.width,Screen.height);
            // The captured safe area is dropped once the texture's size differs from the one it
            // was captured at; after that the full texture is used.
            if(captureSafe!=null && captureViewport!=viewport)captureSafe=null;
            Rect safe=texture!=null?(captureSafe??new Rect(Vector2.zero,viewport)):Screen.safeArea;
            Update(safe,viewport);
        }
        public void Update(Rect safe,Vector2 viewport)
        {
            // A zero-sized viewport is ignored and does not overwrite the last applied layout.
            if(viewport.x<=0f || viewport.y<=0f)return;
            float scale=settings.scale;
            if(hasLayout && lastViewport==viewport && lastSafe==safe && Mathf.Approximately(lastScale,scale))return;
            hasLayout=true;lastViewport=viewport;lastSafe=safe;lastScale=scale;
            // Converts the pixel rect into panel units, flipping y because the safe area's origin
            // is at the bottom. With a viewport height of 1000, safe.yMax of 950 and scale 2, top
            // is 25.
            screen.style.left=safe.xMin/scale;screen.style.top=(viewport.y-safe.yMax)/scale;screen.style.right=screen.style.bottom=StyleKeyword.Auto;
            screen.style.width=safe.width/scale;screen.style.height=safe.height/scale;
            screen.RemoveFromClassList("titles-desktop-small");
            // Each child is placed within the screen's own safe-sized area, starting at its local
            // origin.
            foreach(VisualElement child in screen.Children())PanelWindowSizing.Place(child,new Rect(Vector2.zero,safe.size/scale),safe.size/scale);
        }
        float Token(string name,float fallback)
        {
            return screen.customStyle.TryGetValue(new CustomStyleProperty<float>(name),out float result)?result:fallback;
        }
    }
}
