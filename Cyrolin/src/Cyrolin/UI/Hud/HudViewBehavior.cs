/*
 * Saves, checks and restores the HUD layout as JSON, runs the edit session that snapshots and
 * restores it, and works out where each visible HUD element sits on screen. ReadLayout checks and
 * upgrades imported text, and ApplyImportedLayout copies the result into the preset, custom-entry
 * and shortcut state. BeginEdit stores an ExportLayout snapshot that CancelEdit restores and
 * HasLayoutChanges compares against. ApplyResolvedLayout, usually reached through
 * QueueResolvedLayout, collects the displayed elements and maps saved entries into the current
 * viewport. It resolves them through cached HudLayoutRules calls and writes the resulting
 * positions and scales into each element's style.
 */
namespace Cyrolin.UI.Hud {

using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using UnityEngine; using UnityEngine.UIElements; using Button = UnityEngine.UIElements.Button;
public sealed partial class HudView : IDisposable {
    /// <summary>
    /// Writes the saved viewport size when one exists, so positions stay relative to the size they
    /// were authored at. Scales are clamped again on the way out, so exported text always passes
    /// the import clamp unchanged.
    /// </summary>
    public string ExportLayout() => JsonUtility.ToJson(new HudLayoutData {
        width=layoutWidth>0?layoutWidth:width,
        height=layoutHeight>0?layoutHeight:height,
        shortcuts=shortcuts.ToArray(),
        preset=editPreset,
        presetPixels=presetPixels,
        entries=custom.Values.Select(entry=>new HudLayoutEntry { id=entry.id, x=entry.x, y=entry.y,
            scale=Cyrolin.UI.Hud.HudLayoutRules.ClampElementScale(entry.id,entry.scale) }).ToArray()
    });
    /// <summary>
    /// Renders only after all state has been replaced; a throw from ReadLayout leaves the current
    /// layout untouched.
    /// </summary>
    public void ImportLayout(string json) { ApplyImportedLayout(json); Render(); }
    /// <summary>
    /// Runs the same validation as an import without changing any state, so a caller can test
    /// pasted text first.
    /// </summary>
    public static void CheckLayout(string json) => ReadLayout(json,out _,out _);
    /// <summary>
    /// Throws ArgumentException with a user-facing message for every rejection. On success,
    /// imported holds one clamped entry per element id and selected holds the upgraded shortcut
    /// list.
    /// </summary>
    static HudLayoutData ReadLayout(string json,out Dictionary<string,HudLayoutEntry> imported,out string[] selected) {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Paste a HUD layout first.");
        // Only ArgumentException and FormatException from the parser are rewrapped; other
        // exceptions pass through unchanged.
        HudLayoutData data; try { data=JsonUtility.FromJson<HudLayoutData>(json); } catch (Exception x) when (x is ArgumentException||x is FormatException) { throw new ArgumentException("Invalid HUD layout JSON.",x); }
        // Accepted versions are 0 to 2; a missing entries array is rejected rather than read as an
        // empty layout.
        if (data==null||!float.IsFinite(data.width)||!float.IsFinite(data.height)||data.width<=0||data.height<=0||data.version<0||data.version>2||data.entries==null) throw new ArgumentException("Invalid HUD layout or version.");
        // A single bad or repeated entry rejects the whole layout, so no partial import is
        // possible.
        imported=new Dictionary<string,HudLayoutEntry>(); foreach (var entry in data.entries) { if (entry==null||!KnownElement(entry.id)||!float.IsFinite(entry.x)||!float.IsFinite(entry.y)||!float.IsFinite(entry.scale)||imported.ContainsKey(entry.id)) throw new ArgumentException("Invalid HUD element position or size.");
            imported.Add(entry.id,new HudLayoutEntry { id=entry.id, x=entry.x, y=entry.y,
                scale=Cyrolin.UI.Hud.HudLayoutRules.ClampElementScale(entry.id,entry.scale) }); }
        // Layouts that only know "quest" gain a "quest-box" 142 units below it, scaled with it;
        // for example quest y=50 at scale 0.5 puts quest-box at y=121.
        if (!imported.ContainsKey("quest-box")&&imported.TryGetValue("quest",out var quest))
            imported.Add("quest-box",new HudLayoutEntry { id="quest-box", x=quest.x, y=quest.y+142f*quest.scale, scale=quest.scale });
        selected=data.shortcuts??DefaultShortcuts;
        // Before version 2 the Emotes shortcut did not exist, so older layouts get it appended at
        // the end.
        if (data.version<2&&!selected.Contains("Emotes")) selected=selected.Append("Emotes").ToArray();
        // The check runs after the upgrade, so DefaultShortcuts and the appended Emotes must also
        // be unique and known ids.
        if (selected.Distinct().Count()!=selected.Length||selected.Any(id=>!ShortcutIds.Contains(id))) throw new ArgumentException("Invalid HUD shortcut selection.");
        return data;
    }
    void ApplyImportedLayout(string json) {
        var data=ReadLayout(json,out var imported,out var selected); string name=Cyrolin.UI.Hud.HudLayoutRules.CanonicalPresetName(data.preset);
        // Unknown preset names become null, which treats the import as a custom layout; "Two rows"
        // is accepted even though it is not in PresetNames.
        editPreset=Cyrolin.UI.Hud.HudLayoutRules.PresetNames.Contains(name)||name=="Two rows" ? name : null;
        // The editor's layout choice follows the imported preset only while editing.
        editLayoutChoice=Editing?editPreset:null;
        // The imported preset's saved pixel value is kept only for presets that do not use desktop
        // touch pixels; otherwise it becomes 0.
        layoutWidth=data.width; layoutHeight=data.height; presetPixels=editPreset!=null&&!Cyrolin.UI.Hud.HudLayoutRules.UsesPcTouchPixels(editPreset)?data.presetPixels:0; custom.Clear();
        foreach (var pair in imported) custom.Add(pair.Key,pair.Value); shortcuts.Clear(); shortcuts.AddRange(selected);
        editorChrome=null;
    }
    /// <summary>
    /// Closing an open panel renders once first, so the snapshot taken next reflects the HUD
    /// without that panel. Undo history starts empty for each session.
    /// </summary>
    public void BeginEdit() { var closed=OpenPanel!=""; OpenPanel=""; if (closed) Render(); partyExpanded=false; entryLayout=ExportLayout(); undo.Clear();
        editLayoutChoice=editPreset; editorChrome=null; editBarTop=float.NaN; selectionVisible=discardPrompt=editDrawer=false; editPulse=null; Editing=true; Render(); }
    public void BeginEditWithMenu() => BeginEdit();
    public void CancelEdit() { DiscardLayoutDraft(); Render(); }
    /// <summary>
    /// Restores the layout captured by BeginEdit; Editing is cleared first, so editLayoutChoice
    /// ends up null.
    /// </summary>
    void DiscardLayoutDraft() { Editing=false; discardPrompt=false; ApplyImportedLayout(entryLayout); }
    bool HasLayoutChanges() { HudLayoutData before=JsonUtility.FromJson<HudLayoutData>(entryLayout),after=JsonUtility.FromJson<HudLayoutData>(ExportLayout());
        // With the same named preset on both sides, positions come from the preset, so only the
        // shortcut order can differ.
        if (!string.IsNullOrEmpty(before.preset)&&before.preset==after.preset) return !before.shortcuts.SequenceEqual(after.shortcuts);
        // Viewport size is copied over before comparing, so a resize alone does not count as a
        // change.
        after.width=before.width; after.height=before.height; return JsonUtility.ToJson(after)!=JsonUtility.ToJson(before); }
    /// <summary>
    /// Ignored outside editing or while the discard prompt is already up. Unchanged layouts leave
    /// at once; changed ones show the prompt instead of discarding.
    /// </summary>
    public void RequestEditDeparture() { if (!Editing||discardPrompt) return; if (!HasLayoutChanges()) { CancelEdit(); return; } discardPrompt=true; Render(); }
    /// <summary>
    /// The cache is bounded by clearing every entry once 32 are stored, then storing the new value.
    /// </summary>
    static T Cached<T>(Dictionary<string,T> cache,string key,Func<T> make) { if (cache.TryGetValue(key,out var value)) return value; if (cache.Count>=32) cache.Clear(); return cache[key]=make(); }
    /// <summary>
    /// Builds the cache key for layout resolution from viewport, pixel density, movement, map-place
    /// and quest-ready state, plus every displayed rect and entry in ordinal key order. The
    /// ordering makes equal inputs give equal keys regardless of dictionary order.
    /// </summary>
    string LayoutInputs(Dictionary<string,Rect> displayed,Dictionary<string,Vector3> entries) { var text=new StringBuilder().Append(width).Append(',').Append(height).Append(',').Append(Root.scaledPixelsPerPoint).Append(',').Append(Data.movement).Append(',')
        .Append(Data.movement).Append(',').Append(MapPlaceShown).Append(',').Append(Data.questReady);
        foreach (var item in displayed.OrderBy(p=>p.Key,StringComparer.Ordinal)) text.Append('|').Append(item.Key).Append(item.Value.x).Append(',').Append(item.Value.y).Append(',').Append(item.Value.width).Append(',').Append(item.Value.height);
        foreach (var entry in entries.OrderBy(p=>p.Key,StringComparer.Ordinal)) text.Append('#').Append(entry.Key).Append(entry.Value.x).Append(',').Append(entry.Value.y).Append(',').Append(entry.Value.z);
        return text.ToString(); }
    /// <summary>
    /// Results are shared through plainLayouts, so callers copy them before changing anything.
    /// </summary>
    Dictionary<string,Rect> PlainLayout(Dictionary<string,Rect> displayed,Dictionary<string,Vector3> entries,string inputs) =>
        Cached(plainLayouts,inputs,()=>Cyrolin.UI.Hud.HudLayoutRules.Resolve(displayed,entries,Root.scaledPixelsPerPoint,width,height,Data.movement,Footprints));
    /// <summary>
    /// Anchors each entry to the nearer edge of the saved viewport. For example, with a saved width
    /// of 1000 and a current width of 1200, an entry at x=800 and 100 wide at scale 1 has its
    /// centre at 850, past the 500 midline, so it moves to x=1000 and keeps its 100-unit gap from
    /// the right edge.
    /// </summary>
    Vector2 LayoutPosition(HudLayoutEntry entry,Rect rect) { var position=new Vector2(entry.x,entry.y);
        if (layoutWidth>0&&entry.x+rect.width*entry.scale/2>layoutWidth/2) position.x+=width-layoutWidth;
        if (layoutHeight>0&&entry.y+rect.height*entry.scale/2>layoutHeight/2) position.y+=height-layoutHeight;
        return position; }
    /// <summary>
    /// Before switching to a custom layout, entries are rebased into the current viewport when its
    /// size differs, so the later LayoutPosition shift no longer applies. An id without geometry is
    /// tested with a zero-sized rect.
    /// </summary>
    void BeginCustomLayout() { if (width!=layoutWidth||height!=layoutHeight) foreach (var entry in custom.Values) { geometry.TryGetValue(entry.id,out var rect); var position=LayoutPosition(entry,rect); entry.x=position.x; entry.y=position.y; }
        // Leaving any preset resets presetPixels and both preset choices, so the layout is treated
        // as custom from here on.
        layoutWidth=width; layoutHeight=height; presetPixels=0; editPreset=editLayoutChoice=null; }
    void ClampLayout(HudLayoutEntry entry) { if (geometry.TryGetValue(entry.id,out var rect)) ClampLayoutRect(entry,rect); }
    /// <summary>
    /// Scale is clamped only when the element has real geometry; the position clamps below run in
    /// every case.
    /// </summary>
    void ClampLayoutRect(HudLayoutEntry entry,Rect rect) { if (rect.width>0&&rect.height>0) { Cyrolin.UI.Hud.HudLayoutRules.ScaleRange(entry.id,rect,
            Root.scaledPixelsPerPoint,width,height,out var minimum,out var maximum,Data.movement);
        entry.scale=Mathf.Clamp(entry.scale,minimum,maximum); }
        // Keeps a QuestLineRoom margin on both sides. The Max stops the range from flipping when
        // the scaled element is wider than the viewport, pinning it to the left margin instead.
        entry.x=Mathf.Clamp(entry.x,QuestLineRoom,Mathf.Max(QuestLineRoom,width-rect.width*entry.scale-QuestLineRoom));
        // The minimap's clamp includes the map-place line under it when shown, scaled with the
        // element.
        float footprintHeight=rect.height+(entry.id=="minimap"&&MapPlaceShown?MapPlaceLine:0); entry.y=Mathf.Clamp(entry.y,QuestLineRoom,Mathf.Max(QuestLineRoom,height-footprintHeight*entry.scale-QuestLineRoom)); }
    /// <summary>
    /// Walks from the element up through every ancestor; any hidden, undisplayed or
    /// near-transparent one hides the element.
    /// </summary>
    static bool LayoutStyleVisible(VisualElement element) { for (var current=element;current!=null;current=current.parent) { var style=current.style;var resolved=current.resolvedStyle;
            // An inline style value (keyword Undefined) wins over the resolved value, so a change
            // made this frame counts before layout has run.
            bool displayed=(style.display.keyword==StyleKeyword.Undefined?style.display.value:resolved.display)!=DisplayStyle.None;
            // A resolved non-visible state is ignored on elements carrying ProfessionCoveredClass,
            // so they still count as visible for layout.
            bool hidden=style.visibility.keyword==StyleKeyword.Undefined?style.visibility.value!=Visibility.Visible:resolved.visibility!=Visibility.Visible&&!current.ClassListContains(ProfessionCoveredClass);
            // Opacity at or below 0.001 counts as invisible.
            bool opaque=!((style.opacity.keyword==StyleKeyword.Undefined?style.opacity.value:resolved.opacity)<=.001f);
            if (!displayed||hidden||!opaque) return false; } return true; }
    bool LayoutDisplayed(string id,VisualElement element) { if (!LayoutStyleVisible(element)) return false;
        // An inline width or height of zero or less marks the element as not laid out.
        if ((element.style.width.keyword==StyleKeyword.Undefined&&element.style.width.value.value<=0)||
            (element.style.height.keyword==StyleKeyword.Undefined&&element.style.height.value.value<=0)) return false;
        // An element not yet attached to a panel counts only while widgets are being built, and
        // only if it has positive built geometry.
        if (element.panel==null) return buildingWidgets&&widgets.Contains(element)&&geometry.TryGetValue(id,out var built)&&built.width>0&&built.height>0;
        return element.worldBound.width>0&&element.worldBound.height>0; }
    /// <summary>
    /// At most one refresh is scheduled at a time; further requests before it runs are merged into
    /// it, and nothing runs after disposal.
    /// </summary>
    void QueueResolvedLayout() { if (disposed||layoutRefresh!=null) return; layoutRefresh=Root.schedule.Execute(()=> {
            // Health-feedback drawings resize their effect targets after each refresh so they
            // follow the moved elements.
            layoutRefresh=null; if (disposed) return; ApplyResolvedLayout(); foreach (var drawing in drawings) if (drawing.Feedback==healthFeedback) drawing.SizeEffectTargets(); }); }
    /// <summary>
    /// Fails when the label is detached, hidden, empty, or has a NaN x position, which means no
    /// layout has run yet.
    /// </summary>
    bool VersionReserve(out Rect reserved) { var rect=versionLabel!=null&&versionLabel.panel!=null&&LayoutStyleVisible(versionLabel)?versionLabel.layout:new Rect();
        // Pads the label's rect by 2 units on every side.
        reserved=rect; if (!(reserved.width>0&&reserved.height>0)||float.IsNaN(reserved.x)) return false; reserved=new Rect(reserved.x-2,reserved.y-2,reserved.width+4,reserved.height+4); return true; }
    Dictionary<string,Rect> ResolvedLayout() {
        // Keeps geometry for elements that are displayed now; invite elements drop out while a
        // fallback invite rect is in use, and ghost-only ids drop out while editing.
        var displayed=geometry.Where(p=>elements.TryGetValue(p.Key,out var element)&&LayoutDisplayed(p.Key,element)&&(!inviteFallback.HasValue||!p.Key.StartsWith("hud-invite-",StringComparison.Ordinal))&&
            (!Editing||!editorGhostOnly.Contains(p.Key))).ToDictionary(p=>p.Key,p=>p.Value);
        // Version text is never a widget; it reserves its real corner rectangle so nothing hides behind it.
        if (VersionReserve(out var versionRect)) displayed["client-version"]=versionRect;
        // Screen cutouts with real area join the obstacles under "screen-cutout-" plus their
        // index.
        for (int i=0;i<cutoutObstacles.Length;i++) if (cutoutObstacles[i].width>0&&cutoutObstacles[i].height>0) displayed["screen-cutout-"+i]=cutoutObstacles[i];
        var entries=new Dictionary<string,Vector3>(custom.Count);
        // Only entries whose element is displayed are passed on, each as viewport-adjusted x, y
        // and its scale in z.
        foreach (var pair in custom) if (displayed.TryGetValue(pair.Key,out var rect)) { var position=LayoutPosition(pair.Value,rect); entries.Add(pair.Key,new(position.x,position.y,pair.Value.scale)); }
        string inputs=LayoutInputs(displayed,entries);
        // The invite fallback is not part of LayoutInputs, so it is appended here to keep results
        // with and without a fallback apart.
        var cacheKey=inputs+"|"+inviteFallback;
        // Copied before editor ghosts are added, so the cached result is never modified.
        var resolved=new Dictionary<string,Rect>(Cached(resolvedLayouts,cacheKey,()=>ResolveLayout(displayed,entries,inputs,inviteFallback)));
        if (Editing) AddEditorGhostRects(resolved);
        return resolved; }
    /// <summary>
    /// Adjusts rects by the extra space the map-place line and the quest line need. back=true
    /// applies the opposite change to turn footprints back into element rects.
    /// </summary>
    Dictionary<string,Rect> Footprints(Dictionary<string,Rect> rects,bool back=false) {
        // No copy is made in this case, so callers that change the result change the input too.
        if (!MapPlaceShown) return rects;
        var footprints=new Dictionary<string,Rect>(rects);
        float direction=back?-1:1;
        if (footprints.TryGetValue("minimap",out var minimap)&&
            geometry.TryGetValue("minimap",out var original)&&original.width>0) {
            // The minimap grows by MapPlaceLine scaled by its current width over its built width;
            // for example, at twice its built width it grows by 2 × MapPlaceLine.
            minimap.height+=direction*MapPlaceLine*minimap.width/original.width; footprints["minimap"]=minimap; }
        // The quest's top edge shifts by QuestLineRoom, scaled the same way, only while the quest
        // is not ready.
        if (!Data.questReady&&footprints.TryGetValue("quest",out var quest)&&
            geometry.TryGetValue("quest",out var questRect)&&questRect.width>0) {
            quest.yMin+=direction*QuestLineRoom*quest.width/questRect.width; footprints["quest"]=quest; }
        return footprints;
    }
    /// <summary>
    /// bottom-exp and empty rects are skipped; an overlap counts unless both rects are reserved, so
    /// reserved areas may overlap each other.
    /// </summary>
    bool HasControlOverlap(Dictionary<string,Rect> rects) {
        var reserved=Footprints(rects).Where(p=>p.Key!="bottom-exp"&&p.Value.width>0&&p.Value.height>0).ToArray();
        for (int i=0;i<reserved.Length;i++) for (int j=i+1;j<reserved.Length;j++)
            if (!Cyrolin.UI.Hud.HudLayoutRules.IsReserved(reserved[i].Key)||!Cyrolin.UI.Hud.HudLayoutRules.IsReserved(reserved[j].Key))
                if (reserved[i].Value.Overlaps(reserved[j].Value)) return true;
        return false; }
    /// <summary>
    /// Only a custom layout with six skills and at least one saved skill entry takes this path.
    /// Skills past the first three that are shown but not saved are placed into free space around
    /// the resolved rest.
    /// </summary>
    Dictionary<string,Rect> PlaceUnsavedSkills(Dictionary<string,Rect> displayed,Dictionary<string,Vector3> entries,string inputs) {
        if (Data.sixSkills&&editPreset==null&&entries.Keys.Any(Cyrolin.UI.Hud.HudLayoutRules.IsSkill)) {
        var added=Cyrolin.UI.Hud.HudLayoutRules.SkillIds.Skip(3).Where(id=>displayed.ContainsKey(id)&&!entries.ContainsKey(id)).ToArray();
        if (added.Length>0) {
            var resolved=Cyrolin.UI.Hud.HudLayoutRules.Resolve(displayed.Where(item=>!added.Contains(item.Key)).ToDictionary(item=>item.Key,item=>item.Value),
                entries,Root.scaledPixelsPerPoint,width,height,Data.movement,Footprints);
            var footprints=Footprints(resolved).Where(p=>p.Key!="bottom-exp"&&p.Value.width>0&&p.Value.height>0)
                .Select(item=>item.Value).ToList();
            var viewport=new Vector2(width,height);
            foreach (var id in added) {
                var kept=footprints.ToArray();
                // If any new skill finds no free spot, the whole result falls back to the plain
                // resolution of every element.
                if (!Cyrolin.UI.Hud.HudLayoutRules.TryFreePlace(displayed[id],kept,viewport,out var rect)) return new(PlainLayout(displayed,entries,inputs));
                resolved.Add(id,rect); footprints.Add(rect);
            }
            return resolved;
        } }
        return new(PlainLayout(displayed,entries,inputs));
    }
    /// <summary>
    /// Returns screen rects for the non-reserved elements. When controls overlap or an invite
    /// fallback occupies a top band, it shrinks and separates them until no overlap remains or the
    /// shrink factor drops to 0.01 or below.
    /// </summary>
    Dictionary<string,Rect> ResolveLayout(Dictionary<string,Rect> displayed,Dictionary<string,Vector3> entries,string inputs,Rect? fallback) {
        var plain=PlaceUnsavedSkills(displayed,entries,inputs);
        var reserved=displayed.Where(p=>Cyrolin.UI.Hud.HudLayoutRules.IsReserved(p.Key)).ToArray();
        bool invalid=HasControlOverlap(plain);
        foreach (var pair in reserved) plain.Remove(pair.Key);
        // The fallback's bottom edge decides the band height; without a fallback the band starts
        // at 0.
        float bottom=fallback.HasValue?fallback.Value.yMax:0;
        // Reserved ids are already removed, so the quick path returns only control rects.
        if (bottom<=0&&!invalid) return plain;
        float top=bottom>0?bottom+6f:0;
        // For example, a 1000-unit-high viewport with a fallback ending at 94 gives top=100 and a
        // starting factor of 0.9.
        var scale=(height-top)/height;
        // homes keeps the first resolution even after plain is reassigned in the loop below.
        var homes=plain;
        var clamped=new Dictionary<string,Rect>();
        // Saved entries are clamped into the viewport before becoming side-rule homes; unsaved
        // controls keep their built rect.
        foreach (var id in homes.Keys) { var rect=displayed[id];
            if (!entries.TryGetValue(id,out var entry)) clamped[id]=rect;
            else { var placed=new HudLayoutEntry { id=id, x=entry.x, y=entry.y, scale=entry.z }; ClampLayoutRect(placed,rect);
                clamped[id]=new Rect(placed.x,placed.y,rect.width*placed.scale,rect.height*placed.scale); } }
        var sides=new Cyrolin.UI.Hud.HudLayoutRules.SideRule { homes=Footprints(clamped), top=top, viewport=new Vector2(width,height) };
        bool pcTouch=Cyrolin.UI.Hud.HudLayoutRules.UsesPcTouchPixels(editPreset);
        // Each attempt shrinks by 0.8, so a factor starting at 1 runs about 21 times before
        // stopping; if none clears every overlap, the last attempt is used.
        for (float current=scale;current>.01f;current*=.8f) {
            plain=FitLayout(current,displayed,homes,sides,top,scale,pcTouch); bool lastStep=!(current*.8f>.01f);
            if (!Ladder(plain,reserved)) {
                // Forced separation is skipped while MustOverlap reports that the controls cannot
                // fit at this factor, unless this is the final step.
                if (lastStep||!Cyrolin.UI.Hud.HudLayoutRules.MustOverlap(Footprints(plain),width,height-top)) {
                    var shoved=Footprints(plain);
                    Cyrolin.UI.Hud.HudLayoutRules.SeparateControls(shoved,width,height-top,sides);
                    plain=Footprints(shoved,true);
                }
            }
            bool overlap=HasControlOverlap(plain);
            foreach (var pair in reserved) plain.Remove(pair.Key);
            if (!overlap) break;
        }
        // Results are built in band coordinates and shifted down by the band top here.
        foreach (var id in plain.Keys.ToArray()) { var rect=plain[id]; rect.y+=top; plain[id]=rect; }
        // The first invite element takes the fallback rect only when it has geometry.
        if (fallback.HasValue&&geometry.ContainsKey("hud-invite-0")) plain["hud-invite-0"]=fallback.Value;
        return plain;
    }
    /// <summary>
    /// The homes shrunk by factor into the band below top. Each rect keeps its offset from the
    /// nearest corner, scaled, and its size stays within the control's scale range and, for touch
    /// controls, at finger size (53 px for a desktop touch preset, else 48). Reserved rects come
    /// along unchanged as obstacles, in band coordinates.
    /// </summary>
    Dictionary<string,Rect> FitLayout(float factor,Dictionary<string,Rect> displayed,Dictionary<string,Rect> homes,Cyrolin.UI.Hud.HudLayoutRules.SideRule sides,float top,float scale,bool pcTouch) {
        // ppp has a floor of 0.01, so the touch-size division below cannot divide by zero.
        var fitted=new Dictionary<string,Rect>(); float ppp=Mathf.Max(.01f,Root.scaledPixelsPerPoint);
        foreach (var pair in homes) { var home=pair.Value; var built=displayed.TryGetValue(pair.Key,out var rect)?rect:home;
            Cyrolin.UI.Hud.HudLayoutRules.ScaleRange(pair.Key,built,ppp,width,height,out var low,out var high,Data.movement);
            float touch=Cyrolin.UI.Hud.HudLayoutRules.TouchSize(pair.Key,built,Data.movement);
            if (touch>0) low=Mathf.Max(low,(pcTouch?Cyrolin.UI.Hud.HudLayoutRules.PcTouchPixels:Cyrolin.UI.Hud.HudLayoutRules.TouchPixels)/(touch*ppp));
            // was is the home's current scale against the built size; now applies factor within
            // the scale range, with the floor winning when low is greater than high.
            float was=built.height>0?home.height/built.height:1, now=Mathf.Clamp(was*factor,low,Mathf.Max(low,high));
            // For example, a control 100 units from the bottom-right corner at factor 0.8 keeps 80
            // units from the band's bottom-right corner.
            var corner=new Vector2(home.center.x<width/2?0:width,home.center.y<height/2?0:height);
            // The corner's y is scaled by the band factor, and the offset from the corner by
            // now/was.
            var at=new Vector2(corner.x,corner.y*scale)+(home.position-corner)*(was>0?now/was:1);
            fitted[pair.Key]=new Rect(at,built.size*now); }
        // Reserved rects are moved up by top so they share the band's coordinates.
        foreach (var pair in displayed) if (Cyrolin.UI.Hud.HudLayoutRules.IsReserved(pair.Key)) { var rect=pair.Value; rect.y-=top; fitted[pair.Key]=rect; }
        return fitted; }
    /// <summary>
    /// Steps each control that lies under a reserved rect down below it, one rung per reserved
    /// rect, when the spot it lands on is free. True when no control overlaps another afterwards.
    /// </summary>
    bool Ladder(Dictionary<string,Rect> rects,KeyValuePair<string,Rect>[] reserved) {
        // Controls are handled in ordinal id order, so the result does not depend on dictionary
        // order.
        foreach (var id in rects.Keys.Where(id=>!Cyrolin.UI.Hud.HudLayoutRules.IsReserved(id)).OrderBy(id=>id,StringComparer.Ordinal).ToArray()) {
            var rect=rects[id]; bool moved=false;
            // The rect moves below each reserved rect it overlaps in turn, so later checks use the
            // already moved position.
            foreach (var pair in reserved) if (rects.TryGetValue(pair.Key,out var obstacle)&&rect.Overlaps(obstacle)) { rect.y=obstacle.yMax+1; moved=true; }
            // A move is kept only if the rect stays within the viewport height and overlaps
            // nothing else, reserved rects included.
            if (moved&&rect.yMax<=height&&!rects.Any(p=>p.Key!=id&&p.Value.Overlaps(rect))) rects[id]=rect; }
        return !HasControlOverlap(rects); }
    void ApplyResolvedLayout() {
        lookups.Clear();
        var resolved=ResolvedLayout();
        // Ghosts are sent to the back smallest first, so the largest ends up behind all the
        // others.
        foreach (var id in editorGhosts.Where(id=>resolved.ContainsKey(id)&&elements.ContainsKey(id)).OrderBy(id=>resolved[id].width*resolved[id].height)) elements[id].SendToBack();
        foreach (var pair in resolved) { if (!elements.TryGetValue(pair.Key,out var element)) continue;
            var original=geometry[pair.Key]; var rect=pair.Value;
            element.style.left=rect.x; element.style.top=rect.y;
            // factor is the resolved height over the built height; width is set to
            // rect.width/factor so that, after scaling, the element spans exactly the resolved
            // width.
            float factor=original.height>0?rect.height/original.height:1;
            // Chat passes its unscaled width to every child and gives the chat-copy label 16 units
            // less, never below 0.
            if (pair.Key=="chat") { float chatWidth=rect.width/factor; element.style.width=chatWidth;
                foreach (var child in element.Children()) { child.style.width=chatWidth; var copy=child.Q<Label>(null,"chat-copy");
                    if (copy!=null) copy.style.width=Mathf.Max(0,chatWidth-16); } }
            else if (factor>0) element.style.width=rect.width/factor;
            // The top-left transform origin keeps left and top as the element's corner after
            // scaling.
            element.style.scale=new Scale(new Vector3(factor,factor,1));
            element.style.transformOrigin=new TransformOrigin(0f,0f); }
        PlaceGuide(resolved); PositionEditorChips(); NoticePlacementChanged?.Invoke();
    }
}
}
